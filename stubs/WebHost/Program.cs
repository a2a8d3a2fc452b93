// WebHost: stands in for IIS on this machine (Debian's xsp4 crashes on Mono 6.8; see /work/shared/STACK.md).
// Hosts an ASP.NET application folder in-process (ApplicationHost.CreateApplicationHost, virtual dir "/") and
// serves it over HTTP/1.1 on http://127.0.0.1:PORT/.   Usage: mono WebHost.exe <appPhysicalDir> <port>
// It speaks HTTP itself on threads of its own instead of using HttpListener: when ASP.NET unloads its domain
// (bin/ or Web.config changed), Mono aborts a thread-pool thread and that abort can land in HttpListener's
// pool callbacks, which then loses requests or stops accepting connections altogether.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace WebHost
{
    /// <summary>One application domain made by CreateApplicationHost. Calls into it go through a gate in native
    /// memory that the domain closes before it unloads (Host.Closing), so that no listener thread is inside it then
    /// (Mono 6.8 may abort the process otherwise): [0] state 0 open, 1 closing, 2 gone; [1] callers inside.</summary>
    sealed unsafe class Generation
    {
        public Host Host;
        public readonly int* Gate = (int*)Marshal.AllocHGlobal(8);
        public volatile bool Retired, Dead;
        public Generation() { Gate[0] = Gate[1] = 0; }
        public bool Enter()
        {
            Interlocked.Increment(ref Gate[1]);
            if (Volatile.Read(ref Gate[0]) == 0) return true;
            Interlocked.Decrement(ref Gate[1]);
            return false;
        }
        public void Exit() { Interlocked.Decrement(ref Gate[1]); }
        public int State { get { return Volatile.Read(ref Gate[0]); } }
    }

    static class Program
    {
        static string appDir;
        static readonly object hostLock = new object();
        static Generation current;
        static readonly List<Generation> living = new List<Generation>();
        internal static readonly ConcurrentDictionary<ResponseSink, bool> Pending = new ConcurrentDictionary<ResponseSink, bool>();

        [DllImport("libc")] static extern int execv(string path, string[] argv);
        [DllImport("libc")] static extern int setsockopt(IntPtr socket, int level, int name, ref int value, int length);

        static int Main(string[] args)
        {
            int port;
            if (args.Length != 2 || !int.TryParse(args[1], out port) || !Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: mono WebHost.exe <appPhysicalDir> <port>");
                return 2;
            }
            // with Mono's shared generic code, the first WCF request in a domain made after one that used WCF was
            // unloaded crashes the process (SIGSEGV in a delegate BeginInvoke): start again without it (same process)
            var argv = File.ReadAllText("/proc/self/cmdline").TrimEnd('\0').Split('\0').ToList();
            if (!argv.Any(a => a.Contains("gshared")) && !(Environment.GetEnvironmentVariable("MONO_ENV_OPTIONS") ?? "").Contains("gshared"))
            {
                argv.InsertRange(1, new[] { "-O=-gshared" });
                argv.Add(null);
                execv("/proc/self/exe", argv.ToArray()); // returns only if it failed
            }
            appDir = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar);
            // the new AppDomain loads this assembly from the app's bin/; any change there restarts the app
            string self = typeof(Program).Assembly.Location, bin = Path.Combine(appDir, "bin");
            string copy = Path.Combine(Directory.CreateDirectory(bin).FullName, Path.GetFileName(self));
            if (!File.Exists(copy) || !File.ReadAllBytes(copy).SequenceEqual(File.ReadAllBytes(self))) File.Copy(self, copy, true);
            var server = new TcpListener(IPAddress.Loopback, port);
            int one = 1; // SO_REUSEADDR, to start again at once on a port with TIME_WAIT connections (Mono's
            setsockopt(server.Server.Handle, 1, 2, ref one, 4); // ReuseAddress also sets SO_REUSEPORT: two hosts on one port)
            try { server.Start(512); }
            catch (SocketException e) { Console.Error.WriteLine("WebHost: cannot listen on port " + port + ": " + e.Message); return 1; }
            try { CurrentGeneration(); } // start the application domain now rather than on the first request
            catch (Exception e) { Console.Error.WriteLine("WebHost: cannot create the application host: " + e); }
            Start(Watch);
            Console.WriteLine("Listening on http://127.0.0.1:" + port + "/ serving " + appDir);
            Console.Out.Flush();
            while (true)
            {
                try { var client = server.AcceptTcpClient(); Start(() => Serve(client)); }
                catch (Exception e) { Console.Error.WriteLine("WebHost: " + e.Message); Thread.Sleep(50); }
            }
        }

        /// <summary>Our threads never come from the shared pool (pool threads that ran code of an unloading domain
        /// carry its thread abort into their next work item).</summary>
        internal static void Start(ThreadStart work) { new Thread(work) { IsBackground = true }.Start(); }

        static Generation CurrentGeneration()
        {
            lock (hostLock)
            {
                if (current != null && !current.Retired) return current;
                var g = new Generation { Host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", appDir) };
                // the first sink unmarshalled in a domain loads its type: concurrent first calls can fail with TypeLoadException
                unsafe { g.Host.Init((long)g.Gate, new ResponseSink(null, null, false, false)); }
                // CreateApplicationHost empties $TMPDIR/<user>-temp-aspnet-0 unless this is set: only the first may,
                // later ones would delete assemblies that the domain still draining its requests uses
                Environment.SetEnvironmentVariable("MONO_ASPNET_NODELETE", "1");
                living.Add(g);
                return current = g;
            }
        }

        internal static void Retire(Generation g)
        {
            if (g == null) return;
            g.Retired = true;
            lock (hostLock) if (current == g) current = null;
        }

        /// <summary>Once a domain is gone, the requests it did not answer are sent again and the ones it had
        /// started are cut.</summary>
        static void Watch()
        {
            while (true)
            {
                Thread.Sleep(100);
                Generation[] gens;
                lock (hostLock) gens = living.ToArray();
                foreach (var g in gens)
                {
                    if (g.State == 0 && !g.Dead) continue;
                    Retire(g);
                    if (g.State != 2 && !g.Dead) continue;
                    lock (hostLock) living.Remove(g);
                    foreach (var s in Pending.Keys)
                        if (s.Release(g)) Start(() => Dispatch(s));
                        else if (s.Gen == g) s.Finish(false);
                }
            }
        }

        /// <summary>One connection: requests one after the other (keep-alive); each body is read whole (chunked
        /// ones too) and given a Content-Length, as ASP.NET wants.</summary>
        static void Serve(TcpClient client)
        {
            using (client)
                try
                {
                    client.NoDelay = true;
                    client.ReceiveTimeout = client.SendTimeout = 120000;
                    var output = client.GetStream();
                    var input = new BufferedStream(output, 65536);
                    while (true)
                    {
                        string line;
                        do line = ReadLine(input); while (line == "");
                        string[] first = line == null ? null : line.Split(' ');
                        if (first == null) return;
                        if (first.Length != 3 || !first[2].StartsWith("HTTP/1."))
                        {
                            output.Write(Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"), 0, 66);
                            return;
                        }
                        var headers = new List<string>();
                        long length = -1;
                        bool chunked = false;
                        for (string h; (h = ReadLine(input)) != ""; )
                        {
                            int c = h.IndexOf(':');
                            string name = h.Substring(0, Math.Max(c, 0)).Trim(), value = h.Substring(c + 1).Trim();
                            if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) { length = long.Parse(value); continue; }
                            if (name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase)) { chunked = value.ToLowerInvariant().Contains("chunked"); continue; }
                            int i = headers.FindIndex(x => x.Equals(name, StringComparison.OrdinalIgnoreCase));
                            if (i >= 0 && i % 2 == 0) headers[i + 1] += (name.Equals("Cookie", StringComparison.OrdinalIgnoreCase) ? "; " : ", ") + value;
                            else if (c > 0) headers.AddRange(new[] { name, value });
                        }
                        Func<string, string> header = n => { int i = headers.FindIndex(x => x.Equals(n, StringComparison.OrdinalIgnoreCase)); return i >= 0 && i % 2 == 0 ? headers[i + 1].ToLowerInvariant() : ""; };
                        if (header("Expect") == "100-continue") output.Write(Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"), 0, 25);
                        var body = new MemoryStream();
                        if (chunked)
                        {
                            for (long n; (n = Convert.ToInt64(ReadLine(input).Split(';')[0].Trim(), 16)) > 0; ReadLine(input)) Copy(input, body, n);
                            while (ReadLine(input) != "") { } // trailers
                        }
                        else if (length > 0) Copy(input, body, length);
                        if (chunked || length >= 0) headers.AddRange(new[] { "Content-Length", body.Length.ToString() });
                        bool http11 = first[2] == "HTTP/1.1";
                        bool keepAlive = http11 ? !header("Connection").Contains("close") : header("Connection").Contains("keep-alive");
                        string raw = first[1].StartsWith("/") ? first[1] : Uri.IsWellFormedUriString(first[1], UriKind.Absolute) ? new Uri(first[1]).PathAndQuery : "/";
                        int q = raw.IndexOf('?');
                        IPEndPoint remote = (IPEndPoint)client.Client.RemoteEndPoint, local = (IPEndPoint)client.Client.LocalEndPoint;
                        var sink = new ResponseSink(output, new RequestData
                        {
                            Verb = first[0], RawUrl = raw, Protocol = first[2],
                            Path = Uri.UnescapeDataString(q < 0 ? raw : raw.Substring(0, q)), Query = q < 0 ? "" : raw.Substring(q + 1),
                            Headers = headers.ToArray(), Body = body.ToArray(),
                            RemoteAddress = remote.Address.ToString(), RemotePort = remote.Port, LocalAddress = local.Address.ToString(), LocalPort = local.Port,
                        }, keepAlive, http11);
                        Pending[sink] = true;
                        Dispatch(sink);
                        if (!sink.WaitDone()) return;
                    }
                }
                catch (Exception) { } // client went away, idle timeout, or a request we cannot read
        }

        static string ReadLine(Stream input)
        {
            var line = new MemoryStream();
            for (int b; (b = input.ReadByte()) != '\n'; line.WriteByte((byte)b))
                if (b < 0 || line.Length > 65536) return line.Length == 0 && b < 0 ? (string)null : throw new IOException("bad line");
            return Encoding.UTF8.GetString(line.GetBuffer(), 0, (int)line.Length).TrimEnd('\r');
        }

        static void Copy(Stream input, Stream to, long count)
        {
            var buffer = new byte[65536];
            for (int n; count > 0; count -= n, to.Write(buffer, 0, n))
                if ((n = input.Read(buffer, 0, (int)Math.Min(buffer.Length, count))) <= 0) throw new IOException("body cut short");
        }

        /// <summary>Hands the request to the current domain; when that one is unloading (bin/ or Web.config changed),
        /// a new host is made and the request is sent there.</summary>
        internal static void Dispatch(ResponseSink s)
        {
            for (int attempt = 0; attempt < 10; attempt++)
            {
                Generation g = null;
                try
                {
                    g = CurrentGeneration();
                    int token = s.Assign(g);
                    if (token < 0) return;
                    if (g.Enter())
                        try { if (g.Host.Process(s.Request, s, token)) return; }
                        finally { g.Exit(); }
                }
                catch (Exception e)
                {
                    if (e is ThreadAbortException) Thread.ResetAbort();
                    Console.Error.WriteLine("WebHost: " + e);
                    if (e is AppDomainUnloadedException && g != null) g.Dead = true;
                    else if (g != null && g.Enter()) try { g.Host.Unload(); } catch (Exception) { } finally { g.Exit(); }
                }
                Retire(g);
                if (!s.Release(g)) return; // answered already, or sent again by Watch
            }
            s.Finish(false, 503);
        }
    }

    /// <summary>The response side of one request, called from the application domain by the worker request.</summary>
    public sealed class ResponseSink : MarshalByRefObject
    {
        readonly Stream output;
        readonly bool http11;
        readonly ManualResetEvent finished = new ManualResetEvent(false);
        public readonly RequestData Request;
        internal Generation Gen;
        int token, lastToken;
        bool keepAlive, chunked, started, done;

        internal ResponseSink(Stream output, RequestData request, bool keepAlive, bool http11)
        {
            this.output = output; Request = request; this.keepAlive = keepAlive; this.http11 = http11;
        }
        public override object InitializeLifetimeService() { return null; } // disconnected explicitly in Finish

        internal int Assign(Generation g) { lock (this) { if (started || done) return -1; Gen = g; return token = ++lastToken; } }

        internal bool Release(Generation g)
        {
            lock (this) { if (Gen != g || started || done) return false; Gen = null; token = 0; return true; }
        }

        /// <summary>Waits for the response; true when the connection can take another request.</summary>
        internal bool WaitDone() { finished.WaitOne(); return keepAlive; }

        /// <summary>headers: name/value pairs, given with the first call only.</summary>
        public void Send(int tok, int status, string description, string[] headers, byte[] data, int count, bool final)
        {
            lock (this) if (tok == token && !done) try { Write(status, description, headers, data, count, final); } catch (Exception) { Finish(false); }
        }

        void Write(int status, string description, string[] headers, byte[] data, int count, bool final)
        {
            bool head = Request.Verb == "HEAD", bodiless = status < 200 || status == 204 || status == 304;
            if (!started)
            {
                started = true;
                var text = new StringBuilder("HTTP/1.1 " + status + " " + (string.IsNullOrEmpty(description) ? HttpWorkerRequest.GetStatusDescription(status) : description) + "\r\n");
                bool length = false;
                for (int i = 0; headers != null && i + 1 < headers.Length; i += 2)
                {
                    switch (headers[i].ToLowerInvariant())
                    {
                        case "content-length": length = true; break;
                        case "transfer-encoding": case "connection": case "date": case "server": case "keep-alive": continue;
                    }
                    text.Append(headers[i]).Append(": ").Append(headers[i + 1]).Append("\r\n");
                }
                if (!length && !bodiless)
                {
                    if (final) text.Append("Content-Length: " + count + "\r\n");
                    else if (head) { }
                    else if (http11) { chunked = true; text.Append("Transfer-Encoding: chunked\r\n"); }
                    else keepAlive = false; // the end of the body is the end of the connection
                }
                text.Append("Date: " + DateTime.UtcNow.ToString("r") + "\r\nServer: WebHost\r\n");
                text.Append(!keepAlive ? "Connection: close\r\n" : http11 ? "" : "Connection: keep-alive\r\n");
                var bytes = Encoding.UTF8.GetBytes(text.Append("\r\n").ToString());
                output.Write(bytes, 0, bytes.Length);
            }
            if (count == 0 || head || bodiless) return;
            if (chunked) output.Write(Encoding.ASCII.GetBytes(count.ToString("x") + "\r\n"), 0, count.ToString("x").Length + 2);
            output.Write(data, 0, count);
            if (chunked) output.Write(new byte[] { 13, 10 }, 0, 2);
        }

        /// <summary>The domain was unloading when the request got its turn there: send it again.</summary>
        public void Reject(int tok)
        {
            Generation g;
            lock (this) { if (tok != token) return; g = Gen; }
            Program.Retire(g);
            if (Release(g)) Program.Start(() => Program.Dispatch(this));
        }

        public void End(int tok)
        {
            lock (this) if (tok == token && !done)
                {
                    try
                    {
                        if (!started) Write(200, "OK", null, null, 0, true);
                        if (chunked) output.Write(Encoding.ASCII.GetBytes("0\r\n\r\n"), 0, 5);
                        Finish(true);
                    }
                    catch (Exception) { Finish(false); }
                }
        }

        /// <summary>Ends the response; without ok the connection is closed (a response that was started is cut,
        /// one that was not gets the given status).</summary>
        internal void Finish(bool ok, int status = 0)
        {
            lock (this)
            {
                if (done) return;
                done = true;
                try
                {
                    if (!ok && !started && status > 0) Write(status, null, new[] { "Content-Length", "0" }, null, 0, true);
                    else if (!ok) keepAlive = false;
                    output.Flush();
                }
                catch (Exception) { keepAlive = false; }
            }
            bool ignored;
            Program.Pending.TryRemove(this, out ignored);
            finished.Set();
            ThreadPool.QueueUserWorkItem(_ => { try { RemotingServices.Disconnect(this); } catch (Exception) { } });
        }
    }
}
