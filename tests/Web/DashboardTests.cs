/*
 * Drives DashboardController through ControllerHarness against the test database, with data made
 * by the Socio, Recibo and Cambiar helpers. The first test seeds one member with a receipt dated
 * 40 days back and an active card-print request whose photo sits under WebRoot. It then checks the
 * Index model, the chart JSON, the request modal, the photo download, archiving and the manual
 * download. The second test checks that the per-user dashboard options written by the close,
 * toggle and collapse actions show in the next Index model. Nearly every action call builds a new
 * controller through Ctl, so TempData and the session do not carry between calls.
 */
using Entidades;
using Servicios;
using Servicios.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Mvc;
using Tests.Web;
using WebApplication1.Controllers;
using Xunit;
using static Tests.Datos;

namespace Tests
{
    /// <summary>W1: the dashboard (DashboardController) as the browser reaches it.</summary>
    public class DashboardTests : TestDb
    {
        /// <summary>
        /// Signed in with Create's default user and role.
        /// </summary>
        private static DashboardController Ctl() => ControllerHarness.Create(new DashboardController());

        /// <summary>
        /// The casts fail the test if Index returns another result type or model.
        /// </summary>
        private static DashboardVM Panel() => (DashboardVM)((ViewResult)Ctl().Index()).Model;

        /// <summary>
        /// Chart actions return JSON whose Data is a list of rows, each a list of cells; row 0
        /// holds the column titles.
        /// </summary>
        private static List<List<object>> Grafica(ActionResult r) => (List<List<object>>)((JsonResult)r).Data;

        [Fact]
        public void W1_Dashboard_PanelesGraficasSolicitudDeCarnetYManual()
        {
            var socio = Socio(Suscriptor, MediosDePago.Visa);
            // 40 days back puts the debt in the "30 a  90 días" bucket checked in the debt charts
            // below.
            Recibo(socio, 300, DateTime.Now.AddDays(-40));
            var foto = Path.Combine(ControllerHarness.WebRoot, "solicitud.jpg");
            // The bytes of this real JPEG file are what DownloadPicture must return, read through
            // the file URI stored in the request.
            File.WriteAllBytes(foto, SociosTests.Jpeg(30, 40));
            var solicitud = Guid.NewGuid();
            Cambiar(db => db.SolicitudesImpresionCarnet.Add(new SolicitudImpresionCarnet { Id = solicitud, SocioId = socio.SocioID, Nombre = "Ana", Apellido = "Socia",
                DireccionDeEntrega = "Calle 1", UrlFoto = new Uri(foto).AbsoluteUri, Activa = true, Fecha = DateTime.Now }));

            var vm = Panel();
            Assert.Equal(solicitud, vm.SolicitudesImpresionCarnet.Single().Id);
            Assert.Equal(1, vm.DataGraficas.SociosActivos);
            Assert.Equal(300, vm.DataGraficas.DeudaTotal);

            var c = Ctl();
            // Indexes into graficas follow this array's order, from 0 for LoadGraphDataCategorias
            // to 6 for LoadGraphDataAsistencia.
            var graficas = new[] { c.LoadGraphDataCategorias(), c.LoadGraphDataDeudaSocios(), c.LoadGraphDataDeuda(), c.LoadGraphDataMediosPagos(),
                c.LoadGraphDataAltasSocios(), c.LoadGraphDataCobranza(), c.LoadGraphDataAsistencia() }.Select(Grafica).ToList();
            Assert.Equal(new object[] { "Categoría", "Socios" }, graficas[0][0]);
            Assert.Equal(new object[] { "Suscriptor", 1 }, graficas[0].Single(f => (string)f[0] == "Suscriptor"));
            // Index 2 skips the title row and one earlier bucket; the label must match exactly,
            // double space included.
            Assert.Equal(new object[] { "30 a  90 días", 1 }, graficas[1][2]);
            // The same bucket as an amount: the cell is the double 300.0, and an int 300 would not
            // compare equal.
            Assert.Equal(new object[] { "30 a  90 días", 300.0 }, graficas[2][2]);
            Assert.Equal(new object[] { "Visa", 1 }, graficas[3][3]);
            // Both time-series charts are expected to hold 14 rows, independent of the single
            // member seeded.
            Assert.Equal(14, graficas[4].Count);
            Assert.Equal(14, graficas[5].Count);
            // Attendance has only its title row, since no attendance is seeded here.
            Assert.Equal(new object[] { "Asistencia socios", "#socios" }, graficas[6].Single());

            var modal = (PartialViewResult)Ctl().GetInfoSolicitudCarnet(solicitud);
            Assert.Equal("_ModalSolicitudCarnet", modal.ViewName);
            Assert.Equal("Calle 1", ((SolicitudImpresionCarnet)modal.Model).DireccionDeEntrega);
            var imagen = (FileContentResult)Ctl().DownloadPicture(solicitud);
            Assert.Equal(File.ReadAllBytes(foto), imagen.FileContents);
            // Content type and file name must match exactly, including case; the name comes from
            // the request's first name.
            Assert.Equal("image/JPEG", imagen.ContentType);
            Assert.Equal("Ana.jpg", imagen.FileDownloadName);

            // This controller is kept in c so its TempData can be read after the action; the key
            // must match exactly.
            c = Ctl();
            Assert.Equal("OK", ((ContentResult)c.ArchivarSolicitud(solicitud)).Content);
            Assert.Equal("Se ha archivado la solicitud con éxito", ((Notification)c.TempData["Notifcacion"]).Message);
            // Once archived, the request no longer appears in the next Index model.
            Assert.Empty(Panel().SolicitudesImpresionCarnet);

            var manual = (FilePathResult)Ctl().DescargarArchivoManual();
            // Only the path is checked, not that a file exists there.
            Assert.Equal(ControllerHarness.MapPath("~/App_Data/Output/") + "Manual.pdf", manual.FileName);
            Assert.Equal("application/pdf", manual.ContentType);
        }

