/*
 * Drives the administration screens through MVC controllers made by ControllerHarness, usually a
 * fresh controller per call unless its TempData notification is read afterwards. Results are
 * checked both in the returned ActionResult and in the database through the Datos helpers. The W
 * tests each follow one job end to end: users with their mail, intake channels, categories, dates,
 * the betting pool, rewards and log files. The rule tests then check validation codes, duplicate
 * and one-per-day limits, deletion blocked by linked data, and the POST, antiforgery and role
 * attributes on actions that change data.
 */
using DataTables.Mvc;
using Entidades;
using Servicios;
using Servicios.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text;
using System.Web.Mvc;
using Tests.Web;
using WebApplication1.Controllers;
using WebApplication1.Models.FiltrosDataTables;
using Xunit;
using static Tests.Datos;

namespace Tests
{
    /// <summary>W19–W24 and W27 through their controllers, then the rules behind them.</summary>
    public class AdminTests : TestDb
    {
        /// <summary>
        /// Reads a property by reflection, because the JSON results here carry anonymous objects
        /// whose members cannot be named in code.
        /// </summary>
        internal static object Prop(object o, string name) => o.GetType().GetProperty(name).GetValue(o);

        /// <summary>
        /// Controllers store their notification under the TempData key "Notifcacion"; for a
        /// controller that set none, this returns null.
        /// </summary>
        internal static Notification Aviso(Controller c) => (Notification)c.TempData["Notifcacion"];

        /// <summary>
        /// The Validar actions answer with JSON holding an integer error code; 0 means accepted in
        /// the assertions below.
        /// </summary>
        private static int Error(ActionResult r) => (int)Prop(((JsonResult)r).Data, "error");

        private static bool Success(ActionResult r) => (bool)Prop(((JsonResult)r).Data, "success");

        /// <summary>
        /// Adds an access row linking a member to a date, which is used to make that date
        /// undeletable.
        /// </summary>
        private static void Acceso(Socio socio, Guid fechaId) =>
            Cambiar(db => db.Accesos.Add(new Acceso { Id = Guid.NewGuid(), SocioId = socio.SocioID, FechaId = fechaId, FehcaAcceso = DateTime.Now }));

        // ---- one test per job ----

        [Fact]
        public void W19_Usuarios_CrearConMailSuspenderHabilitarCambiarRolBorrarYArchivoDeRoles()
        {
            // ServidorSmtp captures outgoing mail while the block runs, so the mail sent on
            // creation can be checked.
            using (var smtp = new ServidorSmtp())
            {
                var r = ControllerHarness.Create(new UsuariosController()).Create(new RegisterViewModel { Email = "nuevo@club.test", Password = "Clave123", ConfirmPassword = "Clave123", Role = "Contador" });
                Assert.Equal("Index", ((RedirectToRouteResult)r).RouteValues["action"]);
                // Exactly one message must be sent, and it must be addressed to the new user.
                Assert.Contains("To: nuevo@club.test", smtp.Mensajes.Single());
            }
            var lista = (List<UsuarioVM>)((ViewResult)ControllerHarness.Create(new UsuariosController()).Index()).Model;
            var u = lista.Single(x => x.Email == "nuevo@club.test");
            Assert.Equal("Contador", u.Rol);
            Assert.True(u.Habilitado);

            // One controller serves each state change; each answers "OK", and the service then
            // reads back the new state.
            var c = ControllerHarness.Create(new UsuariosController());
            Assert.Equal("OK", ((ContentResult)c.Suspender(u.Id)).Content);
            Assert.True(new UsuariosServices().EstaSuspendido("nuevo@club.test"));
            Assert.Equal("OK", ((ContentResult)c.Habilitar(u.Id)).Content);
            Assert.False(new UsuariosServices().EstaSuspendido("nuevo@club.test"));
            Assert.Equal("OK", ((ContentResult)c.CambiarRol(u.Id, "Auxiliar")).Content);
            Assert.Equal("Auxiliar", new UsuariosServices().GetUsuarioById(u.Id).Rol);
            Assert.Equal("OK", ((ContentResult)c.Delete(u.Id)).Content);
            Assert.Null(new UsuariosServices().GetUsuarioById(u.Id));

            var archivo = (FilePathResult)ControllerHarness.Create(new UsuariosController()).DescargarArchivoRoles();
            // The roles file is served from App_Data/Output under a different download name.
            Assert.Equal(ControllerHarness.MapPath("~/App_Data/Output/") + "Roles.xlsx", archivo.FileName);
            Assert.Equal("InfoRoles.xlsx", archivo.FileDownloadName);
        }

