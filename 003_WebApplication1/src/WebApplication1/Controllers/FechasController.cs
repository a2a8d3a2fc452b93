/*
 * Serves the create, edit, list and delete screens for Fecha records to users in the four listed
 * roles. Every read and write goes through the one FechaServices instance built in the
 * constructor. The create and edit forms are returned as partial views. Their POST handlers always
 * redirect to Index and leave the outcome as a Notification in TempData under the key
 * "Notifcacion", so the next rendered page can show it. Delete answers with JSON instead.
 * Business-rule exceptions show their Mensaje text, and any other exception is replaced by a
 * generic message.
 */
using Entidades;
using Entidades.exceptions;
using System;
using System.Linq;
using System.Web.Mvc;
using Type = Entidades.Type;

namespace WebApplication1.Controllers
{
    [Authorize(Roles = "Master, Admin, Contador, Auxiliar")]
    public class FechasController : Controller
    {
        /// <summary>
        /// Created in the constructor, and MVC builds a new controller for each request by default,
        /// so the service instance is not shared between requests.
        /// </summary>
        private Servicios.FechaServices _fechaServices { get; set; }

        public FechasController()
        {
            _fechaServices = new Servicios.FechaServices();
        }

        public ActionResult Index()
        {
            // Newest day first: a Fecha on the 10th is listed above one on the 3rd.
            var result = _fechaServices.Todas().OrderByDescending(x => x.Dia);
            return View(result);
        }

        public ActionResult Create()
        {
            // Fills Dia with the server's current local date and time, so the form opens on today.
            return PartialView("_Create", new Fecha { Dia = DateTime.Now });
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Create(Fecha fecha)
        {
            // When model binding fails, the service is not called and only "Datos inválidos" is
            // recorded.
            if (ModelState.IsValid)
                try
                {
                    _fechaServices.Crear(fecha);
                    TempData["Notifcacion"] = new Notification { Message = "La nueva fecha fue guardada correctamente", Title = "Éxito", Type = Type.info };
                }
                catch (ReglaDeNegocioException e)
                {
                    // A business-rule failure shows its own message to the user, while the catch
                    // below hides the details of any other exception.
                    TempData["Notifcacion"] = new Notification { Message = e.Mensaje, Title = "Error", Type = Type.error };
                }
                catch (Exception)
                {
                    TempData["Notifcacion"] = new Notification { Message = "Ha ocurrido un error", Title = "Error", Type = Type.error };
                }
            else
                TempData["Notifcacion"] = new Notification { Message = "Datos inválidos", Title = "Error", Type = Type.error };

            // Redirects on success and failure alike, so the posted values are not shown again;
            // the TempData notification outlives this one redirect.
            return RedirectToAction("Index");
        }
        
        public ActionResult Edit(Guid? id)
        {
            // A missing id and an unknown id are handled the same way: an error notification goes
            // into TempData and a JSON object is returned instead of the edit partial.
            if (!id.HasValue)
            {
                TempData["Notifcacion"] = new Notification { Message = "Ha ocurrido un error", Title = "Error", Type = Type.error };
                return Json(new { success = true });
            }

            var result = _fechaServices.Get(id.Value);
            if(result == null)
            {
                TempData["Notifcacion"] = new Notification { Message = "Ha ocurrido un error", Title = "Error", Type = Type.error };
                return Json(new { success = true });
            }

            return PartialView("_Edit", result);
        }
        
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult Edit(Fecha fecha)
        {
            if (ModelState.IsValid)
                try
                {
                    // Follows the same path as Create: validate, call the service, store the
                    // outcome, then redirect to Index.
                    _fechaServices.Editar(fecha);
                    TempData["Notifcacion"] = new Notification { Message = "La fecha fue editada correctamente", Title = "Éxito", Type = Type.info };
                }
                catch (ReglaDeNegocioException e)
                {
                    TempData["Notifcacion"] = new Notification { Message = e.Mensaje, Title = "Error", Type = Type.error };
                }
                catch (Exception)
                {
                    TempData["Notifcacion"] = new Notification { Message = "Ha ocurrido un error", Title = "Error", Type = Type.error };
                }
            else
                TempData["Notifcacion"] = new Notification { Message = "Datos inválidos", Title = "Error", Type = Type.error };

            return RedirectToAction("Index");
        }
        
        [HttpPost]
        public ActionResult Delete(Guid id)
        {
            try
            {
                    // On success the notification waits in TempData for the next page the client
                    // loads. Failures are reported only in the JSON body, which includes message
                    // only for business-rule errors.
                    _fechaServices.Borrar(id);
                    TempData["Notifcacion"] = new Notification { Message = "La fecha fue eliminada correctamente", Title = "Éxito", Type = Type.info };
                    return Json(new { success = true });
            }
            catch (ReglaDeNegocioException e)
            {
                return Json(new { success = false, message = e.Mensaje });
            }
            catch (Exception)
            {
                return Json(new { success = false });
            }
        }
    }
}
