/*
 * Tests that drive SociosController and PreSociosController the way the browser does, each against
 * the test database that TestDb provides. Data is seeded with the statically imported Datos
 * helpers (SocioNro builds on Socio, plus Recibo, Cambiar, LeerSocio, Leer), and every request
 * goes to a new controller built by ControllerHarness. For list screens, Tabla writes the
 * DataTables wire keys into a form, Pedido runs the application's binder over that form, and
 * Columna reads one property of every returned row in order. The outcome is checked through
 * redirects, view models, the TempData notification read by Mensaje, database rows and files under
 * ~/Fotos.
 */
using DataTables.Mvc;
using Entidades;
using Servicios;
using Servicios.ViewModels;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Mvc;
using Tests.Web;
using WebApplication1.Controllers;
using WebApplication1.Models;
using WebApplication1.Models.FiltrosDataTables;
using WebApplication1.Models.ViewModels;
using Xunit;
using static Tests.Datos;

namespace Tests
{
    /// <summary>W2–W10: the socios and pre-socios screens (SociosController, PreSociosController) as the browser reaches them.</summary>
    public class SociosTests : TestDb
    {
        /// <summary>
        /// Reads a public property by reflection, so anonymous objects inside JsonResult.Data can
        /// be checked. If no property has that name, GetProperty returns null and the call throws
        /// NullReferenceException.
        /// </summary>
        private static object Prop(object o, string nombre) => o.GetType().GetProperty(nombre).GetValue(o);

        /// <summary>
        /// The key must match the one the controller writes exactly as spelled here. If the action
        /// set no notification, the cast yields null and reading Message throws, so a failure here
        /// means no message was set.
        /// </summary>
        private static string Mensaje(Controller c) => ((Notification)c.TempData["Notifcacion"]).Message;

        /// <summary>
        /// Each call gives a new controller with its own TempData, so Mensaje always reads the
        /// notification of the one request made on it.
        /// </summary>
        private static SociosController Ctl(NameValueCollection form = null, IDictionary<string, HttpPostedFileBase> files = null)
            => ControllerHarness.Create(new SociosController(), form: form, files: files);

