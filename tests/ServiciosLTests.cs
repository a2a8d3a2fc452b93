/*
 * Runs each service the way other parts of the program call it, against the test database, with
 * files written to paths from Ruta. Covers parameters, excluded members loaded from text and
 * Excel, debt-mail definitions with their preview and test mail, bets, and web-service payments.
 * It also covers lookups used elsewhere. Setup uses the Datos helpers, and fresh service instances
 * make each assertion read stored data.
 */
using Entidades;
using Entidades.exceptions;
using NPOI.XSSF.UserModel;
using Servicios;
using Servicios.Helpers;
using Servicios.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using Xunit;
using static Tests.Datos;

namespace Tests
{
    /// <summary>One test per L job of JOBS.md: the service called as its callers do, on the real database.</summary>
    public class ServiciosLTests : TestDbConCarpeta
    {
        [Fact]
        public void L1_Parametros_SeGuardanYSeLeen()
        {
            // Each Save method writes one group of parameters. Reading back through
            // getParametrosModel, getParametrosPasajeCategoriaVM and Get shows every reader
            // returns what was saved.
            var s = new ParametrosServices();
            s.SaveParametrosCategoria(new ParametrosPasajeCategoriaVm { EdadFinCadete = 17, EdadMinActivo = 19, TiempoMinSuscriptorParaSerActivo = 6, TiempoMinActivoParaSerVitalicio = 25 });
            s.SaveParametrosSocioInterior(new ParametrosSocioInteriorVm { PorcentajeCuotaSocioInterior = 40, CantidadMaximaAccesosSocioInterior = 3 });
            s.SaveParametrosSInactividadVm(new ParametrosInactividadVm { InactivarSocios = false, DiasDeudaInactivar = 90, MontoDeudaInactivar = 2000 });
            s.SaveParametrosControlDeAcceso(new ParametrosSemaforoVm { SemaforoAmarillo = 15, SemaforoRojo = 45 });
            s.SaveParametrosAcreditacionPuntos(new ParametrosAcreditacionPuntosVm { PagoCuota = 50, AsistenciaPartido = 3, ResultadoPenca = 2, ResultadoPencaExacto = 4 });

            var m = new ParametrosServices().getParametrosModel();
            Assert.Equal(new[] { 17, 19, 6, 25 }, new[] { m.ParametrosPasajeCategoriaVm.EdadFinCadete, m.ParametrosPasajeCategoriaVm.EdadMinActivo, m.ParametrosPasajeCategoriaVm.TiempoMinSuscriptorParaSerActivo, m.ParametrosPasajeCategoriaVm.TiempoMinActivoParaSerVitalicio });
            Assert.Equal(new[] { 40, 3 }, new[] { m.ParametrosSocioInteriorVm.PorcentajeCuotaSocioInterior, m.ParametrosSocioInteriorVm.CantidadMaximaAccesosSocioInterior });
            Assert.Equal(new[] { 90, 2000 }, new[] { m.ParametrosInactividadVm.DiasDeudaInactivar, m.ParametrosInactividadVm.MontoDeudaInactivar });
            Assert.False(m.ParametrosInactividadVm.InactivarSocios);
            Assert.Equal(new[] { 15, 45 }, new[] { m.ParametrosControlDeAcceso.SemaforoAmarillo, m.ParametrosControlDeAcceso.SemaforoRojo });
            Assert.Equal(new[] { 50, 3, 2, 4 }, new[] { m.ParametrosAcreditacionPuntosVm.PagoCuota, m.ParametrosAcreditacionPuntosVm.AsistenciaPartido, m.ParametrosAcreditacionPuntosVm.ResultadoPenca, m.ParametrosAcreditacionPuntosVm.ResultadoPencaExacto });
            Assert.Equal(17, new ParametrosServices().getParametrosPasajeCategoriaVM().EdadFinCadete);
            Assert.Equal(2000, new ParametrosServices().Get().MontoDeudaInactivar);
        }

