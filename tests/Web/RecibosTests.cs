/*
 * Drives the receipts controllers the way the browser does: each action runs on a fresh controller
 * from ControllerHarness, against the TestDb database seeded by the Datos helpers (Socio, Recibo,
 * Cambiar). Results are read three ways: from the action result, from the Notification the
 * controller leaves in its own TempData, and from the database afterwards through Leer and
 * LeerSocio. DataTables posts are built as form fields and bound with the real binders, so
 * filtering, sorting and paging go through the same code as a page request. Downloaded zips, text
 * files and spreadsheets are unpacked in memory. Some tests feed those files back in as the
 * issuers' answers.
 */
using DataTables.Mvc;
using Entidades;
using Entidades.Dtos;
using Ionic.Zip;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Servicios.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Mvc;
using Tests.Web;
using WebApplication1.Controllers;
using WebApplication1.Models.FiltrosDataTables;
using Xunit;
using static Tests.Datos;

namespace Tests
{
    /// <summary>W11–W18: the receipts screens (RecibosController, RecibosMasterController) as the browser reaches them.</summary>
    public class RecibosTests : TestDb
    {
        /// <summary>
        /// Taken once when the class loads, so every date a test builds and every month and year it
        /// asserts come from the same instant.
        /// </summary>
        private static readonly DateTime Hoy = DateTime.Now;

        /// <summary>
        /// Reads a property by name through reflection, for the anonymous objects in
        /// JsonResult.Data and in DataTables rows; GetProperty returns null for an unknown name, so
        /// a misspelt name fails with a NullReferenceException.
        /// </summary>
        private static object Prop(object o, string nombre) => o.GetType().GetProperty(nombre).GetValue(o);

        /// <summary>
        /// The TempData key must match, letter for letter, the one the controllers write; with no
        /// notice stored the cast gives null and Mensaje then throws.
        /// </summary>
        private static Notification Aviso(Controller c) => (Notification)c.TempData["Notifcacion"];

        private static string Mensaje(Controller c) => Aviso(c).Message;

        private static HttpPostedFileBase Archivo(string nombre, byte[] contenido) => ControllerHarness.File(nombre, contenido);

        /// <summary>
        /// A one-entry file map keyed by the form field the action reads, such as fileVisa,
        /// fileOCA, fileRedPagos or filePosted.
        /// </summary>
        private static Dictionary<string, HttpPostedFileBase> Un(string campo, string nombre, byte[] contenido)
            => new Dictionary<string, HttpPostedFileBase> { { campo, Archivo(nombre, contenido) } };

        /// <summary>
        /// Splits on CRLF or LF and drops empty entries, so a trailing line break adds no blank
        /// last line and line indexes count only real records.
        /// </summary>
        private static string[] Lineas(byte[] archivo) => new StreamReader(new MemoryStream(archivo)).ReadToEnd().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// Every call builds a new controller with its own context, so a notification read
        /// afterwards belongs to that one action only; the role defaults to Master.
        /// </summary>
        private static RecibosController Ctl(NameValueCollection form = null, IDictionary<string, HttpPostedFileBase> files = null, string role = "Master")
            => ControllerHarness.Create(new RecibosController(), role: role, form: form, files: files);

        private static RecibosMasterController Master(NameValueCollection form = null) => ControllerHarness.Create(new RecibosMasterController(), form: form);

        // The DataTables request the page posts, bound the way MVC binds it.
        private static T Pedido<T>(Controller c, IModelBinder binder)
            => (T)binder.BindModel(c.ControllerContext, new ModelBindingContext { ModelMetadata = ModelMetadataProviders.Current.GetMetadataForType(null, typeof(T)) });

        /// <summary>
        /// Extracts one named entry of the returned zip into memory; the name must match the entry
        /// exactly.
        /// </summary>
        private static byte[] Entrada(FileStreamResult zip, string nombre)
        {
            var ms = new MemoryStream();
            ZipFile.Read(zip.FileStream)[nombre].Extract(ms);
            return ms.ToArray();
        }

        private static ISheet Hoja(byte[] xlsx) => new XSSFWorkbook(new MemoryStream(xlsx)).GetSheetAt(0);

