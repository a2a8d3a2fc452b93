/*
 * Serves the report pages and downloads member and receipt reports, as Excel workbooks or as a
 * text file. Each download action asks ReportesServices for the content and returns it as a file
 * attachment. Excel names carry the server's short date. The dynamic report page builds category
 * and channel dropdowns whose first entry carries Guid.Empty. DescargarReporteSociosDinamico
 * parses those same string values back into Guids. The class admits four roles, and both
 * dynamic-report actions narrow that to Master.
 */
using Entidades;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using Servicios;
using Servicios.Helpers;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Web;
using System.Web.Mvc;
using WebApplication1.Models;

namespace WebApplication1.Controllers
{
    [Authorize(Roles = "Master, Admin, Contador, Auxiliar")]
    public class ReportesController : Controller
    {

        #region Properties

        /// <summary>
        /// Both services are created in the constructor, so each controller instance gets its own
        /// pair.
        /// </summary>
        private ReportesServices ReportesServices { get; set; }
        private SociosServices SociosServices { get; set; }

        #endregion


        #region Constructor
        public ReportesController()
        {
            ReportesServices = new ReportesServices();
            SociosServices = new SociosServices();
        }
        #endregion


        #region Reportes Socios Dinamicos
        [Authorize(Roles = "Master")]
        public ActionResult ReportesSociosDinamico()
        {
            // "Todas" is placed first with Guid.Empty as its value, which is what gets posted back
            // when no single category is chosen.
            List<SelectListItem> Categorias = new List<SelectListItem>()
            {
                new SelectListItem (){ Text = "Todas" , Value = Guid.Empty.ToString() }
            };

            Categorias.AddRange(SociosServices.GetCategoriasAsSelectListItemList());
            ViewBag.Categorias = Categorias;

            List<SelectListItem> Canales = new List<SelectListItem>()
            {
                new SelectListItem (){ Text = "Todos" , Value = Guid.Empty.ToString() }
            };

            Canales.AddRange(SociosServices.GetCanalesAsSelectListItemList());
            ViewBag.Canales = Canales;

            return View();
        }

        #endregion
        public ActionResult ReportesSocios()
        {
            return View();
        }

        public ActionResult DescargarReporteSocios()
        {
            var result = ReportesServices.GenerateReporteSocios();
            // ToShortDateString follows the server culture, so the date part of the download name
            // varies with locale settings.
            return File(result, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "ReporteSocios_" + DateTime.Now.ToShortDateString() + ".xlsx");
        }

        public ActionResult DescargarReporteRedPagosExcel()
        {
            var result = ReportesServices.GenerateReporteRedPagosExcel();
            return File(result, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "ReporteSocios_" + DateTime.Now.ToShortDateString() + ".xlsx");
        }

        public ActionResult DescargarReporteRedPagosTxt()
        {
            // The output folder comes from the OutPutFolder app setting, mapped to a server path,
            // plus a fixed file name. The service receives that path, and its result is returned
            // as plain text under the same fixed name.
            var path = Server.MapPath(ConfigurationManager.AppSettings["OutPutFolder"]) + "/ReporteSociosRedPagos.txt";
            var result = ReportesServices.GenerateReporteRedPagosTxt(path);
            return File(result, "text/plain", "ReporteSociosRedPagos.txt");
        }

        #region Reportes con recibos
        public ActionResult ReportesRecibos()
        {
            return View();
        }

        public ActionResult DescargarReporteRecibosCobradorAntiguo()
        {
            // Passing true produces the "(Antiguo)" workbook, and false in the next action
            // produces the "(Nuevo)" one.
            var result = ReportesServices.GenerateReporteRecibosCobrador(true);
            return File(result, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "Recibos para cobrador " + DateTime.Now.ToShortDateString() + " (Antiguo).xlsx");
        }

        public ActionResult DescargarReporteRecibosCobradorNuevo()
        {
            var result = ReportesServices.GenerateReporteRecibosCobrador(false);
            return File(result, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "Recibos para cobrador " + DateTime.Now.ToShortDateString() + " (Nuevo).xlsx");
        }
        #endregion
        [Authorize(Roles = "Master")]
        public ActionResult DescargarReporteSociosDinamico(
            AntiguedadDeuda antiguedadDeuda,
            MontoDeuda montoDeuda,
            EstadoSocio estadoSocio,
            string categoriaIdstr,
            string canalIdstr,
            FormaDePago formaDePagoFiltro,
            MediosDePago medioDePagoFiltro,
            int carnetImpresoFiltro,
            int interiorFiltro,
            ColumnasReporteSociosDinamico columnas)
        {
            // new Guid throws on a null or malformed string, so both ids must arrive as Guid text,
            // including the Guid.Empty value of the "all" entries.
            var canalId = new Guid(canalIdstr);
            var categoriaId = new Guid(categoriaIdstr);

            // All filter values and the chosen columns go to the service unchanged. Only the two
            // ids are converted here.
            var result = ReportesServices.GenerateReporteSociosDinamico(antiguedadDeuda, montoDeuda, estadoSocio, categoriaId, canalId, formaDePagoFiltro, medioDePagoFiltro, carnetImpresoFiltro, interiorFiltro, columnas);
            return File(result, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "ReporteSocios_ " + DateTime.Now.ToShortDateString() + ".xlsx");
        }

        public ActionResult DescargarReporteSociosVitalicios(int ano)
        {
            // The year argument is passed straight to the service and also names the file, as
            // "Vitalicios_" followed by that number.
            var result = ReportesServices.GenerateReporteSociosVitalicios(ano);
            return File(result, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", "Vitalicios_" + ano + ".xlsx");
        }

    }
}
