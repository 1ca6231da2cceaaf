"""Stand-in for the user's mail server (RfqSender, SmtpSession and ImapSession in MailConnection.cs / RfqSender.cs; the
account form MainForm.RfqAccountForm.cs): SMTP over TLS, SMTP with STARTTLS and IMAP over TLS, on 127.0.0.1 with a
certificate for "localhost" (type localhost as the server). serve.py --port P puts them on P+1 (SMTP, SSL/TLS),
P+2 (SMTP, STARTTLS) and P+3 (IMAP); --port 0 picks free ports, which GET /mail/ tells.

Its start makes the certificate once (openssl) and has Mono trust it for this user (cert-sync --user). Mailboxes
and passwords are in data/mail/accounts.txt. Every message accepted over SMTP is kept as a file in
<state>/<login>/Outbox/, every IMAP APPEND in <state>/<login>/<folder>/ (state: $STANDIN_MAIL_DIR, else
~/.local/share/service-stand-ins/mail); GET /mail/messages?login=&folder= lists them with their headers.
Recipients in a domain that cannot exist (.invalid) are refused, as a server that looks them up would.
"""
import base64
import email.parser
import email.policy
import os
import re
import shutil
import socket
import ssl
import subprocess
import sys
import threading
import time

from serve import Reply, data_path

PREFIX = "mail"
STATE = os.environ.get("STANDIN_MAIL_DIR") or os.path.join(os.path.expanduser("~"), ".local", "share", "service-stand-ins", "mail")
FOLDERS = [("INBOX", ""), ("Sent", "\\Sent"), ("Drafts", "\\Drafts"), ("Trash", "\\Trash")]
ports = {}
counter = [0]
count_lock = threading.Lock()


def accounts():
    found = {}
    with open(data_path("mail", "accounts.txt"), encoding="utf-8") as f:
        for line in f:
            if line.strip() and not line.startswith("#"):
                login, password = line.rstrip("\n").split("\t")
                found[login.lower()] = password
    return found


def signed_in(login, password):
    return accounts().get((login or "").lower()) == password and password != ""


def keep(login, folder, data):
    path = os.path.join(STATE, login.lower(), folder)
    os.makedirs(path, exist_ok=True)
    with count_lock:
        counter[0] += 1
        name = "%d-%04d.eml" % (time.time() * 1000, counter[0])
    with open(os.path.join(path, name), "wb") as f:
        f.write(data)
    return name


