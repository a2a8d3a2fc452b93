/*
 * Serves the signed-in user's dashboard. `Index` builds the page model for the current user name,
 * and the `LoadGraphData*` actions return chart data as JSON for the page to fetch. It also
 * handles card print requests (details modal, archiving, photo download), sends the PDF manual,
 * and stores per-user panel preferences. Every service is created in the constructor, so each
 * controller instance works with its own set.
 */
using System;
using Entidades;
using Servicios;
using Servicios.ViewModels;
using System.Web.Mvc;
using Microsoft.AspNet.Identity;
using System.Net.Mail;
using System.Configuration;
using System.Web;
using System.IO;
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace WebApplication1.Controllers
{
    /// <summary>
    /// Only authentication is required, and no role is checked on any action.
    /// </summary>
    [Authorize]
    public class DashboardController : Controller
    {

        private RecibosServices RecibosServices { get; set; }
        private SociosServices SociosServices { get; set; }
        private SolicitudesImpresionCarnetServices SolicitudesImpresionCarnetServices { get; set; }
        private DashboardServices DashboardServices { get; set; }
        private UsuariosServices UsuariosServices { get; set; }

        public DashboardController()
        {
            RecibosServices = new RecibosServices();
            SociosServices = new SociosServices();
            SolicitudesImpresionCarnetServices = new SolicitudesImpresionCarnetServices();
            DashboardServices = new DashboardServices();
            UsuariosServices = new UsuariosServices();
        }
        public ActionResult Index()
        {
            // The user name is passed on so `getDashboardVM` can build the dashboard for that
            // user.
            var username = User.Identity.Name;
            var dashboard = DashboardServices.getDashboardVM(username);
            return View(dashboard);
        }

        public ActionResult LoadGraphDataCategorias()
        {
            var graph_data = DashboardServices.GetGraphDataCategorias();
            // `AllowGet` is needed because the charts are fetched with GET, and MVC otherwise
            // refuses to return JSON to a GET request.
            return Json(graph_data, JsonRequestBehavior.AllowGet);
        }

        public ActionResult LoadGraphDataDeudaSocios()
        {
            var graph_data = DashboardServices.GetGraphDataDeudaSocios();
            return Json(graph_data, JsonRequestBehavior.AllowGet);
        }
        public ActionResult LoadGraphDataDeuda()
        {
            var graph_data = DashboardServices.GetGraphDataDeuda();
            return Json(graph_data, JsonRequestBehavior.AllowGet);
        }

        public ActionResult LoadGraphDataMediosPagos()
        {
            var graph_data = DashboardServices.GetGraphDataMediosPagos();
            return Json(graph_data, JsonRequestBehavior.AllowGet);
        }
        public ActionResult LoadGraphDataAltasSocios()
        {
            var graph_data = DashboardServices.GetGraphDataAltasSocios();
            return Json(graph_data, JsonRequestBehavior.AllowGet);
        }
        public ActionResult LoadGraphDataCobranza()
        {
            var graph_data = DashboardServices.GetGraphDataCobranza();
            return Json(graph_data, JsonRequestBehavior.AllowGet);
        }

        public ActionResult LoadGraphDataAsistencia()
        {
            var graph_data = DashboardServices.GetGraphDataAsistencia();
            return Json(graph_data, JsonRequestBehavior.AllowGet);
        }

        public ActionResult GetInfoSolicitudCarnet(Guid id)
        {
            var solicitud = SolicitudesImpresionCarnetServices.GetSolicitud(id);
            // Returns only the modal's markup, for insertion into the current page.
            return PartialView("_ModalSolicitudCarnet", solicitud);
        }

        public ActionResult ArchivarSolicitud(Guid id)
        {
            SolicitudesImpresionCarnetServices.ArchivarSolicitud(id);
            // The notification waits in `TempData` for the next page load, while the AJAX caller
            // only receives `"OK"`.
            TempData["Notifcacion"] = new Notification { Message = "Se ha archivado la solicitud con éxito", Title = "Éxito", Type = Entidades.Type.Success };
            return Content("OK");
        }

        public ActionResult DownloadPicture(Guid id)
        {
            string nombreFoto;
            System.Drawing.Imaging.ImageFormat imageFormat;
            // The service supplies the image bytes and, through the out parameters, the download
            // file name and the image format.
            var imageToDisplay = SolicitudesImpresionCarnetServices.DownloadPicture(id, out nombreFoto, out imageFormat);
            //se paso la logica de descarga de la imagen del socio a la capa de servicios
            string formato = imageFormat.ToString().ToUpper();
            // The MIME type is built from the uppercased format name, so for example `Jpeg`
            // becomes `"image/JPEG"`.
            return File(imageToDisplay, "image/" + formato,nombreFoto);
        }

        public ActionResult DescargarArchivoManual()
        {
            // The configured folder is mapped to a physical path and the file name is appended by
            // plain concatenation, so the folder setting has to end with a path separator.
            var outputPath = Server.MapPath(ConfigurationManager.AppSettings["OutPutFolder"]);
            var archivo = outputPath + ConfigurationManager.AppSettings["ArchivoManual"];
            // The browser always saves the file as `Manual.pdf`, whatever its stored name is.
            return File(archivo, "application/pdf", "Manual.pdf");
        }

        public ActionResult CerrarNotificacionSociosInactivados()
        {
            // Any exception becomes the text `"Error"` with a normal response, so the caller has
            // to inspect the body rather than the status code.
            try {
                UsuariosServices.CerrarNotificacionSociosInactivados(User.Identity.Name);
                return Content("OK");
            }catch (Exception) {
                return Content("Error");
            }
        }

        public ActionResult ContraerTodoDashboardPanels()
        {
            try
            {
                // Stores the collapsed state for every panel of the current user, with the same
                // `"OK"` or `"Error"` reply.
                UsuariosServices.ContraerTodoDashboardPanels(User.Identity.Name);
                return Content("OK");
            }
            catch (Exception)
            {
                return Content("Error");
            }
        }

        public ActionResult ToggleDashboardPanel(String id, bool show)
        {
            try
            {
                // `id` names the panel and `show` its new visibility, saved for the current user
                // name.
                UsuariosServices.ToggleDashboardPanel(User.Identity.Name, id, show);
                return Content("OK");
            }
            catch (Exception)
            {
                return Content("Error");
            }
        }
    }
}
