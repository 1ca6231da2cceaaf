/*
 * Resolves the folder used for the catalogue cache from a small preference file, falling back to
 * the standard LocalApplicationData folder when that file is missing or unreadable.
 * CurrentDirectory reads the file with a size cap and validates it through NormalizeDirectory.
 * Save validates a new folder the same way, proves it can be written, then replaces the preference
 * through a temporary file, or deletes the preference when given null. CatalogueCacheSources.Guard
 * is called repeatedly between steps.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.WinForms;

namespace ValroLor {
// Catalogue acquisition owns one bounded local preference.
static class CatalogueCacheLocation {
    private const int MaximumDirectoryLength = 148;
    private const int MaximumPreferenceBytes = 4096;
    internal static string OverridePreferenceFile;

    private static string StandardDirectory() {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrivaDor", "Cache", "Catalogues");
    }

    internal static string DefaultDirectory { get { CatalogueCacheSources.Guard(); return StandardDirectory(); } }

    private static string PreferenceFile() {
        // The path comes from OverridePreferenceFile first, then from a file beside the test
        // folder when ImsStore.Override is set, and otherwise from the standard location; a null
        // at any step falls through to the next.
        string path = OverridePreferenceFile ??
            (ImsStore.Override != null ? L.BesideTestFolder(Path.Combine("Cache", "catalogue-directory.txt")) : null) ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrivaDor", "Cache", "catalogue-directory.txt");
        if (!Path.IsPathRooted(path)) throw new ArgumentException("An absolute cache preference file is required.");
        path = Path.GetFullPath(path);
        if (path.Length > 210) throw new ArgumentException("The cache preference file path is too long.");
        CatalogueCacheSources.OrdinaryPath(path);
        return path;
    }

    private static string NormalizeDirectory(string directory) {
        // Surrounding whitespace is rejected rather than trimmed, so ' C:\Cache' fails, and the
        // text must start with a drive letter, a colon and a slash.
        if (string.IsNullOrWhiteSpace(directory) || directory != directory.Trim() || directory.Any(char.IsControl) ||
            !Regex.IsMatch(directory, @"^[A-Za-z]:[\\/]")) throw new ArgumentException("Choose an absolute folder on a local drive.", "directory");
        // Wildcard, quote, angle and pipe characters are refused, as is any colon after the drive,
        // as in 'C:\Cache:x'.
        if (directory.IndexOfAny(new[] { '*', '?', '"', '<', '>', '|' }) >= 0 ||
            directory.IndexOf(':', 2) >= 0) throw new ArgumentException("The cache folder path contains an invalid character.", "directory");
        directory = CatalogueCacheSources.Canonical(directory);
        // The 148-character limit applies to the canonical form returned by
        // CatalogueCacheSources.Canonical, not to the text as given.
        if (directory.Length > MaximumDirectoryLength)
            throw new ArgumentException("Choose a shorter cache folder path (up to 148 characters).", "directory");
        CatalogueCacheSources.OrdinaryPath(directory);
        return directory;
    }

    internal static string CurrentDirectory() {
        CatalogueCacheSources.Guard();
        try {
            string file = PreferenceFile();
            if (!File.Exists(file)) return StandardDirectory();
            // One byte beyond the limit is read, so an oversized file shows up as a total above
            // 4096 instead of being cut off silently.
            var bytes = new byte[MaximumPreferenceBytes + 1];
            int total = 0;
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
                // FileStream.Read may legally return fewer bytes than requested.
                while (total < bytes.Length) {
                    int read = stream.Read(bytes, total, bytes.Length - total);
                    if (read == 0) break;
                    total += read;
                }
            }
            if (total > MaximumPreferenceBytes) throw new InvalidDataException("Cache preference is too large.");
            // The strict decoder throws an ArgumentException subtype on malformed bytes, which the
            // handler below turns into the standard folder; Trim removes the newline that Save
            // writes.
            string value = Utf8.GetString(bytes, 0, total).Trim();
            string directory = NormalizeDirectory(value);
            CatalogueCacheSources.Guard();
            return directory;
        } catch (Exception ex) when (ex is IOException || ex is InvalidDataException ||
            ex is ArgumentException || ex is UnauthorizedAccessException || ex is System.Security.SecurityException) {
            CatalogueCacheSources.Guard();
            return StandardDirectory();
        }
    }

    internal static void Save(string directory) {
        CatalogueCacheSources.Guard();
        string preference = PreferenceFile();
        // Null clears the preference, so the standard folder applies again.
        if (directory == null) {
            CatalogueCacheSources.Guard();
            if (File.Exists(preference)) File.Delete(preference);
            return;
        }
        directory = NormalizeDirectory(directory);
        // Prove write access with an unpredictable temporary file before
        // changing the permanent preference.
        Directory.CreateDirectory(directory);
        CatalogueCacheSources.OrdinaryPath(directory);
        // CreateNew with a random name never reuses an existing file, and DeleteOnClose removes
        // the probe when the stream is disposed. Any failure here throws before the preference is
        // touched.
        string probe = Path.Combine(directory, ".kk-catalogue-probe-" + Guid.NewGuid().ToString("N") + ".tmp");
        using (var stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                1, FileOptions.DeleteOnClose)) {
            stream.WriteByte(0);
            stream.Flush(true);
        }
        string preferenceParent = Path.GetDirectoryName(preference);
        CatalogueCacheSources.Guard();
        Directory.CreateDirectory(preferenceParent);
        CatalogueCacheSources.OrdinaryPath(preference);
        string temporary = preference + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            byte[] bytes = Utf8.GetBytes(directory + "\n");
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            CatalogueCacheSources.Guard();
            // File.Replace needs an existing target, so a first save moves the temporary file into
            // place instead.
            if (File.Exists(preference)) File.Replace(temporary, preference, null);
            else File.Move(temporary, preference);
        } finally {
            // Normal successful writes either replace or move the temporary
            // file. Any failed/cancelled atomic write must not leave a local
            // high-entropy filename artifact behind.
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Strict UTF-8 without a byte order mark that throws on invalid bytes; it is shared by reading
    /// and writing the preference.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false, true);
}
}
