/*
 * Tests the report pages and their Excel and text downloads on ReportesController against socios
 * and receipts seeded per test, asserting which socios each report or filter selects. Filas turns
 * a download's first sheet into rows of text with blank gaps kept, so sheet row indexes hold. The
 * dynamic report is called with a Filtro whose fields start at the values the page posts when
 * nothing is chosen, and one field at a time is changed.
 */
using Entidades;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Mvc;
using Tests.Web;
using WebApplication1.Controllers;
using Xunit;
using static Tests.Datos;

namespace Tests
{
    /// <summary>W25: the report pages and every Descargar* download, with the rows their filters select.</summary>
    public class ReportesTests : TestDb
    {
        /// <summary>
        /// Taken once so seeded dates and the report's age buckets share the same instant.
        /// </summary>
        private static readonly DateTime Hoy = DateTime.Now;

        private static ReportesController Ctl() => ControllerHarness.Create(new ReportesController());

        // Rows of the first sheet as text.
        private static List<string[]> Filas(ActionResult descarga)
        {
            // LastRowNum is zero-based, hence the +1; missing rows become empty arrays and missing
            // cells empty strings, so row and column positions match the sheet.
            var hoja = new XSSFWorkbook(new MemoryStream(((FileContentResult)descarga).FileContents)).GetSheetAt(0);
            return Enumerable.Range(0, hoja.LastRowNum + 1).Select(hoja.GetRow)
                .Select(f => f == null ? new string[0] : Enumerable.Range(0, f.LastCellNum).Select(i => f.GetCell(i) == null ? "" : f.GetCell(i).ToString()).ToArray())
                .ToList();
        }

        [Fact]
        public void W25_PaginasYDescargas()
        {
            // A socio migrated from the old system, one who joined today, and one inactive, each
            // of the first two with a 500 receipt.
            var activo = Socio(Activo, cambios: s => s.migradoDelSistemaViejo = true);
            var nuevo = Socio(Activo, cambios: s => s.FechaIngreso = Hoy);
            var inactivo = Socio(Activo, cambios: s => s.Activo = false);
            Recibo(activo, 500, Hoy);
            Recibo(nuevo, 500, Hoy);
            // A vitalicio notice dated May 2020, which only the 2020 report should list.
            Cambiar(db => db.NotificacionesVitalicioNuevo.Add(new NotificacionVitalicioNuevo { Id = Guid.NewGuid(), SocioId = activo.SocioID, Fecha = new DateTime(2020, 5, 1) }));

            Assert.All(new[] { Ctl().ReportesSocios(), Ctl().ReportesRecibos() }, v => Assert.IsType<ViewResult>(v));
            var dinamico = (ViewResult)Ctl().ReportesSociosDinamico();
            var categorias = (List<SelectListItem>)dinamico.ViewBag.Categorias;
            var canales = (List<SelectListItem>)dinamico.ViewBag.Canales;
            // The first item of each list is the all-entries option, with an empty Guid as its
            // value.
            Assert.Equal(new[] { "Todas", Guid.Empty.ToString(), "Todos", Guid.Empty.ToString() }, new[] { categorias[0].Text, categorias[0].Value, canales[0].Text, canales[0].Value });
            Assert.Equal(new[] { 11, 2 }, new[] { categorias.Count, canales.Count });

            var socios = Filas(Ctl().DescargarReporteSocios());
            Assert.Equal("Nro de Socio", socios[0][0]);
            // The socios report has a header and then only the active socios; the inactive one is
            // left out.
            Assert.Equal(new[] { activo.NroSocio.ToString(), nuevo.NroSocio.ToString() }, socios.Skip(1).Select(f => f[0]).OrderBy(x => x));

            var redPagos = Filas(Ctl().DescargarReporteRedPagosExcel());
            // Each Red Pagos row gives name, the Ci split after its seventh digit, and the socio
            // number; the sheet holds 3 rows in all.
            Assert.Equal(new[] { "Ana " + activo.Apellido, activo.Ci.Substring(0, 7), activo.Ci.Substring(7), activo.NroSocio.ToString() }, redPagos.Single(f => f[3] == activo.NroSocio.ToString()));
            Assert.Equal(3, redPagos.Count);

            var txt = (FileContentResult)Ctl().DescargarReporteRedPagosTxt();
            Assert.Equal(new object[] { "text/plain", "ReporteSociosRedPagos.txt" }, new object[] { txt.ContentType, txt.FileDownloadName });
            Assert.Contains("Ana " + nuevo.Apellido + "," + nuevo.Ci.Substring(0, 7) + "," + nuevo.Ci.Substring(7) + "," + nuevo.NroSocio, Encoding.UTF8.GetString(txt.FileContents));

            // The old collector's report lists only the migrated socio and the new one only the
            // newly joined socio, with the amount in column 6.
            Assert.Equal(new[] { activo.NroSocio.ToString() }, Filas(Ctl().DescargarReporteRecibosCobradorAntiguo()).Skip(1).Select(f => f[0]));
            var cobrador = Filas(Ctl().DescargarReporteRecibosCobradorNuevo());
            Assert.Equal(new[] { nuevo.NroSocio.ToString(), "500" }, new[] { cobrador[1][0], cobrador[1][6] });
            Assert.Equal(2, cobrador.Count);

            // The date column shows month and year as MM-yyyy; the 2019 report has only its
            // header.
            var vitalicios = Filas(Ctl().DescargarReporteSociosVitalicios(2020));
            Assert.Equal(new[] { activo.NroSocio.ToString(), "05-2020" }, new[] { vitalicios[1][0], vitalicios[1][3] });
            Assert.Single(Filas(Ctl().DescargarReporteSociosVitalicios(2019)));
        }