        [Fact]
        public void W20_Canales_CrearEditarValidarYBorrar()
        {
            var c = ControllerHarness.Create(new CanalDeIngresoController());
            c.Create(new CanalDeIngreso { Nombre = "Web", Descripcion = "Formulario" });
            var web = Leer(db => db.CanalDeIngresoes.Single(x => x.Nombre == "Web"));
            // Two channels are expected: the seeded one plus Web.
            Assert.Equal(2, ((List<CanalDeIngreso>)((ViewResult)ControllerHarness.Create(new CanalDeIngresoController()).Index()).Model).Count);

            var parcial = (PartialViewResult)ControllerHarness.Create(new CanalDeIngresoController()).Edit(web.Id);
            Assert.Equal("_Edit", parcial.ViewName);
            // Renaming a channel is accepted when no other channel has the new name.
            Assert.Equal(0, Error(ControllerHarness.Create(new CanalDeIngresoController()).ValidarEdit(new CanalDeIngreso { Id = web.Id, Nombre = "Web y redes" })));
            ControllerHarness.Create(new CanalDeIngresoController()).Edit(new CanalDeIngreso { Id = web.Id, Nombre = "Web y redes", Descripcion = "Otra" });
            Assert.Equal("Web y redes", Leer(db => db.CanalDeIngresoes.Find(web.Id).Nombre));
            var invalido = ControllerHarness.Create(new CanalDeIngresoController());
            // With a model error already present, Edit sets no notification.
            invalido.ModelState.AddModelError("Nombre", "El nombre es requerido");
            invalido.Edit(new CanalDeIngreso { Id = web.Id, Nombre = "" });
            Assert.Null(Aviso(invalido));

            Assert.Equal(0, Error(ControllerHarness.Create(new CanalDeIngresoController()).ValidarBorrado(web.Id)));
            var borrar = ControllerHarness.Create(new CanalDeIngresoController());
            // DeleteConfirmed answers "OK", notifies success, and the row is gone.
            Assert.Equal("OK", ((ContentResult)borrar.DeleteConfirmed(web.Id)).Content);
            Assert.Equal(Entidades.Type.Success, Aviso(borrar).Type);
            Assert.False(Leer(db => db.CanalDeIngresoes.Any(x => x.Id == web.Id)));
        }

        [Fact]
        public void W21_Categorias_CrearEditarValidarYBorrar()
        {
            var r = ControllerHarness.Create(new CategoriasController()).Create(new Categoria { Nombre = "Juvenil", Paga = true, Mensual = 100, Anual = 1100 });
            Assert.IsType<RedirectToRouteResult>(r);
            var id = Leer(db => db.Categorias.Single(x => x.Nombre == "Juvenil").CategoriaId);
            // Eleven categories are expected: the ten seeded plus Juvenil.
            Assert.Equal(11, ((List<Categoria>)((ViewResult)ControllerHarness.Create(new CategoriasController()).Index()).Model).Count);

            Assert.Equal("Juvenil", ((Categoria)((ViewResult)ControllerHarness.Create(new CategoriasController()).Edit(id)).Model).Nombre);
            Assert.IsType<RedirectToRouteResult>(ControllerHarness.Create(new CategoriasController()).Edit(new Categoria { CategoriaId = id, Nombre = "Juvenil", Paga = true, Mensual = 120, Anual = 1100 }));
            // The edit raised Mensual from 100 to 120.
            Assert.Equal(120, Leer(db => db.Categorias.Find(id).Mensual));

            Assert.Equal(0, Error(ControllerHarness.Create(new CategoriasController()).ValidarBorrado(id)));
            Assert.Equal("OK", ((ContentResult)ControllerHarness.Create(new CategoriasController()).DeleteConfirmed(id)).Content);
            Assert.Null(Leer(db => db.Categorias.Find(id)));
        }

