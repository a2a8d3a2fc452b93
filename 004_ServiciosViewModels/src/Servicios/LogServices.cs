/*
 * Writes application events to named NLog loggers and lists and reads the resulting log files,
 * both from the local Logs folder and, through two WCF clients, from the socios and Red Pagos web
 * services. GetLogs builds one LogAppViewModel per source, and Carpeta turns each folder into
 * entries whose Url is "folder/file", the same pair GetLogFile, GetFileWs and GetFileWsRedPagos
 * take back. Credentials and endpoint URLs are read from appSettings on each call.
 */
using NLog;
using Servicios.ViewModels;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;

namespace Servicios
{
    /// <summary>
    /// Cada Log* escribe por NLog en su propio log (el nombre del logger es la carpeta: Logs/{logger}/{fecha}.log,
    /// según los targets de NLog en la configuración).
    /// </summary>
    public class LogServices
    {
        public static string LogsFolder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");

        public void Log(Exception e) => LogManager.GetLogger("Errores").Error(e, e.Message);
        public void LogCreacionSocios(LogLevel level, string msg) => LogManager.GetLogger("CreacionSocios").Log(level, msg);
        public void LogEditSocios(LogLevel level, string msg) => LogManager.GetLogger("EditSocios").Log(level, msg);
        public void LogReactivacionSocios(LogLevel level, string msg) => LogManager.GetLogger("ReactivacionSocios").Log(level, msg);
        public void LogRecibos(LogLevel level, string msg) => LogManager.GetLogger("Recibos").Log(level, msg);
        public void LogCambiosCategoria(LogLevel level, string msg) => LogManager.GetLogger("CambiosCategoria").Log(level, msg);
        public void LogMailsDeudores(LogLevel level, string msg) => LogManager.GetLogger("MailsDeudores").Log(level, msg);
        public void LogRewards(LogLevel level, string msg) => LogManager.GetLogger("Rewards").Log(level, msg);

        /// <summary>Los logs de la aplicación y los de los dos web services.</summary>
        public List<LogAppViewModel> GetLogs()
        {
            // Flushes buffered entries so files written since the last flush show up in the
            // listing.
            LogManager.Flush();
            var app = new LogAppViewModel { Name = "Aplicación" };
            // Before any log has been written the folder does not exist, and the application entry
            // is returned with no folders.
            if (Directory.Exists(LogsFolder))
                foreach (var dir in Directory.GetDirectories(LogsFolder).OrderBy(x => x))
                    app.Folders.Add(Carpeta(Path.GetFileName(dir), Directory.GetFiles(dir).Select(Path.GetFileName)));

            var ws = new LogAppViewModel { Name = "Web service socios" };
            var wsRedPagos = new LogAppViewModel { Name = "Web service Red Pagos" };
            // Each service has its own try so an unreachable one only logs the error and leaves
            // its entry empty, without losing the other service or the local logs.
            try
            {
                using (var client = SociosClient())
                    foreach (var f in client.GetLogs(Setting("WsSociosUser"), Setting("WsSociosPass")).Folders ?? new sociosWCF.LogFolder[0])
                        ws.Folders.Add(Carpeta(f.Name, f.Files));
            }
            catch (Exception e)
            {
                Log(e);
            }
            try
            {
                using (var client = RedPagosClient())
                    foreach (var f in client.GetLogs(Setting("WsRedPagosUser"), Setting("WsRedPagosPass")).Folders ?? new RedPagosWCF.LogFolder[0])
                        wsRedPagos.Folders.Add(Carpeta(f.Name, f.Files));
            }
            catch (Exception e)
            {
                Log(e);
            }
            return new List<LogAppViewModel> { app, ws, wsRedPagos };
        }

        public byte[] GetLogFile(string folder, string filename)
        {
            LogManager.Flush();
            // GetFullPath resolves ".." segments first, so a folder such as "../x" yields a path
            // outside Logs and fails the prefix test below.
            var path = Path.GetFullPath(Path.Combine(LogsFolder, folder, filename));
            // The separator is appended so a sibling directory whose name merely starts with
            // "Logs" does not pass the prefix test.
            if (!path.StartsWith(Path.GetFullPath(LogsFolder) + Path.DirectorySeparatorChar))
                throw new UnauthorizedAccessException("El archivo no está en la carpeta de logs: " + folder + "/" + filename);
            // FileShare.ReadWrite lets the file be opened while NLog may still hold it open for
            // writing.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var ms = new MemoryStream())
            {
                fs.CopyTo(ms);
                return ms.ToArray();
            }
        }

        public byte[] GetFileWs(string folder, string filename)
        {
            using (var client = SociosClient())
                return client.GetFile(Setting("WsSociosUser"), Setting("WsSociosPass"), folder, filename);
        }

        public byte[] GetFileWsRedPagos(string folder, string filename)
        {
            using (var client = RedPagosClient())
                return client.GetFile(Setting("WsRedPagosUser"), Setting("WsRedPagosPass"), folder, filename);
        }

        private static LogFolderViewModel Carpeta(string nombre, IEnumerable<string> archivos)
        {
            var carpeta = new LogFolderViewModel { Name = nombre };
            // Files are listed in descending name order; a null list gives an empty folder.
            foreach (var archivo in (archivos ?? new string[0]).OrderByDescending(x => x))
                carpeta.Logs.Add(new LogViewModel { Name = archivo, Url = nombre + "/" + archivo });
            return carpeta;
        }

        private static string Setting(string key) => ConfigurationManager.AppSettings[key];

        /// <summary>
        /// Both limits are raised to int.MaxValue because GetFile returns a whole file as one
        /// array; the binding's defaults would reject larger logs.
        /// </summary>
        private static BasicHttpBinding Binding() => new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue, ReaderQuotas = { MaxArrayLength = int.MaxValue } };

        private static sociosWCF.MWFCServiceClient SociosClient() => new sociosWCF.MWFCServiceClient(Binding(), new EndpointAddress(Setting("WsSociosUrl")));

        private static RedPagosWCF.MWFCServiceClient RedPagosClient() => new RedPagosWCF.MWFCServiceClient(Binding(), new EndpointAddress(Setting("WsRedPagosUrl")));
    }
}
