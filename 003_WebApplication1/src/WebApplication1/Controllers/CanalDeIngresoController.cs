/*
 * Manages the income channels that members are linked to through `CanalDeIngresoId`, using one
 * Entity Framework context per controller instance, which `Dispose` releases. `Index` lists every
 * channel. `Create` and the POST `Edit` save the posted data and redirect back to `Index`, while
 * the GET `Edit` returns a partial view or a JSON error flag to an AJAX caller. `ValidarCreate`,
 * `ValidarEdit` and `ValidarBorrado` return numeric JSON codes so the client can check a name or a
 * deletion before it posts. `DeleteConfirmed` repeats the member check on the server and refuses
 * with 400 when the channel is in use.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Mvc;
using Entidades;
using Servicios;

namespace WebApplication1.Controllers
{
    /// <summary>
    /// MVC runs every `Authorize` filter, so actions with their own `Master, Admin` attribute need
    /// a role from both lists, which in effect means Master or Admin.
    /// </summary>
    [Authorize(Roles = "Master, Admin, Contador, Auxiliar")]
    public class CanalDeIngresoController : Controller
    {
        /// <summary>
        /// Shared by every action and by the `ExisteCanal` helpers, and released only through
        /// `Dispose`.
        /// </summary>
        private ApplicationDbContext db = new ApplicationDbContext();
        
        public ActionResult Index()
        {
            return View(db.CanalDeIngresoes.ToList());
        }
        
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "Master, Admin")]
        public ActionResult Create([Bind(Include = "Id,Nombre,Descripcion")] CanalDeIngreso canalDeIngreso)
        {
            if (ModelState.IsValid)
            {
                // Any `Id` bound from the form is overwritten, so the key of a new channel never
                // comes from the client.
                canalDeIngreso.Id = Guid.NewGuid();
                db.CanalDeIngresoes.Add(canalDeIngreso);
                db.SaveChanges();
                // `TempData` survives the redirect so `Index` can show the message; if the model
                // is invalid, nothing is saved and the redirect carries no notification.
                TempData["Notifcacion"] = new Notification { Message = "El nuevo canal de ingreso fue guardado correctamente", Title = "Éxito", Type = Entidades.Type.Success };
            }
            return RedirectToAction("Index");
        }
        
        [Authorize(Roles = "Master, Admin")]
        public ActionResult Edit(Guid? id)
        {
            // This GET feeds a modal: a missing id or an unknown channel both give `{ error: true
            // }` as JSON, and the error notification waits in `TempData` for the next rendered
            // page.
            if (id == null)
            {
                TempData["Notifcacion"] = new Notification { Message = "Ha ocurrido un error", Title = "Error", Type = Entidades.Type.Error };
                return Json(new { error = true }, JsonRequestBehavior.AllowGet);
            }
            CanalDeIngreso canalDeIngreso = db.CanalDeIngresoes.Find(id);
            if (canalDeIngreso == null)
            {
                TempData["Notifcacion"] = new Notification { Message = "Ha ocurrido un error", Title = "Error", Type = Entidades.Type.Error };
                return Json(new { error = true }, JsonRequestBehavior.AllowGet);
            }
            return PartialView("_Edit", canalDeIngreso);
        }
        
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "Master, Admin")]
        public ActionResult Edit([Bind(Include = "Id,Nombre,Descripcion")] CanalDeIngreso canalDeIngreso)
        {
            if (ModelState.IsValid)
            {
                // Marking the detached entity `Modified` makes Entity Framework update all its
                // mapped columns with the posted values, limited to the fields in the `Bind` list.
                db.Entry(canalDeIngreso).State = EntityState.Modified;
                db.SaveChanges();
                TempData["Notifcacion"] = new Notification { Message = "El canal de ingreso fue editado correctamente", Title = "Éxito", Type = Entidades.Type.Success };
            }
            return RedirectToAction("Index");
        }
        
        [Authorize(Roles = "Master, Admin")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult DeleteConfirmed(Guid id)
        {
            CanalDeIngreso canalDeIngreso = db.CanalDeIngresoes.Find(id);
            if (canalDeIngreso == null)
            {
                // Unknown id gives 404, a channel still used by any member gives 400, and success
                // gives the plain text `"OK"` for the AJAX caller.
                return HttpNotFound();
            }
            if (db.Socios.Any(x => x.CanalDeIngresoId.Equals(id)))
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }
            db.CanalDeIngresoes.Remove(canalDeIngreso);
            db.SaveChanges();
            TempData["Notifcacion"] = new Notification { Message = "El canal de ingreso fue eliminado correctamente", Title = "Éxito", Type = Entidades.Type.Success };
            return Content("OK");
        }

        //VALIDA EN CREACION (Verifca que no exista nombre o nombre vacio)
        public ActionResult ValidarCreate(CanalDeIngreso c)
        {
            // Codes: 0 valid, 1 empty name, 2 name taken. For example, if "Web" exists, posting
            // "WEB" returns 2 because `ExisteCanal` lowercases both sides.
            var resp = 0;
            if (String.IsNullOrEmpty(c.Nombre))
            {
                resp = 1; //Nombre vacio
            }
            else if (ExisteCanal(c.Nombre))
            {
                resp = 2; //Ya existe un Nombre
            }
            return Json(new { error = resp }, JsonRequestBehavior.AllowGet);
        }

        //VALIDA EN EDICION (Verifica que no exista nombre)
        public ActionResult ValidarEdit(CanalDeIngreso c)
        {
            // Same codes as `ValidarCreate`, but the channel's own `Id` is excluded, so saving an
            // unchanged name returns 0.
            var resp = 0;
            if (String.IsNullOrEmpty(c.Nombre))
            {
                resp = 1; //Nombre vacio
            }
            else if (ExisteCanal(c.Nombre, c.Id))
            {
                resp = 2; //Ya existe un Nombre
            }
            return Json(new { error = resp }, JsonRequestBehavior.AllowGet);
        }

        public bool ExisteCanal(String nombre)
        {
            // Both sides are lowercased, so names that differ only in case count as the same.
            return db.CanalDeIngresoes.Any(x => x.Nombre.ToLower() == nombre.ToLower());
        }

        public bool ExisteCanal(String nombre, Guid id)
        {
            return db.CanalDeIngresoes.Any(x => x.Nombre.ToLower() == nombre.ToLower() && x.Id != id);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                db.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Returns 1 when any member references the channel, the same condition that makes
        /// `DeleteConfirmed` answer 400, so the client can warn before posting.
        /// </summary>
        public ActionResult ValidarBorrado(Guid id)
        {
            var resp = 0;
            if (db.Socios.Any(x => x.CanalDeIngresoId.Equals(id)))
            {
                resp = 1;
            }
            return Json(new { error = resp }, JsonRequestBehavior.AllowGet);
        }
    }
}