        // The receipts DataTables request as the Index page posts it.
        private static List<int> Tabla(NameValueCollection filtros, string orden = "NroRecibo", string dir = "asc", int start = 0, int length = 50, string buscar = "")
        {
            // The sort column is looked up by its position in this array, so orden must be one of
            // these names; any other name sends column -1.
            var columnas = new[] { "NroRecibo", "Socio", "Ano", "Mes", "Monto", "Tipo", "Estado", "FechaGenerado" };
            // The draw value 3 must come back unchanged in the response, which the assert further
            // down checks.
            var form = new NameValueCollection { { "draw", "3" }, { "start", start.ToString() }, { "length", length.ToString() }, { "search[value]", buscar },
                { "order[0][column]", Array.IndexOf(columnas, orden).ToString() }, { "order[0][dir]", dir } };
            // Each column is declared with its data name and as orderable, as the page declares
            // them.
            for (int i = 0; i < columnas.Length; i++)
            {
                form["columns[" + i + "][data]"] = columnas[i];
                form["columns[" + i + "][orderable]"] = "true";
            }
            // Filters are added after the base fields; a filter reusing a base key would join its
            // value to the existing one rather than replace it.
            form.Add(filtros);
            var c = Ctl(form);
            // The request is bound by FiltrosRecibosBinder from this controller's form, so the
            // filters reach DataTables exactly as a page post would deliver them.
            var respuesta = (DataTablesResponse)((JsonResult)c.DataTables(Pedido<FiltrosRecibos>(c, new FiltrosRecibosBinder()))).Data;
            Assert.Equal(3, respuesta.draw);
            // Keeps only each row's NroRecibo, in the order returned, so callers can compare both
            // which receipts come back and how they are sorted.
            return respuesta.data.Cast<object>().Select(x => (int)Prop(x, "NroRecibo")).ToList();
        }

        // One receipt per medio de pago, each of another periodicity: [0] Red Pagos trimestral, [1] OCA anual,
        // [2] Visa mensual, [3] no medio (Default) semestral.
        private static Recibo[] CuatroRecibos()
        {
            // Dates run three, two and one months back and then today, so creation order,
            // NroRecibo order and FechaGenerado order agree; amounts are 1500, 6000, 500 and 3000,
            // which the Monto sort test relies on.
            return new[]
            {
                Recibo(Socio(Activo, MediosDePago.Red_Pagos), 1500, Hoy.AddMonths(-3), forma: FormaDePago.Trimestral),
                Recibo(Socio(Activo, MediosDePago.OCA), 6000, Hoy.AddMonths(-2), EstadoRecibo.Pagado, FormaDePago.Anual),
                Recibo(Socio(Activo, MediosDePago.Visa), 500, Hoy.AddMonths(-1), forma: FormaDePago.Mensual),
                Recibo(Socio(Activo, MediosDePago.No_Seleccionado), 3000, Hoy, EstadoRecibo.CONDONADO, FormaDePago.Semestral)
            };
        }

        [Fact]
        public void W11_DetallesYAccionesTrasSusChequeos()
        {
            var socio = Socio(Activo, MediosDePago.Visa);
            var pagar = Recibo(socio, 500, Hoy.AddMonths(-1));
            var condonar = Recibo(socio, 500, Hoy);
            // Marks this receipt as bounced straight in the database, so ValidarDesmarcarRebote
            // has a bounced receipt to check.
            Cambiar(db => db.Reciboes.Find(condonar.ReciboId).Reboto = true);

            Assert.Equal(pagar.NroRecibo, ((Recibo)((ViewResult)Ctl().Details(pagar.ReciboId)).Model).NroRecibo);
            Assert.IsType<HttpNotFoundResult>(Ctl().Details(Guid.NewGuid()));
            // Reads the numeric Result of a validation JSON; in this test 0 means the action may
            // go ahead, 2 follows a payment and 1 follows a condonation.
            Func<ActionResult, int> resultado = r => (int)Prop(((JsonResult)r).Data, "Result");

            Assert.Equal(new[] { 0, 0, 0 }, new[] { resultado(Ctl().ValidarPago(pagar.ReciboId)), resultado(Ctl().ValidarDesmarcarRebote(condonar.ReciboId)), resultado(Ctl().ValidarAnulado(condonar.ReciboId)) });
            // The Auxiliar role marks the receipt as paid by hand: the state becomes PAGO_MANUAL
            // and the socio gains 5 premios for that one payment.
            var c = Ctl(role: "Auxiliar");
            Assert.Equal("OK", ((ContentResult)c.DarComoPago(pagar.ReciboId)).Content);
            Assert.Equal("El recibo fue marcado como pago correctamente", Mensaje(c));
            Assert.Equal(EstadoRecibo.PAGO_MANUAL, Leer(db => db.Reciboes.Find(pagar.ReciboId)).Estado);
            Assert.Equal(5, LeerSocio(socio.SocioID).TotalPremios());
            Assert.Equal(new[] { 2, 2 }, new[] { resultado(Ctl().ValidarPago(pagar.ReciboId)), resultado(Ctl().ValidarAnulado(pagar.ReciboId)) });

            c = Ctl();
            c.DesmarcarRebote(condonar.ReciboId);
            Assert.Equal("El recibo fue desmarcado correctamente", Mensaje(c));

            // The Externo role condones through DeleteConfirmed, after which both validations on
            // that receipt answer 1.
            c = Ctl(role: "Externo");
            c.DeleteConfirmed(condonar.ReciboId);
            Assert.Equal("El recibo fue condonado correctamente", Mensaje(c));
            Assert.Equal(EstadoRecibo.CONDONADO, Leer(db => db.Reciboes.Find(condonar.ReciboId)).Estado);
            Assert.Equal(new[] { 1, 1 }, new[] { resultado(Ctl().ValidarDesmarcarRebote(condonar.ReciboId)), resultado(Ctl().ValidarAnulado(condonar.ReciboId)) });
        }