        [Fact]
        public void L2_Excluidos_DesdeTextoYDesdePlanilla()
        {
            var a = Socio(Activo);
            var b = Socio(Activo);
            var c = Socio(Activo);

            // Traced: the header and the blank line are skipped, and the two quoted rows give two
            // cédulas, one unknown to the database. Both are stored, and the known member is
            // flagged Excluido.
            var n = new ExcluidosMIServices().CargarArchivoSociosExcluidosTxt(new List<string> { "\"Nro\",\"Nombre\",\"Cedula\"", "\"1\",\"Ana\",\"" + a.Ci + "\"", "", "\"2\",\"Otro\",\"11111111\"" });
            Assert.Equal(2, n);
            Assert.Equal(new[] { "11111111", a.Ci }, new ExcluidosMIServices().ObtenerExcluidos().OrderBy(x => x));
            Assert.True(Leer(db => db.Socios.Find(a.SocioID).Excluido));

            var wb = new XSSFWorkbook();
            var hoja = wb.CreateSheet("Hoja1");
            hoja.CreateRow(0).CreateCell(0).SetCellValue("Cedula");
            // The first cell holds comma-separated values; the member's cédula after the last
            // comma is expected to be read.
            hoja.CreateRow(1).CreateCell(0).SetCellValue("x,y," + b.Ci);
            var fila = hoja.CreateRow(2);
            fila.CreateCell(0).SetCellValue("z");
            // Here the first cell holds no cédula and the cédula is a number in the third column.
            // So the reader is expected to look past the first cell and to accept numeric cells.
            fila.CreateCell(2).SetCellValue(double.Parse(c.Ci));
            var ruta = Ruta("excluidos.xlsx");
            using (var f = File.Create(ruta)) wb.Write(f);

            Assert.Equal(2, new ExcluidosMIServices().CargarArchivoSociosExcluidosExcel(ruta));
            // After the Excel load only b and c are excluded and a lost its flag, so each load
            // replaces the previous list.
            Assert.Equal(new[] { b.Ci, c.Ci }, new ExcluidosMIServices().ObtenerExcluidos().OrderBy(x => x));
            Assert.Equal(new[] { b.SocioID, c.SocioID }.OrderBy(x => x), Leer(db => db.Socios.Where(x => x.Excluido).Select(x => x.SocioID).ToList()).OrderBy(x => x));
        }

        [Fact]
        public void L3_DefinicionesMailDeudores()
        {
            // Days are strings and the header and body options are enums; GetDefinitionVm returns
            // them in the same form.
            var vm = new DefinicionMailDeudoresVM
            {
                DiasMinimo = "30", DiasMaximo = "60", Asunto = "Deuda con el club", Firma = "Tesorería\nClub",
                Cabezal = new Header { Prefix = "Estimado", IncluirNombre = MailDeudoresIncluirNombre.NOMBRE_Y_APELLIDO, Subfix = ":" },
                Cuerpo = new Body { Begin = "Tiene cuotas impagas", IncluirRecibos = MailDeudoresIncluirRecibos.PENDIENTES, End = "Saludos" }
            };
            Assert.Equal(0, new MailDeudoresServices().CreateDefinition(vm));
            var id = new MailDeudoresServices().GetAllDefinitions().Single(x => x.DiasMinimo == 30).Id;

            var leido = new MailDeudoresServices().GetDefinitionVm(id);
            Assert.Equal(new[] { "30", "60", "Deuda con el club", "Estimado", "Saludos" }, new[] { leido.DiasMinimo, leido.DiasMaximo, leido.Asunto, leido.Cabezal.Prefix, leido.Cuerpo.End });

            var deudor = Socio(Activo);
            Recibo(deudor, 500, DateTime.Now.AddDays(-45));
            Recibo(Socio(Activo), 500, DateTime.Now.AddDays(-5));
            // Only the receipt 45 days old falls within 30–60 days, so one mail is generated, for
            // its member; the 5-day-old debt is ignored.
            Assert.Equal(1, new MailDeudoresServices().GenerateMails(id, "test"));
            Assert.Equal(deudor.SocioID, new MailDeudoresServices().GetAll(id).Single().SocioId);

            // The preview fills the template with a sample member, not a real debtor. The test
            // expects the sample name in the title and greeting, and the body paragraph. It also
            // expects two receipts of 300 and the signature's second line as its own paragraph.
            var modal = new MailDeudoresServices().GetModalDummy(id);
            Assert.Contains("Carlos Ejemplo", modal.Title);
            Assert.Contains("Estimado Carlos Ejemplo :", modal.Content);
            Assert.Contains("<p>Tiene cuotas impagas</p>", modal.Content);
            Assert.Equal(2, modal.Content.Split(new[] { ">300<" }, StringSplitOptions.None).Length - 1); // los dos recibos pendientes del socio de ejemplo
            Assert.Contains("<p style='margin: 0'>Club</p>", modal.Content);

            // ServidorSmtp captures what EnviarDummy sends while in scope. An invalid address
            // returns 1 and sends nothing, since only one message is captured; a valid one returns
            // 0.
            using (var smtp = new ServidorSmtp())
            {
                Assert.Equal(1, new MailDeudoresServices().EnviarDummy(id, "no es un mail"));
                Assert.Equal(0, new MailDeudoresServices().EnviarDummy(id, "prueba@club.test"));
                Assert.Contains("To: prueba@club.test", smtp.Mensajes.Single());
            }

            // The edit goes through the view model read back above, changing the range and the
            // subject.
            leido.DiasMaximo = "90";
            leido.Asunto = "Otra";
            Assert.Equal(0, new MailDeudoresServices().EditDefinition(leido));
            Assert.Equal("Otra", new MailDeudoresServices().GetDefinition(id).Asunto);
            Assert.Empty(new MailDeudoresServices().GetAll(id)); // cambiaron los días: se borran los mails generados

            // One definition remains after the delete, so the database held one before this test.
            new MailDeudoresServices().DeleteDefinition(id);
            Assert.Single(new MailDeudoresServices().GetAllDefinitions());
        }

