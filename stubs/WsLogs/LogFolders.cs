// Stands in for the log-reading part of the club's two outside web services (socios and Red Pagos): checks the
// caller's user and password against this app's settings and lists/reads the log files of the service's own folder.
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Web.Hosting;

namespace WsLogs
{
    /// <summary>One service's logs: settings {prefix}User, {prefix}Pass and {prefix}Logs (folder, relative to this app).</summary>
    public sealed class LogFolders
    {
        readonly string prefix;

        public LogFolders(string prefix) { this.prefix = prefix; }

        static string Setting(string key)
        {
            var value = ConfigurationManager.AppSettings[key];
            if (value == null) throw Fault("Falta el valor " + key + " en Web.config");
            return value;
        }

        /// <summary>The service's folder. HostingEnvironment.MapPath is null inside WCF operations on Mono.</summary>
        public string Root
        {
            get
            {
                string folder = Setting(prefix + "Logs");
                string app = HostingEnvironment.ApplicationPhysicalPath ?? AppDomain.CurrentDomain.BaseDirectory;
                return Path.GetFullPath(Path.Combine(app, folder));
            }
        }

        public void CheckUser(string user, string pass)
        {
            if (user != Setting(prefix + "User") || pass != Setting(prefix + "Pass"))
                throw Fault("Usuario o contraseña incorrectos");
        }

        /// <summary>Each subfolder with the names of its files, both in name order.</summary>
        public Tuple<string, string[]>[] List()
        {
            string root = Root;
            if (!Directory.Exists(root)) return new Tuple<string, string[]>[0];
            return Directory.GetDirectories(root).OrderBy(d => d, StringComparer.Ordinal)
                .Select(d => Tuple.Create(Path.GetFileName(d),
                    Directory.GetFiles(d).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal).ToArray()))
                .ToArray();
        }

        /// <summary>The bytes of folder/filename; only plain names (no path separators, no "..") are accepted.</summary>
        public byte[] Read(string folder, string filename)
        {
            if (!PlainName(folder) || !PlainName(filename))
                throw Fault("Nombre de carpeta o archivo inválido");
            string path = Path.Combine(Root, folder, filename);
            if (!File.Exists(path))
                throw Fault("No existe el archivo " + folder + "/" + filename);
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var ms = new MemoryStream())
            {
                fs.CopyTo(ms);
                return ms.ToArray();
            }
        }

        public static FaultException Fault(string message)
        {
            return new FaultException(new FaultReason(message), new FaultCode("Sender"));
        }

        static bool PlainName(string name)
        {
            return !string.IsNullOrEmpty(name) && name != "." && name != ".."
                && name.IndexOfAny(new[] { '/', '\\', '\0' }) < 0;
        }
    }

    /// <summary>Sends a thrown FaultException to the client as a plain SOAP fault with its reason and no detail.
    /// Mono's WCF would otherwise send every undeclared fault as "internal error" (or, with
    /// includeExceptionDetailInFaults, with an ExceptionDetail), and the proxies declare no fault contracts.
    /// An operation behavior (on the contract's operations): Mono ignores IServiceBehavior attributes on the class.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PlainFaultsAttribute : Attribute, IOperationBehavior, IErrorHandler
    {
        public void AddBindingParameters(OperationDescription d, BindingParameterCollection p) { }

        public void ApplyClientBehavior(OperationDescription d, ClientOperation c) { }

        public void Validate(OperationDescription d) { }

        public void ApplyDispatchBehavior(OperationDescription d, DispatchOperation dispatch)
        {
            var cd = dispatch.Parent.ChannelDispatcher;
            if (cd != null && !cd.ErrorHandlers.OfType<PlainFaultsAttribute>().Any())
                cd.ErrorHandlers.Add(this);
        }

        public bool HandleError(Exception error) { return true; }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            var fe = error as FaultException ?? error.InnerException as FaultException;
            if (fe == null) return;
            var context = OperationContext.Current;
            string action = context != null && context.IncomingMessageHeaders != null ? context.IncomingMessageHeaders.Action : null;
            fault = Message.CreateMessage(version, MessageFault.CreateFault(fe.Code, fe.Reason), action);
        }
    }
}