        [Fact]
        public void W22_Fechas_CrearEditarYBorrar()
        {
            // Create with no arguments returns the form partial; with a Fecha it saves and sets an
            // info notification.
            Assert.Equal("_Create", ((PartialViewResult)ControllerHarness.Create(new FechasController()).Create()).ViewName);
            var dia = DateTime.Today.AddDays(5).AddHours(20);
            var c = ControllerHarness.Create(new FechasController());
            c.Create(new Fecha { Nombre = "Clásico", Dia = dia, MultiplicadorPuntos = 2 });
            Assert.Equal(Entidades.Type.info, Aviso(c).Type);
            var fecha = ((IEnumerable<Fecha>)((ViewResult)ControllerHarness.Create(new FechasController()).Index()).Model).Single();
            // The multiplier is written as 2.0 because the property takes 1.5, so it is a double,
            // and an int 2 boxed in the array would not equal it.
            Assert.Equal(new object[] { "Clásico", dia, 2.0 }, new object[] { fecha.Nombre, fecha.Dia, fecha.MultiplicadorPuntos });

            var parcial = (PartialViewResult)ControllerHarness.Create(new FechasController()).Edit(fecha.Id);
            Assert.Equal("_Edit", parcial.ViewName);
            ControllerHarness.Create(new FechasController()).Edit(new Fecha { Id = fecha.Id, Nombre = "Clásico 2", Dia = dia.AddDays(1), MultiplicadorPuntos = 1.5 });
            // The edit moved the date one day later.
            Assert.Equal(dia.AddDays(1), Leer(db => db.Fechas.Find(fecha.Id).Dia));

            Assert.True(Success(ControllerHarness.Create(new FechasController()).Delete(fecha.Id)));
            Assert.Empty(Leer(db => db.Fechas.ToList()));
        }

        [Fact]
        public void W23_Penca_CrearApostarEditarProcesarYBorrar()
        {
            // The pool date starts in the future so it can be created and bet on.
            var r = ControllerHarness.Create(new FechasRewardsController()).Create(new FechaReward { Descripcion = "Clásico", Inicio = DateTime.Now.AddDays(2) });
            Assert.IsType<RedirectToRouteResult>(r);
            var id = Leer(db => db.FechaRewards.Single().Id);
            var exacto = Socio(Activo);
            // A 2-1 bet that will match exactly the result entered below.
            new ApuestaServices().Crear(new Apuesta { Socio = exacto, Local = 2, Visitante = 1 });

            var fecha = (FechaReward)((ViewResult)ControllerHarness.Create(new FechasRewardsController()).Edit(id)).Model;
            // Moving the start three hours into the past and entering 2-1 lets the date be
            // processed.
            fecha.Inicio = DateTime.Now.AddHours(-3);
            fecha.ResultadoLocal = 2;
            fecha.ResultadoVisitante = 1;
            Assert.IsType<RedirectToRouteResult>(ControllerHarness.Create(new FechasRewardsController()).Edit(fecha));
            var desc = (PartialViewResult)ControllerHarness.Create(new FechasRewardsController()).Get(id);
            Assert.Equal("_descripcion", desc.ViewName);
            Assert.Equal(2, ((FechaReward)desc.Model).ResultadoLocal);

            // Procesar must answer with success, and it marks the date Procesada, as the Index
            // check below reads.
            Assert.True(Success(ControllerHarness.Create(new FechasRewardsController()).Procesar(id)));
            Assert.Equal(10, LeerSocio(exacto.SocioID).TotalPremios()); // ResultadoPencaExacto
            Assert.True(((IEnumerable<FechaReward>)((ViewResult)ControllerHarness.Create(new FechasRewardsController()).Index()).Model).Single().Procesada);

            ControllerHarness.Create(new FechasRewardsController()).Create(new FechaReward { Descripcion = "Otra", Inicio = DateTime.Now.AddDays(9) });
            var otra = Leer(db => db.FechaRewards.Single(x => x.Descripcion == "Otra").Id);
            new ApuestaServices().Crear(new Apuesta { Socio = exacto, Local = 1, Visitante = 1 });
            // The bets drop from two to one, so deleting the second date also removes a bet.
            Assert.True(Success(ControllerHarness.Create(new FechasRewardsController()).Delete(otra)));
            Assert.Equal(1, Leer(db => db.Apuestas.Count()));
        }

