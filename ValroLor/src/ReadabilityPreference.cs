using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace ValroLor
{
    /// <summary>
    /// Stores the text-size percentage in a small text file beside the appearance setting.
    /// </summary>
    public static class ReadabilityPreference
    {
        public const int Minimum = 100;
        public const int Maximum = 150;
        public const int Default = 110;

        public static string OverrideDirectory;

        public static string FileName
        {
            // The same folders as DesktopAppearancePreference: the override, the test folder, then
            // the per-user application data folder.
            get { return Path.Combine(OverrideDirectory ?? (ImsStore.Override != null ? L.BesideTestFolder("UI") : null) ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BrivaDor", "UI"), "readability.txt"); }
        }

        /// <summary>
        /// Keeps a percentage between 100 and 150.
        /// </summary>
        public static int Normalize(int percent)
        {
            return Math.Max(Minimum, Math.Min(Maximum, percent));
        }

        public static int Read()
        {
            try
            {
                int value;
                if (File.Exists(FileName) && int.TryParse(File.ReadAllText(FileName).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) return Normalize(value);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // Missing, unreadable or unparsable files all give the default size.
            return Default;
        }

        public static bool Save(int percent)
        {
            string temp = null;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FileName));
                temp = FileName + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(temp, Normalize(percent).ToString(CultureInfo.InvariantCulture) + "\r\n", new UTF8Encoding(false));
                // The new value is written beside the file and then moved into place, so a failed
                // save leaves the old file intact.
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
