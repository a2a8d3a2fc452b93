/*
 * Maintains the member categories through one Entity Framework context per controller instance.
 * `Create` and the POST `Edit` reject a name already used by another category (ignoring case) by
 * redisplaying the form with an error notification, and redirect to `Index` on success. Deletion
 * is refused for categories that hold members and for the ones whose name is in a fixed list of
 * basic names. `ValidarBorrado` reports those same two conditions as JSON codes ahead of the
 * delete request.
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
    /// Any signed-in user can view the list, and the write actions require Master or Admin.
    /// </summary>
    [Authorize]
    public class CategoriasController : Controller
    {
        private ApplicationDbContext db = new ApplicationDbContext();

        public ActionResult Index()
        {
            return View(db.Categorias.ToList());
        }

        [Authorize(Roles = "Master, Admin")]
        public ActionResult Create()
        {
            return View();
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "Master, Admin")]
        public ActionResult Create([Bind(Include = "CategoriaId,Nombre,Descripcion,Paga,Anual,Semestral,Trimestral,Mensual")] Categoria categoria)
        {
            if (ModelState.IsValid)
            {
                // Case-insensitive duplicate check. On a match the form is shown again with the
                // posted values and an error notification, and nothing is saved.
                if (db.Categorias.Any(x => x.Nombre.ToLower().Equals(categoria.Nombre.ToLower())))
                {
                    TempData["Notifcacion"] = new Notification { Message = "Ya existe una categoría con ese nombre", Title = "Error", Type = Entidades.Type.Error };
                    return View(categoria);
                }
                // The key is always generated here, replacing any `CategoriaId` bound from the
                // form.
                categoria.CategoriaId = Guid.NewGuid();
                db.Categorias.Add(categoria);
                db.SaveChanges();
                TempData["Notifcacion"] = new Notification { Message = "La nueva categoría fue guardada correctamente", Title = "Éxito", Type = Entidades.Type.Success };
                return RedirectToAction("Index");
            }
            // An invalid model redisplays the form so its validation messages can show.
            return View(categoria);
        }

        [Authorize(Roles = "Master, Admin")]
        public ActionResult Edit(Guid? id)
        {
            if (id == null)
            {
                // A missing id gives 400 and an unknown id gives 404, instead of the form.
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }
            Categoria categoria = db.Categorias.Find(id);
            if (categoria == null)
            {
                return HttpNotFound();
            }

            return View(categoria);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "Master, Admin")]
        public ActionResult Edit([Bind(Include = "CategoriaId,Nombre,Descripcion,Paga,Anual,Semestral,Trimestral,Mensual")] Categoria categoria)
        {
            if (ModelState.IsValid)
            {
                // The category being edited is excluded, so keeping its own name is allowed, while
                // taking another category's name is rejected.
                if (db.Categorias.Any(x => x.Nombre.ToLower().Equals(categoria.Nombre.ToLower()) && x.CategoriaId != categoria.CategoriaId))
                {
                    TempData["Notifcacion"] = new Notification { Message = "Ya existe una categoría con ese nombre", Title = "Error", Type = Entidades.Type.Error };
                    return View(categoria);
                }
                // The detached entity is attached as `Modified`, so all its mapped columns are
                // written from the bound values.
                db.Entry(categoria).State = EntityState.Modified;
                db.SaveChanges();
                TempData["Notifcacion"] = new Notification { Message = "La categoría fue editada correctamente", Title = "Éxito", Type = Entidades.Type.Success };
                return RedirectToAction("Index");
            }
            return View(categoria);
        }

        [Authorize(Roles = "Master, Admin")]
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult DeleteConfirmed(Guid id)
        {
            Categoria categoria = db.Categorias.Find(id);
            if (categoria == null)
            {
                return HttpNotFound();
            }
            // Both a basic category and a category with members answer 400. The client tells the
            // two apart through `ValidarBorrado`.
            if (EsCategoriaBasica(id) || db.Socios.Any(x => x.CategoriaId.Equals(id)))
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }
            db.Categorias.Remove(categoria);
            db.SaveChanges();
            TempData["Notifcacion"] = new Notification { Message = "La categoría fue eliminada correctamente", Title = "Éxito", Type = Entidades.Type.Success };
            return Content("OK");
        }

        public bool EsCategoriaBasica(Guid id)
        {
            // Selects only the categories whose name equals one of the ten fixed basic names, so
            // renaming a basic category takes it out of this set.
            var categoriasBasicas = db.Categorias.Where(x => x.Nombre == "Suscriptor" || x.Nombre == "Activo" || x.Nombre == "Cadete" || x.Nombre == "Vitalicio" || x.Nombre == "Honorario" || x.Nombre == "Vitalicio con pago" || x.Nombre == "Cadete con pago" || x.Nombre == "Transeunte" || x.Nombre == "Presidente honorario" || x.Nombre == "Presidente honorario con pago");
            if (categoriasBasicas.Any())
            {
                // For example, deleting the category named "Activo" returns true here and the
                // delete is refused. If no category has a basic name, the result is false.
                return categoriasBasicas.Any(categoria => categoria.CategoriaId == id);
            }
            return false;
        }

        public ActionResult ValidarBorrado(Guid id)
        {
            // Codes: 0 deletable, 1 basic category, 2 has members. The basic check is made first,
            // so a basic category with members gives 1.
            var resp = 0;

            if (EsCategoriaBasica(id))
            {
                resp = 1; //Categoria básica
            }
            else if (db.Socios.Any(x => x.CategoriaId.Equals(id)))
            {
                resp = 2;//Tiene socios
            }
            
            return Json(new { error = resp }, JsonRequestBehavior.AllowGet);
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Releases the context shared by all the actions.
                db.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