        [Fact]
        public void W24_Rewards_ListadoCrearEditarYDetalle()
        {
            // Two members named Anabel, one inactive, plus one other member give the search
            // something to exclude.
            var ana = Socio(Activo, cambios: s => s.Nombre = "Anabel");
            var inactivo = Socio(Activo, cambios: s => { s.Nombre = "Anabel"; s.Activo = false; });
            Socio(Activo);

            var c = ControllerHarness.Create(new RewardsController());
            // Creating a prize redirects to the member's details, passing the member id.
            Assert.Equal(ana.SocioID, ((RedirectToRouteResult)c.Create(new Premio { SocioId = ana.SocioID, Rubro = Rubro.Credito, Valor = 30, Descripcion = "Regalo" })).RouteValues["id"]);
            var premio = Leer(db => db.Premios.Single());
            var edit = (Premio)((ViewResult)ControllerHarness.Create(new RewardsController()).Edit(premio.Id)).Model;
            edit.Valor = 40;
            ControllerHarness.Create(new RewardsController()).Edit(edit);
            ControllerHarness.Create(new RewardsController()).Create(new Premio { SocioId = ana.SocioID, Rubro = Rubro.Debit, Valor = 15, Descripcion = "Canje" });

            // DataTables form fields: draw 3, a lower-case search for anabel, EstadoSocio 1, and
            // ordering by the second column (Ci) descending.
            var form = new NameValueCollection
            {
                { "draw", "3" }, { "start", "0" }, { "length", "10" }, { "search[value]", "anabel" }, { "EstadoSocio", "1" },
                { "order[0][column]", "1" }, { "order[0][dir]", "desc" },
                { "columns[0][data]", "numero" }, { "columns[1][data]", "Ci" }, { "columns[1][orderable]", "true" }, { "columns[2][data]", "nombre" }
            };
            var dt = ControllerHarness.Create(new RewardsController(), form: form);
            // The custom binder builds the request from the form, as MVC model binding would for
            // the action.
            var pedido = (FiltrosSociosRewards)new FiltrosSociosRewardsBinder().BindModel(dt.ControllerContext,
                new ModelBindingContext { ModelMetadata = ModelMetadataProviders.Current.GetMetadataForType(null, typeof(FiltrosSociosRewards)) });
            var respuesta = (DataTablesResponse)((JsonResult)dt.DataTables(pedido)).Data;
            var fila = respuesta.data.Cast<object>().Single();
            // The draw is echoed back and one row matches; its puntos of 25 is the 40 credit after
            // the edit minus the 15 debit.
            Assert.Equal(new object[] { 3, 1, ana.SocioID, 25 }, new[] { respuesta.draw, respuesta.recordsFiltered, Prop(fila, "id"), Prop(fila, "puntos") });
            // EstadoSocio 1 leaves out the inactive Anabel.
            Assert.NotEqual(inactivo.SocioID, Prop(fila, "id"));

            var socio = (Socio)((ViewResult)ControllerHarness.Create(new RewardsController()).Details(ana.SocioID)).Model;
            // Details lists the later Canje before Regalo, and the edited Regalo holds 40.
            Assert.Equal(new[] { "Canje", "Regalo" }, socio.Premios.Select(x => x.Descripcion));
            Assert.Equal(40, socio.Premios.Last().Valor);
        }