        [Fact]
        public void W25_ReporteDinamicoFiltraYEligeColumnas()
        {
            var canal = Guid.NewGuid();
            Cambiar(db => db.CanalDeIngresoes.Add(new CanalDeIngreso { Id = canal, Nombre = "Web" }));
            // a is a quarterly Red Pagos subscriber with a printed card, b an interior monthly OCA
            // Activo on canal Web, and c an inactive annual Visa subscriber.
            var a = Socio(Suscriptor, MediosDePago.Red_Pagos, FormaDePago.Trimestral, cambios: s => s.CarnetImpreso = true);
            var b = Socio(Activo, MediosDePago.OCA, FormaDePago.Mensual, cambios: s => { s.Interior = true; s.CanalDeIngresoId = canal; });
            var c = Socio(Suscriptor, MediosDePago.Visa, FormaDePago.Anual, cambios: s => s.Activo = false);
            // Debts: a owes 500 from 60 days ago, b owes 2000 from 10 days ago, and c's only
            // receipt is paid, so c has no debt.
            Recibo(a, 500, Hoy.AddDays(-60));
            Recibo(b, 2000, Hoy.AddDays(-10));
            Recibo(c, 3600, Hoy.AddDays(-10), EstadoRecibo.Pagado);

            var columnas = new ColumnasReporteSociosDinamico { NroSocio = true, Apellido = true, Deuda = true };
            Func<Action<Filtro>, List<string[]>> reporte = cambio =>
            {
                var f = new Filtro();
                cambio(f);
                // Category and canal travel as Guid text; the columns object limits the sheet to
                // three columns.
                return Filas(Ctl().DescargarReporteSociosDinamico(f.Antiguedad, f.Monto, f.Estado, f.Categoria.ToString(), f.Canal.ToString(), f.Forma, f.Medio, f.Carnet, f.Interior, columnas));
            };
            // Rows 0 to 9 describe the chosen filters and row 10 holds the headers, so the socios
            // start at row 11.
            Func<Action<Filtro>, string> socios = cambio => string.Join(",", reporte(cambio).Skip(11).Select(x => x[0]).OrderBy(x => x));
            string A = a.NroSocio.ToString(), B = b.NroSocio.ToString(), C = c.NroSocio.ToString(); // a < b < c

            var todos = reporte(f => { });
            Assert.Equal(new[] { "Estado Socio", "Todos" }, todos[0]);
            Assert.Equal(new[] { "Nro de socio", "Apellido", "Deuda" }, todos[10]);
            Assert.Equal(A + "," + B + "," + C, string.Join(",", todos.Skip(11).Select(x => x[0]).OrderBy(x => x)));

            Assert.Equal(A + "," + B, socios(f => f.Estado = EstadoSocio.Activo));
            Assert.Equal(C, socios(f => f.Estado = EstadoSocio.InActivo));
            Assert.Equal(B, socios(f => f.Categoria = Activo));
            Assert.Equal(B, socios(f => f.Canal = canal));
            Assert.Equal(A, socios(f => f.Forma = FormaDePago.Trimestral));
            Assert.Equal(B, socios(f => f.Medio = MediosDePago.OCA));
            Assert.Equal(A, socios(f => f.Carnet = 0));
            Assert.Equal(B + "," + C, socios(f => f.Carnet = 1));
            Assert.Equal(B, socios(f => f.Interior = 0));
            // By amount, no debt selects c, 1 to 1000 selects a's 500 and 1001 to 3000 selects b's
            // 2000.
            Assert.Equal(C, socios(f => f.Monto = MontoDeuda.Sin));
            Assert.Equal(A, socios(f => f.Monto = MontoDeuda.De1A1000));
            Assert.Equal(B, socios(f => f.Monto = MontoDeuda.De1001a3000));
            // By age, b's 10-day debt is under 30 days and a's 60-day debt falls in 30 to 90 days.
            Assert.Equal(B, socios(f => f.Antiguedad = AntiguedadDeuda.MenosDe30Dias));
            Assert.Equal(A, socios(f => f.Antiguedad = AntiguedadDeuda.A30Dias90Dias));
            // Filters combine: a matches the age but is not OCA, and b is OCA but its debt is too
            // recent, so no socio is left.
            Assert.Equal("", socios(f => { f.Antiguedad = AntiguedadDeuda.A30Dias90Dias; f.Medio = MediosDePago.OCA; }));
        }

        // The dynamic report's form as the page posts it when nothing is chosen: every filter on "todos".
        private class Filtro
        {
            public AntiguedadDeuda Antiguedad = AntiguedadDeuda.Todas;
            public MontoDeuda Monto = (MontoDeuda)(-1);
            public EstadoSocio Estado = EstadoSocio.Todos;
            public Guid Categoria = Guid.Empty, Canal = Guid.Empty;
            public FormaDePago Forma = FormaDePago.Todos;
            public MediosDePago Medio = MediosDePago.Todos;
            public int Carnet = -1, Interior = -1;
        }
    }
}
