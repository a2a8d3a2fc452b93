/*
 * Lets Master and Admin users list log files and download files of three kinds through
 * LogServices. Each download action first checks that folder and filename are simple names and
 * returns 404 if either is not. It then fetches the bytes and sends them as plain text under a
 * name that joins the folder, a kind tag and the filename.
 */
using Servicios;
using System.IO;
using System.Web.Mvc;

namespace WebApplication1.Controllers
{
    [Authorize(Roles = "Master, Admin")]
    public class LogsFilesController : Controller
    {
        private LogServices LogServices { get; set; }

        public LogsFilesController()
        {
            LogServices = new LogServices();
        }

        // GET: LogsFile
        public ActionResult Index()
        {
            var result=LogServices.GetLogs();
            return View(result);
        }

        /// <summary>
        /// Null or empty names pass this check. Otherwise "." and ".." are refused, as is any name
        /// that contains a character from Path.GetInvalidFileNameChars; on Windows that set
        /// includes the slash and the backslash, so a name with a path separator is refused.
        /// </summary>
        private static bool EsNombreSimple(string nombre)
        {
            if (string.IsNullOrEmpty(nombre))
                return true;
            return nombre != "." && nombre != ".." && nombre.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        public ActionResult DownloadLog(string folder, string filename)
        {
            if (!EsNombreSimple(folder) || !EsNombreSimple(filename))
                return HttpNotFound();
            byte[] fileBytes = LogServices.GetLogFile(folder, filename);
            // Folder "web" and filename "errores.txt" give the download name "web_errores.txt".
            string nameFile = folder + "_" + filename;
            return File(fileBytes, System.Net.Mime.MediaTypeNames.Text.Plain, nameFile);
        }

        public ActionResult DownloadLogWS(string folder, string filename)
        {
            if (!EsNombreSimple(folder) || !EsNombreSimple(filename))
                return HttpNotFound();
            byte[] fileBytes = LogServices.GetFileWs(folder, filename);
            // The "(WS)" tag sets this name apart from the plain log download; for example,
            // "web(WS)_errores.txt".
            string nameFile = folder + "(WS)_" + filename;
            return File(fileBytes, System.Net.Mime.MediaTypeNames.Text.Plain, nameFile);
        }

        public ActionResult DownloadLogWSRedPagos(string folder, string filename)
        {
            if (!EsNombreSimple(folder) || !EsNombreSimple(filename))
                return HttpNotFound();
            byte[] fileBytes = LogServices.GetFileWsRedPagos(folder, filename);
            // Uses the same naming pattern with the "(RedPagosWS)" tag, so files of the three
            // kinds from one folder get different download names.
            string nameFile = folder + "(RedPagosWS)_" + filename;
            return File(fileBytes, System.Net.Mime.MediaTypeNames.Text.Plain, nameFile);
        }
    }
}