        [Fact]
        public void L4_Apuesta_UnaPorFechaActual()
        {
            new FechaRewardServices().Crear(new FechaReward { Descripcion = "Clásico", Inicio = DateTime.Now.AddDays(3) });
            var socio = Socio(Activo);

            // The bet names no match; the service attaches it to the only fecha, and a second bet
            // by the same member on it is refused.
            new ApuestaServices().Crear(new Apuesta { Socio = socio, Local = 2, Visitante = 1 });

            var apuesta = Leer(db => db.Apuestas.Single());
            Assert.Equal(new[] { socio.SocioID, Leer(db => db.FechaRewards.Single().Id) }, new[] { apuesta.SocioId, apuesta.FechaRewardId });
            Assert.Equal(new[] { 2, 1 }, new[] { apuesta.Local, apuesta.Visitante });
            var e = Assert.Throws<ReglaDeNegocioException>(() => new ApuestaServices().Crear(new Apuesta { Socio = socio, Local = 0, Visitante = 0 }));
            Assert.Equal(CodeExceptions.APUESTAS_UNICA_APUESTA_POR_FECHA, e.Code);
        }

        [Fact]
        public void L5_PagoYAnulacionPorWebServiceRedPagos()
        {
            var socio = Socio(Activo);
            var recibo = Recibo(socio, 500, DateTime.Now);

            // Paying through the web service sets the state, stamps the date and credits 5 points.
            // Annulling reverts all three, and annulling again fails because the receipt is no
            // longer paid that way.
            new RecibosServices().EfectuarPagoWebServiceRedPagos(recibo.ReciboId, "redpagos");
            var pagado = Leer(db => db.Reciboes.Find(recibo.ReciboId));
            Assert.Equal(EstadoRecibo.PAGO_A_TRAVES_DE_WEB_SERVICE, pagado.Estado);
            Assert.NotNull(pagado.FechaEfectuado);
            Assert.Equal(5, LeerSocio(socio.SocioID).TotalPremios()); // 500 / PagoCuota 100

            new RecibosServices().AnularPagoWebService(recibo.ReciboId, "redpagos");
            var anulado = Leer(db => db.Reciboes.Find(recibo.ReciboId));
            Assert.Equal(EstadoRecibo.PENDIENTE, anulado.Estado);
            Assert.Null(anulado.FechaEfectuado);
            Assert.Equal(0, LeerSocio(socio.SocioID).TotalPremios());

            var e = Assert.Throws<ReglaDeNegocioException>(() => new RecibosServices().AnularPagoWebService(recibo.ReciboId, "redpagos"));
            Assert.Equal(CodeExceptions.FEE_HAS_NOT_BEEN_PAID_IN_WEB_SERVICE, e.Code);
        }

