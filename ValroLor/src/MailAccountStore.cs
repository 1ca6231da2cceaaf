/*
 * Persists one mail account per data folder as an encrypted JSON dictionary. PathFor turns the
 * data folder into a file name from a hash of its normalized full path, and Load, Save and Remove
 * all go through it, so they agree on the file as long as FolderOverride is unchanged. Save
 * converts the account fields and password to JSON, encrypts them with DPAPI for the current user
 * plus fixed entropy, and writes the result; Load reverses this and returns null for missing,
 * undecryptable or incomplete data. Plaintext byte buffers are cleared after use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ValroLor
{
    /// <summary>Stores a mail account in a per-data-folder file, protected with the current user's DPAPI key.</summary>
    public static class MailAccountStore
    {
        /// <summary>
        /// When non-null, replaces the default directory for every path PathFor builds, so set it
        /// before any Load, Save or Remove call.
        /// </summary>
        public static string FolderOverride;
        /// <summary>
        /// Passed to both Protect and Unprotect; changing it makes earlier files throw
        /// CryptographicException, which Load turns into null.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BrivaDor.Mail.Account.v1");

        private static string PathFor(string dataFolder)
        {
            string dir = FolderOverride ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "BrivaDor", "Mail");
            string key;
            using (SHA256 sha = SHA256.Create())
            {
                // Trailing backslashes are trimmed and the path lowercased, so "C:\Data\" and
                // "c:\data" map to the same file; the 64-character SHA-256 hex string is cut to
                // its first 32 characters.
                key = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(
                    Path.GetFullPath(dataFolder).TrimEnd('\\').ToLowerInvariant()))).Replace("-", "").Substring(0, 32);
            }
            return Path.Combine(dir, key + ".bin");
        }

        public static MailAccount Load(string dataFolder, out string password)
        {
            password = "";
            string path = PathFor(dataFolder);
            if (!File.Exists(path)) return null;
            byte[] raw = null;
            try
            {
                raw = ProtectedData.Unprotect(SupplierDeskStore.ReadBounded(path, 65536), Entropy,
                    DataProtectionScope.CurrentUser);
                var dict = SupplierDeskJson.Decode(Encoding.UTF8.GetString(raw));
                // str yields "" for missing or null keys, so string fields are never null; num
                // falls back to its default when the value is absent or not an integer, so a
                // missing smtpPort gives 465.
                Func<string, string> str = (k) => { object v; return dict.TryGetValue(k, out v) && v != null
                        ? Convert.ToString(v, CultureInfo.InvariantCulture) : ""; };
                Func<string, int, int> num = (k, d) => { int n; return int.TryParse(str.Invoke(k), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out n) ? n : d; };
                var account = new MailAccount
                {
                    Email = str("email"), DisplayName = str("displayName"), UserName = str("userName"),
                    Provider = str("provider"), SmtpHost = str("smtpHost"), ImapHost = str("imapHost"),
                    SentFolder = str("sentFolder"), SmtpPort = num("smtpPort", 465),
                    ImapPort = num("imapPort", 993),
                    SaveSentCopy = str("saveSentCopy") != "false",
                    SmtpSecurity = str("smtpSecurity") == "starttls" ? MailSecurity.StartTls : MailSecurity.Ssl
                };
                // None is honoured for loopback hosts only; a stored "none"
                // pointing at a real host loads as Ssl - fail safe.
                if (str("smtpSecurity") == "none" && MailConnection.IsLoopback(account.SmtpHost))
                    account.SmtpSecurity = MailSecurity.None;
                // Same loopback rule for IMAP; any other stored value leaves ImapSecurity as the
                // new MailAccount set it.
                if (str("imapSecurity") == "none" && MailConnection.IsLoopback(account.ImapHost))
                    account.ImapSecurity = MailSecurity.None;
                password = str("password");
                // An account without an email or SMTP host counts as absent, though the out
                // password has already been filled in.
                return account.Email.Length > 0 && account.SmtpHost.Length > 0 ? account : null;
            }
            catch (CryptographicException) { return null; }
            catch (InvalidDataException) { return null; }
            catch (FormatException) { return null; }
            finally { if (raw != null) Array.Clear(raw, 0, raw.Length); }
        }

        public static void Save(string dataFolder, MailAccount account, string password)
        {
            // Trims email, names and hosts but not provider or sentFolder; security values become
            // the lowercase tokens Load checks for, and IMAP stores only "none" or "ssl".
            var dict = new Dictionary<string, object>
            {
                { "email", account.Email.Trim() }, { "displayName", account.DisplayName.Trim() },
                { "userName", account.UserName.Trim() }, { "provider", account.Provider },
                { "smtpHost", account.SmtpHost.Trim() }, { "smtpPort", account.SmtpPort },
                { "smtpSecurity", account.SmtpSecurity == MailSecurity.StartTls ? "starttls" :
                    (account.SmtpSecurity == MailSecurity.None ? "none" : "ssl") },
                { "imapHost", account.ImapHost.Trim() }, { "imapPort", account.ImapPort },
                { "imapSecurity", account.ImapSecurity == MailSecurity.None ? "none" : "ssl" },
                { "sentFolder", account.SentFolder }, { "saveSentCopy", account.SaveSentCopy ? "true" : "false" },
                { "password", password ?? "" }
            };
            byte[] raw = Encoding.UTF8.GetBytes(SupplierDeskJson.Encode(dict));
            try
            {
                // Only the DPAPI ciphertext is written; the finally block clears the plaintext
                // even if the write throws.
                SupplierDeskStore.Atomic(PathFor(dataFolder),
                    ProtectedData.Protect(raw, Entropy, DataProtectionScope.CurrentUser), null, false);
            }
            finally { Array.Clear(raw, 0, raw.Length); }
        }

        public static void Remove(string dataFolder)
        {
            string path = PathFor(dataFolder);
            // A missing file is not treated as an error.
            if (File.Exists(path)) File.Delete(path);
        }
    }
}