        [Fact]
        public void PanelesDelDashboard_SeOcultanMuestranYContraenPorUsuario()
        {
            // Moving the last acknowledgement a month back makes the inactive-members alert show
            // again on the next Index.
            Cambiar(db => db.Users.Single(u => u.Email == "master@club.test").OpcionesDashboard.UltimoOkCantidadSociosInactivos = DateTime.Now.AddMonths(-1));
            Assert.False(Panel().OcultarAlertaSociosInactivados);
            // Closing the alert must be stored, because the next Panel call uses a new controller.
            Assert.Equal("OK", ((ContentResult)Ctl().CerrarNotificacionSociosInactivados()).Content);
            Assert.True(Panel().OcultarAlertaSociosInactivados);

            // false hides the named panel only, as the Visa flag shows; true shows it again
            // further down.
            Assert.Equal("OK", ((ContentResult)Ctl().ToggleDashboardPanel("RebotesOCAPanel", false)).Content);
            var vm = Panel();
            Assert.True(vm.OcultarRecibosReboteOCA);
            Assert.False(vm.OcultarRecibosReboteVisa);
            // An unknown panel name answers "Error" instead of throwing.
            Assert.Equal("Error", ((ContentResult)Ctl().ToggleDashboardPanel("OtroPanel", false)).Content);

            Assert.Equal("OK", ((ContentResult)Ctl().ContraerTodoDashboardPanels()).Content);
            vm = Panel();
            // All seven flags must be set after collapsing all.
            Assert.True(new[] { vm.OcultarSolicitudesImpresionCarnet, vm.OcultarRecibosReboteOCA, vm.OcultarRecibosReboteVisa, vm.OcultarSociosConSaldoAFavor,
                vm.OcultarSociosSinInfoDePago, vm.OcultarSociosVitalicioConDeuda, vm.OcultarNuevosVitalicios }.All(x => x));
            // Its result is not checked; only the next Index model is.
            Ctl().ToggleDashboardPanel("SociosVitaliciosNuevosPanel", true);
            Assert.False(Panel().OcultarNuevosVitalicios);
        }
    }
}