        /// <summary>
        /// The filter value picks an index in CuatroRecibos(): MedioRecibo 0 to 3 maps straight to
        /// entries 0 to 3, while PerioricidadRecibo 0 is Mensual (entry 2), 1 Trimestral (0), 2
        /// Semestral (3) and 3 Anual (1).
        /// </summary>
        [Theory]
        [InlineData("MedioRecibo", 0, 0)]
        [InlineData("MedioRecibo", 1, 1)]
        [InlineData("MedioRecibo", 2, 2)]
        [InlineData("MedioRecibo", 3, 3)]
        [InlineData("PerioricidadRecibo", 0, 2)]
        [InlineData("PerioricidadRecibo", 1, 0)]
        [InlineData("PerioricidadRecibo", 2, 3)]
        [InlineData("PerioricidadRecibo", 3, 1)]
        public void W11_FiltrosDeMedioYPerioricidad(string filtro, int valor, int esperado)
        {
            var recibos = CuatroRecibos();
            Assert.Equal(new[] { recibos[esperado].NroRecibo }, Tabla(new NameValueCollection { { filtro, valor.ToString() } }));
        }

        [Fact]
        public void W11_FiltrosDeEstadoFechasBusquedaOrdenYPaginas()
        {
            var r = CuatroRecibos();
            // With both filters at -1 nothing is excluded, so all four come back in NroRecibo
            // ascending order, which is their creation order.
            Assert.Equal(r.Select(x => x.NroRecibo), Tabla(new NameValueCollection { { "EstadoRecibo", "-1" }, { "PerioricidadRecibo", "-1" } }));
            // Estado 0 leaves out r[1] (Pagado) and r[3] (CONDONADO), so only the two pending
            // receipts remain.
            Assert.Equal(new[] { r[0].NroRecibo, r[2].NroRecibo }, Tabla(new NameValueCollection { { "EstadoRecibo", "0" } }));
            Assert.Equal(new[] { r[3].NroRecibo }, Tabla(new NameValueCollection { { "EstadoRecibo", ((int)EstadoRecibo.CONDONADO).ToString() } }));

            // The page's date inputs send yyyy-MM-dd: "desde" is after that moment, "hasta" takes in its whole day.
            Assert.Equal(new[] { r[1].NroRecibo, r[2].NroRecibo }, Tabla(new NameValueCollection {
                { "FechaDesde", Hoy.AddMonths(-2).AddDays(-1).ToString("yyyy-MM-dd") }, { "FechaHasta", Hoy.AddMonths(-1).ToString("yyyy-MM-dd") } }));

            // The search term is the surname in upper case and still finds r[1], so the search
            // does not depend on letter case for this input.
            Assert.Equal(new[] { r[1].NroRecibo }, Tabla(new NameValueCollection(), buscar: LeerSocio(r[1].SocioId).Apellido.ToUpper()));
            // Monto descending gives 6000, 3000, 1500, 500, that is r[1], r[3], r[0], r[2].
            Assert.Equal(new[] { r[1].NroRecibo, r[3].NroRecibo, r[0].NroRecibo, r[2].NroRecibo }, Tabla(new NameValueCollection(), "Monto", "desc"));
            // With start 1 and length 2 the first row of the descending order is skipped and only
            // the next two come back.
            Assert.Equal(new[] { r[0].NroRecibo, r[3].NroRecibo }, Tabla(new NameValueCollection(), "Tipo", "desc", 1, 2)); // Tipo sorts by FormaDePago
        }

        [Fact]
        public void W12_CorridaMensualYSegundaCorridaRechazada()
        {
            // An interior Visa subscriber with no receipts yet, so a generation run this month has
            // exactly one socio to bill.
            var socio = Socio(Suscriptor, MediosDePago.Visa, cambios: s => s.Interior = true);
            // Before any run this month the Index page leaves the generate button enabled.
            Assert.False((bool)((ViewResult)Ctl().Index()).ViewBag.DeshabilitarBotonGenerarRecibos);

            // The Contador role runs the monthly generation, which returns OK as content and
            // reports the count in its notice.
            var c = Ctl(role: "Contador");
            Assert.Equal("OK", ((ContentResult)c.GenerarRecibosAjax()).Content);
            Assert.Equal("Se generaron 1 recibos nuevos", Mensaje(c));
            var recibo = Assert.IsAssignableFrom<Visa>(Datos.Recibos(socio.SocioID).Single());
            Assert.Equal(150, recibo.Monto); // 300 mensual, 50% en el interior

            // Once this month's receipts exist, the button is disabled and a second run is refused
            // with a progress-type notice and no new receipt.
            Assert.True((bool)((ViewResult)Ctl().Index()).ViewBag.DeshabilitarBotonGenerarRecibos);
            c = Ctl();
            c.GenerarRecibosAjax();
            Assert.Equal(new object[] { "Ya fueron generados los recibos para este mes", Entidades.Type.progress }, new object[] { Mensaje(c), Aviso(c).Type });
            Assert.Single(Datos.Recibos(socio.SocioID));
        }