        [Fact]
        public void W27_Logs_ListaYDescargaLosDeLaAplicacion()
        {
            // Writes a rewards log entry so that a file exists to list and download.
            new LogServices().LogRewards(NLog.LogLevel.Info, "premio de prueba W27");
            var logs = (List<LogAppViewModel>)((ViewResult)ControllerHarness.Create(new LogsFilesController()).Index()).Model;
            Assert.Equal(new[] { "Aplicación", "Web service socios", "Web service Red Pagos" }, logs.Select(x => x.Name));
            // Takes the first file in the Rewards folder of the application group.
            var log = logs[0].Folders.Single(x => x.Name == "Rewards").Logs.First();
            Assert.Empty(logs[1].Folders); // the tests' settings name no web service
            Assert.Empty(logs[2].Folders);

            // The download carries the file's content and a name prefixed with its folder.
            var archivo = (FileContentResult)ControllerHarness.Create(new LogsFilesController()).DownloadLog("Rewards", log.Name);
            Assert.Contains("premio de prueba W27", Encoding.UTF8.GetString(archivo.FileContents));
            Assert.Equal("Rewards_" + log.Name, archivo.FileDownloadName);
            // A folder name of ".." is answered with HttpNotFoundResult instead of a file.
            Assert.IsType<HttpNotFoundResult>(ControllerHarness.Create(new LogsFilesController()).DownloadLog("..", log.Name));
        }

        // ---- rules ----

        [Fact]
        public void Usuarios_Crear_ErroresTraducidos()
        {
            // A duplicate email returns the form view with the entered model and a translated
            // error notification.
            var repetido = ControllerHarness.Create(new UsuariosController());
            var r = (ViewResult)repetido.Create(new RegisterViewModel { Email = "master@club.test", Password = "Clave123", ConfirmPassword = "Clave123", Role = "Admin" });
            Assert.Equal("El mail master@club.test ya fue registrado", Aviso(repetido).Message);
            Assert.Equal("master@club.test", ((RegisterViewModel)r.Model).Email);

            var corta = ControllerHarness.Create(new UsuariosController());
            // A three-character password is rejected with a translated error message, and no user
            // is created.
            corta.Create(new RegisterViewModel { Email = "corta@club.test", Password = "abc", ConfirmPassword = "abc", Role = "Admin" });
            Assert.Equal("La clave debe contener por lo menos 6 caracteres", Aviso(corta).Message);
            Assert.Equal(Entidades.Type.Error, Aviso(corta).Type);
            Assert.Null(new UsuariosServices().GetUsuarioByEmail("corta@club.test"));
        }

        [Fact]
        public void Usuarios_CambiarRol_CambiaLaMembresiaYFallaSinUsuario()
        {
            var id = new UsuariosServices().GetUsuarioByEmail("master@club.test").Id;
            // Changing the role to Externo must replace, not add to, the user's role memberships.
            Assert.Equal("OK", ((ContentResult)ControllerHarness.Create(new UsuariosController()).CambiarRol(id, "Externo")).Content);
            // Role ids are listed first and then resolved with Find, which runs in memory after
            // ToList.
            var roles = Leer(db => db.Users.Find(id).Roles.Select(x => x.RoleId).ToList()
                .Select(r => db.Roles.Find(r).Name).ToList());
            Assert.Equal(new[] { "Externo" }, roles);
            // An unknown user id is answered with "Error".
            Assert.Equal("Error", ((ContentResult)ControllerHarness.Create(new UsuariosController()).CambiarRol("no-existe", "Admin")).Content);
        }

        [Fact]
        public void Canales_Nombre_VacioORepetidoYBorradoConSocios()
        {
            var web = new CanalDeIngreso { Nombre = "Web" };
            ControllerHarness.Create(new CanalDeIngresoController()).Create(web);
            var c = ControllerHarness.Create(new CanalDeIngresoController());
            // ValidarCreate codes: 1 for an empty name, 2 for a name already taken regardless of
            // case, 0 for a new name.
            Assert.Equal(new[] { 1, 2, 0 }, new[] { "", "SEDE", "Prensa" }.Select(n => Error(c.ValidarCreate(new CanalDeIngreso { Nombre = n }))));
            // ValidarEdit uses the same codes but lets a channel keep its own name in another
            // case, so WEB is 0 for Web.
            Assert.Equal(new[] { 1, 2, 0 }, new[] { "", "sede", "WEB" }.Select(n => Error(c.ValidarEdit(new CanalDeIngreso { Id = web.Id, Nombre = n }))));

            // Once a member exists, the seeded Canal reports code 1, and DeleteConfirmed returns a
            // status result instead of deleting it, leaving both channels.
            Socio(Activo);
            Assert.Equal(1, Error(c.ValidarBorrado(Canal)));
            Assert.IsType<HttpStatusCodeResult>(c.DeleteConfirmed(Canal));
            Assert.Equal(2, Leer(db => db.CanalDeIngresoes.Count()));
        }

