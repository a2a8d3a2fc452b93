/*
 * Gives a test a controller that behaves as it would under MVC, with no web server. Create wraps
 * the caller's controller in a FakeContext, whose response, server, session and items live in
 * memory, and whose principal is a GenericPrincipal built from the given user and role.
 * Server.MapPath and Request.MapPath both resolve under WebRoot, a per-run folder in the temporary
 * directory whose subfolders the static constructor creates. Render takes a view result from such
 * a controller, generates and compiles the matching .cshtml from the app's folder with Razor and
 * the CodeDom C# compiler, and executes it against the same controller context.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.CodeDom.Compiler;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Web;
using System.Web.Mvc;
using System.Web.Mvc.Razor;
using System.Web.Razor;
using System.Web.Routing;
using System.Web.WebPages;
using System.Xml.Linq;
using Microsoft.CSharp;

namespace Tests.Web
{
    /// <summary>
    /// Runs a controller of the web app the way MVC does, without a web server: a signed-in user with a role,
    /// the request's form, query string and uploaded files, Server.MapPath on a temporary web root, session-backed TempData,
    /// response headers, and the app's views rendered by Razor.
    /// </summary>
    public static class ControllerHarness
    {
        /// <summary>
        /// The Guid suffix gives each test process its own root, so files written by one run are
        /// not seen by another.
        /// </summary>
        public static readonly string WebRoot = Path.Combine(Path.GetTempPath(), "club-web-" + Guid.NewGuid().ToString("N"));

        // The web app's own root (its views), above the tests' bin folder.
        private static readonly string AppRoot = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../003_WebApplication1/src/WebApplication1"));

        // Mono: System.Web's first HttpCookie or HttpRequest starts WebConfigurationManager, which takes ConfigurationManager over
        // for good (App.config's AppSettings then read null). It is started here, once, and the client configuration put back.
        static ControllerHarness()
        {
            // If no field has this name, GetField returns null and the next line throws, which
            // fails the type initializer and every later use of the class.
            var configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            var appConfig = configSystem.GetValue(null);
            // The object is discarded; only its construction matters.
            new HttpCookie("start");
            configSystem.SetValue(null, appConfig);
            // These folders exist before any test runs, so paths mapped into them can be written
            // without creating directories first.
            foreach (var d in new[] { "App_Data/Output", "App_Data/Temp", "Fotos", "Reports" })
                Directory.CreateDirectory(Path.Combine(WebRoot, d));
            var routes = RouteTable.Routes;
            // RouteTable.Routes is shared by the whole process, and MapRoute throws on a second
            // route named "Default", so the routes are mapped only while the table is still empty.
            if (routes.Count == 0)
                routes.MapRoute("Default", "{controller}/{action}/{id}", new { controller = "Dashboard", action = "Index", id = UrlParameter.Optional });
        }

        /// <summary>
        /// Wires an existing controller to a fresh FakeContext and returns that same instance, so
        /// each call gets its own session, response, items and files. Defaults are the Master role
        /// and a POST; method sets only HttpMethod.
        /// </summary>
        public static T Create<T>(T controller, string user = "master@club.test", string role = "Master",
            NameValueCollection form = null, NameValueCollection query = null, IDictionary<string, HttpPostedFileBase> files = null,
            string method = "POST") where T : Controller
        {
            // A null user gives an identity with an empty name and an empty authentication type,
            // which GenericIdentity reports as not authenticated; a null role gives no roles at
            // all.
            var http = new FakeContext(new GenericPrincipal(new GenericIdentity(user ?? "", user == null ? "" : "Forms"), role == null ? new string[0] : new[] { role }),
                new FakeRequest(method, form ?? new NameValueCollection(), query ?? new NameValueCollection(), new FakeFiles(files)));
            var rc = new RequestContext(http, new RouteData());
            // The controller segment is the class name without "Controller": DashboardController
            // gives "Dashboard". Render builds the view path from this value.
            rc.RouteData.Values["controller"] = typeof(T).Name.Replace("Controller", "");
            controller.ControllerContext = new ControllerContext(rc, controller);
            // UrlHelper uses the route table mapped in the static constructor, so URLs generated
            // inside an action resolve against the Default route.
            controller.Url = new UrlHelper(rc, RouteTable.Routes);
            return controller;
        }

        /// <summary>
        /// Strips every leading '~' and '/' and converts the separators. For example,
        /// "~/App_Data/Output/" gives WebRoot, then App_Data, then Output, ending in the platform
        /// separator. A null path maps to WebRoot itself, and a path with no prefix is taken as
        /// relative to WebRoot.
        /// </summary>
        public static string MapPath(string path)
        {
            return Path.Combine(WebRoot, (path ?? "").TrimStart('~', '/').Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>System.Web's own HttpContext (what Global.asax's handlers read) for a user, after the configuration start above.</summary>
        public static HttpContext SystemWebContext(IPrincipal user)
        {
            // The request has an empty file name and query string; output goes to a StringWriter
            // that nothing reads. As a static member it always runs after the static constructor's
            // configuration start.
            return new HttpContext(new HttpRequest("", "http://127.0.0.1/", ""), new HttpResponse(new StringWriter())) { User = user };
        }

        /// <summary>The HTML of the view a controller returned, compiled from the app's .cshtml as MVC does (namespaces of Views/Web.config).</summary>
        public static string Render(Controller controller, ViewResultBase result)
        {
            // ViewName is used as given, so the result must carry a name. For example, Dashboard
            // and Index give ~/Views/Dashboard/Index.cshtml.
            var virtualPath = "~/Views/" + controller.RouteData.Values["controller"] + "/" + result.ViewName + ".cshtml";
            // Substring(2) drops "~/" to get the file under AppRoot.
            var file = Path.Combine(AppRoot, virtualPath.Substring(2));
            var host = new MvcWebPageRazorHost(virtualPath, file);
            // Each add element under a namespaces element becomes a using in the generated class.
            // An add with no namespace attribute would throw on .Value.
            foreach (var ns in XDocument.Load(Path.Combine(AppRoot, "Views/Web.config")).Descendants("namespaces").Elements("add"))
                host.NamespaceImports.Add(ns.Attribute("namespace").Value);
            GeneratorResults code;
            using (var reader = new StreamReader(file))
                code = new RazorTemplateEngine(host).GenerateCode(reader);
            // Every loaded, non-dynamic assembly that has a file location is passed as a
            // reference, so the view compiles against what the test process has loaded so far.
            var references = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a.Location != "").Select(a => a.Location).ToArray();
            // A new assembly is compiled on each call, so each render pays for a full compile.
            var compiled = new CSharpCodeProvider().CompileAssemblyFromDom(new CompilerParameters(references), code.GeneratedCode);
            // The generated type is named by the host's default namespace and class name; the cast
            // holds because the MVC Razor host generates WebViewPage subclasses.
            var page = (WebViewPage)compiled.CompiledAssembly.CreateInstance(host.DefaultNamespace + "." + host.DefaultClassName);
            var writer = new StringWriter();
            page.VirtualPath = virtualPath;
            // The RazorView only fills ViewContext.View. ViewData and TempData come from the
            // result, so whatever the action put there reaches the page.
            page.ViewContext = new ViewContext(controller.ControllerContext, new RazorView(controller.ControllerContext, virtualPath, null, false, null), result.ViewData, result.TempData, writer);
            page.ViewData = result.ViewData;
            // InitHelpers builds the page's Html, Ajax and Url helpers from ViewContext, so it
            // must follow the assignments above.
            page.InitHelpers();
            // These are the AppDomain keys System.Web reads for the application's physical and
            // virtual roots; they point them at the app folder and "/".
            AppDomain.CurrentDomain.SetData(".appPath", AppRoot + "/");
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            HttpContext.Current = SystemWebContext(controller.User); // AntiForgeryToken reads it
            try
            {
                // The page runs with no start page and renders into writer. The finally clears
                // HttpContext.Current so a later test does not see this user.
                page.ExecutePageHierarchy(new WebPageContext(controller.HttpContext, null, null), writer, null);
            }
            finally
            {
                HttpContext.Current = null;
            }
            return writer.ToString();
        }

        /// <summary>An uploaded file from bytes.</summary>
        public static HttpPostedFileBase File(string name, byte[] content, string contentType = "application/octet-stream")
        {
            // The array is held as given, not copied; each read of InputStream gets a new stream
            // positioned at the start.
            return new FakeFile(name, content, contentType);
        }

        /// <summary>
        /// Each instance owns its response, server, session and item table, so TempData, which MVC
        /// keeps in the session by default, lasts only for the controller from the same Create
        /// call. Cache is the process-wide HttpRuntime cache, and GetService returns null for any
        /// type.
        /// </summary>
        private class FakeContext : HttpContextBase
        {
            private readonly HttpRequestBase _request;
            private readonly HttpResponseBase _response = new FakeResponse();
            private readonly HttpServerUtilityBase _server = new FakeServer();
            private readonly HttpSessionStateBase _session = new FakeSession();
            private readonly IDictionary _items = new Hashtable();

            public FakeContext(IPrincipal user, HttpRequestBase request)
            {
                User = user;
                _request = request;
            }

            public override IPrincipal User { get; set; }
            public override HttpRequestBase Request => _request;
            public override HttpResponseBase Response => _response;
            public override HttpServerUtilityBase Server => _server;
            public override HttpSessionStateBase Session => _session;
            public override IDictionary Items => _items;
            public override System.Web.Caching.Cache Cache => HttpRuntime.Cache;
            public override object GetService(Type serviceType) => null;
        }

        /// <summary>
        /// Method, form, query and files come from Create, while headers, server variables and
        /// cookies start empty. The URL and paths describe a request to the site root, and
        /// IsAuthenticated is true whatever principal the context holds.
        /// </summary>
        private class FakeRequest : HttpRequestBase
        {
            private readonly string _method;
            private readonly NameValueCollection _form, _query, _headers = new NameValueCollection(), _server = new NameValueCollection();
            private readonly HttpFileCollectionBase _files;
            private readonly HttpCookieCollection _cookies = new HttpCookieCollection();

            public FakeRequest(string method, NameValueCollection form, NameValueCollection query, HttpFileCollectionBase files)
            {
                _method = method;
                _form = form;
                _query = query;
                _files = files;
            }

            public override string HttpMethod => _method;
            public override NameValueCollection Form => _form;
            public override NameValueCollection QueryString => _query;
            public override NameValueCollection Headers => _headers;
            public override NameValueCollection ServerVariables => _server;
            /// <summary>
            /// Params is built anew on each read, with query values first and then form values. A
            /// key present in both keeps both values, which come back comma-joined when read by
            /// name.
            /// </summary>
            public override NameValueCollection Params => new NameValueCollection { _query, _form };
            /// <summary>
            /// The query string wins: with id=1 in the query and id=2 in the form, this returns
            /// "1". Cookies and server variables are not consulted.
            /// </summary>
            public override string this[string key] => _query[key] ?? _form[key];
            public override HttpFileCollectionBase Files => _files;
            public override HttpCookieCollection Cookies => _cookies;
            public override string MapPath(string virtualPath) => ControllerHarness.MapPath(virtualPath);
            public override string ApplicationPath => "/";
            public override string AppRelativeCurrentExecutionFilePath => "~/";
            public override string PathInfo => "";
            public override string RawUrl => "/";
            public override Uri Url => new Uri("http://127.0.0.1/");
            public override bool IsAuthenticated => true;
            public override bool IsLocal => true;
        }

        /// <summary>
        /// Keeps the headers, cookies, status and content type that an action sets, so tests can
        /// read them from the controller's Response; body output goes to a StringWriter.
        /// </summary>
        private class FakeResponse : HttpResponseBase
        {
            private readonly HttpCookieCollection _cookies = new HttpCookieCollection();
            private readonly NameValueCollection _headers = new NameValueCollection();
            public override NameValueCollection Headers => _headers;
            /// <summary>
            /// Add appends, so a header appended twice holds both values.
            /// </summary>
            public override void AppendHeader(string name, string value) => _headers.Add(name, value);
            /// <summary>
            /// UrlHelper passes generated URLs through this, and here they come back unchanged.
            /// </summary>
            public override string ApplyAppPathModifier(string virtualPath) => virtualPath;
            public override HttpCookieCollection Cookies => _cookies;
            public override int StatusCode { get; set; }
            public override string ContentType { get; set; }
            public override TextWriter Output { get; set; } = new StringWriter();
        }

        private class FakeServer : HttpServerUtilityBase
        {
            public override string MapPath(string path) => ControllerHarness.MapPath(path);
        }

        /// <summary>
        /// Only the string indexer and Remove are backed. A missing name reads null, and storing
        /// null keeps the key.
        /// </summary>
        private class FakeSession : HttpSessionStateBase
        {
            private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
            public override object this[string name]
            {
                get { object v; return _values.TryGetValue(name, out v) ? v : null; }
                set { _values[name] = value; }
            }
            public override void Remove(string name) => _values.Remove(name);
        }

        private class FakeFiles : HttpFileCollectionBase
        {
            private readonly Dictionary<string, HttpPostedFileBase> _files;

            public FakeFiles(IDictionary<string, HttpPostedFileBase> files)
            {
                // The caller's dictionary is copied, so changing it after Create does not change
                // the request; null gives an empty collection.
                _files = files == null ? new Dictionary<string, HttpPostedFileBase>() : new Dictionary<string, HttpPostedFileBase>(files);
            }

            public override int Count => _files.Count;
            public override string[] AllKeys => _files.Keys.ToArray();
            public override HttpPostedFileBase this[string name] { get { HttpPostedFileBase f; return _files.TryGetValue(name, out f) ? f : null; } }
            /// <summary>
            /// The int indexer and AllKeys both follow the dictionary's order, so index i matches
            /// AllKeys[i].
            /// </summary>
            public override HttpPostedFileBase this[int index] => _files.Values.ElementAt(index);
            public override HttpPostedFileBase Get(string name) => this[name];
            /// <summary>
            /// Enumeration yields the field names, not the files.
            /// </summary>
            public override IEnumerator GetEnumerator() => _files.Keys.GetEnumerator();
        }

        private class FakeFile : HttpPostedFileBase
        {
            private readonly string _name, _type;
            private readonly byte[] _content;

            public FakeFile(string name, byte[] content, string type)
            {
                _name = name;
                _content = content;
                _type = type;
            }

            public override string FileName => _name;
            public override string ContentType => _type;
            public override int ContentLength => _content.Length;
            public override Stream InputStream => new MemoryStream(_content);
            /// <summary>
            /// Writes the held bytes, replacing any existing file; a null array would throw here
            /// and in ContentLength.
            /// </summary>
            public override void SaveAs(string filename) => System.IO.File.WriteAllBytes(filename, _content);
        }
    }
}