        [Fact]
        public void W13_ResumenYDescargaDeLosTresArchivos()
        {
            // With no receipts, each download redirects back to DescargarArchivos and explains
            // why; the OCA message speaks of socios rather than pending receipts.
            var c = Ctl();
            Assert.Equal("DescargarArchivos", ((RedirectToRouteResult)c.DescargarArchivoVisa()).RouteValues["action"]);
            Assert.Equal("No hay recibos pendientes para Visa", Mensaje(c));
            c.DescargarArchivoOCA();
            Assert.Equal("No hay socios que paguen a través de OCA", Mensaje(c));

            // One Visa socio with a pending receipt, two OCA socios of which only one has a
            // pending receipt, and a socio created with no medio given, who is counted below as
            // Red Pagos.
            var visa = Recibo(Socio(Activo, MediosDePago.Visa), 500, Hoy);
            Recibo(Socio(Activo, MediosDePago.OCA), 500, Hoy);
            Recibo(Socio(Activo, MediosDePago.OCA), 500, Hoy, EstadoRecibo.Pagado);
            var redPagos = Socio(Activo);
            Recibo(redPagos, 1500, Hoy);
            var vm = (DescargarArchivosRecibosVM)((ViewResult)Ctl().DescargarArchivos()).Model;
            // OCA counts two active socios but one pending receipt, because the other OCA receipt
            // is already Pagado.
            Assert.Equal(new[] { 1, 2, 1, 1, 1, 1 }, new[] { vm.SociosActivosVisa, vm.SociosActivosOCA, vm.SociosActivosRedPagos, vm.RecibosVisaPendientes, vm.RecibosOCAPendientes, vm.RecibosRedPagosPendientes });

            var zipVisa = (FileStreamResult)Ctl().DescargarArchivoVisa();
            Assert.Equal("application/zip", zipVisa.ContentType);
            var lineas = Lineas(Entrada(zipVisa, "VISA1.txt"));
            // The first line carries the NroSocio zero-padded in the 10 characters from column
            // 104; the second line begins with T.
            Assert.Equal(new[] { LeerSocio(visa.SocioId).NroSocio.ToString(), "T" }, new[] { int.Parse(lineas[0].Substring(104, 10)).ToString(), lineas[1].Substring(0, 1) });

            // The OCA download is a zip with two entries, compared after sorting so entry order
            // does not matter.
            Assert.Equal(new[] { "OCARecibos.prn", "OCASocios.prn" }, ZipFile.Read(((FileStreamResult)Ctl().DescargarArchivoOCA()).FileStream).EntryFileNames.OrderBy(x => x));

            // Red Pagos is a spreadsheet returned as bytes; row 1 follows the header and holds the
            // Ci in column 3 and the amount as text in column 6.
            var fila = Hoja(((FileContentResult)Ctl().DescargarArchivoRedPagos()).FileContents).GetRow(1);
            Assert.Equal(new[] { redPagos.Ci, "1500" }, new[] { fila.GetCell(3).StringCellValue, fila.GetCell(6).StringCellValue });
        }

