// WebHost (IIS stand-in), application-domain side: the cross-domain Host and the HttpWorkerRequest that
// carries one request read by Program.Serve into ASP.NET and its response back out through a ResponseSink.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using Microsoft.Win32.SafeHandles;

namespace WebHost
{
    /// <summary>
    /// RequestData carries one request by value into the application domain. Host runs each
    /// accepted request on its own background thread through HttpRuntime.ProcessRequest and counts
    /// requests in flight. It also reads a shared gate through a raw pointer, so Init must run
    /// before Process. WorkerRequest answers ASP.NET from the copied request and buffers the
    /// response. It hands the response to the ResponseSink in pieces, flushing whenever a file copy
    /// passes 1 MB, and ends it once through Finish. If HttpRuntime never asks for the verb,
    /// version or URI path, the finally block rejects the token so the request can be sent again.
    /// </summary>
    [Serializable]
    public sealed class RequestData
    {
        public string Verb, RawUrl, Path, Query, Protocol, RemoteAddress, LocalAddress;
        public string[] Headers; // name/value pairs
        public byte[] Body;
        public int RemotePort, LocalPort;
    }

    /// <summary>Lives in the application domain made by ApplicationHost.CreateApplicationHost.</summary>
    public sealed unsafe class Host : MarshalByRefObject
    {
        static readonly FieldInfo unloading = typeof(HttpRuntime).GetField("domainUnloading", BindingFlags.NonPublic | BindingFlags.Static);
        static int inflight;
        static int* gate;

        public override object InitializeLifetimeService() { return null; }

        public void Init(long gateAddress, ResponseSink warmUp)
        {
            gate = (int*)gateAddress;
            AppDomain.CurrentDomain.DomainUnload += Closing;
        }

        /// <summary>Before the domain goes (DomainUnload comes before Mono aborts its threads): shut the gate, wait
        /// until no host thread is inside and the requests in here are done (up to 30 s), then mark it gone.</summary>
        static void Closing(object sender, EventArgs e)
        {
            Interlocked.Exchange(ref gate[0], 1);
            for (int i = 0; i < 300 && (Volatile.Read(ref inflight) > 0 || Volatile.Read(ref gate[1]) > 0); i++) Thread.Sleep(100);
            Interlocked.Exchange(ref gate[0], 2);
        }

        /// <summary>Mono's HttpRuntime silently drops requests once the domain is unloading.</summary>
        static bool IsUnloading() { return gate[0] != 0 || unloading != null && (bool)unloading.GetValue(null); }

        public void Unload() { HttpRuntime.UnloadAppDomain(); }

        /// <summary>Runs the request on a new thread of this domain and returns at once.</summary>
        public bool Process(RequestData request, ResponseSink sink, int token)
        {
            if (IsUnloading()) return false;
            Interlocked.Increment(ref inflight);
            var wr = new WorkerRequest(request, sink, token);
            new Thread(() =>
            {
                try { if (!IsUnloading()) HttpRuntime.ProcessRequest(wr); }
                finally { if (!wr.Touched) { sink.Reject(token); Done(); } } // HttpRuntime dropped it: send it again
            }) { IsBackground = true }.Start();
            return true;
        }

        internal static void Done() { Interlocked.Decrement(ref inflight); }
    }

    sealed class WorkerRequest : SimpleWorkerRequest
    {
        readonly RequestData q;
        readonly ResponseSink sink;
        readonly int token;
        readonly string appDir = HttpRuntime.AppDomainAppPath.TrimEnd('/') + "/", path, filePath, pathInfo = "";
        readonly string[] known = new string[RequestHeaderMaximum];
        readonly List<string[]> unknown = new List<string[]>();
        readonly List<string> headers = new List<string>();
        readonly MemoryStream buffer = new MemoryStream();
        int status = 200;
        string statusText = "OK";
        bool headersSent, ended, finished;
        internal volatile bool Touched;

