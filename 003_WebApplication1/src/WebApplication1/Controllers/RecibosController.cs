/*
 * Serves the receipt (Recibo) screens of an MVC site. It lists receipts through a server-side
 * DataTables endpoint and generates the monthly receipts. It builds export files for the Visa, OCA
 * and Red Pagos payment channels as zip or xlsx downloads, and takes back the files those channels
 * return. It also translates such files into spreadsheets, converts a receipt's periodicity and
 * prints a receipt as PDF. Every business step goes to the one RecibosServices object made in the
 * constructor; the controller only maps configured paths to disk, saves uploads to temp files, and
 * turns the service's bool, int or null results into a Notification stored in
 * TempData["Notifcacion"] before returning a view, a redirect or the text "OK".
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection.Emit;
using System.Web;
using System.Web.Configuration;
using System.Web.Mvc;
using Entidades;
using Ionic.Zip;
using NLog;
using Servicios;
using Servicios.Helpers;
using Servicios.ViewModels;
using WebApplication1.Models.FiltrosDataTables;
using DataTables.Mvc;
using Type = Entidades.Type;

namespace WebApplication1.Controllers
{
    /// <summary>
    /// With no roles given, this only requires a signed-in user for every action. Actions without
    /// their own Roles attribute (Index, Details, the Validar* checks, DataTables) are open to any
    /// authenticated user; the others also need one of the listed roles.
    /// </summary>
    [Authorize]
    public class RecibosController : Controller
    {
    	/// <summary>
    	/// The single service object through which every action reaches data and files; the
    	/// controller keeps no other state.
    	/// </summary>
    	private RecibosServices RecibosServices { get; set; }

        public RecibosController()
        {
            // Created directly rather than passed in, so all actions on this controller instance
            // share this one service object.
            RecibosServices = new RecibosServices();
        }
        // GET: Recibos
        public ActionResult Index()
        {
            // The Index view reads this flag to disable the generate button. GenerarRecibosAjax
            // separately handles the already-generated case through its -1 result.
            ViewBag.DeshabilitarBotonGenerarRecibos = RecibosServices.YaSeCorrioGeneracionDeRecibos();

            return View();
        }
		
		// GET: Recibos/Details/5
        public ActionResult Details(Guid? id)
        {
            // A missing id answers 400, while an id with no matching receipt answers 404.
            if (id == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }
            Recibo recibo = RecibosServices.GetRecibo(id.Value);
            if (recibo == null)
            {
                return HttpNotFound();
            }
            return View(recibo);
        }

        /// <summary>
        /// A user in any one of the comma-separated roles passes.
        /// </summary>
        [Authorize(Roles = "Master, Admin, Contador, Auxiliar")]
        public ActionResult DescargarArchivos()
        {
            DescargarArchivosRecibosVM vm = RecibosServices.GetDescargaDeArchivoVM();
            return View(vm);
        }

        [Authorize(Roles = "Master, Admin, Contador, Auxiliar")]
        public ActionResult DescargarArchivoVisa()
        {
            byte[] archivo1, archivo2;
            // The folder and file names are joined by plain concatenation, so the mapped
            // OutPutFolder must end with a separator. For example "~/Out/" maps to a folder path
            // ending in a backslash, and the Visa names are appended to it.
            var path = Server.MapPath(ConfigurationManager.AppSettings["OutPutFolder"]);
            var strNombreArchivo1 = path + ConfigurationManager.AppSettings["ArchivoVisa1"];
            var strNombreArchivo2 = path + ConfigurationManager.AppSettings["ArchivoVisa2"];
            
            // The service writes to the two disk paths and also hands back both files as byte
            // arrays. A false result means there are no pending Visa receipts, and the arrays are
            // then left unused.
            bool debeHaberArchivo = RecibosServices.GenerateArchivosVisa(out archivo1, out archivo2, strNombreArchivo1, strNombreArchivo2);
            if (debeHaberArchivo)
            {
                // The stream is not disposed here because the FileStreamResult returned below
                // writes it to the response and then closes it.
                var outputStream = new MemoryStream();
                using (var zip = new ZipFile())
                {
                    // The zip entries reuse the configured file names, so the downloaded files are
                    // named like the ones written to disk.
                    zip.AddEntry(ConfigurationManager.AppSettings["ArchivoVisa1"], archivo1);
                    zip.AddEntry(ConfigurationManager.AppSettings["ArchivoVisa2"], archivo2);
                    zip.Save(outputStream);
                }

                // Save leaves the position at the end of the stream; without this rewind the
                // response body would be empty.
                outputStream.Position = 0;
                // ToShortDateString follows the server's current culture, so the download name
                // depends on that culture's date format.
                return File(outputStream, "application/zip", "Visa_" + DateTime.Now.ToShortDateString() + ".zip");
            }

            // TempData survives the redirect, so the DescargarArchivos page can show this message
            // on its next render.
            TempData["Notifcacion"] = new Notification { Message = "No hay recibos pendientes para Visa", Title = "Error", Type = Type.error };
            return RedirectToAction("DescargarArchivos");
        }

        [Authorize(Roles = "Master, Admin, Contador, Auxiliar")]
        public ActionResult DescargarArchivoOCA()
        {
            byte[] archivoSocios, archivoRecibos;
            var strNombreArchivoRecibos = Server.MapPath(ConfigurationManager.AppSettings["OutPutFolder"]) + ConfigurationManager.AppSettings["ArchivoOCARecibos"];
            var strNombreArchivoSocios = Server.MapPath(ConfigurationManager.AppSettings["OutPutFolder"]) + ConfigurationManager.AppSettings["ArchivoOCASocios"];
            // Note the argument order: the recibos path comes before the socios path, while the
            // out arrays come socios first. The int result controls what gets zipped below.
            int resultado = RecibosServices.GenerateArchivosOCA(out archivoSocios, out archivoRecibos, strNombreArchivoRecibos, strNombreArchivoSocios);

            // Result 1 means there is nothing to send. Result 2 skips the socios entry, so the zip
            // holds only recibos. Result 3 skips the recibos entry, so the zip holds only socios.
            // Any other value, such as 0, puts both files in the zip.
            if (resultado != 1)
            {
                var outputStream = new MemoryStream();
                using (var zip = new ZipFile())
                {
                    if (resultado != 2)
                    {
                        zip.AddEntry(ConfigurationManager.AppSettings["ArchivoOCASocios"], archivoSocios);
                    }

                    if (resultado != 3)
                    {
                        zip.AddEntry(ConfigurationManager.AppSettings["ArchivoOCARecibos"], archivoRecibos);
                    }
                    
                    zip.Save(outputStream);
                }

                outputStream.Position = 0;
                return File(outputStream, "application/zip", "OCA_" + DateTime.Now.ToShortDateString() + ".zip");
            }

            TempData["Notifcacion"] = new Notification { Message = "No hay socios que paguen a través de OCA", Title = "Error", Type = Type.error };
            return RedirectToAction("DescargarArchivos");
        }

        [Authorize(Roles = "Master, Admin, Contador, Auxiliar")]
        public ActionResult DescargarArchivoRedPagos()
        {
            // Unlike Visa and OCA, there is no empty check here; whatever bytes the service
            // returns are sent as an xlsx workbook.
            var archivo = RecibosServices.GenerateArchivoRedPagos();
            return File(archivo, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "RED PAGOS " + DateTime.Now.ToShortDateString() + ".xlsx");  

        }

        /// <summary>
        /// Here the Externo role is allowed and Auxiliar is not, unlike most actions in this
        /// controller.
        /// </summary>
        [Authorize(Roles = "Master, Admin, Contador, Externo")]
        // POST: Recibos/Delete/5
        public ActionResult DeleteConfirmed(Guid id)
        {
            var usuario = User.Identity.Name;
            // The signed-in user's name goes to the service along with the receipt id.
            RecibosServices.CondonarRecibo(id, usuario);

            TempData["Notifcacion"] = new Notification { Message = "El recibo fue condonado correctamente", Title = "Éxito", Type = Type.success };
            // The plain "OK" answers an AJAX caller; the notification in TempData appears on the
            // next page that caller loads.
            return Content("OK");
        }

        [Authorize(Roles = "Master, Admin, Contador, Auxiliar")]
        // POST: Recibos/DesmarcarRebote/5
        public ActionResult DesmarcarRebote(Guid id)
        {
            // No user name is passed for this operation, unlike condoning or paying.
            RecibosServices.DesmarcarRebote(id);

            TempData["Notifcacion"] = new Notification { Message = "El recibo fue desmarcado correctamente", Title = "Éxito", Type = Type.success };
            return Content("OK");
        }

        [Authorize(Roles = "Master, Admin, Contador, Auxiliar")]
        // POST: Recibos/
        public ActionResult DarComoPago(Guid id)
        {
            var usuario = User.Identity.Name;
            // Marks the receipt as paid manually and passes the current user's name to the
            // service.
            RecibosServices.EfectuarPagoManual(id, usuario);

            TempData["Notifcacion"] = new Notification { Message = "El recibo fue marcado como pago correctamente", Title = "Éxito", Type = Type.success };
            return Content("OK");
        }

        [Authorize(Roles = "Master, Admin, Contador, Auxiliar")]
        // POST: Recibos/GenerarRecibosAjax/
        public ActionResult GenerarRecibosAjax()
        {
            var usuario = User.Identity.Name;
            // The service returns -1 when this month's receipts were already generated, 0 when no
            // new ones were created, and otherwise the count created. Each case picks the message
            // below.
            var nroRecibos = RecibosServices.GenerarRecibos(usuario);
            if (nroRecibos == -1)
            {
                TempData["Notifcacion"] = new Notification {Message = "Ya fueron generados los recibos para este mes", Title = "Recibos", Type = Type.progress};
            }
            else if (nroRecibos == 0)
            {
                TempData["Notifcacion"] = new Notification { Message = "No se generaron recibos nuevos", Title = "Recibos", Type = Type.progress };
            }
            else
            {
                TempData["Notifcacion"] = new Notification { Message = "Se generaron " + nroRecibos + " recibos nuevos", Title = "Recibos", Type = Type.success };
            }
            
            return Content("OK");
        }

        /*GET*/

        public ActionResult ValidarAnulado(Guid id)
        {
            // Returns the service's check as {Result: ...}. AllowGet is needed because MVC refuses
            // to send JSON in answer to a GET without it.
            var result = RecibosServices.ValidarAnulado(id);
            return Json(new { Result = result }, JsonRequestBehavior.AllowGet);
        }

        public ActionResult ValidarDesmarcarRebote(Guid id)
        {
            // Same JSON shape as ValidarAnulado, so the client can run a check before calling
            // DesmarcarRebote.
            var result = RecibosServices.ValidarDesmarcarRebote(id);
            return Json(new { Result = result }, JsonRequestBehavior.AllowGet);
        }

        public ActionResult ValidarPago(Guid id)
        {
            // Same JSON shape; checks the receipt before DarComoPago is called.
            var result = RecibosServices.ValidarPago(id);
            return Json(new { Result = result }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Server-side endpoint for a DataTables grid. FiltrosRecibosBinder builds the filter
        /// model; in its numeric filters, -1 means no filter.
        /// </summary>
        [HttpPost]
        public ActionResult DataTables([ModelBinder(typeof(FiltrosRecibosBinder))] FiltrosRecibos requestModel)
        {
            // Each Where and OrderBy below is chained on lazily. Nothing runs until the page is
            // taken with ToList, and the filtered query runs again for Count in the response.
            var list = RecibosServices.GetRecibos();

            if (requestModel.EstadoRecibo != -1)
            {
                // The state filter compares the enum's numeric value, so the client must send the
                // same numbers as the Estado enum.
                list = list.Where(x => (int) x.Estado == requestModel.EstadoRecibo);
            }

            if (requestModel.MedioRecibo != -1)
            {
                // Payment channels are told apart by the receipt's subclass: 0 RedPagos, 1 OCA, 2
                // Visa, 3 Default. Any other value leaves the list unfiltered.
                switch (requestModel.MedioRecibo)
                {
                    case 0:
                        list = list.Where(x => x is RedPagos);
                        break;
                    case 1:
                        list = list.Where(x => x is Entidades.OCA);
                        break;
                    case 2:
                        list = list.Where(x => x is Visa);
                        break;
                    case 3:
                        list = list.Where(x => x is Default);
                        break;
                    default:
                        break;
                }
            }

            if (requestModel.PerioricidadRecibo != -1)
            {
                // Periodicity codes: 0 Mensual, 1 Trimestral, 2 Semestral, 3 Anual. Other values
                // apply no filter.
                switch (requestModel.PerioricidadRecibo)
                {
                    case 0:
                        list = list.Where(x => x.FormaDePago == FormaDePago.Mensual);
                        break;
                    case 1:
                        list = list.Where(x => x.FormaDePago == FormaDePago.Trimestral);
                        break;
                    case 2:
                        list = list.Where(x => x.FormaDePago == FormaDePago.Semestral);
                        break;
                    case 3:
                        list = list.Where(x => x.FormaDePago == FormaDePago.Anual);
                        break;
                    default :
                        break;

                }
            }

            

            DateTime dateFrom, dateTo;
            // TryParse uses the current culture. An empty or unparseable date simply leaves that
            // bound off instead of failing.
            var parseDateFrom = DateTime.TryParse(requestModel.FechaDesde, out dateFrom);
            var parseDateTo = DateTime.TryParse(requestModel.FechaHasta, out dateTo);

            if (parseDateFrom)
            {
                // The start bound is strict: receipts must be generated after dateFrom, which is
                // midnight when only a date is given.
                list = list.Where(x => x.FechaGenerado > dateFrom);
            }

            if (parseDateTo)
            {
                // A date-only FechaHasta parses to midnight of day D. Moving it to midnight of D+1
                // lets receipts from any time on D pass the strict < test.
                dateTo = dateTo.AddDays(1);
                list = list.Where(x => x.FechaGenerado < dateTo);
            }



            //Search ------------------------------------------------------------------------------------------------

            //Text search
            var search = requestModel.Search.Value.ToLower();

            // The lowercased search text is matched against year, month, amount and receipt number
            // as strings, and against the member's first and last names. An empty search matches
            // every row, because Contains("") is true.
            list = list.Where(x => x.Ano.ToString().Contains(search) ||
                                   x.Mes.ToString().Contains(search) ||
                                   x.Monto.ToString().Contains(search) ||
                                   x.Socio.Nombre.Contains(search) ||
                                   x.Socio.Apellido.Contains(search) ||
                                   x.NroRecibo.ToString().Contains(search));

            //Order------------------------------

            var orderedColumns = requestModel.Columns.GetSortedColumns();
            // Only the first sorted column is applied. The flag makes the loop ignore any further
            // sort columns the grid sends.
            var orderFlag = false;

            foreach (var column in orderedColumns)
            {
                if (!orderFlag)
                {
                    string columnData;
                    // The string-based OrderBy helper needs a property path. Grid column "Socio"
                    // sorts by Socio.Nombre and "Tipo" by FormaDePago; any other column name is
                    // used as the property name unchanged.
                    switch (column.Data)
                    {
                        case "Socio":
                            columnData = "Socio.Nombre";
                            break;
                        case "Tipo":
                            columnData = "FormaDePago";
                            break;
                        default:
                            columnData = column.Data;
                            break;
                    }
                    if (column.SortDirection == Column.OrderDirection.Ascendant)
                    {
                        list = list.OrderBy<Recibo>(columnData);
                    }
                    else
                    {
                        list = list.OrderByDescending<Recibo>(columnData);
                    }

                    orderFlag = true;
                }
            }

            //------------Paging-----------------
            var pagedList = list.Skip(requestModel.Start).Take(requestModel.Length);

            // Loading the page first lets the projection below call formatting methods such as
            // ToShortDateString and ToFriendlyString in memory.
            var realList = pagedList.ToList();

            // Each row is flattened for the grid: the member's names are joined, dates become
            // short strings, and FechaEfectuado becomes an empty string when it is not set.
            var response = realList.Select(x => new
            {
                x.Ano,
                x.Mes,
                x.Monto,
                Socio = x.Socio.Nombre + " " + x.Socio.Apellido,
                FechaGenerado = x.FechaGenerado.ToShortDateString(),
                FechaEfectuado = x.FechaEfectuado.HasValue ? x.FechaEfectuado.Value.ToShortDateString() : string.Empty,
                Tipo = x.FormaDePago.ToFriendlyString(),
                x.Medio,
                Estado = x.Estado.ToFriendlyString(),
                x.ReciboId,
                x.NroRecibo
            }).ToList();

            // DataTablesResponse takes the echoed draw counter, this page's rows, the filtered
            // count (list.Count() re-runs the unpaged filtered query), and the total from the
            // service.
            return
                Json(
                    new DataTablesResponse(requestModel.Draw, response, list.Count(),
                        RecibosServices.Count()),
                    JsonRequestBehavior.AllowGet);
        }

        /***********************************
         * PROCESAR USO DE ARCHIVOS        *
         ***********************************/

        [Authorize(Roles = "Master, Admin, Contador, Auxiliar")]
        [HttpGet]
        public ActionResult ProcesarArchivosRedPagos()
        {
            return View();
        }

        /// <summary>
        /// The unused parameter gives this POST overload a different signature from the GET action
        /// of the same name.
        /// </summary>
        [Authorize(Roles = "Master, Admin, Contador, Auxiliar")]
        [HttpPost]
        public ActionResult ProcesarArchivosRedPagos(int i = 0)
        {
            // The same temp path is used for every upload, so each saved file overwrites the
            // previous one.
            string path = Server.MapPath(ConfigurationManager.AppSettings["tempFolder"]) + ConfigurationManager.AppSettings["ArchivoRedPagos"];
            // Files are saved and processed one at a time, in the order of the form fields. The
            // first empty file or nonzero result returns at once, and files processed before it
            // stay processed. With no files posted, the loop is skipped and the success message is
            // shown.
            foreach (string fileName in Request.Files)
            {
                HttpPostedFileBase file = Request.Files[fileName];
                if (file != null && file.ContentLength > 0)
                {
                    file.SaveAs(path);

                    var user = User.Identity.Name;
                    var result = RecibosServices.ProcesarArchivosRedPagos(path, user);
                    // Any nonzero service result is reported as an invalid file.
                    if (result != 0)
                    {
                        TempData["Notifcacion"] = new Notification { Message = "Archivo no válido", Title = "Error", Type = Type.error };
                        return View();
                    }
                }
                else
                {
                    TempData["Notifcacion"] = new Notification { Message = "Debe seleccionar el archivo recibido de Red Pagos", Title = "Error", Type = Type.error };
                    return View();
                }
            }

            TempData["Notifcacion"] = new Notification { Message = "Se han procesado los archivos correctamente", Title = "Éxito", Type = Type.success };
            return View();
        }

        [Authorize(Roles = "Master, Admin, Contador, Auxiliar")]
        [HttpGet]
        public ActionResult ProcesarArchivosOCA()
        {
            return View();
        }

        [Authorize(Roles = "Master, Admin, Contador, Auxiliar")]
        [HttpPost]
        public ActionResult ProcesarArchivosOCA(int i = 0)
        {
            var user = User.Identity.Name;
            // Fixed temp paths in tempFolder: one for the main OCA file and one for the optional
            // returns (rebotes) file.
            string pathRecibos = Server.MapPath(ConfigurationManager.AppSettings["tempFolder"]) + ConfigurationManager.AppSettings["ArchivoOCARecibos"];
            string pathRebotes = Server.MapPath(ConfigurationManager.AppSettings["tempFolder"]) + ConfigurationManager.AppSettings["ArchivoOCARebotes"];
            // Starts empty, so the main processing gets an empty list when no returns file is
            // sent.
            var recibosAEliminar = new List<Guid>();

            HttpPostedFileBase filePosted = Request.Files["fileOCA"];
            if (filePosted == null || filePosted.ContentLength == 0)
            {
                TempData["Notifcacion"] = new Notification { Message = "Debe seleccionar el archivo enviado a OCA", Title = "Error", Type = Type.error };
                return View();
            }
            // Only checks that the name contains ".prn" anywhere, ignoring case; the content is
            // checked later by the service.
            if (filePosted.FileName.ToLower().Contains(".prn") == false)
            {
                TempData["Notifcacion"] = new Notification { Message = "El archivo no es válido", Title = "Error", Type = Type.error };
                return View();
            }
                
            HttpPostedFileBase fileRebotes = Request.Files["fileOCARebotes"];
            // The optional returns file is loaded first, because the ids it yields are passed to
            // ProcesarArchivosOCA. A null result means that file was invalid, and the action stops
            // before the main file is saved.
            if (fileRebotes != null && fileRebotes.ContentLength > 0)
            {
                fileRebotes.SaveAs(pathRebotes);
                recibosAEliminar = RecibosServices.CargarRebotesOCA(pathRebotes, user);

                if (recibosAEliminar == null)
                {
                    TempData["Notifcacion"] = new Notification { Message = "Archivo de rebotes no válido", Title = "Error", Type = Type.error };
                    return View();
                }
            }

            // The main file is only saved once the optional returns file has passed.
            filePosted.SaveAs(pathRecibos);

            
            // Any nonzero result is shown as an invalid file.
            var result = RecibosServices.ProcesarArchivosOCA(recibosAEliminar, pathRecibos, user);
            if (result != 0)
            {
                TempData["Notifcacion"] = new Notification { Message = "Archivo no válido", Title = "Error", Type = Type.error };
                return View();
            }

            TempData["Notifcacion"] = new Notification { Message = "Se ha procesado el archivo correctamente", Title = "Éxito", Type = Type.success };
            return View();
        }

        [Authorize(Roles = "Master, Admin, Contador, Auxiliar")]
        [HttpGet]
        public ActionResult ProcesarArchivosVisa()
        {
            return View();
        }

        [Authorize(Roles = "Master, Admin, Contador, Auxiliar")]
        [HttpPost]
        public ActionResult ProcesarArchivosVisa(int i = 0)
        {
            // Saved in tempFolder under the same configured name (ArchivoVisa1) that the Visa
            // export uses in OutPutFolder.
            string path = Server.MapPath(ConfigurationManager.AppSettings["tempFolder"]) + ConfigurationManager.AppSettings["ArchivoVisa1"];

            HttpPostedFileBase file = Request.Files["fileVisa"];
            if (file == null || file.ContentLength == 0)
            {
                TempData["Notifcacion"] = new Notification { Message = "Debe seleccionar el archivo enviado a Visa", Title = "Error", Type = Type.error };
                return View();
            }
            // Only checks that the name contains ".txt", ignoring case.
            if (file.FileName.ToLower().Contains(".txt") == false)
            {
                TempData["Notifcacion"] = new Notification { Message = "El archivo no es válido", Title = "Error", Type = Type.error };
                return View();
            }
            file.SaveAs(path);
            var user = User.Identity.Name;
            // The service reads the saved file; any nonzero result is reported as an invalid file.
            var result = RecibosServices.ProcesarArchivosVisa(path, user);
            if (result != 0)
            {
                TempData["Notifcacion"] = new Notification { Message = "Archivo no válido", Title = "Error", Type = Type.error };
                return View();
            }

            TempData["Notifcacion"] = new Notification { Message = "Se ha procesado el archivo correctamente", Title = "Éxito", Type = Type.success };
            return View();
        }

        /***********************************
         * TRADUCIR ARCHIVOS               *
         ***********************************/

        [Authorize(Roles = "Master, Admin, Contador, Auxiliar")]
        [HttpGet]
        public ActionResult TraducirArchivo()
        {
            return View();
        }

        [Authorize(Roles = "Master, Admin, Contador, Auxiliar")]
        [HttpPost]
        public ActionResult TraducirArchivo(int ddlTipo)
        {
            // Guid.NewGuid() gives each request its own temp file name, so concurrent translations
            // do not overwrite each other.
            string path = Server.MapPath(ConfigurationManager.AppSettings["tempFolder"]) + Guid.NewGuid() + @"traducir.txt";

            byte[] result;

            var strErrorDesconocido = "Ha ocurrido un error";

            var filePosted = Request.Files["filePosted"];
            if (filePosted == null || filePosted.ContentLength == 0)
            {
                TempData["Notifcacion"] = new Notification { Message = "Debe seleccionar el archivo", Title = "Error", Type = Type.error };
                return View();
            }

            var fileName = filePosted.FileName;
            filePosted.SaveAs(path);

            // ddlTipo picks the format: 0 is Visa and 1 is OCA. Any other value shows the generic
            // error.
            if (ddlTipo == 0)
            {
                //visa
                result = RecibosServices.TraducirArchivoVisa(path);
                
            }
            else if (ddlTipo == 1)
            {
                result = RecibosServices.TraducirArchivoOCA(path);
            }
            else
            {
                TempData["Notifcacion"] = new Notification
                {
                    Message = strErrorDesconocido,
                    Title = "Error",
                    Type = Type.error
                };

                return View();
            }
            // The translated content is already in memory, so the temp file can be deleted before
            // the response is chosen.
            System.IO.File.Delete(path);

            // The "bloquear" cookie is set to "false" on every path that reaches here, whether or
            // not the translation produced a result.
            var cookie = new HttpCookie("bloquear", "false");
            Response.Cookies.Set(cookie);

            // A null result means the service could not translate the file.
            if (result == null)
            {
                TempData["Notifcacion"] = new Notification { Message = "Archivo no válido", Title = "Error", Type = Type.error };
                return View();
            }

            // The download is named after the uploaded file up to its first dot, e.g.
            // "datos.mayo.txt" becomes "datos(traducido).xlsx".
            return File(result, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName.Split('.')[0] + "(traducido).xlsx");
        }

        /// <summary>
        /// The internal-user version of the conversion; the service is told EsUsuarioExterno.No.
        /// </summary>
        [Authorize(Roles = "Master, Admin, Contador")]
        public ActionResult ConvertirRecibo(Guid reciboId, int intFormaDePago)
        {
            Guid socioId;
            int recibosPagosMarcados = 0;
            var strUserName = User.Identity.Name;
            // intFormaDePago is cast straight to FormaDePago. The service returns 0 on success, 1
            // to 4 for specific refusals, and anything else for a general error. It also sets the
            // member id and the number of receipts it marked as paid.
            var result =RecibosServices.ConvertirRecibo(reciboId, (FormaDePago) intFormaDePago, EsUsuarioExterno.No, out socioId, strUserName, out recibosPagosMarcados);
            if (result == 0)
            {
                if (recibosPagosMarcados == 0)
                {
                    TempData["Notifcacion"] = new Notification {Message = "Se ha convertido el recibo correctamente", Title = "Éxito", Type = Type.success};    
                }
                else
                {
                    TempData["Notifcacion"] = new Notification { Message = "Se ha convertido el recibo correctamente y se marcaron como pagos "+recibosPagosMarcados+" recibos", Title = "Éxito", Type = Type.success };    
                }
                
                // On success the user goes to the member's details page, using the socioId the
                // service returned. Every failure instead goes back to the receipt's details page.
                return RedirectToAction("Details", "Socios", new { id = socioId });
            }

            if (result == 1)
            {
                TempData["Notifcacion"] = new Notification { Message = "El recibo debe estar pendiente", Title = "Error", Type = Type.error };
            }
            else if (result == 2)
            {
                TempData["Notifcacion"] = new Notification { Message = "El socio debe estar activo", Title = "Error", Type = Type.error };
            }
            else if (result == 3)
            {
                TempData["Notifcacion"] = new Notification { Message = "El socio no puede ser cadete con pago", Title = "Error", Type = Type.error };
            }
            else if (result == 4)
            {
                TempData["Notifcacion"] = new Notification { Message = "Solo puede convertirse a una perioricidad mayor el último recibo generado del socio", Title = "Error", Type = Type.error };
            }
            else
            {
                TempData["Notifcacion"] = new Notification { Message = "Ha ocurrido un error", Title = "Error", Type = Type.error };
            }
            
            return RedirectToAction("Details", "Recibos", new {id = reciboId});
        }

        /// <summary>
        /// Same flow as ConvertirRecibo, but the Externo role is allowed and the service is told
        /// EsUsuarioExterno.Si.
        /// </summary>
        [Authorize(Roles = "Master, Admin, Contador, Externo")]
        public ActionResult ConvertirReciboUsuarioExterno(Guid reciboId, int intFormaDePago)
        {
            Guid socioId;
            int recibosPagosMarcados = 0;
            var strUserName = User.Identity.Name;
            // Result codes and messages below match ConvertirRecibo exactly; only the external
            // flag differs.
            var result = RecibosServices.ConvertirRecibo(reciboId, (FormaDePago)intFormaDePago, EsUsuarioExterno.Si, out socioId, strUserName, out recibosPagosMarcados);
            if (result == 0)
            {
                if (recibosPagosMarcados == 0)
                {
                    TempData["Notifcacion"] = new Notification { Message = "Se ha convertido el recibo correctamente", Title = "Éxito", Type = Type.success };
                }
                else
                {
                    TempData["Notifcacion"] = new Notification { Message = "Se ha convertido el recibo correctamente y se marcaron como pagos " + recibosPagosMarcados + " recibos", Title = "Éxito", Type = Type.success };
                }

                return RedirectToAction("Details", "Socios", new { id = socioId });
            }

            if (result == 1)
            {
                TempData["Notifcacion"] = new Notification { Message = "El recibo debe estar pendiente", Title = "Error", Type = Type.error };
            }
            else if (result == 2)
            {
                TempData["Notifcacion"] = new Notification { Message = "El socio debe estar activo", Title = "Error", Type = Type.error };
            }
            else if (result == 3)
            {
                TempData["Notifcacion"] = new Notification { Message = "El socio no puede ser cadete con pago", Title = "Error", Type = Type.error };
            }
            else if (result == 4)
            {
                TempData["Notifcacion"] = new Notification { Message = "Solo puede convertirse a una perioricidad mayor el último recibo generado del socio", Title = "Error", Type = Type.error };
            }
            else
            {
                TempData["Notifcacion"] = new Notification { Message = "Ha ocurrido un error", Title = "Error", Type = Type.error };
            }

            return RedirectToAction("Details", "Recibos", new { id = reciboId });
        }

        [Authorize(Roles = "Master, Admin, Contador")]
        public ActionResult GetModalConvertirPerioricidad(Guid ReciboId)
        {
            // Renders the modal for choosing a new periodicity. The receipt may be null if the id
            // is unknown.
            var recibo = RecibosServices.GetRecibo(ReciboId);
            return PartialView("_ModalConvertirPerioricidad", recibo);
        }

        [Authorize(Roles = "Master, Admin, Contador, Externo")]
        public ActionResult GetModalConvertirPerioricidadUsuarioExterno(Guid ReciboId)
        {
            // The external-user version of the modal, used together with
            // ConvertirReciboUsuarioExterno.
            var recibo = RecibosServices.GetRecibo(ReciboId);
            return PartialView("_ModalConvertirPerioricidadUsuarioExterno", recibo);
        }

        [Authorize(Roles = "Master, Admin, Contador, Auxiliar")]
        public FileContentResult Imprimir(Guid id)
        {
            byte[] pdfArray;
            string mimeType, nombreArchivo;
            // The service renders the PDF from the template at the reciboPDF path and returns the
            // bytes, MIME type and base file name.
            RecibosServices.ImprimirRecibo(id, Server.MapPath(ConfigurationManager.AppSettings["reciboPDF"]), out pdfArray, out mimeType, out nombreArchivo);

            // "inline" asks the browser to show the PDF rather than save it, under the name the
            // service chose with ".pdf" added.
            Response.AppendHeader("Content-Disposition", "inline; filename=" + string.Format("{0}.pdf", nombreArchivo));
            return File(pdfArray, "application/pdf");
        }
    }
}