        /// <summary>
        /// Returns "txt:" plus the requested key, so the test can see which resource keys
        /// EnumHelpers asks for.
        /// </summary>
        private class Textos : ResourceManager
        {
            public override string GetString(string name) => "txt:" + name;
        }

        [Fact]
        public void L6_ConsultasParaOtrosProgramas()
        {
            var socio = Socio(Activo);
            var fecha = new Fecha { Id = Guid.NewGuid(), Nombre = "Fecha 1", Dia = DateTime.Today, MultiplicadorPuntos = 2 };
            Cambiar(db => db.Fechas.Add(fecha));
            // The second access for the same member and match is not stored.
            new AccesoServices().Crear(new Acceso { SocioId = socio.SocioID, FechaId = fecha.Id, FehcaAcceso = DateTime.Now });
            new AccesoServices().Crear(new Acceso { SocioId = socio.SocioID, FechaId = fecha.Id, FehcaAcceso = DateTime.Now });
            var acceso = new AccesoServices().Todos().Single();
            Assert.Equal(new[] { socio.Ci, "Fecha 1" }, new[] { acceso.Socio.Ci, acceso.Fecha.Nombre });
            Assert.Equal(20, LeerSocio(socio.SocioID).TotalPremios()); // AsistenciaPartido 10 x 2, una sola vez

            Cambiar(db => db.UsuariosWebService.Add(new UsuariosWebService { Id = Guid.NewGuid(), Usuario = "redpagos" }));
            // An unknown user name gives null rather than an exception.
            Assert.Equal("redpagos", new UsuariosWebServicesServices().Get("redpagos").Usuario);
            Assert.Null(new UsuariosWebServicesServices().Get("nadie"));

            Assert.Equal(socio.SocioID, new SociosServices().GetSocioId(socio.Ci));

            var lista = EnumHelpers.ConvertToSelectList(typeof(TipoDocumento), new Textos()).ToList();
            // Each enum member becomes an item with its numeric value, and a text looked up under
            // enum type name, underscore and member name.
            Assert.Equal(new[] { "0:txt:TipoDocumento_Cedula", "1:txt:TipoDocumento_Pasaporte", "2:txt:TipoDocumento_Dni" }, lista.Select(x => x.Value + ":" + x.Text));
            // The overload taking a value marks that value as selected.
            Assert.Equal("1", EnumHelpers.ConvertToSelectList(typeof(TipoDocumento), 1, new Textos()).SelectedValue);

            var cs = new CategoriasServices();
            // Both the id getters and the entity getters are expected to match the category ids
            // Datos uses.
            Assert.Equal(new[] { Cadete, CadetePago, Suscriptor, Activo, Vitalicio, VitalicioPago, PresidentePago },
                new[] { cs.GetCadeteId(), cs.GetCadetePagoId(), cs.GetSuscriptorId(), cs.GetActivoId(), cs.GetVitalicioId(), cs.GetVitalicioPagoId(), cs.GetPresidenteHonorarioPagoId() });
            Assert.Equal(new[] { Cadete, CadetePago, Suscriptor, Activo, Vitalicio, VitalicioPago, PresidentePago },
                new[] { cs.GetCadete(), cs.GetCadetePago(), cs.GetSuscriptor(), cs.GetActivo(), cs.GetVitalicio(), cs.GetVitalicioPago(), cs.GetPresidenteHonorarioPago() }.Select(x => x.CategoriaId));
            // An unknown name gives Guid.Empty from the id lookup and null from the entity lookup.
            Assert.Equal(Guid.Empty, cs.GetCategoriaId("no existe"));
            Assert.Null(cs.GetCategoria("no existe"));

            // Exporting no rows with null headers yields a sheet with the given name and no rows.
            var hoja = new XSSFWorkbook(new MemoryStream(ExcelExporter.ExcelExport("Hoja1", new object[0], null))).GetSheetAt(0);
            Assert.Equal(new object[] { "Hoja1", 0 }, new object[] { hoja.SheetName, hoja.PhysicalNumberOfRows }); // sin encabezados ni datos: hoja vacía
        }
    }
}
