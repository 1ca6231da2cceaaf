using System;

namespace ValroLor
{
    /// One sending address and how to reach it. The password is not here.
    public sealed class MailAccount
    {
        public string Email = "";
        public string DisplayName = "";
        /// The name to sign in with. Many providers use the address itself.
        public string UserName = "";
        /// The key of the provider preset the servers were taken from.
        public string Provider = "";

        public string SmtpHost = "";
        public int SmtpPort = 465;
        public MailSecurity SmtpSecurity;

        public string ImapHost = "";
        public int ImapPort = 993;
        public MailSecurity ImapSecurity;

        /// The folder a sent copy is stored in; empty until it is known.
        public string SentFolder = "";

        /// Whether a copy of each sent message is stored over IMAP; off where the provider
        /// keeps one itself (Gmail, Microsoft 365).
        public bool SaveSentCopy = true;

        public string Login
        {
            // With an empty or blank UserName the trimmed address is used to sign in.
            get { return UserName.Trim().Length > 0 ? UserName.Trim() : Email.Trim(); }
        }

        public MailAccount Copy()
        {
            return (MailAccount)MemberwiseClone();
        }
    }
}
