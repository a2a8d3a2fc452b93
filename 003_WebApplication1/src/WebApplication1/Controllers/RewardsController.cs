/*
 * Lists members with their reward point totals in a DataTables grid, and creates or edits Premio
 * records. All data goes through RewardsServices. The grid filters by member state, then by search
 * text, then sorts by one column and pages the result. Create and Edit check the member id first,
 * then model validity. A failure redisplays the form with a TempData notification. Success
 * redirects to the member's Details page, which lists the rewards newest first.
 */
using DataTables.Mvc;
using Entidades;
using Servicios;
using Servicios.Helpers;
using System;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using WebApplication1.Models.FiltrosDataTables;

namespace WebApplication1.Controllers
{
    [Authorize(Roles = "Master, Admin, Contador")]
    public class RewardsController : Controller
    {
        #region Properties
        /// <summary>
        /// Set once in the constructor and used by every action.
        /// </summary>
        RewardsServices _rewardsServices;
        #endregion

        #region Constructor
        public RewardsController()
        {
            _rewardsServices = new RewardsServices();
        }
        #endregion

        public ActionResult Index()
        {
            return View();
        }

        #region DataTables
        [HttpPost]
        public ActionResult DataTables([ModelBinderAttribute(typeof(FiltrosSociosRewardsBinder))]FiltrosSociosRewards requestModel)
        {
            var socios = _rewardsServices.ObtenerListado().AsQueryable().Where(x =>
                                                                                requestModel.EstadoSocio == EstadoSocio.Todos ||
                                                                                (requestModel.EstadoSocio == EstadoSocio.Activo ? x.Activo : !x.Activo));

            var search = requestModel.Search.Value.ToLower();
            // NroSocio is matched as text, so a search of "12" also finds members 112 and 120.
            socios = socios.Where(x => x.Nombre.ToLower().Contains(search) ||
                                    x.Apellido.ToLower().Contains(search) ||
                                    x.Ci.ToLower().Contains(search) ||
                                    x.NroSocio.ToString().Contains(search));
            // As in the other grids, only the first sorted column counts, and later ones are
            // skipped by the sortedBy flag.
            var sortedColumns = requestModel.Columns.GetSortedColumns();
            var sortedBy = false;

            foreach (var column in sortedColumns)
            {
                if (!sortedBy)
                {
                    var columnName = column.Data;
                    socios = column.SortDirection == global::DataTables.Mvc.Column.OrderDirection.Ascendant ? socios.OrderBy(columnName) : socios.OrderByDescending(columnName);
                    sortedBy = true;
                }
            }
            // ToList runs the query for just the requested page before the anonymous projection
            // below.
            var displayList = socios.Skip(requestModel.Start).Take(requestModel.Length).ToList();


            // puntos comes from TotalPremios on each member. The filtered count is socios.Count()
            // after state and search filtering. The total count comes from a second, unfiltered
            // ObtenerListado call.
            return Json(new DataTablesResponse(requestModel.Draw, displayList.Select(x => new
            {
                numero = x.NroSocio,
                Ci = x.Ci,
                nombre = x.Nombre,
                apellido = x.Apellido,
                puntos = x.TotalPremios(),
                id = x.SocioID
            }), socios.Count(), _rewardsServices.ObtenerListado().Count()), JsonRequestBehavior.AllowGet);
        }
        #endregion

        #region Crear
        [HttpGet]
        public ActionResult Create()
        {
            return View();
        }

        [HttpPost]
        public ActionResult Create(Premio model)
        {
            // A missing member is checked before ModelState so it gets its own message. The same
            // TempData key is used by all four error paths.
            if (model.SocioId == Guid.Empty)
            {
                TempData["Notifcacion"] = new Notification() { Message = "El socio es requerido", Title = "Error", Type = Entidades.Type.warning };
                return View(model);
            }

            if (!ModelState.IsValid)
            {
                TempData["Notifcacion"] = new Notification() { Message = "Datos inválidos", Title = "Error", Type = Entidades.Type.warning };
                return View(model);
            }

            var userName = User.Identity.Name;
            // The signed-in user's name is passed along with the new reward.
            _rewardsServices.Crear(model, userName);
            // Redirecting after the post sends the browser to the member's Details page, so a
            // refresh does not repost the form.
            return RedirectToAction("Details", "Rewards", new { id = model.SocioId });
        }
        #endregion

        #region Editar
        [HttpGet]
        public ActionResult Edit(Guid id)
        {
            var premio = _rewardsServices.Obtener(id);
            return View("Edit", premio);
        }

        [HttpPost]
        public ActionResult Edit(Premio model)
        {
            if (model.SocioId == Guid.Empty)
            {
                TempData["Notifcacion"] = new Notification() { Message = "El socio es requerido.", Title = "Error", Type = Entidades.Type.warning };
                return View(model);
            }

            if (!ModelState.IsValid)
            {
                TempData["Notifcacion"] = new Notification() { Message = "Datos inválidos", Title = "Error", Type = Entidades.Type.warning };
                return View(model);
            }

            // Checks are the same as in Create, and the signed-in user's name goes to the service
            // with the edited reward.
            _rewardsServices.Editar(model, User.Identity.Name);
            return RedirectToAction("Details", "Rewards", new { id = model.SocioId });
        }
        #endregion

        [HttpGet]
        public ActionResult Details(Guid id)
        {
            // FirstOrDefault returns null for an unknown member id, which becomes a 404 response.
            var socio = _rewardsServices.ObtenerListado().FirstOrDefault(x => x.SocioID == id);
            if (socio == null)
            {
                return HttpNotFound();
            }
            // Replaces the member's Premios with a list sorted by FechaCreacion, newest first,
            // before the view renders it.
            socio.Premios = socio.Premios.OrderByDescending(x => x.FechaCreacion).ToList();
            return View("Details", socio);
        }
    }
}