        public WorkerRequest(RequestData q, ResponseSink sink, int token)
            : base("/", HttpRuntime.AppDomainAppPath, q.Path.TrimStart('/'), q.Query, TextWriter.Null)
        {
            this.q = q; this.sink = sink; this.token = token;
            for (int i = 0; i + 1 < q.Headers.Length; i += 2)
            {
                int k = GetKnownRequestHeaderIndex(q.Headers[i]);
                if (k >= 0) known[k] = q.Headers[i + 1]; else unknown.Add(new[] { q.Headers[i], q.Headers[i + 1] });
            }
            path = filePath = q.Path; // a folder gets its default document, as in IIS
            string doc = q.Path.EndsWith("/") ? new[] { "Default.aspx", "default.aspx", "index.html", "Default.htm" }.FirstOrDefault(d => File.Exists(MapPath(q.Path + d))) : null;
            if (doc != null) path = filePath = q.Path + doc;
            // path info starts after the first segment that is an existing file (/Service.svc/mex, /x.ashx/y)
            for (int p = path.IndexOf('/', 1); p > 0; p = path.IndexOf('/', p + 1))
                if (File.Exists(MapPath(path.Substring(0, p)))) { filePath = path.Substring(0, p); pathInfo = path.Substring(p); break; }
        }

        // ---- request ----
        public override string GetHttpVerbName() { Touched = true; return q.Verb; }
        public override string GetHttpVersion() { Touched = true; return q.Protocol; }
        public override string GetProtocol() { return "http"; }
        /// <summary>
        /// Always false, and the HTTPS server variable is always off, whereas IIS reports a secure
        /// connection for requests that arrive over TLS.
        /// </summary>
        public override bool IsSecure() { return false; }
        public override string GetRawUrl() { return q.RawUrl; }
        public override string GetUriPath() { Touched = true; return path; }
        public override string GetQueryString() { return q.Query; }
        public override byte[] GetQueryStringRawBytes() { return Encoding.UTF8.GetBytes(q.Query); }
        public override string GetFilePath() { return filePath; }
        public override string GetFilePathTranslated() { return MapPath(filePath); }
        public override string GetPathInfo() { return pathInfo; }
        public override string GetAppPath() { return "/"; }
        public override string GetAppPathTranslated() { return appDir; }
        public override string GetRemoteAddress() { return q.RemoteAddress; }
        public override string GetRemoteName() { return q.RemoteAddress; }
        public override int GetRemotePort() { return q.RemotePort; }
        public override string GetLocalAddress() { return q.LocalAddress; }
        public override int GetLocalPort() { return q.LocalPort; }
        public override string GetServerName()
        {
            string host = known[HeaderHost];
            int c = host == null ? -1 : host.LastIndexOf(':');
            return string.IsNullOrEmpty(host) ? q.LocalAddress : c > 0 && host.IndexOf(']', c) < 0 ? host.Substring(0, c) : host;
        }

        public override string MapPath(string virtualPath)
        {
            string rel = (virtualPath ?? "").TrimStart('~').TrimStart('/');
            return System.IO.Path.Combine(appDir, rel.Replace('/', System.IO.Path.DirectorySeparatorChar));
        }

        public override string GetKnownRequestHeader(int index) { return known[index]; }
        public override string[][] GetUnknownRequestHeaders() { return unknown.ToArray(); }
        public override string GetUnknownRequestHeader(string name)
        {
            var h = unknown.Find(x => string.Equals(x[0], name, StringComparison.OrdinalIgnoreCase));
            return h == null ? null : h[1];
        }

        public override string GetServerVariable(string name)
        {
            switch (name)
            {
                case "GATEWAY_INTERFACE": return "CGI/1.1"; // otherwise Mono's HttpResponse chunk-encodes on its own
                case "SERVER_SOFTWARE": return "WebHost";
                case "SERVER_PROTOCOL": return q.Protocol;
                case "SERVER_NAME": return GetServerName();
                case "SERVER_PORT": return q.LocalPort.ToString();
                case "REMOTE_ADDR": case "REMOTE_HOST": return q.RemoteAddress;
                case "REMOTE_PORT": return q.RemotePort.ToString();
                case "LOCAL_ADDR": return q.LocalAddress;
                case "HTTPS": return "off";
                case "REQUEST_METHOD": return q.Verb;
                case "QUERY_STRING": return q.Query;
                case "URL": case "SCRIPT_NAME": return filePath;
                case "PATH_INFO": return path;
                case "PATH_TRANSLATED": return MapPath(path);
                case "APPL_PHYSICAL_PATH": return appDir;
                default: return null;
            }
        }

