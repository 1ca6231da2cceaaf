/*
 * Opens a TCP connection to a mail server, optionally wrapped in TLS, and runs two line-based
 * protocols over it: an SMTP session that logs in and delivers one message, and an IMAP session
 * that logs in, finds the sent-mail folder and appends a copy there. The shared base owns the
 * socket, the current stream and the read and write helpers. Its 250 ms timer closes the socket
 * once the caller's cancel callback returns true, so a blocked read fails and is reported as
 * Cancelled. Both sessions authenticate inside their constructors and dispose themselves if any
 * step fails, so a constructed session is already logged in. A small holder class collects the
 * subject, text, HTML and attachments of a parsed message.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Xml.XPath;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ValroLor
{
    // Talks to one mail server; an unencrypted connection is only allowed to this computer.

    abstract class MailConnection : IDisposable
    {
        protected TcpClient client;
        /// <summary>
        /// Starts as the socket's NetworkStream and is replaced by the SslStream once TLS is
        /// negotiated, so every read and write after that goes through TLS.
        /// </summary>
        protected Stream stream;
        protected readonly string host;
        protected readonly int timeout;
        protected readonly Func<bool> cancelled;
        /// <summary>
        /// While true, neither the timer nor ReadLine/WriteBytes act on the cancel callback;
        /// volatile because the timer thread reads it.
        /// </summary>
        protected volatile bool HoldCancel;
        /// <summary>
        /// Set only by the timer just before it closes the socket, so the exception mappers can
        /// tell a cancel from a dropped connection.
        /// </summary>
        volatile bool aborted;
        System.Threading.Timer watch;

        protected MailConnection(string host, int port, MailSecurity security, int timeoutMs, Func<bool> cancelled)
        {
            this.host = host;
            timeout = timeoutMs;
            this.cancelled = cancelled ?? (() => false);
            // The check runs before any socket is created, so a refused plain connection leaves
            // nothing to clean up.
            if (security == MailSecurity.None && !IsLoopback(host))
                throw new MailException(MailFailure.Setup, "Unencrypted mail connections are only allowed to this computer.", "");
            client = new TcpClient { ReceiveTimeout = timeoutMs, SendTimeout = timeoutMs };
            try
            {
                // The connect is asynchronous so it can be bounded by the same timeout as reads
                // and writes; a failed wait closes the client before throwing Timeout.
                IAsyncResult open = client.BeginConnect(host, port, null, null);
                if (!open.AsyncWaitHandle.WaitOne(timeoutMs)) { client.Close(); throw new MailException(MailFailure.Timeout, "No answer from " + host + ":" + port + ".", ""); }
                client.EndConnect(open);
            }
            catch (SocketException e) { client.Close(); throw new MailException(MailFailure.Network, "Cannot reach " + host + ":" + port + " (" + e.SocketErrorCode + ").", e); }
            stream = client.GetStream();
            // Ticks every 250 ms starting 250 ms after construction. Exceptions from the callback
            // or from Close are swallowed so a tick never takes down the timer thread.
            watch = new System.Threading.Timer(delegate  {
                try { if (!HoldCancel && this.cancelled()) { aborted = true; client.Close(); } }
                catch (Exception) { }
            }, null, 250, 250);
            // Only implicit TLS is handled here; the STARTTLS upgrade happens later in the
            // subclass after plain-text negotiation. If the handshake fails, Cleanup stops the
            // timer and closes the socket before the exception leaves the constructor.
            if (security == MailSecurity.Ssl)
                try { StartTls(); } catch { Cleanup(); throw; }
        }

        public static bool IsLoopback(string host)
        {
            IPAddress ip;
            return host == "localhost" || IPAddress.TryParse(host, out ip) && IPAddress.IsLoopback(ip);
        }
        protected void StartTls()
        {
            // Adds TLS 1.2 to the process-wide protocol setting; the call is ignored where the
            // runtime refuses it.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch (NotSupportedException) { }
            SslStream tls = new SslStream(stream, false);
            // No client certificates are offered and certificate revocation is checked. The server
            // name passed is the host the socket connected to.
            try { tls.AuthenticateAsClient(host, null, SslProtocols.Tls | SslProtocols.Tls12, true); }
            catch (AuthenticationException e) { throw new MailException(MailFailure.Security, "The secure connection to " + host + " failed: " + e.Message, e); }
            catch (IOException e) { if (aborted) throw new MailException(MailFailure.Cancelled, "Cancelled.", e); throw new MailException(MailFailure.Security, "The secure connection to " + host + " failed: " + e.Message, e); }
            stream = tls;
        }

        protected string ReadLine()
        {
            // Checked once before reading; a cancel that arrives mid-read surfaces through the
            // closed socket instead.
            if (!HoldCancel && cancelled()) throw new MailException(MailFailure.Cancelled, "Cancelled.", "");
            List<byte> line = new List<byte>();
            // The deadline is checked only between bytes. A single blocked ReadByte is bounded by
            // the socket's ReceiveTimeout, which surfaces as an IOException and is mapped by
            // Timeout.
            DateTime limit = DateTime.UtcNow.AddMilliseconds(timeout);
            try
            {
                for (; ; )
                {
                    if (DateTime.UtcNow > limit) throw new MailException(MailFailure.Timeout, host + " stopped answering.", "");
                    int b = stream.ReadByte();
                    if (b < 0) throw new MailException(MailFailure.Network, host + " closed the connection.", "");
                    if (b == 10) break;
                    // CR bytes are dropped wherever they appear and LF ends the line, so both "250
                    // OK\r\n" and "250 OK\n" give "250 OK".
                    if (b != 13) line.Add((byte)b);
                    // Caps a line at 65536 bytes so a server that never sends LF cannot grow the
                    // buffer without limit.
                    if (line.Count > 65536) throw new MailException(MailFailure.Network, host + " sent an over-long line.", "");
                }
            }
            catch (IOException e) { throw Timeout(e); }
            catch (ObjectDisposedException e) { throw Broken(e); }
            return Encoding.UTF8.GetString(line.ToArray());
        }
        protected void Write(string line) { WriteBytes(Encoding.UTF8.GetBytes(line + "\r\n")); }
        protected void WriteBytes(byte[] data)
        {
            if (!HoldCancel && cancelled()) throw new MailException(MailFailure.Cancelled, "Cancelled.", "");
            // Flushes after every write so a command reaches the server before the matching reply
            // is read.
            try { stream.Write(data, 0, data.Length); stream.Flush(); }
            catch (IOException e) { throw Timeout(e); }
            catch (ObjectDisposedException e) { throw Broken(e); }
        }

        // Reports why this connection stopped talking. Closing the socket on cancel makes every pending read fail,
        // so the cancel has to be named here or a pause reads as a server dying.
        MailException Broken(Exception e)
        {
            return aborted ? new MailException(MailFailure.Cancelled, "Cancelled.", e) : new MailException(MailFailure.Network, "The connection to " + host + " broke.", e);
        }
        MailException Timeout(IOException e)
        {
            // A cancel is checked first because closing the socket also produces IOException; only
            // an inner SocketException with TimedOut counts as a timeout, and anything else is a
            // broken connection.
            if (aborted) return new MailException(MailFailure.Cancelled, "Cancelled.", e);
            SocketException se = e.InnerException as SocketException;
            return se != null && se.SocketErrorCode == SocketError.TimedOut ? new MailException(MailFailure.Timeout, host + " stopped answering.", e) : new MailException(MailFailure.Network, "The connection to " + host + " broke: " + e.Message, e);
        }
        protected void Cleanup()
        {
            // Each step has its own try so a failure in one does not skip the rest. The timer is
            // stopped first so no later tick closes a socket that is already being torn down.
            try { if (watch != null) watch.Dispose(); } catch { }
            try { if (stream != null) stream.Dispose(); } catch { }
            try { if (client != null) client.Close(); } catch { }
        }
        public virtual void Dispose() { Cleanup(); }
    }

    // Logs in to the SMTP server and delivers one message. Speaks only enough ESMTP for that.

    sealed class SmtpSession : MailConnection
    {
        /// <summary>
        /// Filled by Hello from the EHLO reply and replaced on the second EHLO after STARTTLS, so
        /// Login sees what the server offers over the encrypted channel.
        /// </summary>
        List<string> capabilities = new List<string>();

        public SmtpSession(MailAccount account, string password, int timeoutMs, Func<bool> cancelled)
            : base(account.SmtpHost, account.SmtpPort, account.SmtpSecurity, timeoutMs, cancelled)
        {
            bool ok = false;
            try
            {
                // The server must greet with 220 before anything is sent.
                Expect(Reply(), 220, MailFailure.Refused);
                Hello();
                if (account.SmtpSecurity == MailSecurity.StartTls)
                {
                    if (!capabilities.Any(c => c.Equals("STARTTLS", StringComparison.OrdinalIgnoreCase)))
                        throw new MailException(MailFailure.Security, host + " does not offer STARTTLS on port " + account.SmtpPort + ".", "");
                    // After the upgrade EHLO is sent again because servers may advertise different
                    // extensions, AUTH among them, once the channel is encrypted.
                    Write("STARTTLS"); Expect(Reply(), 220, MailFailure.Security); StartTls(); Hello();
                }
                Login(account.Login, password ?? "");
                ok = true;
            }
            finally { if (!ok) Dispose(); }
        }

        void Hello()
        {
            string name = "[127.0.0.1]";
            // The EHLO name is the bracketed local IPv4 address; for IPv6 or when the endpoint is
            // unavailable it falls back to the loopback literal.
            try { IPEndPoint ip = client.Client.LocalEndPoint as IPEndPoint; if (ip != null && ip.AddressFamily == AddressFamily.InterNetwork) name = "[" + ip.Address + "]"; } catch { }
            Write("EHLO " + name);
            SmtpReply r = Reply();
            Expect(r, 250, MailFailure.Refused);
            // Drops the first line, the greeting, and the 4-character code prefix of the rest, so
            // "250-AUTH PLAIN LOGIN" becomes "AUTH PLAIN LOGIN".
            capabilities = r.Lines.Skip(1).Select(l => l.Length > 4 ? l.Substring(4).Trim() : "").ToList();
        }
        // Prefers PLAIN. LOGIN is the fallback for servers that do not offer it.
        void Login(string user, string password)
        {
            string mechs = capabilities.FirstOrDefault(c => c.StartsWith("AUTH", StringComparison.OrdinalIgnoreCase)) ?? "";
            // Accepts both "AUTH PLAIN LOGIN" and "AUTH=PLAIN LOGIN"; the '=' is turned into a
            // space and the AUTH token is skipped, giving ["PLAIN","LOGIN"].
            List<string> which = mechs.Replace('=', ' ').Split(' ').Skip(1).Select(m => m.ToUpperInvariant()).ToList();
            // PLAIN is also tried when no AUTH line was advertised at all; LOGIN is used only when
            // it is listed and PLAIN is not.
            if (which.Contains("PLAIN") || !which.Contains("LOGIN"))
            {
                // The PLAIN payload is an empty authorization identity, the user and the password,
                // separated by NUL bytes and sent in one base64 line.
                Write("AUTH PLAIN " + Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + user + "\0" + password)));
                Expect(Reply(), 235, MailFailure.Login);
            }
            else
            {
                // LOGIN is a three-step exchange: each 334 prompt must come back before the next
                // base64 value is sent.
                Write("AUTH LOGIN"); Expect(Reply(), 334, MailFailure.Login);
                Write(Convert.ToBase64String(Encoding.UTF8.GetBytes(user))); Expect(Reply(), 334, MailFailure.Login);
                Write(Convert.ToBase64String(Encoding.UTF8.GetBytes(password))); Expect(Reply(), 235, MailFailure.Login);
            }
        }
        public void Send(string from, string to, byte[] message)
        {
            // Line breaks are stripped from both addresses so a value cannot end the command early
            // and inject another one.
            Write("MAIL FROM:<" + SingleLine(from.Trim()) + ">");
            Expect(Reply(), 250, MailFailure.Refused);
            Write("RCPT TO:<" + SingleLine(to.Trim()) + ">");
            SmtpReply rcpt = Reply();
            // 251 means the server accepted the recipient and will forward it, so it counts as
            // accepted like 250.
            if (rcpt.Code != 250 && rcpt.Code != 251)
            {
                // Nothing is delivered, so the open MAIL FROM transaction is closed before reporting.
                // Left open, the next command answers 503 and a live connection stops being reusable.
                Reset();
                throw new MailException(SendingLimit(rcpt.Code, rcpt.Text) ? MailFailure.Refused : MailFailure.Recipient, "The server refused " + to + ".", rcpt.Text);
            }
            Write("DATA"); Expect(Reply(), 354, MailFailure.Refused);
            byte[] stuffed = DotStuffed(message);
            WriteBytes(stuffed);
            // From here on the message has been handed over. Cancel is held off so the timer
            // cannot close the socket while the final reply is awaited.
            HoldCancel = true;
            try
            {
                // Any failure reading the final reply, a timeout included, is reported as
                // Uncertain because the server may already have queued the message.
                SmtpReply r; try { r = Reply(); } catch (MailException e) { throw new MailException(MailFailure.Uncertain, host + " did not confirm the message; it may have been delivered.", e); }
                if (r.Code == 552) throw new MailException(MailFailure.Size, "The message is too large for " + host + ".", r.Text);
                Expect(r, 250, MailFailure.Refused);
            }
            finally { HoldCancel = false; }
        }
        static string SingleLine(string s) { return s.Replace("\r", "").Replace("\n", ""); }

        // True when a server refusing a recipient means the quota is spent, not that the recipient was bad.
        public static bool SendingLimit(int code, string text)
        {
            // Addresses, with or without angle brackets, are blanked first so words inside them,
            // such as "spam" in a local part, cannot match the keyword test below.
            string t = Regex.Replace((text ?? "").ToLowerInvariant(), @"<?[^\s<>@]+@[^\s<>]+>?", " ");
            // RFC 3463 class.subject.detail: address problems (x.1.x) and a full mailbox (x.2.2) are not sending limits.
            Match en = Regex.Match(t, @"\b([245])\.(\d{1,3})\.(\d{1,3})\b");
            // Example: "550 5.1.1 unknown user" gives subject 1, so false; "452 4.2.2 mailbox
            // full" gives false even though the code starts with 4.
            if (en.Success && (en.Groups[2].Value == "1" || en.Groups[2].Value == "2" && en.Groups[3].Value == "2")) return false;
            // Any 4xx code not excluded above is treated as a temporary limit, for example 451
            // with no enhanced code.
            if (code / 100 == 4) return true;
            if (en.Success && (en.Groups[2].Value == "4" || en.Groups[2].Value == "7")) return true;
            // Last resort for 5xx replies without a 4.x or 7.x enhanced code, for example "550
            // daily limit exceeded" returns true.
            return Regex.IsMatch(t, @"\b(limit|limits|quota|rate limit|exceeded|too many|spam|policy|blocked|blacklisted|denied)\b");
        }
        /// <summary>
        /// Errors are swallowed so the caller still sees the recipient refusal rather than a failed
        /// reset.
        /// </summary>
        void Reset() { try { Write("RSET"); Reply(); } catch (MailException) { } }

        // Every line that starts with a full stop gets a second one, and the message is closed as one.
        // Bare CR and bare LF are made into CRLF.
        public static byte[] DotStuffed(byte[] message)
        {
            MemoryStream raw = new MemoryStream(message.Length + 64);
            bool atLineStart = true;
            for (int i = 0; i < message.Length; i++)
            {
                byte b = message[i];
                // An LF not preceded by CR gets a CR written before it, so "a\nb" comes out as
                // "a\r\nb".
                if (b == 10 && (i == 0 || message[i - 1] != 13)) raw.WriteByte(13);
                // Example: "a\n.b" becomes "a\r\n..b\r\n.\r\n", so the server cannot read the dot
                // line as the end of data.
                if (atLineStart && b == '.') raw.WriteByte((byte)'.');
                // A CR not followed by LF is completed to CRLF, so "x\ry" becomes "x\r\ny".
                if (b == 13 && (i + 1 >= message.Length || message[i + 1] != 10)) { raw.WriteByte(13); raw.WriteByte(10); atLineStart = true; continue; }
                raw.WriteByte(b);
                atLineStart = b == 10;
            }
            // The closing dot must start its own line, so a message not ending in a line break
            // gets one. An empty message becomes just ".\r\n".
            if (!atLineStart) { raw.WriteByte(13); raw.WriteByte(10); }
            raw.Write(new byte[] { (byte)'.', 13, 10 }, 0, 3);
            return raw.ToArray();
        }

        SmtpReply Reply()
        {
            SmtpReply r = new SmtpReply();
            string line;
            do
            {
                // Lines with "-" after the code are continuations. The loop stops at the first
                // line with anything else there, or a line of only three characters, and the code
                // kept is the last line's.
                line = ReadLine();
                r.Lines.Add(line);
                int code;
                // A line that does not start with three digits ends the session with Refused; the
                // raw line is kept as detail.
                if (line.Length < 3 || !int.TryParse(line.Substring(0, 3), out code)) throw new MailException(MailFailure.Refused, host + " sent an unexpected answer.", line);
                r.Code = code;
            } while (line.Length >= 4 && line[3] == '-');
            return r;
        }
        void Expect(SmtpReply reply, int code, MailFailure failure)
        {
            if (reply.Code == code) return;
            // 535 and 534 are how servers refuse AUTH. They count as a wrong login whatever stage it was checked at.
            if (failure == MailFailure.Login || reply.Code == 535 || reply.Code == 534) throw new MailException(MailFailure.Login, "The mailbox refused the e-mail address or password.", reply.Text);
            if (reply.Code == 421) throw new MailException(MailFailure.Refused, host + " is not accepting mail right now.", reply.Text);
            throw new MailException(failure, host + " answered " + reply.Code + ".", reply.Text);
        }

        /// <summary>
        /// Text joins every reply line with " | " so multi-line server explanations survive into
        /// the exception detail.
        /// </summary>
        sealed class SmtpReply { public int Code; public List<string> Lines = new List<string>(); public string Text { get { return string.Join(" | ", Lines.ToArray()); } } }

        public override void Dispose()
        {
            // Polite goodbye, but never let a worn-out connection hold up the caller.
            try { if (stream != null && client != null && client.Connected) { Write("QUIT"); ReadLine(); } } catch { }
            base.Dispose();
        }
    }

    // Logs in to the mailbox and files one message in the folder that means it was sent.

    sealed class ImapSession : MailConnection
    {
        /// <summary>
        /// Incremented before each use, so tags run k1, k2 and on; each command's tagged reply is
        /// matched against its own tag.
        /// </summary>
        int tag;

        public ImapSession(MailAccount account, string password, int timeoutMs, Func<bool> cancelled)
            : base(account.ImapHost, account.ImapPort, account.ImapSecurity, timeoutMs, cancelled)
        {
            bool ok = false;
            try
            {
                string hello = ReadLine();
                // A greeting other than an untagged OK is refused before any credentials are sent.
                if (!hello.StartsWith("* OK", StringComparison.OrdinalIgnoreCase)) throw new MailException(MailFailure.Refused, host + " is not accepting connections.", hello);
                string t = Next();
                Write(t + " AUTHENTICATE PLAIN");
                string step = ReadLine();
                // The server must answer with a "+" continuation before the credentials line is
                // sent.
                if (!step.StartsWith("+")) throw new MailException(MailFailure.Login, "The mailbox refused the login method.", step);
                // The same NUL-separated PLAIN payload as SMTP, sent as the response to the
                // continuation.
                Write(Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + account.Login + "\0" + (password ?? ""))));
                List<string> reply = Until(t);
                if (!Ok(reply, t)) throw new MailException(MailFailure.Login, "The mailbox refused the e-mail address or password.", reply.Last());
                ok = true;
            }
            finally { if (!ok) Dispose(); }
        }
        string Next() { return "k" + (++tag).ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Collects untagged lines until the line that starts with the tag and a space; that tagged
        /// line is always the last entry.
        /// </summary>
        List<string> Until(string t) { List<string> lines = new List<string>(); string line; do { line = ReadLine(); lines.Add(line); } while (!line.StartsWith(t + " ", StringComparison.Ordinal)); return lines; }
        /// <summary>
        /// Only the tagged line decides success, compared case-insensitively with "OK".
        /// </summary>
        static bool Ok(List<string> lines, string t) { return lines.Count > 0 && lines.Last().StartsWith(t + " OK", StringComparison.OrdinalIgnoreCase); }

        // No SPECIAL-USE attribute and no known folder name gives an empty name.
        public string FindSentFolder()
        {
            // LIST "" "*" gives every folder with its server-side flags. Those are what a name cannot tell us.
            string t = Next(); Write(t + " LIST \"\" \"*\"");
            List<string> lines = Until(t);
            List<KeyValuePair<string, string>> folders = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i];
                if (!line.StartsWith("* LIST ", StringComparison.OrdinalIgnoreCase)) continue;
                // For "* LIST (\HasNoChildren \Sent) "/" "Sent"" the flags substring still holds
                // the opening parenthesis, which the \Sent search ignores, and rest is the
                // delimiter and the name.
                int close = line.IndexOf(')');
                if (close < 0) continue;
                string flags = line.Substring(7, close - 7);
                string rest = line.Substring(close + 1).Trim();
                Match brace = Regex.Match(rest, @"\{(\d+)\}$");
                // A name sent as a {n} literal arrives as the next line from ReadLine, so the
                // index is advanced past it.
                string folder = brace.Success && i + 1 < lines.Count ? lines[++i] : LastAtom(rest);
                if (brace.Success)
                {
                    int want = int.Parse(brace.Groups[1].Value, CultureInfo.InvariantCulture);
                    // Trims the literal to its declared byte count; the count is compared against
                    // the string's character length.
                    if (folder.Length > want) folder = folder.Substring(0, want);
                }
                if (folder.Length > 0) folders.Add(new KeyValuePair<string, string>(flags, folder));
            }
            // RFC 6154 SPECIAL-USE: the server says which folder holds outgoing mail and the client never has to guess.
            KeyValuePair<string, string> marked = folders.FirstOrDefault(f => f.Key.IndexOf("\\Sent", StringComparison.OrdinalIgnoreCase) >= 0);
            // FirstOrDefault on a list of pairs returns a pair with a null Value when nothing
            // matched, which is what this test detects.
            if (marked.Value != null) return marked.Value;
            // Without SPECIAL-USE, the usual names for the sent folder in several languages.
            foreach (string usual in new[] { "Sent", "Sent Items", "Sent Messages", "INBOX.Sent", "INBOX/Sent", "Gesendete Objekte", "Gesendet", "Envoy&AOk-s", "&AMk-l&AOk-ments envoy&AOk-s", "Enviados", "Elementos enviados" })
            {
                // The names are compared as the server reports them, case-insensitively, in the
                // order listed, so "Sent" wins over "Sent Items".
                KeyValuePair<string, string> hit = folders.FirstOrDefault(f => string.Equals(f.Value, usual, StringComparison.OrdinalIgnoreCase));
                if (hit.Value != null) return hit.Value;
            }
            return "";
        }
        // Last thing on a LIST line when it is not a literal.
        static string LastAtom(string rest)
        {
            rest = rest.Trim();
            if (rest.EndsWith("\""))
            {
                // Searches back from just before the closing quote and steps over quotes preceded
                // by a backslash. "\"/\" \"Sent Items\"" gives Sent Items; a name without quotes
                // is the text after the last space.
                int q = rest.LastIndexOf('"', rest.Length - 2);
                while (q > 0 && rest[q - 1] == '\\') q = rest.LastIndexOf('"', q - 1);
                // Backslash escapes inside the quoted name are undone before it is returned.
                return q < 0 ? "" : rest.Substring(q + 1, rest.Length - q - 2).Replace("\\\"", "\"").Replace("\\\\", "\\");
            }
            int space = rest.LastIndexOf(' ');
            return space < 0 ? rest : rest.Substring(space + 1);
        }

        // Declares the octet count then waits for the server's go-ahead before the bytes move.
        public void Append(string folder, byte[] message)
        {
            string t = Next();
            // The {n} literal tells the server how many bytes follow, so the message can contain
            // any line without escaping. The copy is stored already marked \Seen.
            Write(t + " APPEND " + Quote(folder) + " (\\Seen) {" + message.Length.ToString(CultureInfo.InvariantCulture) + "}");
            string go = ReadLine();
            if (!go.StartsWith("+")) throw new MailException(MailFailure.Refused, "The mailbox did not accept the copy for " + folder + ".", go);
            // The trailing CRLF after the literal ends the APPEND command line.
            WriteBytes(message); WriteBytes(Encoding.ASCII.GetBytes("\r\n"));
            List<string> reply = Until(t);
            if (!Ok(reply, t)) throw new MailException(MailFailure.Refused, "The mailbox did not file the copy in " + folder + ".", reply.Last());
        }
        /// <summary>
        /// Backslashes are escaped before quotes so an escaped quote's backslash is not doubled
        /// again.
        /// </summary>
        static string Quote(string s) { return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""; }
        public override void Dispose()
        {
            // LOGOUT gets its own new tag; only one line is read and any failure is ignored before
            // the base cleanup runs.
            try { if (stream != null && client != null && client.Connected) { Write(Next() + " LOGOUT"); ReadLine(); } } catch { }
            base.Dispose();
        }
    }

    // Parts pulled out of an RFC822 message, in their readable form: a text body, the HTML part, and the files attached.
    public sealed class RfqMessageParts
    {
        /// <summary>
        /// Every field starts as an empty value rather than null.
        /// </summary>
        public string Subject = "";
        public string Text = "";
        public string Html = "";
        public List<MailAttachment> Files = new List<MailAttachment>();
        public RfqMessageParts() { }
    }
}
