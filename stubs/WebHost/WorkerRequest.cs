// WebHost (IIS stand-in), application-domain side: the cross-domain Host and the HttpWorkerRequest that
// carries one HttpListener request into ASP.NET and its response back out through a ResponseSink.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using Microsoft.Win32.SafeHandles;

namespace WebHost
{
    [Serializable]
    public sealed class RequestData
    {
        public string Verb, RawUrl, Path, Query, Protocol, RemoteAddress, LocalAddress;
        public string[] HeaderNames, HeaderValues;
        public byte[] Body;
        public int RemotePort, LocalPort;
    }

    /// <summary>Lives in the application domain made by ApplicationHost.CreateApplicationHost.</summary>
    public sealed class Host : MarshalByRefObject
    {
        static readonly FieldInfo unloading = typeof(HttpRuntime).GetField("domainUnloading", BindingFlags.NonPublic | BindingFlags.Static);

        public override object InitializeLifetimeService() { return null; }

        /// <summary>Mono's HttpRuntime silently drops requests once the domain is unloading.</summary>
        public bool IsUnloading() { return unloading != null && (bool)unloading.GetValue(null); }

        public void Watch(UnloadNotifier notifier)
        {
            AppDomain.CurrentDomain.DomainUnload += (s, e) => { try { notifier.Unloading(); } catch (Exception) { } };
        }

        /// <summary>Runs the request on a thread of this domain's pool and returns at once, so that listener threads
        /// are not inside the domain when it unloads.</summary>
        public bool Process(RequestData request, ResponseSink sink, int token)
        {
            if (IsUnloading()) return false;
            var wr = new WorkerRequest(request, sink, token);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                if (IsUnloading()) sink.Reject(token); // HttpRuntime would drop it silently
                else HttpRuntime.ProcessRequest(wr);
            });
            return true;
        }
    }

    sealed class WorkerRequest : SimpleWorkerRequest
    {
        readonly RequestData q;
        readonly ResponseSink sink;
        readonly int token;
        readonly string appDir, filePath, pathInfo = "";
        readonly string[] known = new string[RequestHeaderMaximum];
        readonly List<string[]> unknown = new List<string[]>();
        int status = 200;
        string statusText = "OK";
        readonly List<string> headers = new List<string>();
        readonly MemoryStream buffer = new MemoryStream();
        bool headersSent, ended;

        public WorkerRequest(RequestData q, ResponseSink sink, int token)
            : base("/", HttpRuntime.AppDomainAppPath, q.Path.TrimStart('/'), q.Query, TextWriter.Null)
        {
            this.q = q; this.sink = sink; this.token = token;
            appDir = HttpRuntime.AppDomainAppPath.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            for (int i = 0; i < q.HeaderNames.Length; i++)
            {
                int k = GetKnownRequestHeaderIndex(q.HeaderNames[i]);
                if (k >= 0) known[k] = q.HeaderValues[i];
                else unknown.Add(new[] { q.HeaderNames[i], q.HeaderValues[i] });
            }
            // path info starts after the first segment that is an existing file (/Service.svc/mex, /x.ashx/y)
            filePath = q.Path;
            for (int p = q.Path.IndexOf('/', 1); p > 0; p = q.Path.IndexOf('/', p + 1))
                if (File.Exists(MapPath(q.Path.Substring(0, p)))) { filePath = q.Path.Substring(0, p); pathInfo = q.Path.Substring(p); break; }
        }

        // ---- request ----
        public override string GetHttpVerbName() { return q.Verb; }
        public override string GetHttpVersion() { return q.Protocol; }
        public override string GetProtocol() { return "http"; }
        public override bool IsSecure() { return false; }
        public override string GetRawUrl() { return q.RawUrl; }
        public override string GetUriPath() { return q.Path; }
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
            if (string.IsNullOrEmpty(host)) return q.LocalAddress;
            int c = host.LastIndexOf(':');
            return c > 0 && host.IndexOf(']', c) < 0 ? host.Substring(0, c) : host;
        }

        public override string MapPath(string virtualPath)
        {
            string rel = (virtualPath ?? "").TrimStart('/');
            if (rel.StartsWith("~")) rel = rel.Substring(1).TrimStart('/');
            return System.IO.Path.Combine(appDir, rel.Replace('/', System.IO.Path.DirectorySeparatorChar));
        }

        public override string GetKnownRequestHeader(int index) { return known[index]; }
        public override string[][] GetUnknownRequestHeaders() { return unknown.ToArray(); }
        public override string GetUnknownRequestHeader(string name)
        {
            foreach (var h in unknown) if (string.Equals(h[0], name, StringComparison.OrdinalIgnoreCase)) return h[1];
            return null;
        }

        public override string GetServerVariable(string name)
        {
            switch (name)
            {
                case "GATEWAY_INTERFACE": return "CGI/1.1"; // else Mono's HttpResponse chunk-encodes itself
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
                case "PATH_INFO": return q.Path;
                case "PATH_TRANSLATED": return MapPath(q.Path);
                case "APPL_PHYSICAL_PATH": return appDir;
                case "APPL_MD_PATH": return "/LM/W3SVC/1/ROOT";
                default: return null;
            }
        }

        // the whole body was read by the listener side (chunked ones too) and has a Content-Length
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
        public override void SendUnknownResponseHeader(string name, string value) { if (!headersSent) { headers.Add(name); headers.Add(value); } }
        public override void SendCalculatedContentLength(int contentLength) { SendCalculatedContentLength((long)contentLength); }
        public override void SendCalculatedContentLength(long contentLength) { SendUnknownResponseHeader("Content-Length", contentLength.ToString()); }
        public override bool HeadersSent() { return headersSent; }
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
            int n;
            while (length > 0 && (n = f.Read(chunk, 0, (int)Math.Min(chunk.Length, length))) > 0)
            {
                buffer.Write(chunk, 0, n);
                length -= n;
                if (buffer.Length >= 1 << 20) Push(false); // stream big files instead of holding them
            }
        }

        void Push(bool final)
        {
            if (ended || (!final && buffer.Length == 0)) return;
            try { sink.Send(token, status, statusText, headersSent ? null : headers.ToArray(), buffer.ToArray(), (int)buffer.Length, final); }
            catch (Exception) { ended = true; } // listener side gone (response finished or host shutting down)
            headersSent = true;
            buffer.SetLength(0);
        }

        public override void FlushResponse(bool finalFlush) { Push(finalFlush); }

        // Response.Close() and HttpRuntime's error pages call CloseConnection, the pipeline calls EndOfRequest:
        // both finish the response normally so keep-alive goes on (no Abort).
        public override void EndOfRequest() { Finish(); }
        public override void CloseConnection() { Finish(); }

        void Finish()
        {
            if (ended) return;
            Push(true);
            ended = true;
            try { sink.End(token); } catch (Exception) { }
        }
    }
}