        /// <summary>
        /// Builds a real JPEG of the given pixel size, filled with one colour, for code that
        /// decodes images and measures them.
        /// </summary>
        internal static byte[] Jpeg(int ancho, int alto)
        {
            using (var b = new Bitmap(ancho, alto))
            using (var ms = new MemoryStream())
            {
                // The Graphics object is disposed before Save, so the fill has been drawn into the
                // bitmap by the time it is encoded.
                using (var g = Graphics.FromImage(b)) g.Clear(Color.SteelBlue);
                b.Save(ms, ImageFormat.Jpeg);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Puts one 400×500 JPEG upload under the key "archivoFoto", the field name the photo tests
        /// post. A new dictionary and file are built on each call.
        /// </summary>
        private static Dictionary<string, HttpPostedFileBase> Foto() =>
            new Dictionary<string, HttpPostedFileBase> { { "archivoFoto", ControllerHarness.File("yo.jpg", Jpeg(400, 500), "image/jpeg") } };

        // The socio form as Socios/Create posts it.
        private static Socio Alta(string ci, int edad = 30, FormaDePago forma = FormaDePago.Anual, MediosDePago medio = MediosDePago.Visa) => new Socio
        {
            Nombre = "marta", Apellido = "PRUEBA OCHO", Ci = ci, FechaNacimiento = DateTime.Now.AddYears(-edad).AddDays(-3), Pais = "Uruguay",
            Departamento = "Montevideo", Direccion = "Calle 1", Email = " m@x.uy ", CanalDeIngresoId = Canal, FormaDePago = forma, MedioDePago = medio,
            NroTarjeta = "4111111111111111", VtoTarjetaMes = 12, VtoTarjetaAno = 2030, CiTitularTarjeta = "0.123.456-7"
        };

        // 7-digit numbers like the application's (Create takes the highest one and adds a check digit).
        private static Socio SocioNro(Guid categoria, MediosDePago medio = MediosDePago.Visa, FormaDePago forma = FormaDePago.Anual, int edad = 30, Action<Socio> cambios = null)
            => Socio(categoria, medio, forma, edad, s => { s.NroSocio = 9200000 + s.NroSocio; cambios?.Invoke(s); });

        /// <summary>
        /// Writes the keys a DataTables server-side request sends: paging (start, length), the
        /// global search, a single sort column with its direction, and one "columns[i][data]" entry
        /// per name. The draw counter is fixed at 4, so W2 can check that it is echoed back.
        /// </summary>
        private static NameValueCollection Tabla(string busqueda, int columnaOrden, string dir, int start, int length, params string[] columnas)
        {
            var f = new NameValueCollection { { "draw", "4" }, { "start", start.ToString() }, { "length", length.ToString() }, { "search[value]", busqueda },
                { "order[0][column]", columnaOrden.ToString() }, { "order[0][dir]", dir } };
            // columnaOrden is an index into this list, so with columns "NroSocio","Ci" an order
            // column of 1 sorts by Ci.
            for (int i = 0; i < columnas.Length; i++) f.Add("columns[" + i + "][data]", columnas[i]);
            return f;
        }

        /// <summary>
        /// Binds a request model the way MVC does before calling an action: the binder gets the
        /// controller's context, built from the form given to Ctl, and metadata telling it to
        /// produce a T.
        /// </summary>
        private static T Pedido<T>(Controller c, IModelBinder binder) => (T)binder.BindModel(c.ControllerContext,
            new ModelBindingContext { ModelMetadata = ModelMetadataProviders.Current.GetMetadataForType(null, typeof(T)) });

        /// <summary>
        /// Casts the JSON payload to DataTablesResponse, walks its untyped data rows in the order
        /// returned, and turns the named property of each row into a string. Assertions on the
        /// resulting list therefore check sorting and paging as well as membership.
        /// </summary>
        private static List<string> Columna(ActionResult r, string nombre) =>
            ((IEnumerable)((DataTablesResponse)((JsonResult)r).Data).data).Cast<object>().Select(x => Prop(x, nombre).ToString()).ToList();

        /// <summary>
        /// Defaults to sorting by column 1 ("Ci") ascending with 50 rows per page, so unfiltered
        /// results come back in Ci order.
        /// </summary>
        private static List<string> SociosFiltrados(NameValueCollection filtros, string busqueda = "", int columnaOrden = 1, string dir = "asc", int start = 0, int length = 50)
        {
            var f = Tabla(busqueda, columnaOrden, dir, start, length, "NroSocio", "Ci", "Nombre", "Apellido", "Categoria", "SocioID");
            // The extra filter keys are merged into the same form, so FiltrosSociosBinder sees
            // them next to the DataTables keys.
            if (filtros != null) f.Add(filtros);
            var c = Ctl(f);
            return Columna(c.DataTables(Pedido<FiltrosSocios>(c, new FiltrosSociosBinder())), "Ci");
        }

        // ---- one test per job ----

        [Fact]
        public void W2_ListaDeSocios_IndexDataTablesYSociosJson()
        {
            // a is an active Suscriptor and b an inactive Cadete, which lets the three endpoints
            // below be compared on how they treat inactive socios.
            var a = SocioNro(Suscriptor);
            var b = SocioNro(Cadete, cambios: s => s.Activo = false);
            var index = (ViewResult)Ctl().Index();
            // The first option of each drop-down is the "all" entry: the text "Todas" for
            // categories, and the empty Guid as the value for channels.
            Assert.Equal("Todas", ((List<SelectListItem>)index.ViewBag.Categorias)[0].Text);
            Assert.Equal(Guid.Empty.ToString(), ((List<SelectListItem>)index.ViewBag.Canales)[0].Value);

            // No search or filter, sorted by column 0 (NroSocio) ascending, with a page of 10
            // rows.
            var c = Ctl(Tabla("", 0, "asc", 0, 10, "NroSocio", "Ci"));
            var r = c.DataTables(Pedido<FiltrosSocios>(c, new FiltrosSociosBinder()));
            var respuesta = (DataTablesResponse)((JsonResult)r).Data;
            // draw echoes the 4 sent by Tabla. Both totals are 2, so the inactive b is listed when
            // no EstadoSocio filter is given.
            Assert.Equal(new[] { 4, 2, 2 }, new[] { respuesta.draw, respuesta.recordsTotal, respuesta.recordsFiltered });
            Assert.Equal(new[] { a.Ci, b.Ci }, Columna(r, "Ci"));

            // Unlike the table, Socios() returns only a, and its JSON property is the lowercase
            // "ci".
            var json = ((IEnumerable)((JsonResult)Ctl().Socios()).Data).Cast<object>().ToList();
            Assert.Equal(a.Ci, Prop(json.Single(), "ci"));
        }

        /// <summary>
        /// Creation: the new number is derived from the highest existing one, the input is
        /// normalised, the category is picked by age, and the photo is stored on disk.
        /// </summary>
        [Fact]
        public void W3_AltaDeSocio_ConFotoNumeroYCategoria()
        {
            // Seeds 9200166 as the highest number. Dropping its check digit gives 920016, adding 1
            // gives 920017, and its check digit makes 9200172.
            SocioNro(Activo, cambios: x => x.NroSocio = 9200166);
            var c = Ctl(files: Foto());
            // Alta sets no category. It posts the CI with dots and a dash, lowercase and uppercase
            // names, an email with spaces, and a card holder CI with a leading zero.
            var r = (RedirectToRouteResult)c.Create(Alta("8.091.000-1"));
            Assert.Equal("El nuevo socio fue guardado correctamente", Mensaje(c));

            var s = LeerSocio((Guid)r.RouteValues["id"]);
            Assert.Equal(9200172, s.NroSocio); // 920017 and its check digit 2
            // The punctuation is stripped from the CI, and for the holder CI "0.123.456-7" the
            // leading zero goes as well, leaving "1234567".
            Assert.Equal("80910001", s.Ci);
            Assert.Equal("Marta Prueba Ocho", s.Nombre + " " + s.Apellido);
            Assert.Equal("m@x.uy", s.Email);
            Assert.Equal("1234567", s.CiTitularTarjeta);
            Assert.Equal(Suscriptor, s.CategoriaId);
            // A new paying socio's next payment falls in the month after creation.
            Assert.True(MismoMes(DateTime.Now.AddMonths(1), s.FechaProximoPago));
            Assert.True(File.Exists(ControllerHarness.MapPath("~/Fotos/" + s.Foto.Nombre)));
        }

        /// <summary>
        /// Details and Edit: replacing the photo deletes the old file, changing the payment medium
        /// rebuilds the pending receipt, and comments are saved separately.
        /// </summary>
        [Fact]
        public void W4_DetalleEdicionConFotoYComentario()
        {
            var socio = SocioNro(Suscriptor, MediosDePago.Visa, cambios: s => s.Foto = new Picture { Nombre = "vieja.jpg", Extension = ".jpg", ContentType = "image/jpeg" });
            // The old photo must exist on disk so the test can see that a successful edit deletes
            // it.
            File.WriteAllBytes(ControllerHarness.MapPath("~/Fotos/vieja.jpg"), Jpeg(10, 10));
            Recibo(socio, 700, DateTime.Now.AddMonths(-1), forma: FormaDePago.Anual);
            Assert.Equal(socio.Ci, ((Socio)((ViewResult)Ctl().Details(socio.SocioID)).Model).Ci);

            var vm = (EditSocioVM)((ViewResult)Ctl().Edit(socio.SocioID)).Model;
            Assert.Equal("vieja.jpg", vm.NombreFoto);
            vm.Nombre = "ana MARIA";
            vm.MedioDePago = MediosDePago.Red_Pagos;
            vm.Interior = true; // no: solo desde datos sensibles
            var c = Ctl(files: Foto());
            // Rejected edits redirect back to Edit and not to Details. The message names the admin
            // role.
            Assert.Equal("Edit", ((RedirectToRouteResult)c.Edit(vm)).RouteValues["action"]);
            Assert.StartsWith("Solo los usuarios con rol admin", Mensaje(c));

            vm.Interior = false;
            // Retries with a new controller and a new upload, since the previous request already
            // ran on the old ones.
            c = Ctl(files: Foto());
            Assert.Equal("Details", ((RedirectToRouteResult)c.Edit(vm)).RouteValues["action"]);
            Assert.Equal("El socio fue editado correctamente", Mensaje(c));
            var editado = LeerSocio(socio.SocioID);
            Assert.Equal("Ana Maria", editado.Nombre);
            Assert.Null(editado.NroTarjeta); // Red Pagos: sin datos de tarjeta
            Assert.NotEqual("vieja.jpg", editado.Foto.Nombre);
            Assert.True(File.Exists(ControllerHarness.MapPath("~/Fotos/" + editado.Foto.Nombre)));
            // Once the new photo is saved, the previous file is removed from ~/Fotos.
            Assert.False(File.Exists(ControllerHarness.MapPath("~/Fotos/vieja.jpg")));
            Assert.IsAssignableFrom<RedPagos>(Datos.Recibos(socio.SocioID).Single()); // el pendiente se rehízo con el nuevo medio

            c = Ctl();
            // GuardarComentario stores the text as given and redirects to Details.
            Assert.Equal("Details", ((RedirectToRouteResult)c.GuardarComentario(socio.SocioID, "llamar")).RouteValues["action"]);
            Assert.Equal("llamar", LeerSocio(socio.SocioID).Comentarios);
        }

        /// <summary>
        /// Deactivation and the two reactivation options, plus the errors for an already active
        /// socio and an unknown document.
        /// </summary>
        [Fact]
        public void W5_BajaYReactivacionConSusOpcionesYErrores()
        {
            var a = SocioNro(Activo, MediosDePago.Visa);
            var b = SocioNro(Activo, MediosDePago.Visa);
            // Each socio gets one overdue pending receipt from two months back.
            foreach (var s in new[] { a, b }) Recibo(s, 500, DateTime.Now.AddMonths(-2));
            foreach (var s in new[] { a, b })
            {
                var baja = Ctl();
                Assert.Equal("Index", ((RedirectToRouteResult)baja.DarDeBaja(new BajaSocioVM { Id = s.SocioID, motivo = TipoInactividad.DEUDA })).RouteValues["action"]);
                Assert.Equal("El socio fue dado de baja correctamente", Mensaje(baja));
            }
            Assert.False(LeerSocio(a.SocioID).Activo);
            // Deactivation moves the pending receipt to the Inactivo state instead of deleting it.
            Assert.Equal(EstadoRecibo.Inactivo, Datos.Recibos(a.SocioID).Single().Estado);

            // The GET action only fills the form with the CI it was given.
            Assert.Equal(a.Ci, ((ReactivacionVM)((ViewResult)Ctl().Reactivar(a.Ci)).Model).ci);
            var c = Ctl();
            // Option 0 restores the socio as it was: the receipt goes back to Pendiente and the
            // category stays Activo.
            Assert.Equal("Details", ((RedirectToRouteResult)c.Reactivar(new ReactivacionVM { ci = a.Ci, OpcionReactivacion = 0 })).RouteValues["action"]);
            Assert.Equal("El socio fue reactivado correctamente", Mensaje(c));
            Assert.Equal(EstadoRecibo.Pendiente, Datos.Recibos(a.SocioID).Single().Estado);
            Assert.Equal(Activo, LeerSocio(a.SocioID).CategoriaId);

            // Option 1 re-enrols the socio: all receipts are dropped and the join date becomes
            // today.
            Ctl().Reactivar(new ReactivacionVM { ci = b.Ci, OpcionReactivacion = 1 });
            var reinscripto = LeerSocio(b.SocioID);
            Assert.True(reinscripto.Activo);
            Assert.Empty(reinscripto.Recibos);
            Assert.Equal(DateTime.Today, reinscripto.FechaIngreso.Date);

            // Both failures return the view, not a redirect, with the message shown in the third
            // item.
            foreach (var caso in new[] { Tuple.Create(a.Ci, 0, "El socio ya está activo."), Tuple.Create("000", 0, "No existe un socio con ese documento.") })
            {
                c = Ctl();
                Assert.IsType<ViewResult>(c.Reactivar(new ReactivacionVM { ci = caso.Item1, OpcionReactivacion = caso.Item2 }));
                Assert.Equal(caso.Item3, Mensaje(c));
            }
        }

        /// <summary>
        /// A balance pays pending receipts one by one while it covers a whole receipt. Whatever is
        /// left stays as the socio's balance.
        /// </summary>
        [Fact]
        public void W6_SaldoPagaRecibosPendientes()
        {
            var socio = SocioNro(Suscriptor);
            // Two pending receipts of 500 each, dated two months and one month back.
            Recibo(socio, 500, DateTime.Now.AddMonths(-2));
            Recibo(socio, 500, DateTime.Now.AddMonths(-1));
            Assert.IsType<ViewResult>(Ctl().SaldoSocio(socio.Ci));
            var vm = (SaldoSocioVM)((PartialViewResult)Ctl().GetSocioSaldo(socio.Ci)).Model;
            Assert.Equal("_EditSaldoSocio", ((PartialViewResult)Ctl().GetSocioSaldo(socio.Ci)).ViewName);
            Assert.Equal(socio.NroSocio, vm.NroSocio);
            // An unknown document gives 404 from the partial instead of a model.
            Assert.IsType<HttpNotFoundResult>(Ctl().GetSocioSaldo("999")); // the page shows "No se encontró el socio"

            // A balance of 700 pays one 500 receipt and keeps 200, which is less than the second
            // 500, so that one stays Pendiente and the message counts 1.
            vm.Saldo = 700;
            var c = Ctl();
            Assert.Equal("Details", ((RedirectToRouteResult)c.SaldoSocio(vm)).RouteValues["action"]);
            Assert.Equal("El saldo del socio fue editado correctamente y se marcaron como pagos 1 recibos", Mensaje(c));
            Assert.Equal(200, LeerSocio(socio.SocioID).SaldoSocio);
            Assert.Equal(new[] { EstadoRecibo.EfectuadoConSaldoAFavor, EstadoRecibo.Pendiente }, Datos.Recibos(socio.SocioID).Select(x => x.Estado).ToArray());
        }

        // The form shows the saldo in the club's culture (es-UY, decimal comma), the one the app binds in.
        [Fact]
        public void W6_ElSaldoConDecimalesSeMuestraComoSeLee()
        {
            // A fractional balance exposes any mismatch between how the number is rendered and how
            // it is parsed.
            var socio = SocioNro(Suscriptor, cambios: s => s.SaldoSocio = 100.5);
            var cultura = Thread.CurrentThread.CurrentCulture;
            // The thread culture outlives this test, so it is switched here and restored in
            // finally for whatever runs next on the thread.
            Thread.CurrentThread.CurrentCulture = CultureInfo.GetCultureInfo("es-UY");
            try
            {
                var c = Ctl();
                // Renders the partial to real HTML, and the regex takes the value attribute of the
                // Saldo input. It assumes name comes before value in the same tag.
                var html = ControllerHarness.Render(c, (PartialViewResult)c.GetSocioSaldo(socio.Ci));
                var form = new NameValueCollection { { "Saldo", Regex.Match(html, "name=\"Saldo\"[^>]*value=\"([^\"]*)\"").Groups[1].Value } };
                var contexto = new ModelBindingContext
                {
                    ModelMetadata = ModelMetadataProviders.Current.GetMetadataForType(null, typeof(SaldoSocioVM)),
                    ValueProvider = new NameValueCollectionValueProvider(form, CultureInfo.CurrentCulture)
                };
                // Binding with the current es-UY culture must read the rendered text back as 100.5
                // with no model error. Otherwise the form could not be resubmitted unchanged.
                Assert.Equal(100.5, ((SaldoSocioVM)new DefaultModelBinder().BindModel(c.ControllerContext, contexto)).Saldo);
                Assert.True(contexto.ModelState.IsValid);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = cultura;
            }
        }

        /// <summary>
        /// Admin-only fields: the form partial, the next payment calculation, the age check for a
        /// category, and saving CI, Interior and duration.
        /// </summary>
        [Fact]
        public void W7_DatosSensibles()
        {
            var socio = SocioNro(Suscriptor, cambios: x => x.DuracionCategoria = 5);
            // An annual receipt dated the first day of the current month.
            Recibo(socio, 500, new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1), forma: FormaDePago.Anual);
            Assert.IsType<ViewResult>(Ctl().EditAdmin(socio.Ci));
            var parcial = (PartialViewResult)Ctl().GetSocioEditadoAdmin(socio.Ci);
            Assert.Equal("_editAdminForm", parcial.ViewName);
            Assert.IsType<HttpNotFoundResult>(Ctl().GetSocioEditadoAdmin("999"));
            Assert.NotEmpty((IEnumerable<SelectListItem>)parcial.ViewBag.Categorias);
            var vm = (EditAdminVM)parcial.Model;
            // The month/year text is built from plain integers, so it carries no leading zero (for
            // example "3/2031").
            Assert.Equal(socio.FechaProximoPago.Month + "/" + socio.FechaProximoPago.Year, vm.StrFechaProximoPago);

            var proximo = DateTime.Now.AddYears(1);
            // The expected next payment is one year from today, as month/year.
            Assert.Equal(proximo.Month + "/" + proximo.Year, Prop(((JsonResult)Ctl().CalcularFechaProximoPago(socio.SocioID)).Data, "fechaProximoPago"));

            vm.CategoriaId = Cadete;
            // A category the socio's age does not allow is refused with JSON success=false, not
            // with a redirect.
            var error = ((JsonResult)Ctl().EditAdmin(vm)).Data;
            Assert.False((bool)Prop(error, "success"));
            Assert.Equal("El socio no tiene la edad necesaria para esa categoría", Prop(error, "errorMessage"));

            vm.CategoriaId = Suscriptor;
            // The lowercase letter must be saved in uppercase, as "X999".
            vm.Documento = "x999";
            vm.Interior = true;
            // The new duration is saved, and the previous value 5 is kept in
            // DuracionCategoriaBackup.
            vm.DuracionCategoria = 9;
            // "03/2031" is read as month and year and stored as 1 March 2031.
            vm.StrFechaProximoPago = "03/2031";
            var c = Ctl();
            Assert.True((bool)Prop(((JsonResult)c.EditAdmin(vm)).Data, "success"));
            Assert.Equal("Se han guardado los datos con éxito", Mensaje(c));
            var s = LeerSocio(socio.SocioID);
            Assert.Equal("X999", s.Ci);
            Assert.True(s.Interior);
            Assert.Equal(new[] { 9, 5 }, new[] { s.DuracionCategoria, s.DuracionCategoriaBackup });
            Assert.Equal(new DateTime(2031, 3, 1), s.FechaProximoPago);
        }

        /// <summary>
        /// Cropping writes a new image file at the result size and deletes the original. The card
        /// is produced as an inline PDF.
        /// </summary>
        [Fact]
        public void W8_RecorteDeFotoYCarnetPdf()
        {
            var socio = SocioNro(Suscriptor, cambios: s => s.Foto = new Picture { Nombre = "orig.jpg", Extension = ".jpg", ContentType = "image/jpeg" });
            File.WriteAllBytes(ControllerHarness.MapPath("~/Fotos/orig.jpg"), Jpeg(400, 500));
            var vm = (EditFotoVM)((ViewResult)Ctl().EditarFoto(socio.SocioID)).Model;
            Assert.Equal("/Fotos/orig.jpg", vm.UrlFoto);
            // These are the values for a 400×500 source. The 240×300 result keeps the same 4:5
            // proportions.
            Assert.Equal(new[] { 240, 300, 200, 250 }, new[] { vm.ResultWidthPx, vm.ResultHeightPx, vm.SelectXInitPx, vm.SelectHeightInitPx() });

            var c = Ctl();
            // Posts a crop selection together with the result size taken from the view model.
            c.EditarFoto(10, 20, 120, 150, socio.SocioID, vm.ResultWidthPx, vm.ResultHeightPx);
            Assert.Equal("La foto fue editada correctamente", Mensaje(c));
            var nueva = LeerSocio(socio.SocioID).Foto.Nombre;
            // Image.FromFile keeps the file open until disposed, hence the using around the size
            // check.
            using (var img = Image.FromFile(ControllerHarness.MapPath("~/Fotos/" + nueva))) Assert.Equal(new Size(240, 300), img.Size);
            Assert.False(File.Exists(ControllerHarness.MapPath("~/Fotos/orig.jpg")));

            c = Ctl();
            var pdf = c.Imprimir(socio.SocioID);
            Assert.Equal("application/pdf", pdf.ContentType);
            // Decoding the bytes as ASCII relies on the socio number appearing as plain text in
            // the PDF stream.
            var texto = Encoding.ASCII.GetString(pdf.FileContents);
            Assert.StartsWith("%PDF", texto);
            Assert.Contains(socio.NroSocio.ToString(), texto);
            Assert.Equal("inline; filename=Carnet - " + socio.Ci + ".pdf", c.Response.Headers["Content-Disposition"]);
        }

        [Fact]
        public void W9_ArchivarNotificacionVitalicio()
        {
            var socio = SocioNro(Vitalicio);
            var id = Guid.NewGuid();
            // Inserts the notification straight into the database, as if created elsewhere.
            Cambiar(db => db.NotificacionesVitalicioNuevo.Add(new NotificacionVitalicioNuevo { Id = id, SocioId = socio.SocioID, Fecha = DateTime.Now }));
            var c = Ctl();
            // The action answers with the plain text "OK", and it also sets a notification and the
            // Archivada flag.
            Assert.Equal("OK", ((ContentResult)c.ArchivarNotificacionVitalicio(id)).Content);
            Assert.Equal("Se ha archivado la notificación con éxito", Mensaje(c));
            Assert.True(Leer(db => db.NotificacionesVitalicioNuevo.Find(id).Archivada));
        }

        /// <summary>
        /// Pre-socios: sorting and paging the list, writing the stored image bytes to disk in
        /// Details, and turning one into a socio.
        /// </summary>
        [Fact]
        public void W10_PreSocios_ListaDetalleYAltaComoSocio()
        {
            var id = Guid.NewGuid();
            Cambiar(db =>
            {
                // The trailing spaces check trimming when a socio is built from this pre-socio.
                // The second pre-socio has no image.
                db.PreSocios.Add(new PreSocio { Id = id, Nombres = "Pedro ", Apellidos = "Presocio ", Cedula = "80910020", Email = "p@x.uy ", Telefono = "099 ", Nacimiento = new DateTime(1992, 2, 3), ImagenBytes = Jpeg(50, 60) });
                db.PreSocios.Add(new PreSocio { Id = Guid.NewGuid(), Nombres = "Zoe", Apellidos = "Otra", Cedula = "80910021", Email = "z@x.uy", Telefono = "1", Nacimiento = new DateTime(2000, 1, 1) });
            });
            // Sorts by column 1 (Apellidos) descending with one row per page. "Presocio " sorts
            // after "Otra", so it is the only row of the first page.
            var p = ControllerHarness.Create(new PreSociosController(), form: Tabla("", 1, "desc", 0, 1, "Nombres", "Apellidos"));
            Assert.IsType<ViewResult>(p.Index());
            var r = p.DataTables(Pedido<FiltrosPreSocios>(p, new FiltrosPreSociosBinder()));
            Assert.Equal(new[] { "Presocio " }, Columna(r, "Apellidos")); // desc, first page of 1
            // recordsFiltered counts both rows before paging. The listed Apellidos keeps its
            // trailing space, so the list does not trim.
            Assert.Equal(2, ((DataTablesResponse)((JsonResult)r).Data).recordsFiltered);

            var detalle = (PreSocioModel)((ViewResult)ControllerHarness.Create(new PreSociosController()).Details(id)).Model;
            // Details writes the image bytes to ~/Fotos under the pre-socio's id. The socio
            // created below reuses that file.
            Assert.Equal("~/Fotos/" + id + ".jpg", detalle.UrlFoto);
            Assert.True(File.Exists(ControllerHarness.MapPath(detalle.UrlFoto)));

            var form = (Socio)((ViewResult)ControllerHarness.Create(new PreSociosController()).Create(id)).Model;
            // The prefilled form trims every text field.
            Assert.Equal(new[] { "Pedro", "Presocio", "80910020", "p@x.uy", "099" }, new[] { form.Nombre, form.Apellido, form.Ci, form.Email, form.telefono });
            form.Direccion = "Calle 2";
            form.Pais = "Uruguay";
            form.CanalDeIngresoId = Canal;
            form.FormaDePago = FormaDePago.Anual;
            form.MedioDePago = MediosDePago.Red_Pagos;
            // No upload is attached. The create still succeeds because the photo written by
            // Details is reused.
            var c = Ctl();
            var socio = LeerSocio((Guid)((RedirectToRouteResult)c.Create(form)).RouteValues["id"]);
            Assert.Equal(1000001, socio.NroSocio); // the first socio
            Assert.Equal(id + ".jpg", socio.Foto.Nombre); // the photo Details wrote
        }

        // ---- rules ----

        [Fact]
        public void ChequeosAjaxDelFormulario_RequeridosFormatosDocumentoEdadYPago()
        {
            var existente = SocioNro(Suscriptor);
            var c = Ctl();
            var faltan = ((JsonResult)c.ValidarRequeridos(new Socio { Nombre = "A", MedioDePago = MediosDePago.OCA })).Data;
            // faltantes comes back false while datosFaltantes lists the labels. With OCA as the
            // medium, the card number and holder CI are required too.
            Assert.False((bool)Prop(faltan, "faltantes"));
            Assert.Equal(new[] { "Apellido", "Documento", "Dirección", "País", "Nro de tarjeta", "Cédula del titular" }, (List<string>)Prop(faltan, "datosFaltantes"));

            // A future birth date, an unknown referrer and a card that expired in 1/2020 must each
            // give false. Month 1 is still a valid month.
            var formatos = ((JsonResult)c.ValidarFormatos(new Socio { FechaNacimiento = DateTime.Now.AddDays(1), Referido = true, NroReferente = "999",
                MedioDePago = MediosDePago.OCA, NroTarjeta = "4111111111111111", VtoTarjetaMes = 1, VtoTarjetaAno = 2020 })).Data;
            foreach (var campo in new[] { "fechaIsValid", "existeNroReferente", "vencido", "nroTarjetaValido" }) Assert.False((bool)Prop(formatos, campo));
            Assert.True((bool)Prop(formatos, "mesCorrecto"));
            // The referrer is found even with an added leading zero, this card number passes for
            // OCA, and month 13 is rejected.
            var oca = ((JsonResult)c.ValidarFormatos(new Socio { FechaNacimiento = new DateTime(1990, 1, 1), Referido = true, NroReferente = "0" + existente.Ci,
                MedioDePago = MediosDePago.OCA, NroTarjeta = "5898920000000001", VtoTarjetaMes = 13, VtoTarjetaAno = 2030 })).Data;
            Assert.True((bool)Prop(oca, "existeNroReferente") && (bool)Prop(oca, "nroTarjetaValido"));
            Assert.False((bool)Prop(oca, "mesCorrecto"));
            var formatos2 = ((JsonResult)c.ValidarFormatos2(new Socio { FechaNacimiento = new DateTime(1990, 1, 1), FechaIngreso = DateTime.Now.AddDays(2) })).Data;
            Assert.False((bool)Prop(formatos2, "fechaIngresoIsValid"));

            Assert.Equal(new[] { "Celular", "Email" }, (List<string>)Prop(((JsonResult)c.ValidarPseudoRequeridos(new Socio { telefono = "1" })).Data, "datosFaltantes"));
            // Two leading zeros still match the stored CI.
            Assert.True((bool)Prop(((JsonResult)c.ValidarExistenciaCi("00" + existente.Ci)).Data, "existe"));

            Assert.False((bool)Prop(((JsonResult)c.EsMayor(DateTime.Now.AddYears(-10))).Data, "esMayor"));
            Assert.True((bool)Prop(((JsonResult)c.EsMayor(DateTime.Now.AddYears(-30))).Data, "esMayor"));
            // Whether a socio must pay depends only on the category: Cadete does not, CadetePago
            // does.
            Assert.False((bool)Prop(((JsonResult)c.DebePagar(new Socio { CategoriaId = Cadete })).Data, "debePagar"));
            Assert.True((bool)Prop(((JsonResult)c.DebePagar(new Socio { CategoriaId = CadetePago })).Data, "debePagar"));
        }

        /// <summary>
        /// Creation rules: an age-based category with payment cleared, Red Pagos never monthly, a
        /// valid payment required, no duplicate document, and a photo required.
        /// </summary>
        [Fact]
        public void Alta_Reglas_CadetePorEdadRedPagosMensualSinPagoDocumentoRepetidoYFoto()
        {
            // The highest number is 1000001 and the CI is "555", so the next number is derived
            // from 100001 and "0555" collides.
            SocioNro(Activo, cambios: s => { s.NroSocio = 1000001; s.Ci = "555"; });
            var c = Ctl(files: Foto());
            var cadete = LeerSocio((Guid)((RedirectToRouteResult)c.Create(Alta("81", edad: 12, forma: FormaDePago.Mensual, medio: MediosDePago.Visa))).RouteValues["id"]);
            Assert.Equal(Cadete, cadete.CategoriaId);
            // At age 12 the Cadete category applies, and the posted Mensual/Visa are replaced by
            // No_Seleccionado.
            Assert.Equal(FormaDePago.No_Seleccionado, cadete.FormaDePago);
            Assert.Equal(MediosDePago.No_Seleccionado, cadete.MedioDePago);
            Assert.Equal(1000010, cadete.NroSocio); // 100001 and its check digit (resto 10 -> 0)

            var casos = new[]
            {
                Tuple.Create(Alta("82", forma: FormaDePago.Mensual, medio: MediosDePago.Red_Pagos), "Los socios con medio de pago Red Pagos no pueden pagar de forma mensual."),
                Tuple.Create(Alta("83", forma: FormaDePago.No_Seleccionado), "El medio de pago y/o la forma de pago no son correctos"),
                Tuple.Create(Alta("0555"), "Ya existe un socio en el sistema con el nro de documento ingresado"),
            };
            // Each rejected create returns the view with its message and a fresh upload.
            foreach (var caso in casos)
            {
                c = Ctl(files: Foto());
                Assert.IsType<ViewResult>(c.Create(caso.Item1));
                Assert.Equal(caso.Item2, Mensaje(c));
            }
            // Without an upload, creation fails on the photo.
            c = Ctl();
            Assert.IsType<ViewResult>(c.Create(Alta("84")));
            Assert.Equal("Error en el guardado de la foto", Mensaje(c));
            // Only the seeded socio and the cadete exist, so no rejected attempt was saved.
            Assert.Equal(2, Leer(db => db.Socios.Count()));
        }

        // Photos: image files only, at create and at edit; DarDeBaja posts with the anti-forgery token.
        [Fact]
        public void Seguridad_FotoSoloImagenYBajaConAntiforgery()
        {
            var socio = SocioNro(Suscriptor, cambios: s => s.Foto = new Picture { Nombre = "vieja.jpg", Extension = ".jpg", ContentType = "image/jpeg" });
            // A Func, so each request gets its own HTML upload.
            Func<Dictionary<string, HttpPostedFileBase>> html = () => new Dictionary<string, HttpPostedFileBase> { { "archivoFoto", ControllerHarness.File("x.html", Encoding.ASCII.GetBytes("<b>x</b>"), "text/html") } };
            var c = Ctl(files: html());
            Assert.IsType<ViewResult>(c.Create(Alta("85")));
            Assert.Equal("Error en el guardado de la foto", Mensaje(c));
            c = Ctl(files: html());
            Assert.IsType<ViewResult>(c.Edit(new SociosServices().GetSocioEdit(socio.SocioID)));
            Assert.Equal("Error en el guardado de la foto", Mensaje(c));
            Assert.Equal("vieja.jpg", LeerSocio(socio.SocioID).Foto.Nombre);
            // No .html file may be left in the photos folder after either refusal.
            Assert.Empty(Directory.GetFiles(ControllerHarness.MapPath("~/Fotos"), "*.html"));

            // GetMethod by name needs exactly one method called DarDeBaja, or it throws
            // AmbiguousMatchException. The attributes must be declared on the method itself.
            var baja = typeof(SociosController).GetMethod("DarDeBaja");
            Assert.True(baja.IsDefined(typeof(HttpPostAttribute), false) && baja.IsDefined(typeof(ValidateAntiForgeryTokenAttribute), false));
        }

        /// <summary>
        /// Payment and category rules of Edit, and the refusal to edit an inactive socio.
        /// </summary>
        [Fact]
        public void Edicion_Reglas_PagoCategoriaEInterior()
        {
            var cadete = SocioNro(Cadete, MediosDePago.No_Seleccionado, FormaDePago.No_Seleccionado, edad: 12);
            var deudor = SocioNro(Suscriptor);
            Recibo(deudor, 500, DateTime.Now.AddMonths(-1));
            // A paying Vitalicio marked Interior.
            var vitalicio = SocioNro(VitalicioPago, cambios: s => s.Interior = true);
            // Loads the edit model through the service, applies one change, posts it to a new
            // controller, and returns only the notification text.
            Func<Guid, Action<EditSocioVM>, string> editar = (id, cambio) =>
            {
                var vm = new SociosServices().GetSocioEdit(id);
                cambio(vm);
                var c = Ctl();
                c.Edit(vm);
                return Mensaje(c);
            };

            Assert.Equal("Los cadete con pago deben pagar de forma Anual", editar(cadete.SocioID, vm => { vm.Paga = true; vm.FormaDePago = FormaDePago.Mensual; vm.MedioDePago = MediosDePago.Visa; }));
            // Paga with Anual but a medium still No_Seleccionado is refused.
            Assert.Equal("Forma y/o medio de pago incorrecto", editar(cadete.SocioID, vm => { vm.Paga = true; vm.FormaDePago = FormaDePago.Anual; }));
            // The pending receipt from last month blocks a move to a non-paying category.
            Assert.Equal("Un socio que mantiene deuda no puede ser cambiado a una categoría que no paga", editar(deudor.SocioID, vm => vm.Paga = false));
            Assert.Equal("Los socios con medio de pago Red Pagos no pueden pagar de forma mensual.", editar(deudor.SocioID, vm => { vm.MedioDePago = MediosDePago.Red_Pagos; vm.FormaDePago = FormaDePago.Mensual; }));

            // A cadete who starts paying moves to CadetePago and keeps the card number.
            Assert.Equal("El socio fue editado correctamente", editar(cadete.SocioID, vm => { vm.Paga = true; vm.FormaDePago = FormaDePago.Anual; vm.MedioDePago = MediosDePago.Visa; vm.NroTarjeta = "4111"; }));
            var conPago = LeerSocio(cadete.SocioID);
            Assert.Equal(CadetePago, conPago.CategoriaId);
            Assert.Equal("4111", conPago.NroTarjeta);
            Assert.True(MismoMes(DateTime.Now.AddMonths(1), conPago.FechaProximoPago)); // pasa a pagar sin recibo vigente

            // vitalicio con pago deja de pagar; sigue interior (categoría que lo admite)
            Assert.Equal("El socio fue editado correctamente", editar(vitalicio.SocioID, vm => { vm.Paga = false; vm.FormaDePago = FormaDePago.No_Seleccionado; vm.MedioDePago = MediosDePago.No_Seleccionado; }));
            // Dropping payment turns VitalicioPago into Vitalicio, keeps Interior and clears the
            // card data.
            var sinPago = LeerSocio(vitalicio.SocioID);
            Assert.Equal(Vitalicio, sinPago.CategoriaId);
            Assert.True(sinPago.Interior);
            Assert.Null(sinPago.NroTarjeta);

            // Once deactivated, the GET Edit redirects to Index instead of showing the form.
            Cambiar(db => db.Socios.Find(deudor.SocioID).Activo = false);
            var inactivo = Ctl();
            Assert.Equal("Index", ((RedirectToRouteResult)inactivo.Edit(deudor.SocioID)).RouteValues["action"]);
            Assert.Equal("No puede editarse un socio inactivo", Mensaje(inactivo));
        }

        /// <summary>
        /// Every filter key, the global search, sorting by category name and paging of the socios
        /// table.
        /// </summary>
        [Fact]
        public void DataTablesDeSocios_FiltraBuscaOrdenaYPagina()
        {
            var otroCanal = Guid.NewGuid();
            Cambiar(db => db.CanalDeIngresoes.Add(new CanalDeIngreso { Id = otroCanal, Nombre = "Web" }));
            // The three socios differ in every filtered field. s1 is an active Suscriptor paying
            // Visa/Anual, with carnet printed and not interior; s2 is Activo with OCA/Mensual,
            // interior, from the other channel; s3 is an inactive Cadete with Red Pagos/Semestral.
            var s1 = SocioNro(Suscriptor, MediosDePago.Visa, FormaDePago.Anual, cambios: s => { s.CarnetImpreso = true; s.Nombre = "Zulema"; });
            var s2 = SocioNro(Activo, MediosDePago.OCA, FormaDePago.Mensual, cambios: s => { s.Interior = true; s.CanalDeIngresoId = otroCanal; });
            var s3 = SocioNro(Cadete, MediosDePago.Red_Pagos, FormaDePago.Semestral, cambios: s => s.Activo = false);
            Func<string, string, NameValueCollection> filtro = (k, v) => new NameValueCollection { { k, v } };

            // EstadoSocio "1" gives the active socios and "0" the inactive one.
            Assert.Equal(new[] { s1.Ci, s2.Ci }, SociosFiltrados(filtro("EstadoSocio", "1")));
            Assert.Equal(new[] { s3.Ci }, SociosFiltrados(filtro("EstadoSocio", "0")));
            Assert.Equal(new[] { s2.Ci }, SociosFiltrados(filtro("CategoriaId", Activo.ToString())));
            Assert.Equal(new[] { s2.Ci }, SociosFiltrados(filtro("CanalId", otroCanal.ToString())));
            // Each code matches exactly one socio here: FormaDePago "2" gives s3 and MediosDePago
            // "3" gives s1.
            Assert.Equal(new[] { s3.Ci }, SociosFiltrados(filtro("FormaDePago", "2")));
            Assert.Equal(new[] { s1.Ci }, SociosFiltrados(filtro("MediosDePago", "3")));
            // CarnetImpreso "0" returns s1, the one with its carnet printed, and "1" returns the
            // other two. Likewise, Interior "0" returns the interior socio s2.
            Assert.Equal(new[] { s1.Ci }, SociosFiltrados(filtro("CarnetImpreso", "0")));
            Assert.Equal(new[] { s2.Ci, s3.Ci }, SociosFiltrados(filtro("CarnetImpreso", "1")));
            Assert.Equal(new[] { s2.Ci }, SociosFiltrados(filtro("Interior", "0")));
            Assert.Equal(new[] { s1.Ci, s3.Ci }, SociosFiltrados(filtro("Interior", "1")));

            // The search is case-insensitive and matches part of the name, and it also searches
            // the category name.
            Assert.Equal(new[] { s1.Ci }, SociosFiltrados(null, "zule"));
            Assert.Equal(new[] { s3.Ci }, SociosFiltrados(null, "cadete")); // categoría
            // Column 4 is Categoria. Descending by name gives Suscriptor, Cadete, Activo, that is
            // s1, s3, s2.
            Assert.Equal(new[] { s1.Ci, s3.Ci, s2.Ci }, SociosFiltrados(null, columnaOrden: 4, dir: "desc")); // por nombre de categoría
            // Page start 1 with length 1 in ascending Ci order returns the second of the three by
            // Ci, which is s2.
            Assert.Equal(new[] { s2.Ci }, SociosFiltrados(null, columnaOrden: 1, dir: "asc", start: 1, length: 1));
        }
    }
}