        [Fact]
        public void W14_RespuestasDeLosEmisoresMarcanPagosYRebotes()
        {
            // Two Visa, two OCA and one Red Pagos socio, each with a pending 500 receipt; the
            // first of each issuer pair is answered as paid and the second as bounced.
            var socios = new[] { MediosDePago.Visa, MediosDePago.Visa, MediosDePago.OCA, MediosDePago.OCA, MediosDePago.Red_Pagos }.Select(m => Socio(Activo, m)).ToArray();
            var recibos = socios.Select(s => Recibo(s, 500, Hoy)).ToArray();

            // Visa answers each detail line without its 7-digit counter and with the response code at column 139.
            var enviadas = Lineas(Entrada((FileStreamResult)Ctl().DescargarArchivoVisa(), "VISA1.txt"));
            // Lines starting with T pass unchanged; each other line loses the 7 characters at
            // index 8 and gets A or R at index 139. The socio number is read from the unmodified
            // line, so the removal does not shift it.
            var respuesta = enviadas.Select(l => l[0] == 'T' ? l : l.Remove(8, 7).Remove(139, 1).Insert(139, int.Parse(l.Substring(104, 10)) == socios[0].NroSocio ? "A" : "R"));
            var c = Ctl(files: Un("fileVisa", "respuesta.txt", Encoding.ASCII.GetBytes(string.Join("\r\n", respuesta))));
            c.ProcesarArchivosVisa(0);
            Assert.Equal("Se ha procesado el archivo correctamente", Mensaje(c));

            // OCA: the file sent to OCA as downloaded, plus OCA's file of bounced lines.
            var enviado = Entrada((FileStreamResult)Ctl().DescargarArchivoOCA(), "OCARecibos.prn");
            // OCA's bounce file holds only the lines whose first 50 characters parse to
            // socios[3]'s number; every other line of the sent file counts as collected.
            var rebotes = Lineas(enviado).Where(l => int.Parse(l.Substring(0, 50)) == socios[3].NroSocio);
            c = Ctl(files: new Dictionary<string, HttpPostedFileBase> { { "fileOCA", Archivo("OCARecibos.prn", enviado) }, { "fileOCARebotes", Archivo("rebotes.prn", Encoding.ASCII.GetBytes(string.Join("\r\n", rebotes))) } });
            c.ProcesarArchivosOCA(0);
            Assert.Equal("Se ha procesado el archivo correctamente", Mensaje(c));

            // Red Pagos answers a spreadsheet of the collected ones: año, mes, secuencial, documento, nombre, importe.
            var libro = new XSSFWorkbook();
            // Data starts at row 1, leaving row 0 as the header row the upload expects to skip.
            var fila = libro.CreateSheet("Cobros").CreateRow(1);
            // Cells hold year, month, sequence 1, the Ci as a number, 0 for the name and 500; the
            // Select with ToList only runs the cell writes.
            new double[] { Hoy.Year, Hoy.Month, 1, double.Parse(socios[4].Ci), 0, 500 }.Select((v, i) => { fila.CreateCell(i).SetCellValue(v); return i; }).ToList();
            var ms = new MemoryStream();
            libro.Write(ms);
            c = Ctl(files: Un("fileRedPagos", "cobros.xlsx", ms.ToArray()));
            c.ProcesarArchivosRedPagos(0);
            Assert.Equal("Se han procesado los archivos correctamente", Mensaje(c));

            // Collected receipts end up Pagado and bounced ones stay Pendiente with Reboto set;
            // premios follow, 5 for each payment and 0 for each bounce.
            Assert.Equal(new[] { "Pagado", "Pendiente rebotó", "Pagado", "Pendiente rebotó", "Pagado" },
                recibos.Select(r => Leer(db => db.Reciboes.Find(r.ReciboId))).Select(r => r.Estado.ToFriendlyString() + (r.Reboto ? " rebotó" : "")));
            Assert.Equal(new[] { 5, 0, 5, 0, 5 }, socios.Select(s => LeerSocio(s.SocioID).TotalPremios()));
        }

        [Fact]
        public void W14_ArchivoEquivocadoSeRechazaConSuMensaje()
        {
            var recibo = Recibo(Socio(Activo, MediosDePago.OCA), 500, Hoy);
            var prn = Entrada((FileStreamResult)Ctl().DescargarArchivoOCA(), "OCARecibos.prn");
            // Every rejection re-renders the page as a ViewResult; the helper returns the notice
            // it leaves.
            Func<Dictionary<string, HttpPostedFileBase>, Func<RecibosController, ActionResult>, string> subir = (archivos, accion) =>
            {
                var c = Ctl(files: archivos);
                Assert.IsType<ViewResult>(accion(c));
                return Mensaje(c);
            };

            Assert.Equal("Debe seleccionar el archivo enviado a Visa", subir(Un("fileVisa", "", new byte[0]), c => c.ProcesarArchivosVisa(0)));
            // A .prn name on the Visa field is refused by its name, while OCA content under a .txt
            // name gets past the name check and is refused for its contents.
            Assert.Equal("El archivo no es válido", subir(Un("fileVisa", "OCARecibos.prn", prn), c => c.ProcesarArchivosVisa(0)));
            Assert.Equal("Archivo no válido", subir(Un("fileVisa", "oca.txt", prn), c => c.ProcesarArchivosVisa(0)));
            Assert.Equal("Debe seleccionar el archivo enviado a OCA", subir(new Dictionary<string, HttpPostedFileBase>(), c => c.ProcesarArchivosOCA(0)));
            Assert.Equal("El archivo no es válido", subir(Un("fileOCA", "VISA1.txt", prn), c => c.ProcesarArchivosOCA(0)));
            // A .prn name whose content is 113 zeros is refused for its contents.
            Assert.Equal("Archivo no válido", subir(Un("fileOCA", "socios.prn", Encoding.ASCII.GetBytes(new string('0', 113))), c => c.ProcesarArchivosOCA(0)));
            Assert.Equal("Archivo de rebotes no válido", subir(new Dictionary<string, HttpPostedFileBase> { { "fileOCA", Archivo("r.prn", prn) }, { "fileOCARebotes", Archivo("x.prn", Encoding.ASCII.GetBytes("basura")) } }, c => c.ProcesarArchivosOCA(0)));
            Assert.Equal("Debe seleccionar el archivo recibido de Red Pagos", subir(Un("fileRedPagos", "", new byte[0]), c => c.ProcesarArchivosRedPagos(0)));
            Assert.Equal("Archivo no válido", subir(Un("fileRedPagos", "RedPagos.xlsx", prn), c => c.ProcesarArchivosRedPagos(0)));

            // After every rejection the receipt is still Pendiente and not bounced, so no failed
            // upload changed it.
            var igual = Leer(db => db.Reciboes.Find(recibo.ReciboId));
            Assert.Equal(new object[] { EstadoRecibo.Pendiente, false }, new object[] { igual.Estado, igual.Reboto });
        }

