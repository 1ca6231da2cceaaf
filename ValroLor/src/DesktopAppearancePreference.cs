/*
 * Keeps one on/off appearance flag in appearance.txt, reading true when the file is missing,
 * unreadable or not a boolean.
 */
using System;
using System.IO;
using System.Text;

namespace ValroLor
{
    public static class DesktopAppearancePreference
    {
        public static string OverrideDirectory;

        public static string FileName
        {
            // Directory precedence: this override, then the readability override, then a test
            // folder when ImsStore.Override is set, and finally the roaming profile folder.
            get { return Path.Combine(OverrideDirectory ?? ReadabilityPreference.OverrideDirectory ?? (ImsStore.Override != null ? L.BesideTestFolder("UI") : null) ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrivaDor", "UI"), "appearance.txt"); }
        }

        public static bool Read()
        {
            try
            {
                bool value;
                // bool.TryParse ignores case, so "True" works; any other content falls through to
                // true.
                if (File.Exists(FileName) && bool.TryParse(File.ReadAllText(FileName).Trim(), out value)) return value;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return true;
        }

        public static bool Save(bool enabled)
        {
            string directory = null; string temp = null;
            try
            {
                directory = Path.GetDirectoryName(FileName);
                Directory.CreateDirectory(directory);
                // The unique temp name lets the write finish before Replace or Move swaps it in,
                // so a failed write never truncates the existing file.
                temp = FileName + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(temp, enabled ? "true\r\n" : "false\r\n", new UTF8Encoding(false));
                if (File.Exists(FileName)) File.Replace(temp, FileName, null);
                else File.Move(temp, FileName);
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            finally { if (temp != null && File.Exists(temp)) { try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { } } }
        }
    }
}
