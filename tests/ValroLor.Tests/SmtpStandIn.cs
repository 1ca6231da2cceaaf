using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ValroLor.Tests
{
    // A tiny SMTP server on 127.0.0.1 for the mail tests: no encryption (the program allows that only
    // for this computer), AUTH PLAIN with one password, and recipients starting "unknown" refused.
    // Every message it accepts is kept, with the login it came under.
    sealed class SmtpStandIn : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly Thread thread;
        readonly string password;
        internal readonly List<string> Messages = new List<string>();
        internal readonly List<string> Logins = new List<string>();
        internal int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        internal SmtpStandIn(string password)
        {
            this.password = password;
            listener.Start();
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        void Serve()
        {
            try
            {
                for (; ; )
                    using (TcpClient client = listener.AcceptTcpClient())
                        try { Session(client.GetStream()); } catch (IOException) { }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        void Session(NetworkStream stream)
        {
            var reader = new StreamReader(stream, Encoding.UTF8);
            Action<string> say = line => { byte[] b = Encoding.UTF8.GetBytes(line + "\r\n"); stream.Write(b, 0, b.Length); };
            say("220 standin ESMTP");
            string user = null;
            for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
            {
                string verb = line.Split(' ')[0].ToUpperInvariant();
                if (verb == "EHLO") { say("250-standin"); say("250 AUTH PLAIN LOGIN"); }
                else if (verb == "AUTH")
                {
                    string[] parts = Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(11))).Split('\0');
                    if (parts.Length == 3 && parts[2] == password) { user = parts[1]; say("235 ok"); }
                    else say("535 bad credentials");
                }
                else if (user == null && verb != "QUIT" && verb != "RSET") say("530 authentication required");
                else if (verb == "MAIL" || verb == "RSET") say("250 ok");
                else if (verb == "RCPT") say(line.IndexOf("<unknown", StringComparison.OrdinalIgnoreCase) >= 0 ? "550 5.1.1 no such user" : "250 ok");
                else if (verb == "DATA")
                {
                    say("354 go ahead");
                    var data = new StringBuilder();
                    for (string d = reader.ReadLine(); d != null && d != "."; d = reader.ReadLine()) data.Append(d).Append("\r\n");
                    lock (Messages) { Messages.Add(data.ToString()); Logins.Add(user); }
                    say("250 queued");
                }
                else if (verb == "QUIT") { say("221 bye"); return; }
                else say("502 not implemented");
            }
        }

        public void Dispose()
        {
            listener.Stop();
            thread.Join(2000);
        }
    }
}
