/*
 * Works out which folder the application uses as its workspace and checks it before launch.
 * Resolve uses an override first, then a path read from a preference file, then a per-user default
 * under the application data folder; only a path taken from the file is reported as configured.
 * ReadyForLaunch then requires that a configured folder already holds a workspace, turning any
 * location failure into a WorkspaceUnavailableException whose message is shown to the user.
 * IsLocationError decides which exceptions are wrapped, and all other exceptions propagate
 * unchanged.
 */
using System;
using System.IO;
using System.Security;
using System.Text;
using System.Windows.Forms;

namespace ValroLor
{
    // One chained message for an unusable workspace location; the cause stays
    // attached for callers that need the original local error context.
    internal sealed class WorkspaceUnavailableException : IOException
    {
        internal WorkspaceUnavailableException(string key, string location,
            Exception cause) : base(L.F(key, location), cause)
        {
        }
    }

    internal static class WorkspaceStartup
    {
        internal static string Resolve(out bool configured)
        {
            configured = false;
            // An override is returned as it is and reported as unconfigured, so RequireExisting
            // never checks it.
            if (ImsStore.Override != null) return ImsStore.Override;
            string preference = ImsStore.WorkspaceSetting;
            string raw;
            try
            {
                using (FileStream input = new FileStream(preference,
                    FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Delete))
                using (StreamReader reader = new StreamReader(input,
                    new UTF8Encoding(false, true), true))
                {
                    // A file over 128 KiB (131072 bytes) is rejected before its text is read.
                    if (input.Length > 128L * 1024) throw new InvalidDataException();
                    raw = reader.ReadToEnd().Trim();
                }
            }
            catch (FileNotFoundException)
            {
                // Only a missing file or folder falls back to the default; any other read failure
                // is reported instead of being replaced silently.
                return LocalDefault();
            }
            catch (DirectoryNotFoundException)
            {
                return LocalDefault();
            }
            catch (Exception error)
            {
                if (!IsLocationError(error)) throw;
                throw new WorkspaceUnavailableException("imsWorkspacePreference",
                    preference, error);
            }
            try
            {
                // Example: "D:\Data\IMS" has the root "D:\", three characters long, and passes. An
                // empty file ends as a WorkspaceUnavailableException whether GetPathRoot returns
                // null or throws.
                string root = Path.GetPathRoot(raw);
                // A root shorter than three characters rejects relative paths and drive-relative
                // forms such as "C:", leaving drive or UNC roots, and "/" where that is the platform's root.
                if (root == null || (root.Length < 3 && !(root == "/" && Path.DirectorySeparatorChar == '/'))) throw new InvalidDataException();
                // The flag is set before GetFullPath runs; if that call throws, the caller gets
                // the wrapped exception instead of a usable path.
                configured = true;
                return Path.GetFullPath(raw);
            }
            catch (Exception error)
            {
                if (!IsLocationError(error)) throw;
                throw new WorkspaceUnavailableException("imsWorkspacePreference",
                    preference, error);
            }
        }

        private static string LocalDefault()
        {
            return Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), "BrivaDor", "IMS");
        }

        internal static bool IsLocationError(Exception error)
        {
            return error is IOException || error is UnauthorizedAccessException ||
                error is ArgumentException || error is InvalidDataException ||
                error is NotSupportedException || error is SecurityException;
        }

        internal static void RequireExisting(string folder)
        {
            try
            {
                // The folder is unusable if it contains a directory named ims.lock, or if
                // BusinessBackup.HasWorkspaceEntry returns false for it.
                if (Directory.Exists(Path.Combine(folder, "ims.lock")) ||
                    !BusinessBackup.HasWorkspaceEntry(folder))
                    throw new InvalidDataException();
            }
            catch (Exception error)
            {
                if (!IsLocationError(error)) throw;
                throw new WorkspaceUnavailableException("imsWorkspaceReconnect",
                    folder, error);
            }
        }

        internal static bool ReadyForLaunch()
        {
            try
            {
                bool configured;
                string folder = Resolve(out configured);
                // Only a configured folder is verified here; the default and override locations
                // are not checked.
                if (configured) RequireExisting(folder);
                return true;
            }
            catch (WorkspaceUnavailableException error)
            {
                // Shows the prepared message and blocks launch by returning false. Exceptions that
                // are not wrapped location errors escape to the caller.
                Quiet.Box(error.Message, "Tellelio & Nordara Software");
                return false;
            }
        }
    }
}