        [Fact]
        public void W15_TraducirArchivosVisaYOcaAPlanilla()
        {
            var visa = Socio(Activo, MediosDePago.Visa);
            var oca = Socio(Activo, MediosDePago.OCA);
            Recibo(visa, 500, Hoy);
            Recibo(oca, 1500, Hoy);
            var archivoVisa = Entrada((FileStreamResult)Ctl().DescargarArchivoVisa(), "VISA1.txt");
            var archivoOca = Entrada((FileStreamResult)Ctl().DescargarArchivoOCA(), "OCARecibos.prn");
            // Posts a file under filePosted with a type code; in this test 0 reads it as Visa and
            // 1 as OCA.
            Func<int, string, byte[], ActionResult> traducir = (tipo, nombre, bytes) =>
                Ctl(files: Un("filePosted", nombre, bytes)).TraducirArchivo(tipo);

            var xlsx = (FileContentResult)traducir(0, "VISA1.txt", archivoVisa);
            // The download name is the uploaded name without its extension, followed by
            // (traducido).xlsx.
            Assert.Equal("VISA1(traducido).xlsx", xlsx.FileDownloadName);
            var fila = Hoja(xlsx.FileContents).GetRow(1);
            // Row 1 gives number, full name, Ci, month, year and amount, all as text; the name
            // starts with Ana, the first name the Socio helper sets.
            Assert.Equal(new[] { visa.NroSocio.ToString(), "Ana " + visa.Apellido, visa.Ci, Hoy.Month.ToString(), Hoy.Year.ToString(), "500" }, Enumerable.Range(0, 6).Select(i => fila.GetCell(i).StringCellValue));

            fila = Hoja(((FileContentResult)traducir(1, "OCARecibos.prn", archivoOca)).FileContents).GetRow(1);
            Assert.Equal(new[] { oca.NroSocio.ToString(), oca.Ci, "1500" }, new[] { 0, 2, 5 }.Select(i => fila.GetCell(i).StringCellValue));

            // An OCA file translated as Visa is refused as invalid, while an unknown type code 2
            // ends in the generic error.
            var c = Ctl(files: Un("filePosted", "OCARecibos.prn", archivoOca));
            Assert.IsType<ViewResult>(c.TraducirArchivo(0));
            Assert.Equal("Archivo no válido", Mensaje(c));
            c = Ctl(files: Un("filePosted", "VISA1.txt", archivoVisa));
            c.TraducirArchivo(2);
            Assert.Equal("Ha ocurrido un error", Mensaje(c));
        }

