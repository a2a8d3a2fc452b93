/*
 * Manages back-office user accounts through ASP.NET Identity and stores each user's dashboard
 * panel choices. One ApplicationDbContext is created per service instance and shared by every
 * method, including the UserStore built inside Create, Delete and CambiarRol. As a result,
 * SaveChanges commits whatever that context tracks. The role is kept both in the Identity role
 * tables and in the Rol field. Delete, Suspender, Habilitar and CambiarRol log any exception and
 * return false, while the other methods let exceptions propagate.
 */
using Entidades;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Servicios.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Servicios
{
    public class UsuariosServices
    {
        private ApplicationDbContext db { get; set; }
        private MailsServices MailsServices { get; set; }
        private LogServices LogServices { get; set; }

        public UsuariosServices()
        {
            db = new ApplicationDbContext();
            MailsServices = new MailsServices();
            LogServices = new LogServices();
        }

        public List<UsuarioVM> GetUsuarios()
        {
            // The projection runs inside the query, so only these four columns are read; the list
            // is empty when no users exist.
            var usuarios = db.Users.Select(x => new UsuarioVM { Id = x.Id, Email = x.Email, Habilitado = x.Habilitado, Rol = x.Rol }).ToList();
            return usuarios;
        }

        /// <summary>
        /// Returns an empty string on success and otherwise the first Identity error, translating
        /// two known English messages and returning any other text unchanged.
        /// </summary>
        public string Create(RegisterViewModel model)
        {
            var userStore = new UserStore<ApplicationUser>(db);
            var userManager = new Microsoft.AspNet.Identity.UserManager<ApplicationUser>(userStore);
            // UserName equals the email, which lets the email-based lookups below find the same
            // account; the inactive-socio notice timestamp starts at creation time.
            var user = new ApplicationUser { Email = model.Email, UserName = model.Email, Habilitado = true, Rol = model.Role, OpcionesDashboard = new OpcionesDashboard { UltimoOkCantidadSociosInactivos = DateTime.Now } };
            var result = userManager.Create(user, model.Password);
            var error = result.Errors.FirstOrDefault();
            if (error != null)
            {
                // Matches only the exact English wording, so for email X the text "Name X is
                // already taken." becomes "El mail X ya fue registrado".
                error = error.Replace("Name " + model.Email + " is already taken.", "El mail " + model.Email + " ya fue registrado");
                error = error.Replace("Passwords must be at least 6 characters.", "La clave debe contener por lo menos 6 caracteres");
            }
            else
            {
                error = "";
                // Reloads the stored user to get its Id before assigning the role, then sends the
                // creation mail; a failure here throws after the account already exists.
                var usr = userManager.FindByName(user.UserName);
                userManager.AddToRole(usr.Id, model.Role);
                this.MailsServices.EnviarCorreoCreacionUsuario(model.Email);
            }

            return error;
        }

        public bool Delete(string id)
        {
            try
            {
                var userStore = new UserStore<ApplicationUser>(db);
                var userManager = new Microsoft.AspNet.Identity.UserManager<ApplicationUser>(userStore);

                // Find returns null for an unknown id; any exception from the lookup or the delete
                // is logged and reported as false.
                ApplicationUser user = db.Users.Find(id);
                userManager.Delete(user);
                return true;
            }
            catch (Exception e)
            {
                this.LogServices.Log(e);
                return false;
            }
        }

        public bool Suspender(string id)
        {
            try
            {
                ApplicationUser user = db.Users.Find(id);
                // An unknown id makes Find return null, so this line throws and false is returned
                // without saving; Habilitar behaves the same way.
                user.Habilitado = false;
                db.SaveChanges();
                return true;
            }
            catch (Exception e)
            {
                this.LogServices.Log(e);
                return false;
            }
        }

        public bool Habilitar(string id)
        {
            try
            {
                ApplicationUser user = db.Users.Find(id);
                user.Habilitado = true;
                db.SaveChanges();
                return true;
            }
            catch (Exception e)
            {
                this.LogServices.Log(e);
                return false;
            }
        }

        public bool EstaSuspendido(string email)
        {
            // Returns false both when the user is enabled and when no user has that email.
            return db.Users.Any(x => x.Email == email && !x.Habilitado);
        }

        public ApplicationUser GetUsuarioByEmail(string email)
        {
            // Returns null when no user matches, so the dashboard methods below throw
            // NullReferenceException for an unknown userName.
            return db.Users.FirstOrDefault(x => x.Email == email);
        }

        public ApplicationUser GetUsuarioById(string id)
        {
            return db.Users.FirstOrDefault(x => x.Id == id);
        }

        public bool CambiarRol(string id, string rol)
        {
            try
            {
                var userStore = new UserStore<ApplicationUser>(db);
                var userManager = new Microsoft.AspNet.Identity.UserManager<ApplicationUser>(userStore);

                var usuario = userManager.FindById(id);

                // Removes the role recorded in Rol before adding the new one, then saves Rol,
                // keeping the Identity roles and the field aligned.
                userManager.RemoveFromRole(id, usuario.Rol);
                userManager.AddToRole(usuario.Id, rol);

                ApplicationUser user = db.Users.Find(id);
                user.Rol = rol;
                db.SaveChanges();
                return true;
            }
            catch (Exception e)
            {
                this.LogServices.Log(e);
                return false;
            }
        }

        public void ContraerTodoDashboardPanels(string userName)
        {
            var user = GetUsuarioByEmail(userName);
            // Hides all seven panels that ToggleDashboardPanel can switch, then saves once.
            user.OpcionesDashboard.OcultarSolicitudesImpresionCarnet = true;
            user.OpcionesDashboard.OcultarRecibosReboteOCA = true;
            user.OpcionesDashboard.OcultarRecibosReboteVisa = true;
            user.OpcionesDashboard.OcultarSociosConSaldoAFavor = true;
            user.OpcionesDashboard.OcultarSociosSinInfoDePago = true;
            user.OpcionesDashboard.OcultarSociosVitalicioConDeuda = true;
            user.OpcionesDashboard.OcultarNuevosVitalicios = true;

            db.SaveChanges();
        }

        public void ToggleDashboardPanel(string userName, string id, bool show)
        {
            var user = GetUsuarioByEmail(userName);
            // Maps the panel element id to its flag, and a show value of true stores false. An
            // unrecognised id throws before SaveChanges, so nothing is persisted.
            switch (id)
            {
                case "SolicitudesPanel":
                    user.OpcionesDashboard.OcultarSolicitudesImpresionCarnet = !show;
                    break;
                case "RebotesOCAPanel":
                    user.OpcionesDashboard.OcultarRecibosReboteOCA = !show;
                    break;
                case "RebotesVisaPanel":
                    user.OpcionesDashboard.OcultarRecibosReboteVisa = !show;
                    break;
                case "SociosSaldoPanel":
                    user.OpcionesDashboard.OcultarSociosConSaldoAFavor = !show;
                    break;
                case "SociosSinInfoPagoPanel":
                    user.OpcionesDashboard.OcultarSociosSinInfoDePago = !show;
                    break;
                case "SociosVitalicioPanel":
                    user.OpcionesDashboard.OcultarSociosVitalicioConDeuda = !show;
                    break;
                case "SociosVitaliciosNuevosPanel":
                    user.OpcionesDashboard.OcultarNuevosVitalicios = !show;
                    break;
                default:
                    throw new Exception();
            }
            db.SaveChanges();
        }

        public void CerrarNotificacionSociosInactivados(string userName)
        {
            var user = GetUsuarioByEmail(userName);
            // Stores the local server time as the moment the notice was closed.
            user.OpcionesDashboard.UltimoOkCantidadSociosInactivos = DateTime.Now;
            db.SaveChanges();
        }
    }
}