def tls_context():
    cert, key = os.path.join(STATE, "localhost.crt"), os.path.join(STATE, "localhost.key")
    if not os.path.exists(cert):
        os.makedirs(STATE, exist_ok=True)
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650", "-subj", "/CN=localhost",
                        "-addext", "subjectAltName=DNS:localhost", "-keyout", key, "-out", cert],
                       check=True, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
    # Mono checks a server against its own trust store; the user's store takes the certificate.
    if shutil.which("cert-sync"):
        subprocess.run(["cert-sync", "--quiet", "--user", cert], check=False, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    return context


class Line:
    """A connection read line by line (CRLF), written in lines, and able to turn to TLS."""

    def __init__(self, conn):
        self.conn = conn
        self.file = conn.makefile("rb")

    def tls(self, context):
        self.conn = context.wrap_socket(self.conn, server_side=True)
        self.file = self.conn.makefile("rb")

    def read(self):
        line = self.file.readline(65537)
        if not line:
            raise EOFError
        return line.rstrip(b"\r\n").decode("utf-8", "replace")

    def say(self, *lines):
        self.conn.sendall("".join(l + "\r\n" for l in lines).encode("utf-8"))


def b64(text):
    return base64.b64decode(text.strip()).decode("utf-8")


def smtp(conn, context, implicit):
    line = Line(conn)
    if implicit:
        line.tls(context)
    secure, login, sender, recipients = implicit, None, None, []
    line.say("220 localhost ESMTP stand-in ready")
    while True:
        text = line.read()
        verb = text.split(" ", 1)[0].upper()
        arg = text[len(verb):].strip()
        if verb in ("EHLO", "HELO"):
            offers = ["250-localhost"] + ([] if secure else ["250-STARTTLS"]) + (["250-AUTH PLAIN LOGIN"] if secure else [])
            line.say(*offers, "250 8BITMIME")
        elif verb == "STARTTLS" and not secure:
            line.say("220 2.0.0 go ahead")
            line.tls(context)
            secure, login = True, None
        elif verb == "QUIT":
            line.say("221 2.0.0 bye")
            return
        elif verb in ("NOOP", "RSET"):
            sender, recipients = (None, []) if verb == "RSET" else (sender, recipients)
            line.say("250 2.0.0 ok")
        elif not secure:
            line.say("530 5.7.0 issue STARTTLS first")
        elif verb == "AUTH":
            mechanism, _, initial = arg.partition(" ")
            try:
                if mechanism.upper() == "PLAIN":
                    if not initial:
                        line.say("334 ")
                        initial = line.read()
                    _, user, password = b64(initial).split("\0")
                elif mechanism.upper() == "LOGIN":
                    line.say("334 VXNlcm5hbWU6")
                    user = b64(line.read())
                    line.say("334 UGFzc3dvcmQ6")
                    password = b64(line.read())
                else:
                    line.say("504 5.5.4 mechanism not offered")
                    continue
            except ValueError:
                line.say("501 5.5.2 cannot decode")
                continue
            if signed_in(user, password):
                login = user
                line.say("235 2.7.0 signed in")
            else:
                line.say("535 5.7.8 wrong login or password")
        elif login is None:
            line.say("530 5.7.0 authentication required")
        elif verb == "MAIL":
            sender, recipients = re.sub(r"(?i)^FROM:\s*", "", arg).strip("<>"), []
            line.say("250 2.1.0 ok")
        elif verb == "RCPT":
            to = re.sub(r"(?i)^TO:\s*", "", arg).strip("<>")
            if sender is None:
                line.say("503 5.5.1 MAIL first")
            elif not re.fullmatch(r"[^@\s]+@[^@\s]+\.[^@\s]+", to) or to.lower().endswith(".invalid"):
                line.say("550 5.1.2 %s: no such domain" % to)
            else:
                recipients.append(to)
                line.say("250 2.1.5 ok")
        elif verb == "DATA":
            if not recipients:
                line.say("503 5.5.1 RCPT first")
                continue
            line.say("354 end with <CRLF>.<CRLF>")
            data = []
            while True:
                part = line.read()
                if part == ".":
                    break
                data.append(part[1:] if part.startswith("..") else part)
            envelope = "X-Envelope-From: %s\r\nX-Envelope-To: %s\r\n" % (sender, ", ".join(recipients))
            name = keep(login, "Outbox", (envelope + "\r\n".join(data) + "\r\n").encode("utf-8"))
            sender, recipients = None, []
            line.say("250 2.0.0 queued as " + name)
        else:
            line.say("502 5.5.2 not implemented")


def imap_args(text):
    return [a[1:-1].replace('\\"', '"').replace("\\\\", "\\") if a.startswith('"') else a
            for a in re.findall(r'"(?:[^"\\]|\\.)*"|\([^)]*\)|\{\d+\}|\S+', text)]


def folders(login):
    names = [n for n, _ in FOLDERS]
    base = os.path.join(STATE, login.lower())
    if os.path.isdir(base):
        names += sorted(n for n in os.listdir(base) if n not in names and n != "Outbox")
    return names


def imap(conn, context):
    line = Line(conn)
    line.tls(context)
    login = None
    line.say("* OK [CAPABILITY IMAP4rev1 AUTH=PLAIN SPECIAL-USE] stand-in ready")
    while True:
        text = line.read()
        tag, _, rest = text.partition(" ")
        command, _, arg = rest.partition(" ")
        command = command.upper()
        if command == "CAPABILITY":
            line.say("* CAPABILITY IMAP4rev1 AUTH=PLAIN SPECIAL-USE", tag + " OK CAPABILITY completed")
        elif command == "NOOP":
            line.say(tag + " OK NOOP completed")
        elif command == "LOGOUT":
            line.say("* BYE logging out", tag + " OK LOGOUT completed")
            return
        elif command in ("AUTHENTICATE", "LOGIN"):
            try:
                if command == "LOGIN":
                    user, password = imap_args(arg)[:2]
                elif arg.upper().startswith("PLAIN"):
                    line.say("+ ")
                    _, user, password = b64(line.read()).split("\0")
                else:
                    line.say(tag + " NO mechanism not offered")
                    continue
            except ValueError:
                line.say(tag + " BAD cannot decode")
                continue
            if signed_in(user, password):
                login = user
                line.say(tag + " OK signed in")
            else:
                line.say(tag + " NO [AUTHENTICATIONFAILED] wrong login or password")
        elif login is None:
            line.say(tag + " NO sign in first")
        elif command == "LIST":
            flags = dict(FOLDERS)
            for name in folders(login):
                line.say('* LIST (\\HasNoChildren%s) "/" "%s"' % ((" " + flags[name]) if flags.get(name) else "", name))
            line.say(tag + " OK LIST completed")
        elif command == "APPEND":
            found = re.fullmatch(r'(.+?)\s+(?:\([^)]*\)\s+)?(?:"[^"]*"\s+)?\{(\d+)\}', arg)
            if not found:
                line.say(tag + " BAD APPEND needs a folder and a literal")
                continue
            folder = imap_args(found.group(1))[0]
            if folder not in folders(login):
                line.say(tag + " NO [TRYCREATE] no such folder")
                continue
            line.say("+ ready for the message")
            size = int(found.group(2))
            data = line.file.read(size)
            line.read()  # the CRLF that ends the command
            name = keep(login, folder, data)
            line.say(tag + " OK APPEND completed (" + name + ")")
        else:
            line.say(tag + " BAD command not known here")


def listen(port, serve, *args):
    server = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
    server.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    server.bind(("127.0.0.1", port))
    server.listen(16)

    def session(conn):
        conn.settimeout(120)
        try:
            serve(conn, *args)
        except (EOFError, OSError, ssl.SSLError):
            pass
        finally:
            conn.close()

    def accept():
        while True:
            conn, _ = server.accept()
            threading.Thread(target=session, args=(conn,), daemon=True).start()

    threading.Thread(target=accept, daemon=True).start()
    return server.getsockname()[1]


def start():
    base = 8470
    for i, a in enumerate(sys.argv):
        if a == "--port" and i + 1 < len(sys.argv):
            base = int(sys.argv[i + 1])
        elif a.startswith("--port="):
            base = int(a.split("=", 1)[1])
    try:
        context = tls_context()
    except (OSError, subprocess.CalledProcessError) as error:  # no openssl: the other services still run
        sys.stderr.write("mail stand-in not started: %s\n" % error)
        return
    step = (lambda n: base + n) if base else (lambda n: 0)
    ports["smtps"] = listen(step(1), smtp, context, True)
    ports["smtp"] = listen(step(2), smtp, context, False)
    ports["imaps"] = listen(step(3), imap, context)


def handle(req):
    if req.path in ("/", ""):
        return Reply(200, dict(ports, host="localhost", state=STATE))
    if req.path != "/messages":
        return Reply(404, {"error": "not found"})
    login = (req.arg("login") or "").lower()
    wanted = req.arg("folder")
    kept = []
    base = os.path.join(STATE, login)
    for folder in sorted(os.listdir(base)) if login and os.path.isdir(base) else []:
        if wanted and folder != wanted:
            continue
        for name in sorted(os.listdir(os.path.join(base, folder))):
            with open(os.path.join(base, folder, name), "rb") as f:
                head = email.parser.BytesHeaderParser(policy=email.policy.default).parse(f)
            kept.append({"folder": folder, "file": name, "from": head.get("From", ""), "to": head.get("To", ""),
                         "subject": str(head.get("Subject", "")), "envelopeTo": head.get("X-Envelope-To", "")})
    return Reply(200, {"login": login, "messages": kept})


start()