        [Fact]
        public void W16_CadaResultadoDeConvertirLlegaASuMensaje()
        {
            var pendiente = Recibo(Socio(Suscriptor, MediosDePago.Visa, FormaDePago.Trimestral), 900, Hoy.AddMonths(-1), forma: FormaDePago.Trimestral);
            // An annual receipt for a socio with a saldo of 600, set up so that converting to
            // monthly also reports two receipts marked as paid.
            var conSaldo = Recibo(Socio(Suscriptor, MediosDePago.OCA, FormaDePago.Anual, cambios: s => s.SaldoSocio = 600), 3600, Hoy.AddMonths(-2), forma: FormaDePago.Anual);
            var pagado = Recibo(Socio(Suscriptor), 900, Hoy, EstadoRecibo.Pagado);
            var inactivo = Recibo(Socio(Suscriptor, cambios: s => s.Activo = false), 900, Hoy);
            var cadete = Recibo(Socio(CadetePago, edad: 15), 600, Hoy);
            var externo = Socio(Suscriptor);
            var anterior = Recibo(externo, 900, Hoy.AddMonths(-3), forma: FormaDePago.Trimestral);
            // Two quarterly receipts for one socio, so anterior is not the socio's latest and
            // ultimo is.
            var ultimo = Recibo(externo, 900, Hoy, forma: FormaDePago.Trimestral);

            var modal = (PartialViewResult)Ctl().GetModalConvertirPerioricidad(pendiente.ReciboId);
            Assert.Equal(new object[] { "_ModalConvertirPerioricidad", pendiente.NroRecibo }, new object[] { modal.ViewName, ((Recibo)modal.Model).NroRecibo });
            Assert.Equal("_ModalConvertirPerioricidadUsuarioExterno", ((PartialViewResult)Ctl().GetModalConvertirPerioricidadUsuarioExterno(ultimo.ReciboId)).ViewName);

            // Converts as Externo or Contador; a success-type notice redirects to the socio's page
            // on Socios, any other to the receipt's page on Recibos.
            Func<Recibo, FormaDePago, bool, string> convertir = (r, forma, esExterno) =>
            {
                var c = Ctl(role: esExterno ? "Externo" : "Contador");
                var destino = (RedirectToRouteResult)(esExterno ? c.ConvertirReciboUsuarioExterno(r.ReciboId, (int)forma) : c.ConvertirRecibo(r.ReciboId, (int)forma));
                var exito = Aviso(c).Type == Entidades.Type.success;
                Assert.Equal(exito ? "Socios" : "Recibos", destino.RouteValues["controller"]);
                Assert.Equal(exito ? (object)r.SocioId : r.ReciboId, destino.RouteValues["id"]);
                return Mensaje(c);
            };

            Assert.Equal("Se ha convertido el recibo correctamente", convertir(pendiente, FormaDePago.Mensual, false));
            Assert.Equal("Se ha convertido el recibo correctamente y se marcaron como pagos 2 recibos", convertir(conSaldo, FormaDePago.Mensual, false));
            Assert.Equal("El recibo debe estar pendiente", convertir(pagado, FormaDePago.Mensual, false));
            Assert.Equal("El socio debe estar activo", convertir(inactivo, FormaDePago.Mensual, false));
            Assert.Equal("El socio no puede ser cadete con pago", convertir(cadete, FormaDePago.Mensual, true));
            // The Externo role may only convert the socio's latest receipt to a larger
            // periodicity; the same request by Contador ends in the generic error.
            Assert.Equal("Solo puede convertirse a una perioricidad mayor el último recibo generado del socio", convertir(anterior, FormaDePago.Anual, true));
            Assert.Equal("Ha ocurrido un error", convertir(anterior, FormaDePago.Anual, false));
            Assert.Equal("Se ha convertido el recibo correctamente", convertir(ultimo, FormaDePago.Anual, true));
            // After the successful conversion the socio's last receipt is annual.
            Assert.Equal(FormaDePago.Anual, Datos.Recibos(externo.SocioID).Last().FormaDePago);
        }

        [Fact]
        public void W17_ImprimirReciboPdf()
        {
            var socio = Socio(Activo, MediosDePago.Visa);
            var recibo = Recibo(socio, 500, Hoy);
            var c = Ctl();

            var pdf = c.Imprimir(recibo.ReciboId);
            Assert.Equal("application/pdf", pdf.ContentType);
            // The PDF bytes are read as ASCII so the receipt number and the Ci can be found in
            // them as plain text.
            var texto = Encoding.ASCII.GetString(pdf.FileContents);
            Assert.StartsWith("%PDF", texto);
            Assert.Contains(recibo.NroRecibo.ToString(), texto);
            Assert.Contains(socio.Ci, texto);
            // The PDF is sent inline, with a file name built from the socio's Ci.
            Assert.Equal("inline; filename=Recibo - " + socio.Ci + ".pdf", c.Response.Headers["Content-Disposition"]);
        }

        [Fact]
        public void W18_RecibosMasterIndiceCrearEditarYBorrar()
        {
            var socio = Socio(Activo, MediosDePago.OCA, cambios: s => s.Interior = true);
            Socio(Activo, MediosDePago.Visa);
            var marzo = "3/" + Hoy.Year;
            // The Master socio table is filtered by MediosDePago 2 and Interior 0, which leaves
            // only the interior OCA socio and not the Visa one.
            var form = new NameValueCollection { { "draw", "1" }, { "start", "0" }, { "length", "10" }, { "search[value]", "" }, { "columns[0][data]", "NroSocio" }, { "order[0][column]", "0" }, { "order[0][dir]", "asc" }, { "MediosDePago", "2" }, { "Interior", "0" } };
            var tabla = Master(form);
            var filas = ((DataTablesResponse)((JsonResult)tabla.DataTables(Pedido<FiltrosSocios>(tabla, new FiltrosSociosBinder()))).Data).data.Cast<object>().ToList();
            Assert.Equal(socio.SocioID, (Guid)Prop(filas.Single(), "SocioID"));

            var m = Master();
            Assert.Equal(socio.SocioID, ((ReciboDto)((ViewResult)m.Create(socio.SocioID)).Model).SocioId);
            // StrFechaGenerado takes month/year; a successful create redirects to the Recibos
            // action with the socio id.
            var creado = (RedirectToRouteResult)m.Create(new ReciboDto { SocioId = socio.SocioID, Estado = EstadoRecibo.Pendiente, Monto = 700, StrFechaGenerado = marzo, FormaDePago = FormaDePago.Mensual });
            Assert.Equal(new object[] { "Recibos", socio.SocioID }, new[] { creado.RouteValues["action"], creado.RouteValues["id"] });
            Assert.StartsWith("El recibo fue creado correctamente", Mensaje(m));
            // The receipt is created as the OCA subtype because the socio pays by OCA; month and
            // year come from the month/year text.
            var recibo = Assert.IsAssignableFrom<OCA>(Datos.Recibos(socio.SocioID).Single());
            Assert.Equal(new object[] { 3, Hoy.Year, 700.0, 100000 }, new object[] { recibo.Mes, recibo.Ano, recibo.Monto, recibo.NroRecibo });

            var vm = (SocioRecibosMasterVM)((ViewResult)Master().Recibos(socio.SocioID)).Model;
            // Deuda comes back as text, here the single pending 700.
            Assert.Equal(new object[] { "700", marzo }, new object[] { vm.Deuda, vm.Recibos.Single().Mes + "/" + vm.Recibos.Single().Ano });

            var dto = (ReciboDto)((ViewResult)Master().Edit(recibo.ReciboId)).Model;
            // A receipt with no FechaEfectuado edits with an empty efectuado text rather than
            // null.
            Assert.Equal(new[] { marzo, "" }, new[] { dto.StrFechaGenerado, dto.StrFechaEfectuado });
            dto.Estado = EstadoRecibo.PAGO_MANUAL;
            // FechaEfectuado is given as yyyy-MM-dd, unlike the month/year text of FechaGenerado.
            dto.StrFechaEfectuado = Hoy.Year + "-03-20";
            Master().Edit(dto);
            Assert.Equal(new DateTime(Hoy.Year, 3, 20), Leer(db => db.Reciboes.Find(recibo.ReciboId)).FechaEfectuado);

            m = Master();
            // Delete answers OK as content and removes the socio's only receipt.
            Assert.Equal("OK", ((ContentResult)m.Delete(recibo.ReciboId)).Content);
            Assert.StartsWith("El recibo fue eliminado correctamente", Mensaje(m));
            Assert.Empty(Datos.Recibos(socio.SocioID));
        }

