// Stands in for the club's mail server (the SMTP servers named by the settings HostMail/HostMailPort and
// HostMailDeuda/HostMailDeudaPort), which cannot be had here. A small SMTP server on 127.0.0.1:PORT that speaks
// EHLO/HELO, STARTTLS, AUTH LOGIN/PLAIN, MAIL FROM, RCPT TO, DATA, RSET, NOOP, VRFY, QUIT and saves each message
// it receives as a .eml file (the message as sent, after two X-Envelope-* header lines) in an output folder.
//
// Usage: mono Smtp.exe <port> <outDir> <certificate.pfx> [user:password ...]
//   certificate.pfx: made by stubs/Smtp/cert.sh (no password). Without user:password pairs any user and password
//   are accepted (and AUTH is optional); with pairs only those are accepted and AUTH is required before MAIL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Smtp
{
    static class Program
    {
        internal static string OutDir;
        internal static X509Certificate2 Certificate;
        internal static Dictionary<string, string> Users = new Dictionary<string, string>(); // empty: any accepted
        static int counter;
        static readonly object logLock = new object();

        static int Main(string[] args)
        {
            int port;
            if (args.Length < 3 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: mono Smtp.exe <port> <outDir> <certificate.pfx> [user:password ...]");
                return 2;
            }
            OutDir = Path.GetFullPath(args[1]);
            Directory.CreateDirectory(OutDir);
            Certificate = new X509Certificate2(args[2], "", X509KeyStorageFlags.Exportable);
            if (!Certificate.HasPrivateKey)
            {
                Console.Error.WriteLine("Smtp: " + args[2] + " holds no private key");
                return 2;
            }
            foreach (var pair in args.Skip(3))
            {
                int i = pair.IndexOf(':');
                if (i <= 0) { Console.Error.WriteLine("Smtp: expected user:password, got " + pair); return 2; }
                Users[pair.Substring(0, i)] = pair.Substring(i + 1);
            }
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Log("listening on 127.0.0.1:" + port + ", certificate " + Certificate.Subject + ", saving messages to " + OutDir
                + (Users.Count == 0 ? ", any user/password accepted" : ", users: " + string.Join(", ", Users.Keys)));
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
            }
        }

        internal static void Log(string line)
        {
            lock (logLock)
            {
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " Smtp: " + line);
                Console.Out.Flush();
            }
        }

        /// <summary>Writes the message under a temporary name and renames it, so readers never see half a file.</summary>
        internal static string Save(byte[] message)
        {
            string name = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + Interlocked.Increment(ref counter).ToString("D4") + ".eml";
            string tmp = Path.Combine(OutDir, "." + name + ".tmp");
            File.WriteAllBytes(tmp, message);
            string path = Path.Combine(OutDir, name);
            File.Move(tmp, path);
            return path;
        }
    }

    /// <summary>Reads CRLF-terminated lines as bytes from a stream that can be swapped (after STARTTLS).</summary>
    sealed class LineReader
    {
        Stream stream;
        readonly byte[] buffer = new byte[16384];
        int start, end;

        public LineReader(Stream s) { stream = s; }

        public void Replace(Stream s) { stream = s; start = end = 0; }

        /// <summary>The next line without its CR LF, or null at the end of the stream.</summary>
        public byte[] ReadLine()
        {
            var line = new MemoryStream();
            while (true)
            {
                if (start == end)
                {
                    end = stream.Read(buffer, 0, buffer.Length);
                    start = 0;
                    if (end <= 0) { end = 0; return line.Length > 0 ? line.ToArray() : null; }
                }
                int lf = Array.IndexOf(buffer, (byte)'\n', start, end - start);
                if (lf < 0) { line.Write(buffer, start, end - start); start = end; continue; }
                line.Write(buffer, start, lf - start);
                start = lf + 1;
                var bytes = line.ToArray();
                if (bytes.Length > 0 && bytes[bytes.Length - 1] == '\r') Array.Resize(ref bytes, bytes.Length - 1);
                return bytes;
            }
        }
    }

    sealed class Session
    {
        readonly TcpClient client;
        Stream stream;
        LineReader reader;
        bool tls, authenticated;
        string helo, user, from;
        readonly List<string> recipients = new List<string>();
        readonly string peer;

        public Session(TcpClient c) { client = c; peer = c.Client.RemoteEndPoint.ToString(); }

        void Reply(string text)
        {
            var bytes = Encoding.ASCII.GetBytes(text + "\r\n");
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        string ReadLine()
        {
            var bytes = reader.ReadLine();
            return bytes == null ? null : Encoding.UTF8.GetString(bytes);
        }

        static string B64(string s)
        {
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(s.Trim())); }
            catch (FormatException) { return null; }
        }

        bool CheckUser(string u, string p)
        {
            if (u == null || p == null) return false;
            if (Program.Users.Count == 0) return true;
            string expected;
            return Program.Users.TryGetValue(u, out expected) && expected == p;
        }

        static string Address(string arg)
        {
            // "FROM:<a@b> SIZE=123" -> a@b
            int colon = arg.IndexOf(':');
            string rest = colon < 0 ? arg : arg.Substring(colon + 1).Trim();
            int lt = rest.IndexOf('<'), gt = rest.IndexOf('>');
            if (lt >= 0 && gt > lt) return rest.Substring(lt + 1, gt - lt - 1);
            int sp = rest.IndexOf(' ');
            return sp < 0 ? rest : rest.Substring(0, sp);
        }

        public void Run()
        {
            try
            {
                using (client)
                {
                    stream = client.GetStream();
                    reader = new LineReader(stream);
                    Reply("220 127.0.0.1 ESMTP club mail stand-in ready");
                    string line;
                    while ((line = ReadLine()) != null)
                        if (!Command(line)) break;
                }
            }
            catch (Exception e)
            {
                Program.Log(peer + ": connection ended: " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>Handles one command line; false ends the session.</summary>
        bool Command(string line)
        {
            int sp = line.IndexOf(' ');
            string verb = (sp < 0 ? line : line.Substring(0, sp)).ToUpperInvariant();
            string arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            switch (verb)
            {
                case "EHLO":
                    helo = arg;
                    Reply("250-127.0.0.1 hello " + arg);
                    // The SIZE limit is only advertised here: a SIZE= parameter on MAIL FROM is
                    // dropped by Address, and DATA takes a message of any length, whereas the SMTP
                    // SIZE extension lets a server refuse mail declared or sent larger than its
                    // limit.
                    Reply("250-SIZE 104857600");
                    Reply("250-8BITMIME");
                    if (!tls) Reply("250-STARTTLS");
                    else Reply("250-AUTH LOGIN PLAIN");
                    Reply("250 HELP");
                    return true;
                case "HELO":
                    helo = arg;
                    Reply("250 127.0.0.1 hello " + arg);
                    return true;
                case "STARTTLS":
                    if (tls) { Reply("503 TLS already started"); return true; }
                    Reply("220 Ready to start TLS");
                    var ssl = new SslStream(client.GetStream(), false);
                    ssl.AuthenticateAsServer(Program.Certificate, false, SslProtocols.Tls12 | SslProtocols.Tls11 | SslProtocols.Tls, false);
                    stream = ssl;
                    reader.Replace(ssl);
                    tls = true;
                    helo = null; authenticated = false; user = null; Reset(); // RFC 3207: start over
                    Program.Log(peer + ": TLS started (" + ssl.SslProtocol + ")");
                    return true;
                case "AUTH":
                    Auth(arg);
                    return true;
                case "MAIL":
                    if (Program.Users.Count > 0 && !authenticated) { Reply("530 5.7.0 Authentication required"); return true; }
                    Reset();
                    from = Address(arg);
                    Reply("250 2.1.0 Ok");
                    return true;
                case "RCPT":
                    if (from == null) { Reply("503 5.5.1 MAIL first"); return true; }
                    // Every recipient is accepted without checking that the mailbox exists, so a
                    // mistyped address still gets 250 here, where a real mail server could refuse
                    // it with a 5xx reply.
                    recipients.Add(Address(arg));
                    Reply("250 2.1.5 Ok");
                    return true;
                case "DATA":
                    if (from == null || recipients.Count == 0) { Reply("503 5.5.1 MAIL and RCPT first"); return true; }
                    Reply("354 End data with <CR><LF>.<CR><LF>");
                    return Data();
                case "RSET":
                    Reset();
                    Reply("250 2.0.0 Ok");
                    return true;
                case "NOOP":
                    Reply("250 2.0.0 Ok");
                    return true;
                case "VRFY":
                    Reply("252 2.1.5 Cannot verify, will accept");
                    return true;
                case "QUIT":
                    Reply("221 2.0.0 Bye");
                    return false;
                default:
                    Reply("502 5.5.2 Command not implemented");
                    return true;
            }
        }

        void Reset() { from = null; recipients.Clear(); }

        void Auth(string arg)
        {
            if (authenticated) { Reply("503 5.5.1 Already authenticated"); return; }
            var parts = arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string mech = parts.Length > 0 ? parts[0].ToUpperInvariant() : "";
            string u = null, p = null;
            if (mech == "LOGIN")
            {
                if (parts.Length > 1) u = B64(parts[1]);
                else { Reply("334 " + Convert.ToBase64String(Encoding.ASCII.GetBytes("Username:"))); u = B64(ReadLine() ?? ""); }
                Reply("334 " + Convert.ToBase64String(Encoding.ASCII.GetBytes("Password:")));
                p = B64(ReadLine() ?? "");
            }
            else if (mech == "PLAIN")
            {
                string data;
                if (parts.Length > 1) data = parts[1];
                else { Reply("334 "); data = ReadLine() ?? ""; }
                var decoded = B64(data);
                var fields = decoded == null ? new string[0] : decoded.Split('\0'); // authzid \0 authcid \0 password
                if (fields.Length == 3) { u = fields[1]; p = fields[2]; }
            }
            else
            {
                Reply("504 5.5.4 Unrecognized authentication type");
                return;
            }
            if (CheckUser(u, p))
            {
                authenticated = true;
                user = u;
                Program.Log(peer + ": AUTH " + mech + " as " + u);
                Reply("235 2.7.0 Authentication successful");
            }
            else
            {
                Program.Log(peer + ": AUTH " + mech + " refused for " + (u ?? "(unreadable)"));
                Reply("535 5.7.8 Authentication credentials invalid");
            }
        }

        bool Data()
        {
            var message = new MemoryStream();
            var header = Encoding.UTF8.GetBytes("X-Envelope-From: <" + from + ">\r\nX-Envelope-To: "
                + string.Join(", ", recipients.Select(r => "<" + r + ">")) + "\r\n");
            message.Write(header, 0, header.Length);
            while (true)
            {
                var line = reader.ReadLine();
                if (line == null) return false; // connection lost in the middle: nothing is saved
                if (line.Length == 1 && line[0] == '.') break;
                int skip = line.Length > 0 && line[0] == '.' ? 1 : 0; // dot-unstuffing
                message.Write(line, skip, line.Length - skip);
                message.WriteByte((byte)'\r');
                message.WriteByte((byte)'\n');
            }
            string path = Program.Save(message.ToArray());
            Program.Log(peer + ": message from <" + from + "> to " + string.Join(", ", recipients)
                + (user != null ? " (user " + user + ")" : "") + (tls ? " over TLS" : "") + " saved as " + path);
            Reply("250 2.0.0 Ok: queued as " + Path.GetFileNameWithoutExtension(path));
            Reset();
            return true;
        }
    }
}
