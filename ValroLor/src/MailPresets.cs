using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace ValroLor
{
    /// One mail provider. A country's consumer mail is one family in several locales,
    /// so another locale only changes the host name.
    public sealed class MailPreset
    {
        public string Key = "";
        public string Name = "";
        public string SmtpHost = "";
        public int SmtpPort = 465;
        public MailSecurity Security;
        public string ImapHost = "";
        public int ImapPort = 993;
        /// true when the provider saves whatever it sends already (Gmail, Microsoft 365).
        public bool SavesSentItself;
        /// false for Microsoft 365: it needs OAuth2, so a password account must not send.
        public bool CanSend = true;
        public string Note = "";

        /// Copies the provider's servers onto an address, removing settings that no longer fit.
        public MailAccount Apply(MailAccount account)
        {
            MailAccount a = account.Copy();
            a.Provider = Key;
            a.SmtpHost = SmtpHost;
            a.SmtpPort = SmtpPort;
            a.SmtpSecurity = Security;
            a.ImapHost = ImapHost;
            a.ImapPort = ImapPort;
            // Every provider offered here takes IMAP over implicit TLS.
            a.ImapSecurity = MailSecurity.Ssl;
            // A copy is saved over IMAP only when the provider does not keep one itself and an
            // IMAP host is known; the folder is cleared so it is looked up again.
            a.SaveSentCopy = !SavesSentItself && ImapHost.Length > 0;
            a.SentFolder = "";
            return a;
        }
    }

    public static class MailPresets
    {
        /// The regions IONOS serves under host names of their own.
        private static readonly string[] IonosRegions = { "com", "co.uk", "de", "fr", "es", "it", "mx" };

        /// <summary>
        /// The region is both the key suffix and the top-level part of the hosts: "co.uk" gives
        /// smtp.ionos.co.uk.
        /// </summary>
        public static MailPreset Ionos(string region)
        {
            return new MailPreset
            {
                Key = "ionos-" + region, Name = "IONOS (" + region + ")",
                SmtpHost = "smtp.ionos." + region, ImapHost = "imap.ionos." + region
            };
        }

        /// Every choice offered, the IONOS regions first.
        public static IList<MailPreset> All()
        {
            var list = IonosRegions.Select(Ionos).ToList();
            list.Add(new MailPreset
            {
                Key = "privateemail", Name = "Namecheap Private Email",
                SmtpHost = "mail.privateemail.com", ImapHost = "mail.privateemail.com"
            });
            list.Add(new MailPreset
            {
                Key = "gmail", Name = "Gmail / Google Workspace",
                SmtpHost = "smtp.gmail.com", ImapHost = "imap.gmail.com",
                SavesSentItself = true, Note = "gmailAppPassword"
            });
            list.Add(new MailPreset
            {
                Key = "zoho", Name = "Zoho Mail", SmtpHost = "smtp.zoho.com", ImapHost = "imap.zoho.com"
            });
            list.Add(new MailPreset
            {
                Key = "office365", Name = "Microsoft 365 / Outlook.com",
                SmtpHost = "smtp.office365.com", SmtpPort = 587, Security = MailSecurity.StartTls,
                ImapHost = "outlook.office365.com", SavesSentItself = true, CanSend = false,
                Note = "microsoftOAuth"
            });
            return list;
        }

        public static MailPreset ByKey(string key)
        {
            // A new list is built on each call. The result is null for an unknown key.
            return All().FirstOrDefault(p => p.Key == key);
        }

        /// The servers implied by a domain's own mail exchanger, or null when it is unknown.
        public static MailPreset FromMx(IEnumerable<string> mxHosts)
        {
            // Hosts are tried in the order given, so the first one that matches decides the
            // provider. Names are compared in lower case with the trailing root dot removed.
            foreach (string raw in mxHosts ?? new string[0])
            {
                string mx = (raw ?? "").Trim().TrimEnd('.').ToLowerInvariant();
                if (mx.Length == 0)
                {
                    continue;
                }
                // Longer regions are tried first so "x.ionos.co.uk" resolves to co.uk before any
                // shorter region could match.
                foreach (string region in IonosRegions.OrderByDescending(r => r.Length))
                {
                    // A consumer domain can be any registrar's, but its exchanger names the region.
                    if (mx.EndsWith(".ionos." + region))
                    {
                        return Ionos(region);
                    }
                }
                if (mx.EndsWith(".kundenserver.de") || mx.EndsWith(".1and1.de"))
                {
                    return Ionos("de");
                }
                if (mx.EndsWith(".1and1.co.uk"))
                {
                    return Ionos("co.uk");
                }
                if (mx.EndsWith(".1and1.com") || mx.EndsWith(".perfora.net"))
                {
                    return Ionos("com");
                }
                if (mx.EndsWith(".1and1.fr"))
                {
                    return Ionos("fr");
                }
                if (mx.EndsWith(".1and1.es"))
                {
                    return Ionos("es");
                }
                // There is no leading dot here, so the exchanger may be privateemail.com itself or
                // any subdomain of it.
                if (mx.EndsWith("privateemail.com"))
                {
                    return ByKey("privateemail");
                }
                if (mx.EndsWith(".registrar-servers.com") && mx.Contains("eforward"))
                {
                    // Namecheap Email Forwarding: inbound only, nothing sent or stored.
                    return new MailPreset { Key = "forwarding", Name = "Namecheap e-mail forwarding", CanSend = false, Note = "forwardingOnly" };
                }
                if (mx.EndsWith(".google.com") || mx.EndsWith(".googlemail.com"))
                {
                    return ByKey("gmail");
                }
                if (mx.EndsWith(".zoho.com") || mx.EndsWith(".zoho.eu"))
                {
                    return ByKey("zoho");
                }
                if (mx.EndsWith(".mail.protection.outlook.com") || mx.EndsWith(".olc.protection.outlook.com"))
                {
                    return ByKey("office365");
                }
            }
            return null;
        }

        [DllImport("dnsapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = false)]
        private static extern int DnsQuery_W(string name, ushort type, uint options, IntPtr servers, out IntPtr results, IntPtr reserved);

        [DllImport("dnsapi.dll", SetLastError = false)]
        private static extern void DnsRecordListFree(IntPtr list, int freeType);

        /// The host names of a domain's mail exchangers in preference order, or none when the
        /// domain has no MX record or cannot be asked. Quiet: the caller falls back to asking.
        public static IList<string> LookupMx(string domain)
        {
            var records = new List<KeyValuePair<int, string>>();
            domain = (domain ?? "").Trim().TrimEnd('.');
            // Empty names and names with spaces, slashes or '@' are rejected before the native
            // query is made.
            if (domain.Length == 0 || domain.IndexOfAny(new[] { ' ', '/', '\\', '@' }) >= 0)
            {
                return new string[0];
            }
            IntPtr results = IntPtr.Zero;
            try
            {
                // DNS_TYPE_MX = 15. The record is a flat DNS_MX_DATA union: name, preference.
                int status = DnsQuery_W(domain, 15, 0, IntPtr.Zero, out results, IntPtr.Zero);
                if (status != 0 || results == IntPtr.Zero)
                {
                    return new string[0];
                }
                int ptrSize = IntPtr.Size;
                // DNS_RECORD: pNext, pName, wType, dataLength, flags, dwTtl, dwReserved, then data.
                int typeOffset = 2 * ptrSize;
                // The fixed fields take 2 pointers plus 16 bytes, rounded up to the pointer size:
                // 32 on 64-bit and 24 on 32-bit.
                int dataOffset = Align(2 * ptrSize + 2 + 2 + 4 + 4 + 4, ptrSize);
                // pNext is the first field, so reading the pointer at offset 0 moves to the next
                // record.
                for (IntPtr record = results; record != IntPtr.Zero; record = Marshal.ReadIntPtr(record))
                {
                    // Records of other types, such as CNAME, can be in the chain and are skipped.
                    if ((ushort)Marshal.ReadInt16(record, typeOffset) == 15)
                    {
                        string host = Marshal.PtrToStringUni(Marshal.ReadIntPtr(record, dataOffset));
                        int preference = (ushort)Marshal.ReadInt16(record, dataOffset + ptrSize);
                        if (!string.IsNullOrEmpty(host))
                        {
                            records.Add(new KeyValuePair<int, string>(preference, host));
                        }
                    }
                }
            }
            catch (DllNotFoundException)
            {   // No Windows name service (Wine): the caller falls back to asking.
            }
            catch (EntryPointNotFoundException)
            {
            }
            finally
            {
                if (results != IntPtr.Zero)
                {
                    DnsRecordListFree(results, 1);  // DnsFreeRecordList
                }
            }
            // A lower preference number comes first; hosts with the same preference keep the order
            // DNS gave them.
            return records.OrderBy(h => h.Key).Select(h => h.Value).ToList();
        }

        /// <summary>
        /// Rounds up to a multiple of to: Align(20, 8) is 24.
        /// </summary>
        private static int Align(int value, int to)
        {
            return (value + to - 1) / to * to;
        }
        /// A plain check: one '@' with text on both sides, a dot inside the domain, and no
        /// spaces, control characters or address punctuation.
        public static bool LooksLikeAddress(string email)
        {
            email = (email ?? "").Trim();
            int at = email.IndexOf('@');
            // The '@' must not be the first or last character and must appear only once; the whole
            // address is at most 254 characters.
            if (at <= 0 || at != email.LastIndexOf('@') || at == email.Length - 1 || email.Length > 254)
            {
                return false;
            }
            string domain = email.Substring(at + 1);
            if (domain.IndexOf('.') <= 0 || domain.EndsWith(".") || domain.Contains(".."))
            {
                return false;
            }
            return email.All(c => c > ' ' && c < 127 && "()<>[]\\,;:\"".IndexOf(c) < 0);
        }
    }
}