        [Fact]
        public void W18_ReglasDelReciboMasterLleganComoMensaje()
        {
            var activo = Socio(Activo, MediosDePago.Visa);
            var inactivo = Socio(Activo, cambios: s => s.Activo = false);
            var sinMedio = Socio(Activo, MediosDePago.No_Seleccionado);
            var existente = Recibo(activo, 500, new DateTime(Hoy.Year, 2, 1));
            var marzo = "3/" + Hoy.Year;
            // On any rule failure the same dto goes back to the view and nothing is saved; the
            // helper returns the notice.
            Func<ReciboDto, bool, string> guardar = (dto, editar) =>
            {
                var c = Master();
                var vista = (ViewResult)(editar ? c.Edit(dto) : c.Create(dto));
                Assert.Same(dto, vista.Model);
                return Mensaje(c);
            };
            Func<Socio, EstadoRecibo, string, string, ReciboDto> nuevo = (socio, estado, generado, efectuado) =>
                new ReciboDto { SocioId = socio.SocioID, Estado = estado, Monto = 500, StrFechaGenerado = generado, StrFechaEfectuado = efectuado, FormaDePago = FormaDePago.Mensual };

            // Month 13 is not a valid generation date.
            Assert.Equal("La fecha de generado no es válida.", guardar(nuevo(activo, EstadoRecibo.Pendiente, "13/" + Hoy.Year, null), false));
            Assert.Equal("La fecha de efectuado no es válida.", guardar(nuevo(activo, EstadoRecibo.Pagado, marzo, "ayer"), false));
            // Efectuado on 1 February is before the March generation date.
            Assert.Equal("La fecha de efectuado no puede ser anterior a la fecha de generado.", guardar(nuevo(activo, EstadoRecibo.Pagado, marzo, Hoy.Year + "-02-01"), false));
            // CONDONADO counts as efectuado, so it needs an efectuado date.
            Assert.Equal("Un recibo efectuado debe tener fecha de efectuado.", guardar(nuevo(activo, EstadoRecibo.CONDONADO, marzo, ""), false));
            Assert.Equal("Un socio inactivo no puede tener recibos pendientes.", guardar(nuevo(inactivo, EstadoRecibo.Pendiente, marzo, null), false));
            Assert.Equal("Un socio activo no puede tener recibos inactivos.", guardar(nuevo(activo, EstadoRecibo.Inactivo, marzo, null), false));
            // A socio with no medio de pago selected has no valid payment form for a receipt.
            Assert.Equal("La forma de pago no es válida.", guardar(nuevo(sinMedio, EstadoRecibo.Pendiente, marzo, null), false));

            // An edit to Pagado with no efectuado date is rejected, and the stored receipt stays
            // Pendiente.
            var edicion = nuevo(activo, EstadoRecibo.Pagado, "02-" + Hoy.Year, null);
            edicion.ReciboId = existente.ReciboId;
            Assert.Equal("Un recibo efectuado debe tener fecha de efectuado.", guardar(edicion, true));
            Assert.Equal(EstadoRecibo.Pendiente, Datos.Recibos(activo.SocioID).Single().Estado);
        }
    }
}
