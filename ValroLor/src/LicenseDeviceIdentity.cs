/*
 * Derives a machine identifier by hashing the Windows MachineGuid from the registry, plus a
 * display name from the machine name. Id tries the 64-bit registry view, then the 32-bit one, and
 * caches the first valid result under a lock; Name is rebuilt on every call.
 */
using System;
using System.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace ValroLor
{
    internal static class LicenseDeviceIdentity
    {
        private const string Namespace = "BrivaDor:WindowsPC:v1:";
        private static readonly object Sync = new object();
        private static string cached;

        /// <summary>
        /// Returns null for unparsable or empty GUIDs so Id moves to the next view; otherwise the
        /// prefixed lowercase "D" form is hashed, so braced or uppercase input gives the same
        /// 64-character lowercase hex string.
        /// </summary>
        internal static string FromMachineGuid(string value)
        {
            Guid guid;
            if (!Guid.TryParse(value, out guid) || guid == Guid.Empty) return null;
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Namespace + guid.ToString("D").ToLowerInvariant()))).Replace("-", "").ToLowerInvariant();
            }
        }

        internal static string Id
        {
            get
            {
                lock (Sync)
                {
                    // Only success is cached, so a failed lookup is retried on each call.
                    if (cached != null) return cached;
                    foreach (Microsoft.Win32.RegistryView view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
                    {
                        // Exceptions are swallowed so the other view is still tried; the throw
                        // runs only when neither view yields a valid GUID.
                        try
                        {
                            using (Microsoft.Win32.RegistryKey hive = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view))
                            using (Microsoft.Win32.RegistryKey key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false))
                            {
                                string result = FromMachineGuid(key == null ? null : key.GetValue("MachineGuid") as string);
                                if (result != null) return cached = result;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    throw new InvalidOperationException("This Windows PC could not be identified for activation. Check access to the Windows machine identifier or contact support. No activation has been created.");
                }
            }
        }

        internal static string Name
        {
            get
            {
                StringBuilder clean = new StringBuilder();
                foreach (char character in Environment.MachineName)
                {
                    // Control characters are dropped and length is capped at 80; an empty result
                    // falls back to a fixed name.
                    if (!char.IsControl(character) && clean.Length < 80) clean.Append(character);
                }
                if (clean.Length != 0) return clean.ToString();
                return "Windows PC";
            }
        }
    }
}
