/*
 * Administers user accounts through a controller restricted to the Master role, passing each
 * request to a UsuariosServices instance it creates itself. Listing and creation render views.
 * Deletion, enabling, suspension and role changes are anti-forgery-checked posts that answer with
 * the plain text "OK" or "Error" for the calling page to check. Messages carry over to the next
 * request as a Notification in TempData under the "Notifcacion" key. A separate action sends a
 * roles spreadsheet whose location comes from two application settings.
 */
using Entidades;
using Microsoft.AspNet.Identity;
using NLog;
using Servicios;
using Servicios.ViewModels;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Web;
using System.Web.Mvc;

namespace WebApplication1.Controllers
{
    /// <summary>
    /// The role check on the class covers every action, including the GET views and the file
    /// download.
    /// </summary>
    [Authorize(Roles = "Master")]
    public class UsuariosController : Controller
    {


        private UsuariosServices UsuariosServices { get; set; }

        public UsuariosController()
        {

            // Each controller instance builds its own service, so no service object is shared
            // between instances.
            UsuariosServices = new UsuariosServices();

        }

        #region Lista

        public ActionResult Index()
        {
            List<UsuarioVM> users = UsuariosServices.GetUsuarios();

            return View(users);
        }
        #endregion



        #region Create
        public ActionResult Create()
        {
            return View();
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Create(RegisterViewModel model)
        {
            if (ModelState.IsValid)
            {

                // An empty string means success; any other value, null included, takes the error
                // branch and becomes the notification text.
                string mensajeError = UsuariosServices.Create(model);

                if (mensajeError != "")
                {
                    TempData["Notifcacion"] = new Notification { Message = mensajeError, Title = "Error", Type = Entidades.Type.Error };
                    // Returning the model redisplays the form with the values the user already
                    // typed.
                    return View(model);
                }
                else
                {
                    TempData["Notifcacion"] = new Notification { Message = "El usuario ha sido creado con éxito", Title = "Éxito", Type = Entidades.Type.Success };
                    // Redirecting after success keeps a refresh from posting the form again, and
                    // TempData keeps the notification across that redirect.
                    return RedirectToAction("Index");
                }

            }
            //Si algo falla, regresa a la vista
            return View(model);
        }
        #endregion

        #region Delete
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Delete(string id)
        {
            bool valido = UsuariosServices.Delete(id);
            if (valido)
            {
                // The notification is stored before the text reply, so it appears on whichever
                // page loads next. A failure stores nothing.
                TempData["Notifcacion"] = new Notification { Message = "Se ha eliminado al usuario", Title = "Éxito", Type = Entidades.Type.Success };
                return Content("OK");
            }
            else
                return Content("Error");

        }
        #endregion


        #region Habilitar
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Habilitar(string id)
        {
            bool valido = UsuariosServices.Habilitar(id);
            if (valido)
            {
                TempData["Notifcacion"] = new Notification { Message = "Se ha habilitado al usuario", Title = "Éxito", Type = Entidades.Type.Success };
                return Content("OK");
            }
            else
                return Content("Error");

        }
        #endregion


        #region CambiarRoles
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult CambiarRol(string id, string rol)
        {
            bool valido = UsuariosServices.CambiarRol(id, rol);
            if (valido)
            {
                TempData["Notifcacion"] = new Notification { Message = "Se ha cambiado el rol del usuario correctamente", Title = "Éxito", Type = Entidades.Type.Success };
                return Content("OK");

            }
            else
                return Content("Error");

        }
        #endregion



        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Suspender(string id)
        {
            bool valido = UsuariosServices.Suspender(id);
            if (valido)
            {
                TempData["Notifcacion"] = new Notification { Message = "Se ha suspendido al usuario", Title = "Éxito", Type = Entidades.Type.Success };
                return Content("OK");
            }
            else
                return Content("Error");

        }


        #region Descarga Archivo de roles
        public ActionResult DescargarArchivoRoles()
        {
            //Obtenemos la ruta del archivo.
            string FOLDER = Server.MapPath(ConfigurationManager.AppSettings["OutPutFolder"]);
            // Plain concatenation adds no separator, so either the mapped folder must end with one
            // or the file setting must start with one.
            string path = FOLDER + ConfigurationManager.AppSettings["ArchivoRoles"];

            // The download name is fixed, whatever the stored file is called.
            return File(path, contentType: "application/vnd.ms-excel", fileDownloadName: "InfoRoles.xlsx");
        }
        #endregion


    }
}
