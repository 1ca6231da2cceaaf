/*
 * Turns a sending account, one recipient, a subject, plain and HTML bodies and optional files into
 * one MIME message made of ASCII bytes. Build writes the headers and then a multipart/alternative
 * block that carries both bodies in base64. When there are files, it wraps that block and the
 * files in multipart/mixed. Address and EncodeWord keep display names and the subject to printable
 * ASCII by quoting them or splitting them into RFC 2047 words. Clean strips line breaks from them
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ValroLor
{
    /// A file on an outgoing request.
    public sealed class MailAttachment
    {
        public string FileName = "";
        public string ContentType = "application/octet-stream";
        public byte[] Data = new byte[0];
    }

    /// Builds the MIME document a SMTP server sends and an IMAP server stores. It is the one
    /// description of a message for both, so the copy in Sent is the copy that was sent.
    public static class MailMime
    {
        /// The whole message, with CRLF endings as SMTP requires. The Message-ID it wrote is
        /// returned through <paramref name="messageId"/>.
        public static byte[] Build(MailAccount from, string toAddress, string toName, string subject,
            string text, string html, IList<MailAttachment> attachments, DateTime utcNow, out string messageId)
        {
            // Everything after the first '@' becomes the Message-ID domain. An address with no '@'
            // gives IndexOf -1, so the whole address is used.
            string domain = from.Email.Substring(from.Email.IndexOf('@') + 1);
            // A GUID plus the send time keeps each ID distinct, and the angle brackets are part of
            // the ID handed back to the caller.
            messageId = "<" + Guid.NewGuid().ToString("N") + "." + utcNow.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture) + "@" + domain + ">";
            StringBuilder sb = new StringBuilder();
            // The time is printed as given and labelled +0000, so utcNow must already be UTC.
            Header(sb, "Date", utcNow.ToString("ddd, dd MMM yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture) + " +0000");
            Header(sb, "From", Address(from.DisplayName, from.Email));
            Header(sb, "To", Address(toName, toAddress));
            Header(sb, "Reply-To", Address(from.DisplayName, from.Email));
            Header(sb, "Subject", EncodeWord(subject));
            Header(sb, "Message-ID", messageId);
            Header(sb, "MIME-Version", "1.0");
            Header(sb, "X-Mailer", "Tellelio & Nordara Software");
            string mixed = Boundary("mixed");
            string alt = Boundary("alt");
            // A null list and an empty list both mean no files, and then the body is the
            // alternative block alone.
            bool files = attachments != null && attachments.Count > 0;
            if (files)
            {
                Header(sb, "Content-Type", "multipart/mixed; boundary=\"" + mixed + "\"");
                // The leading CRLF ends the header block, so the alternative header that follows
                // heads the first mixed part instead of the message.
                sb.Append("\r\n--").Append(mixed).Append("\r\n");
            }
            // Without files this is the last message header, and its blank line starts the body.
            sb.Append("Content-Type: multipart/alternative; boundary=\"").Append(alt).Append("\"\r\n\r\n");
            Part(sb, alt, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(text ?? ""));
            Part(sb, alt, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html ?? ""));
            sb.Append("--").Append(alt).Append("--\r\n");
            if (files)
            {
                foreach (MailAttachment a in attachments)
                {
                    string name = SafeFileName(a.FileName);
                    // Every attachment opens with its own delimiter, and the closing delimiter is
                    // written only after the last one.
                    sb.Append("\r\n--").Append(mixed).Append("\r\n");
                    sb.Append("Content-Type: ").Append(a.ContentType).Append("; name=\"").Append(name).Append("\"\r\n");
                    sb.Append("Content-Disposition: attachment; filename=\"").Append(name).Append("\"\r\n");
                    sb.Append("Content-Transfer-Encoding: base64\r\n\r\n");
                    Base64Lines(sb, a.Data);
                }
                sb.Append("--").Append(mixed).Append("--\r\n");
            }
            return Encoding.ASCII.GetBytes(sb.ToString());
        }

        private static void Header(StringBuilder sb, string name, string value)
        {
            sb.Append(name).Append(": ").Append(value).Append("\r\n");
        }

        private static string Boundary(string kind)
        {
            // The pair '=_' cannot occur inside base64 text, where '=' only pads the end, and the
            // GUID makes each boundary distinct, so a part body cannot contain the boundary.
            return "=_kk_" + kind + "_" + Guid.NewGuid().ToString("N");
        }

        private static void Part(StringBuilder sb, string boundary, string contentType, byte[] body)
        {
            sb.Append("--").Append(boundary).Append("\r\n");
            sb.Append("Content-Type: ").Append(contentType).Append("\r\n");
            sb.Append("Content-Transfer-Encoding: base64\r\n\r\n");
            Base64Lines(sb, body);
        }

        private static void Base64Lines(StringBuilder sb, byte[] data)
        {
            string text = Convert.ToBase64String(data ?? new byte[0]);
            // RFC 2045 caps encoded lines at 76 characters. For example, 100 bytes give 136
            // characters, written as one line of 76 and one of 60. Null or empty data writes no
            // line at all.
            for (int i = 0; i < text.Length; i += 76)
            {
                sb.Append(text, i, Math.Min(76, text.Length - i)).Append("\r\n");
            }
        }

        public static string Address(string name, string email)
        {
            name = Clean(name);
            if (name.Length == 0)
            {
                // When no name is left after cleaning, only the bracketed address is written.
                return "<" + email.Trim() + ">";
            }
            bool ascii = name.All(c => c >= 32 && c < 127);
            // Spaces are allowed here, so a name made of plain words passes unquoted as a phrase
            // of atoms.
            bool plainAtom = ascii && name.All(c => "()<>[]:;@\\,.\"".IndexOf(c) < 0);
            // For example, Smith, John contains a comma and becomes "Smith, John". A name with
            // non-ASCII characters, or longer than 900 characters, becomes an encoded word.
            string display = plainAtom ? name
                : (ascii && name.Length <= 900) ? "\"" + name.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""
                : EncodeWord(name, true);
            return display + " <" + email.Trim() + ">";
        }

        public static string EncodeWord(string value)
        {
            return EncodeWord(value, false);
        }

        private static string EncodeWord(string value, bool force)
        {
            value = Clean(value);
            // The forced path serves display names, which reach it only after failing both the
            // plain and the quoted forms.
            if (!force && value.All(c => c >= 32 && c < 127) && value.Length <= 900)
            {
                return value;
            }
            // RFC 2047 words stop at 75 characters.
            List<string> words = new List<string>();
            StringBuilder current = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                // A surrogate pair is taken whole, so one character is never split across two
                // words.
                string unit = char.IsHighSurrogate(value[i]) && i + 1 < value.Length ? value.Substring(i++, 2) : value[i].ToString();
                // At most 42 UTF-8 bytes go into a word. They encode to 56 base64 characters, and
                // the 12 characters of the =?UTF-8?B? ... ?= wrapper bring that to 68, inside the
                // 75 limit.
                if (Encoding.UTF8.GetByteCount(current.ToString() + unit) > 42)
                {
                    words.Add(Word(current.ToString()));
                    current.Length = 0;
                }
                current.Append(unit);
            }
            if (current.Length > 0)
            {
                words.Add(Word(current.ToString()));
            }
            // CRLF plus a space folds the header, and decoders drop the whitespace between
            // adjacent encoded words.
            return string.Join("\r\n ", words.ToArray());
        }

        private static string Word(string s)
        {
            return "=?UTF-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(s)) + "?=";
        }

        private static string Clean(string s)
        {
            // Dropping CR, LF and NUL keeps each value on its own header line.
            return new string((s ?? "").Where(c => c != '\r' && c != '\n' && c != '\0').ToArray()).Trim();
        }

        private static string SafeFileName(string name)
        {
            // Control characters, non-ASCII characters and path or quoting characters become '-',
            // so Ångström.xlsx turns into -ngstr-m.xlsx.
            string clean = new string((name ?? "").Select(c => c < 32 || c >= 127 || "\"\\/:*?<>|;".IndexOf(c) >= 0 ? '-' : c).ToArray()).Trim();
            // A name that is empty after trimming falls back to a fixed default.
            return clean.Length > 0 ? clean : "request.xlsx";
        }
    }
}
