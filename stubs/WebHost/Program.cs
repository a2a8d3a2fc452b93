// WebHost: stands in for IIS on this machine (Debian's xsp4 crashes on Mono 6.8; see /work/shared/STACK.md).
// Hosts an ASP.NET application folder in-process (ApplicationHost.CreateApplicationHost, virtual dir "/") and
// serves it with HttpListener on http://127.0.0.1:PORT/.   Usage: mono WebHost.exe <appPhysicalDir> <port>
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Remoting;
using System.Threading;
using System.Web.Hosting;

namespace WebHost
{
    /// <summary>One application domain made by CreateApplicationHost. Retired: gets no new requests; Dead: unloaded.</summary>
    sealed class Generation { public Host Host; public volatile bool Retired, Dead; }

    /// <summary>Called from inside the application domain when it unloads (bin/ or Web.config changed).</summary>
    public sealed class UnloadNotifier : MarshalByRefObject
    {
        readonly Generation gen;
        internal UnloadNotifier(Generation g) { gen = g; }
        public override object InitializeLifetimeService() { return null; }
        public void Unloading() { ThreadPool.QueueUserWorkItem(_ => Program.Bury(gen)); }
    }

    static class Program
    {
        static string appDir;
        static readonly object hostLock = new object();
        static Generation current;
        static readonly List<Generation> living = new List<Generation>();
        internal static readonly ConcurrentDictionary<ResponseSink, bool> Pending = new ConcurrentDictionary<ResponseSink, bool>();
        static Timer watchdog;