        [Fact]
        public void Categorias_NombreRepetidoYBorradoDeBasicasOConSocios()
        {
            var crear = ControllerHarness.Create(new CategoriasController());
            // ACTIVO matches an existing category name regardless of case, so Create returns the
            // view and adds nothing.
            Assert.IsType<ViewResult>(crear.Create(new Categoria { Nombre = "ACTIVO" }));
            Assert.Equal("Ya existe una categoría con ese nombre", Aviso(crear).Message);
            Assert.Equal(10, Leer(db => db.Categorias.Count()));

            ControllerHarness.Create(new CategoriasController()).Create(new Categoria { Nombre = "Juvenil" });
            var juvenil = Leer(db => db.Categorias.Single(x => x.Nombre == "Juvenil"));
            var editar = ControllerHarness.Create(new CategoriasController());
            // Renaming Juvenil to cadete clashes with another category, while JUVENIL, its own
            // name, is accepted below.
            Assert.IsType<ViewResult>(editar.Edit(new Categoria { CategoriaId = juvenil.CategoriaId, Nombre = "cadete" }));
            Assert.Equal(Entidades.Type.Error, Aviso(editar).Type);
            Assert.IsType<RedirectToRouteResult>(ControllerHarness.Create(new CategoriasController()).Edit(new Categoria { CategoriaId = juvenil.CategoriaId, Nombre = "JUVENIL" }));

            Socio(juvenil.CategoriaId);
            var c = ControllerHarness.Create(new CategoriasController());
            // Deletion codes: 1 for Vitalicio, a basic category, and 2 for Juvenil once a member
            // has it; neither is deleted, leaving eleven.
            Assert.Equal(new[] { 1, 2 }, new[] { Vitalicio, juvenil.CategoriaId }.Select(id => Error(c.ValidarBorrado(id))));
            Assert.All(new[] { Vitalicio, juvenil.CategoriaId }, id => Assert.IsType<HttpStatusCodeResult>(c.DeleteConfirmed(id)));
            Assert.Equal(11, Leer(db => db.Categorias.Count()));
        }

        [Fact]
        public void AccionesQueCambianDatos_SoloPorPostConTokenYDesmarcarReboteConRol()
        {
            // Ten names are searched across four controllers; the expected 11 methods means some
            // name matches more than one method, so adding or removing a method under these names
            // changes the count.
            var nombres = new[] { "GenerateEmails", "SendEmail", "SendAllEmail", "CancelEmail", "CancelAllEmail", "Delete", "Habilitar", "CambiarRol", "Suspender", "DeleteConfirmed" };
            var acciones = new[] { typeof(MailDeudoresController), typeof(UsuariosController), typeof(CanalDeIngresoController), typeof(CategoriasController) }
                .SelectMany(t => t.GetMethods()).Where(m => nombres.Contains(m.Name)).ToList();
            Assert.Equal(11, acciones.Count);
            // Both attributes must be declared on the method itself, and the method name is the
            // failure message.
            Assert.All(acciones, m => Assert.True(m.IsDefined(typeof(HttpPostAttribute), false) && m.IsDefined(typeof(ValidateAntiForgeryTokenAttribute), false), m.Name));
            var rol = (AuthorizeAttribute)typeof(RecibosController).GetMethod("DesmarcarRebote").GetCustomAttributes(typeof(AuthorizeAttribute), false).Single();
            // The exact role string is compared, so the order and spacing of the roles matter.
            Assert.Equal("Master, Admin, Contador, Auxiliar", rol.Roles);
        }

