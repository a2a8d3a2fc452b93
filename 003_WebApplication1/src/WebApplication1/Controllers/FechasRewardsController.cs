/*
 * Manages FechaReward periods for the Master, Admin and Contador roles through a
 * FechaRewardServices instance. Besides create, edit and delete, it offers a Procesar action.
 * Create and edit use full views and redirect to Index only when the service call succeeds. On
 * invalid input or any exception, the same view is rendered again with the submitted model, so the
 * user keeps what they typed. Delete and Procesar take POST and answer with JSON, and Get returns
 * a description partial for one record.
 */
using Entidades;
using Entidades.exceptions;
using System;
using System.Linq;
using System.Web.Mvc;
using Type = Entidades.Type;

namespace WebApplication1.Controllers
{
    [Authorize(Roles = "Master, Admin, Contador")]
    public class FechasRewardsController : Controller
    {
        private Servicios.FechaRewardServices _fechaRewardServices { get; set; }

        public FechasRewardsController()
        {
            _fechaRewardServices = new Servicios.FechaRewardServices();
        }

        // GET: FechasRewards
        public ActionResult Index()
        {
            // Sorted by Inicio descending, so the period that starts latest is listed first.
            return View(_fechaRewardServices.Todas().OrderByDescending(x => x.Inicio));
        }

        [HttpGet]
        public ActionResult Create()
        {
            return View();
        }

        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Create(FechaReward fecha)
        {
            // ModelState is checked first; if binding failed, the service is never called and only
            // the invalid-data message is set.
            if (ModelState.IsValid)
                try
                {
                    _fechaRewardServices.Crear(fecha);
                    TempData["Notifcacion"] = new Notification { Message = "La nueva fecha fue guardada correctamente", Title = "Éxito", Type = Type.info };
                    // Redirects only after a successful save, and the TempData message outlives
                    // exactly this redirect.
                    return RedirectToAction("Index");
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

            // Reached on every failure path. It re-renders the form with the posted FechaReward so
            // its fields keep the entered values, and the notification set above is available to
            // this view.
            return View(fecha);
        }

        public ActionResult Edit(Guid id)
        {
            var fecha = _fechaRewardServices.Get(id);
            return View(fecha);
        }
        
        [HttpPost, ValidateAntiForgeryToken]
        public ActionResult Edit(FechaReward fecha)
        {
            if (ModelState.IsValid)
                try
                {
                    // Same flow as Create: the user leaves the form only after Editar succeeds,
                    // and otherwise falls through to re-render the posted values.
                    _fechaRewardServices.Editar(fecha);
                    TempData["Notifcacion"] = new Notification { Message = "La fecha fue editada correctamente", Title = "Éxito", Type = Type.info };
                    return RedirectToAction("Index");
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

            return View(fecha);
        }

        [HttpPost]
        public ActionResult Delete(Guid id)
        {
            try
            {
                    // On success the notification waits in TempData for the next page. Failures
                    // are reported only in the JSON body, which includes message only for
                    // business-rule errors.
                    _fechaRewardServices.Borrar(id);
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
        
        [HttpPost]
        public ActionResult Procesar(Guid id)
        {
            try
            {
                // The whole processing step is left to the service. Its rules reach the caller
                // only as ReglaDeNegocioException text or a bare success=false.
                _fechaRewardServices.Procesar(id);
                TempData["Notifcacion"] = new Notification { Message = "La fecha fue procesada correctamente", Title = "Éxito", Type = Type.info };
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

        [HttpGet]
        public ActionResult Get(Guid id)
        {
            // Renders the single FechaReward with the _descripcion partial view, which is returned
            // without a layout.
            var result = _fechaRewardServices.Get(id);
            return PartialView("_descripcion", result);
        }
    }
}