        // Program.Serve read the whole body (chunked ones too) and gave it a Content-Length
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        public override byte[] GetPreloadedEntityBody() { return q.Body.Length > 0 ? q.Body : null; }
        public override int GetPreloadedEntityBodyLength() { return q.Body.Length; }
        public override int GetTotalEntityBodyLength() { return q.Body.Length; }
        public override int GetPreloadedEntityBody(byte[] buffer, int offset)
        {
            Buffer.BlockCopy(q.Body, 0, buffer, offset, q.Body.Length);
            return q.Body.Length;
        }
        public override int ReadEntityBody(byte[] buffer, int size) { return 0; }
        public override int ReadEntityBody(byte[] buffer, int offset, int size) { return 0; }

        // ---- response ----
        public override void SendStatus(int statusCode, string statusDescription) { status = statusCode; statusText = statusDescription; }
        public override void SendKnownResponseHeader(int index, string value) { SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value); }
        public override void SendUnknownResponseHeader(string name, string value) { if (!headersSent) headers.AddRange(new[] { name, value }); }
        public override void SendCalculatedContentLength(int contentLength) { SendCalculatedContentLength((long)contentLength); }
        public override void SendCalculatedContentLength(long contentLength) { SendUnknownResponseHeader("Content-Length", contentLength.ToString()); }
        public override bool HeadersSent() { return headersSent; }
        /// <summary>
        /// Unlike IIS, which checks the client socket, this turns false only after a Send to the
        /// sink has thrown or the response has finished.
        /// </summary>
        public override bool IsClientConnected() { return !ended; }

        public override void SendResponseFromMemory(byte[] data, int length) { buffer.Write(data, 0, length); }
        public override void SendResponseFromMemory(IntPtr data, int length)
        {
            var bytes = new byte[length];
            Marshal.Copy(data, bytes, 0, length);
            buffer.Write(bytes, 0, length);
        }
        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (var f = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) CopyRange(f, offset, length);
        }
        public override void SendResponseFromFile(IntPtr handle, long offset, long length)
        {
            using (var f = new FileStream(new SafeFileHandle(handle, false), FileAccess.Read)) CopyRange(f, offset, length);
        }

        void CopyRange(FileStream f, long offset, long length)
        {
            if (length < 0) length = f.Length - offset;
            f.Seek(offset, SeekOrigin.Begin);
            var chunk = new byte[65536];
            for (int n; length > 0 && (n = f.Read(chunk, 0, (int)Math.Min(chunk.Length, length))) > 0; length -= n)
            {
                buffer.Write(chunk, 0, n);
                if (buffer.Length >= 1 << 20) Push(false); // stream big files instead of holding them
            }
        }

        void Push(bool final)
        {
            if (ended || (!final && buffer.Length == 0)) return;
            try { sink.Send(token, status, statusText, headersSent ? null : headers.ToArray(), buffer.ToArray(), (int)buffer.Length, final); }
            catch (Exception) { ended = true; } // listener side gone
            headersSent = true;
            buffer.SetLength(0);
        }

        public override void FlushResponse(bool finalFlush) { Push(finalFlush); }

        // the pipeline ends with EndOfRequest; Response.Close() and HttpRuntime's error pages call CloseConnection
        // (sometimes alone): both finish the response normally, so keep-alive goes on (no Abort)
        public override void EndOfRequest() { Finish(); }
        public override void CloseConnection() { Finish(); }

        void Finish()
        {
            if (finished) return;
            finished = true;
            Push(true);
            ended = true;
            try { sink.End(token); } catch (Exception) { }
            Host.Done();
        }
    }
}
