// WebHost: stands in for IIS on this machine (Debian's xsp4 crashes on Mono 6.8; see /work/shared/STACK.md).
// Hosts an ASP.NET application folder in-process (ApplicationHost.CreateApplicationHost, virtual dir "/") and
// serves it with HttpListener on http://127.0.0.1:PORT/.   Usage: mono WebHost.exe <appPhysicalDir> <port>
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Threading;
using System.Web.Hosting;

namespace WebHost
{
    /// <summary>One application domain made by CreateApplicationHost. Mono 6.8 can abort the whole process when a
    /// domain unloads while a thread is inside a call into it, so calls go through a gate in native memory that the
    /// domain closes (Host's DomainUnload handler) before it goes: [0] state 0 open, 1 closing, 2 gone; [1] callers.</summary>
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
            if (!File.ReadAllText("/proc/self/cmdline").Contains("gshared") && !(Environment.GetEnvironmentVariable("MONO_ENV_OPTIONS") ?? "").Contains("gshared"))
                execv("/proc/self/exe", new[] { "mono", "-O=-gshared", typeof(Program).Assembly.Location, args[0], args[1], null });
            appDir = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar);
            // the new AppDomain loads this assembly from the app's bin/; any change there restarts the app
            string self = typeof(Program).Assembly.Location, bin = Path.Combine(appDir, "bin");
            string copy = Path.Combine(Directory.CreateDirectory(bin).FullName, Path.GetFileName(self));
            if (!File.Exists(copy) || !File.ReadAllBytes(copy).SequenceEqual(File.ReadAllBytes(self))) File.Copy(self, copy, true);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            try { CurrentGeneration(); } // start the application domain now rather than on the first request
            catch (Exception e) { Console.Error.WriteLine("WebHost: cannot create the application host: " + e); }
            Start(Watch);
            Console.WriteLine("Listening on http://127.0.0.1:" + port + "/ serving " + appDir);
            Console.Out.Flush();
            while (true)
            {
                try { var ctx = listener.GetContext(); Start(() => Accept(ctx)); }
                catch (Exception e) { Console.Error.WriteLine("WebHost: " + e.Message); Thread.Sleep(50); }
            }
        }

        /// <summary>Requests get threads of their own: pool threads that ran code of an unloading domain can carry
        /// its thread abort into the next work item.</summary>
        internal static void Start(ThreadStart work) { new Thread(work) { IsBackground = true }.Start(); }

        static Generation CurrentGeneration()
        {
            lock (hostLock)
            {
                if (current != null && !current.Retired) return current;
                var g = new Generation { Host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", appDir) };
                // the first sink unmarshalled in a domain loads its type: concurrent first calls can fail with TypeLoadException
                unsafe { g.Host.Init((long)g.Gate, new ResponseSink(null, null)); }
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

        static void Accept(HttpListenerContext ctx)
        {
            try
            {
                var rq = ctx.Request;
                var body = new MemoryStream();
                if (rq.HasEntityBody) rq.InputStream.CopyTo(body); // chunked bodies too: read all, then Content-Length
                var headers = new List<string>();
                foreach (string name in rq.Headers.AllKeys)
                    if (!name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase) && !name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                        headers.AddRange(new[] { name, string.Join(name.Equals("Cookie", StringComparison.OrdinalIgnoreCase) ? "; " : ", ", rq.Headers.GetValues(name)) });
                if (rq.HasEntityBody || rq.Headers["Content-Length"] != null)
                    headers.AddRange(new[] { "Content-Length", body.Length.ToString() });
                string raw = rq.RawUrl.StartsWith("/") ? rq.RawUrl : rq.Url.PathAndQuery; // absolute-form target
                int q = raw.IndexOf('?');
                var sink = new ResponseSink(ctx, new RequestData
                {
                    Verb = rq.HttpMethod, RawUrl = raw, Protocol = "HTTP/" + rq.ProtocolVersion.ToString(2),
                    Path = Uri.UnescapeDataString(q < 0 ? raw : raw.Substring(0, q)), Query = q < 0 ? "" : raw.Substring(q + 1),
                    Headers = headers.ToArray(), Body = body.ToArray(),
                    RemoteAddress = rq.RemoteEndPoint.Address.ToString(), RemotePort = rq.RemoteEndPoint.Port,
                    LocalAddress = rq.LocalEndPoint.Address.ToString(), LocalPort = rq.LocalEndPoint.Port,
                });
                Pending[sink] = true;
                Dispatch(sink);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("WebHost: " + e);
                try { ctx.Response.StatusCode = 500; ctx.Response.Close(); } catch (Exception) { }
            }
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

    /// <summary>The HttpListener response, reached from the application domain by the worker request.</summary>
    public sealed class ResponseSink : MarshalByRefObject
    {
        readonly HttpListenerContext ctx;
        public readonly RequestData Request;
        internal Generation Gen;
        int token, lastToken;
        bool started, done;

        internal ResponseSink(HttpListenerContext ctx, RequestData request) { this.ctx = ctx; Request = request; }
        public override object InitializeLifetimeService() { return null; } // disconnected explicitly in Finish

        internal int Assign(Generation g) { lock (this) { if (started || done) return -1; Gen = g; return token = ++lastToken; } }

        internal bool Release(Generation g)
        {
            lock (this) { if (Gen != g || started || done) return false; Gen = null; token = 0; return true; }
        }

        /// <summary>headers: name/value pairs, given with the first call only.</summary>
        public void Send(int tok, int status, string description, string[] headers, byte[] data, int count, bool final)
        {
            lock (this) if (tok == token && !done) try { Write(status, description, headers, data, count, final); } catch (Exception) { Finish(false); }
        }

        void Write(int status, string description, string[] headers, byte[] data, int count, bool final)
        {
            var r = ctx.Response;
            if (!started)
            {
                started = true;
                r.StatusCode = status;
                if (!string.IsNullOrEmpty(description)) r.StatusDescription = description;
                bool length = false;
                for (int i = 0; headers != null && i + 1 < headers.Length; i += 2)
                    switch (headers[i].ToLowerInvariant())
                    {
                        case "content-length": r.ContentLength64 = long.Parse(headers[i + 1]); length = true; break;
                        case "content-type": r.ContentType = headers[i + 1]; break;
                        case "transfer-encoding": case "connection": case "date": case "server": case "keep-alive": break;
                        default: r.Headers.Add(headers[i], headers[i + 1]); break;
                    }
                if (!length && status != 204 && status != 304 && status >= 200)
                {
                    if (final) r.ContentLength64 = count;
                    else if (ctx.Request.ProtocolVersion >= HttpVersion.Version11) r.SendChunked = true;
                    else r.KeepAlive = false;
                }
            }
            if (count > 0 && Request.Verb != "HEAD") r.OutputStream.Write(data, 0, count);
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
                if (!started) try { Write(200, "OK", null, null, 0, true); } catch (Exception) { }
                Finish(true);
            }
        }

        internal void Finish(bool ok, int status = 0)
        {
            lock (this)
            {
                if (done) return;
                done = true;
                try
                {
                    if (!ok && !started && status > 0) { ctx.Response.StatusCode = status; ctx.Response.ContentLength64 = 0; ok = true; }
                    if (ok) ctx.Response.Close(); else ctx.Response.Abort();
                }
                catch (Exception) { }
            }
            bool ignored;
            Program.Pending.TryRemove(this, out ignored);
            ThreadPool.QueueUserWorkItem(_ => { try { RemotingServices.Disconnect(this); } catch (Exception) { } });
        }
    }
}
