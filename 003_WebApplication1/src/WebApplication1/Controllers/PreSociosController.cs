/*
 * Lists pre-registered applicants in a DataTables grid, with the search, sorting and paging done
 * on the server. It also shows one applicant's details and prefills a new member form from that
 * applicant's record. Details writes the stored photo bytes to a file named after the applicant
 * id, and the Picture that Create builds refers to that same file name. One database context
 * belongs to the controller instance and is released in Dispose.
 */
using DataTables.Mvc;
using Entidades;
using Microsoft.AspNet.Identity;
using Servicios;
using Servicios.Helpers;
using System;
using System.Web;
using System.Web.Mvc;
using WebApplication1.Models.FiltrosDataTables;
using System.Linq;
using System.Drawing;
using System.IO;

namespace WebApplication1.Controllers
{
    [Authorize]
    public class PreSociosController : Controller
    {

        #region Properties
        /// <summary>
        /// Lives as long as the controller and is disposed in Dispose, so queries built from it
        /// must run before the request ends.
        /// </summary>
        private ApplicationDbContext _db = new ApplicationDbContext();
        SociosServices _sociosServices = new SociosServices();
        #endregion

        #region Index y DataTables
        [HttpGet]
        public ActionResult Index()
        {

            return View();
        }

        [HttpPost]
        public ActionResult DataTables([ModelBinderAttribute(typeof(FiltrosPreSociosBinder))] FiltrosPreSocios filtersModel)
        {
            var parsedPreSocios = _db.PreSocios.AsQueryable();
            // Name and email fields are lowercased on both sides, so the match ignores case.
            // Cedula is compared without changing case, and the birth date is matched against its
            // ToString text.
            var search = filtersModel.Search.Value.ToLower();
            parsedPreSocios = parsedPreSocios.Where(x =>
                     x.Nombres.ToLower().Contains(search) ||
                     x.Apellidos.ToLower().Contains(search) ||
                     x.Cedula.Contains(search) ||
                     x.Email.ToLower().Contains(search) ||
                     x.Nacimiento.ToString().Contains(search)
                     );

            // Only the first sorted column is used: if the grid sends Apellidos and then Nombres,
            // the sortedBy flag makes the loop skip Nombres.
            var sortedColumns = filtersModel.Columns.GetSortedColumns();
            var sortedBy = false;
            foreach (var column in sortedColumns)
            {
                if (!sortedBy)
                {
                    var columnName = column.Data;
                    parsedPreSocios = column.SortDirection == global::DataTables.Mvc.Column.OrderDirection.Ascendant ? parsedPreSocios.OrderBy(columnName) : parsedPreSocios.OrderByDescending(columnName);
                    sortedBy = true;
                }
            }
            // Paging comes after filtering and sorting, so Start 20 with Length 10 returns rows 21
            // to 30 of the filtered, sorted set.
            var preSocios = parsedPreSocios.Skip(filtersModel.Start).Take(filtersModel.Length);
            // Draw is echoed back so the grid can match the reply to its request. The filtered
            // count and the unfiltered table count let it show "x of y" totals.
            return Json(new DataTablesResponse(filtersModel.Draw, preSocios, parsedPreSocios.Count(), _db.PreSocios.Count()), JsonRequestBehavior.AllowGet);
        } 
        #endregion

        #region Details
        [HttpGet]
        public ActionResult Details(Guid id)
        {
            // First throws when no applicant has this id, so an unknown id fails instead of
            // returning a not-found result.
            var preSocio = _db.PreSocios.First(x => x.Id == id);

            //Guardo imagen (no me queda otra)
            var path = Server.MapPath("~/Fotos");
            // The file is named "<id>.jpg" in the Fotos folder and is overwritten each time the
            // details page is opened.
            var filename = Path.Combine(path, Path.GetFileName(id + ".jpg"));
            using (MemoryStream ms = new MemoryStream(preSocio.ImagenBytes))
            using (Image image = Image.FromStream(ms))
            {
                image.Save(filename);
            }

            return View(new Models.ViewModels.PreSocioModel(preSocio));
        }

        #endregion

        #region Create
        [HttpGet]
        public ActionResult Create(Guid id)
        {
            // Fills the channel dropdown before the form is rendered.
            CargarViewbagsCreate();
            var preSocio = _db.PreSocios.First(x => x.Id == id);

            // The Socio is only built for the form and is not saved here. A missing birth date
            // falls back to the current time. Cedula is copied without Trim, unlike the other text
            // fields.
            var socio = new Entidades.Socio()
            {
                Nombre = preSocio.Nombres.Trim(),
                Apellido = preSocio.Apellidos.Trim(),
                FechaNacimiento = preSocio.Nacimiento ?? DateTime.Now,
                Ci = preSocio.Cedula,
                telefono = preSocio.Telefono.Trim(),
                Email = preSocio.Email.Trim(),
                Foto = new Entidades.Picture()
                {
                    ContentType = "image/jpeg",
                    Extension = ".jpg",
                    Nombre = preSocio.Id.ToString() + ".jpg",
                }
            };

            return View(socio);
        }

        private void CargarViewbagsCreate()
        {
            ViewBag.Canales = _sociosServices.GetCanalesAsSelectListItemList();
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _db.Dispose();
            }
            base.Dispose(disposing);
        }

    }
}