        static int Main(string[] args)
        {
            int port;
            if (args.Length != 2 || !int.TryParse(args[1], out port) || !Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: mono WebHost.exe <appPhysicalDir> <port>");
                return 2;
            }
            appDir = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar);
            CopyHostAssembly();
            int workers, io;
            ThreadPool.GetMinThreads(out workers, out io);
            ThreadPool.SetMinThreads(Math.Max(workers, 32), Math.Max(io, 32));
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            try { CurrentGeneration(); } // start the application domain now rather than on the first request
            catch (Exception e) { Console.Error.WriteLine("WebHost: cannot create the application host: " + e); }
            if (Environment.GetEnvironmentVariable("WH_NODOG") == null) watchdog = new Timer(_ => CheckHosts(), null, 2000, 2000);
            Console.WriteLine("Listening on http://127.0.0.1:" + port + "/ serving " + appDir);
            Console.Out.Flush();
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception e) { Console.Error.WriteLine("WebHost: " + e.Message); Thread.Sleep(50); continue; }
                ThreadPool.QueueUserWorkItem(Accept, ctx);
            }
        }

        /// <summary>The new AppDomain loads this assembly from the app's bin/; rewrite it only when the bytes differ,
        /// since any change in bin/ restarts the application.</summary>
        static void CopyHostAssembly()
        {
            string self = typeof(Program).Assembly.Location;
            string bin = Path.Combine(appDir, "bin");
            Directory.CreateDirectory(bin);
            string target = Path.Combine(bin, Path.GetFileName(self));
            byte[] bytes = File.ReadAllBytes(self);
            if (!File.Exists(target) || !File.ReadAllBytes(target).SequenceEqual(bytes))
                File.WriteAllBytes(target, bytes);
        }

        static Generation CurrentGeneration()
        {
            lock (hostLock)
            {
                if (current != null && !current.Retired) return current;
                var g = new Generation { Host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", appDir) };
                if (Environment.GetEnvironmentVariable("WH_NOWATCH") == null) g.Host.Watch(new UnloadNotifier(g));
                living.Add(g);
                return current = g;
            }
        }

        internal static void Retire(Generation g)
        {
            g.Retired = true;
            lock (hostLock) if (current == g) current = null;
        }

        /// <summary>The domain is gone: requests that got no answer from it are sent again, started ones are cut.</summary>
        internal static void Bury(Generation g)
        {
            if (g.Dead) return;
            g.Dead = true;
            Retire(g);
            lock (hostLock) living.Remove(g);
            foreach (var s in Pending.Keys)
                if (s.Release(g)) ThreadPool.QueueUserWorkItem(_ => Dispatch(s));
                else if (s.Gen == g) s.Finish(false);
        }

        static void CheckHosts()
        {
            Generation[] gens;
            lock (hostLock) gens = living.ToArray();
            foreach (var g in gens)
            {
                try { if (g.Host.IsUnloading()) Retire(g); }
                catch (Exception) { Bury(g); }
            }
        }

        static void Accept(object state)
        {
            var ctx = (HttpListenerContext)state;
            try
            {
                var rq = ctx.Request;
                var body = new MemoryStream();
                if (rq.HasEntityBody) rq.InputStream.CopyTo(body); // chunked bodies too: read all, then Content-Length
                var names = new List<string>();
                var values = new List<string>();
                foreach (string name in rq.Headers.AllKeys)
                {
                    if (name.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) continue;
                    names.Add(name);
                    values.Add(string.Join(name.Equals("Cookie", StringComparison.OrdinalIgnoreCase) ? "; " : ", ",
                        rq.Headers.GetValues(name) ?? new string[0]));
                }
                if (rq.HasEntityBody || body.Length > 0 || rq.Headers["Content-Length"] != null)
                {
                    names.Add("Content-Length");
                    values.Add(body.Length.ToString());
                }
                string raw = rq.RawUrl;
                if (!raw.StartsWith("/")) raw = rq.Url.PathAndQuery; // absolute-form request target
                int q = raw.IndexOf('?');
                var data = new RequestData
                {
                    Verb = rq.HttpMethod,
                    RawUrl = raw,
                    Path = Uri.UnescapeDataString(q < 0 ? raw : raw.Substring(0, q)),
                    Query = q < 0 ? "" : raw.Substring(q + 1),
                    Protocol = "HTTP/" + rq.ProtocolVersion.Major + "." + rq.ProtocolVersion.Minor,
                    HeaderNames = names.ToArray(),
                    HeaderValues = values.ToArray(),
                    Body = body.ToArray(),
                    RemoteAddress = rq.RemoteEndPoint.Address.ToString(),
                    RemotePort = rq.RemoteEndPoint.Port,
                    LocalAddress = rq.LocalEndPoint.Address.ToString(),
                    LocalPort = rq.LocalEndPoint.Port,
                };
                var sink = new ResponseSink(ctx, data);
                Pending[sink] = true;
                Dispatch(sink);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("WebHost: " + e);
                try { ctx.Response.StatusCode = 500; ctx.Response.Close(); } catch (Exception) { }
            }
        }

        /// <summary>Hands the request to the current application domain; if that domain is unloading or gone,
        /// makes a new host and sends the request again.</summary>
        internal static void Dispatch(ResponseSink s)
        {
            for (int attempt = 0; attempt < 5; attempt++)
            {
                Generation g = null;
                try
                {
                    g = CurrentGeneration();
                    int token = s.Assign(g);
                    if (token < 0) return;
                    if (g.Host.Process(s.Request, s, token)) return;
                    Retire(g); // domain is unloading: it would drop the request
                }
                catch (Exception e)
                {
                    // an unloading domain aborts threads that were inside it, also after they came back out
                    bool retry = e is ThreadAbortException || e is AppDomainUnloadedException;
                    if (e is ThreadAbortException) Thread.ResetAbort();
                    if (g != null)
                        try { if (g.Host.IsUnloading()) { retry = true; Retire(g); } }
                        catch (Exception) { retry = true; Bury(g); }
                    if (!retry)
                    {
                        Console.Error.WriteLine("WebHost: " + e);
                        s.Finish(false, 500);
                        return;
                    }
                }
                if (!s.Release(g)) return; // answered already, or Bury sent it again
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

        internal int Assign(Generation g)
        {
            lock (this) { if (started || done) return -1; Gen = g; return token = ++lastToken; }
        }

        internal bool Release(Generation g)
        {
            lock (this) { if (Gen != g || started || done) return false; Gen = null; token = 0; return true; }
        }

        /// <summary>headers: name/value pairs, sent with the first call only.</summary>
        public void Send(int tok, int status, string description, string[] headers, byte[] data, int count, bool final)
        {
            lock (this)
            {
                if (tok != token || done) return;
                var r = ctx.Response;
                try
                {
                    if (!started)
                    {
                        started = true;
                        r.StatusCode = status;
                        if (!string.IsNullOrEmpty(description)) r.StatusDescription = description;
                        bool length = false;
                        for (int i = 0; headers != null && i + 1 < headers.Length; i += 2)
                        {
                            string name = headers[i], value = headers[i + 1];
                            switch (name.ToLowerInvariant())
                            {
                                case "content-length": long n; if (long.TryParse(value, out n)) { r.ContentLength64 = n; length = true; } break;
                                case "content-type": r.ContentType = value; break;
                                case "transfer-encoding": case "connection": case "date": case "server": case "keep-alive": break;
                                default: r.Headers.Add(name, value); break;
                            }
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
                catch (Exception) { Finish(false); } // client went away
            }
        }

        /// <summary>The domain was unloading when the request got its turn there: send it again elsewhere.</summary>
        public void Reject(int tok)
        {
            Generation g;
            lock (this) { if (tok != token) return; g = Gen; }
            Program.Retire(g);
            if (Release(g)) ThreadPool.QueueUserWorkItem(_ => Program.Dispatch(this));
        }

        public void End(int tok)
        {
            lock (this)
            {
                if (tok != token || done) return;
                if (!started) Send(tok, 200, "OK", null, null, 0, true);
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