        [Fact]
        public void Fechas_UnaPorDiaYNoSeBorraConAccesos()
        {
            var dia = DateTime.Today.AddDays(3);
            // A falls on the third day ahead at 16:00 and B on the following day; C at 21:00 on
            // A's day is rejected with the per-day message.
            ControllerHarness.Create(new FechasController()).Create(new Fecha { Nombre = "A", Dia = dia.AddHours(16), MultiplicadorPuntos = 1 });
            ControllerHarness.Create(new FechasController()).Create(new Fecha { Nombre = "B", Dia = dia.AddDays(1), MultiplicadorPuntos = 1 });
            var mismoDia = ControllerHarness.Create(new FechasController());
            mismoDia.Create(new Fecha { Nombre = "C", Dia = dia.AddHours(21), MultiplicadorPuntos = 1 });
            Assert.Equal("Ya existe una fecha para ese día.", Aviso(mismoDia).Message);

            var b = Leer(db => db.Fechas.Single(x => x.Nombre == "B"));
            var editar = ControllerHarness.Create(new FechasController());
            // Moving B to 10:00 on A's day fails with an error notification, so only two dates
            // remain.
            editar.Edit(new Fecha { Id = b.Id, Nombre = "B", Dia = dia.AddHours(10), MultiplicadorPuntos = 1 });
            Assert.Equal(Entidades.Type.error, Aviso(editar).Type);
            Assert.Equal(2, Leer(db => db.Fechas.Count()));

            // An access on B blocks its deletion, answered with success false and a message.
            Acceso(Socio(Activo), b.Id);
            var r = ControllerHarness.Create(new FechasController()).Delete(b.Id);
            Assert.False(Success(r));
            Assert.Equal("No se puede borrar una fecha con accesos asociados.", Prop(((JsonResult)r).Data, "message"));
        }

        [Fact]
        public void Penca_ReglasDeCrearEditarYBorrar()
        {
            var pasada = ControllerHarness.Create(new FechasRewardsController());
            // A start one hour in the past is refused, and the view is returned.
            Assert.IsType<ViewResult>(pasada.Create(new FechaReward { Descripcion = "Pasada", Inicio = DateTime.Now.AddHours(-1) }));
            Assert.Equal("La fecha debe ser posterior a la fecha actual.", Aviso(pasada).Message);
            var inicio = DateTime.Today.AddDays(4).AddHours(18);
            ControllerHarness.Create(new FechasRewardsController()).Create(new FechaReward { Descripcion = "Futura", Inicio = inicio });
            var mismoDia = ControllerHarness.Create(new FechasRewardsController());
            // A second pool date two hours after the first, on the same day, is refused.
            mismoDia.Create(new FechaReward { Descripcion = "Mismo día", Inicio = inicio.AddHours(2) });
            Assert.Equal("Ya existe una fecha para ese día.", Aviso(mismoDia).Message);

            var id = Leer(db => db.FechaRewards.Single().Id);
            // Marking the date processed directly in the database makes Delete, Procesar and Edit
            // each refuse it.
            Cambiar(db => db.FechaRewards.Find(id).Procesada = true);
            var borrar = ControllerHarness.Create(new FechasRewardsController()).Delete(id);
            Assert.Equal("No se pueden borrar fechas ya procesadas.", Prop(((JsonResult)borrar).Data, "message"));
            Assert.False(Success(borrar));
            Assert.False(Success(ControllerHarness.Create(new FechasRewardsController()).Procesar(id)));
            var editar = ControllerHarness.Create(new FechasRewardsController());
            Assert.IsType<ViewResult>(editar.Edit(new FechaReward { Id = id, Descripcion = "Cambio", Inicio = inicio }));
            Assert.Equal("La fecha ya fue procesada.", Aviso(editar).Message);
            // The refused edit left the description unchanged.
            Assert.Equal("Futura", Leer(db => db.FechaRewards.Find(id).Descripcion));
        }
    }
}
