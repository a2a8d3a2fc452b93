/*
 * Lets Master users manage member receipts and browse members. Receipt create, edit and delete go
 * through RecibosServices, and member lists and lookups come from SociosServices. On success, the
 * form posts redirect back to the member's receipt list with a TempData notification. On a
 * business-rule failure or any other exception, they show the form again with an error
 * notification. The DataTables action builds one member query step by step from the bound filter
 * model. It returns one page of rows together with the filtered and total counts the grid needs
 * for paging.
 */
using DataTables.Mvc;
using Entidades;
using Entidades.Dtos;
using Entidades.exceptions;
using Servicios;
using Servicios.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Type = Entidades.Type;
using WebApplication1.Models.FiltrosDataTables;

namespace WebApplication1.Controllers
{
    /// <summary>
    /// Only the Master role is allowed here.
    /// </summary>
    [Authorize(Roles = "Master")]
    public class RecibosMasterController : Controller
    {

        private Servicios.RecibosServices RecibosServices { get; set;}
        private Servicios.SociosServices SociosServices { get; set; }

        public RecibosMasterController()
        {
            RecibosServices = new RecibosServices();
            SociosServices = new SociosServices();
        }

        public void CargarViewbagsIndex()
        {
            var Categorias = new List<SelectListItem>();
            Categorias.Add(new SelectListItem
            {
                Text = "Todas",
                Value = Guid.Empty.ToString()
            });
            Categorias.AddRange(SociosServices.GetCategoriasAsSelectListItemList());
            ViewBag.Categorias = Categorias;

            var Canales = new List<SelectListItem>();
            Canales.Add(new SelectListItem
            {
                Text = "Todos",
                Value = Guid.Empty.ToString()
            });
            Canales.AddRange(SociosServices.GetCanalesAsSelectListItemList());
            ViewBag.Canales = Canales;
        }

        public ActionResult Index()
        {
            CargarViewbagsIndex();
            return View();
        }

        /// <summary>
        /// Shows one member's receipts. Create, Edit and Delete send the user back here through the
        /// member id.
        /// </summary>
        public ActionResult Recibos(Guid id)
        {
            var SocioRecibosMasterVM = SociosServices.GetSocioRecibosMaster(id);
            return View(SocioRecibosMasterVM);
        }

        /// <summary>
        /// Only SocioId is pre-filled. The form posts it back, and a successful create uses it to
        /// redirect to that member's receipt list.
        /// </summary>
        [HttpGet]
        public ActionResult Create(Guid socioId)
        {
            var model = new ReciboDto
            {
                SocioId = socioId
            };
            return View(model);
        }

        [HttpPost]
        public ActionResult Create(ReciboDto model)
        {
            // When the model state is invalid, the service is never called and the form is shown
            // again with its validation errors and no notification.
            if (ModelState.IsValid)
            {
                try
                {
                    var user = User.Identity.Name;
                    RecibosServices.Create(model, user);
                    TempData["Notifcacion"] = new Entidades.Notification
                    {
                        Message = "El recibo fue creado correctamente. Recuerda de validar, y editar si es necesario, la fecha de próximo pago del socio.",
                        Title = "Éxito",
                        Type = Entidades.Type.SUCCESS
                    };
                    return RedirectToAction("Recibos", new { id = model.SocioId});
                }
                catch (ReglaDeNegocioException e)
                {
                    // Business-rule failures show the exception's own Mensaje. The code then falls
                    // through to View(model), which keeps the user's input in the form.
                    TempData["Notifcacion"] = new Entidades.Notification
                    {
                        Message = e.Mensaje,
                        Title = "Error",
                        Type = Entidades.Type.ERROR
                    };
                }
                catch (Exception ex)
                {
                    // Any other exception gets a generic message, and its details are not shown.
                    TempData["Notifcacion"] = new Entidades.Notification
                    {
                        Message = "Ha ocurrido un error",
                        Title = "Error",
                        Type = Entidades.Type.ERROR
                    };
                }
            }

            // Reached both on invalid input and after a caught exception. A notification set just
            // above is available to this same render.
            return View(model);
        }

        [HttpGet]
        public ActionResult Edit(Guid id)
        {
            var model = RecibosServices.GetReciboDto(id);
            return View(model);
        }

        /// <summary>
        /// Follows the same flow as the Create post, but calls Edit. SocioId must be in the posted
        /// model for the redirect to go to the right member.
        /// </summary>
        [HttpPost]
        public ActionResult Edit(ReciboDto model)
        {
            if (ModelState.IsValid)
            {
                try
                {
                    var user = User.Identity.Name;
                    RecibosServices.Edit(model, user);
                    TempData["Notifcacion"] = new Entidades.Notification
                    {
                        Message = "El recibo fue editado correctamente. Recuerda de validar, y editar si es necesario, la fecha de próximo pago del socio.",
                        Title = "Éxito",
                        Type = Entidades.Type.SUCCESS
                    };
                    return RedirectToAction("Recibos", new { id = model.SocioId });
                }
                catch (ReglaDeNegocioException e)
                {
                    TempData["Notifcacion"] = new Entidades.Notification
                    {
                        Message = e.Mensaje,
                        Title = "Error",
                        Type = Entidades.Type.ERROR
                    };
                }
                catch (Exception ex)
                {
                    TempData["Notifcacion"] = new Entidades.Notification
                    {
                        Message = "Ha ocurrido un error",
                        Title = "Error",
                        Type = Entidades.Type.ERROR
                    };
                }
            }

            return View(model);
        }

        /// <summary>
        /// Always answers with the plain text "OK", even when the delete fails. The outcome reaches
        /// the user only through the TempData notification on the next page the client loads.
        /// </summary>
        [HttpPost]
        public ActionResult Delete(Guid id)
        {
            try
            {
                var user = User.Identity.Name;
                RecibosServices.Delete(id, user);
                TempData["Notifcacion"] = new Entidades.Notification
                {
                    Message = "El recibo fue eliminado correctamente. Recuerda de validar, y editar si es necesario, la fecha de próximo pago del socio.",
                    Title = "Éxito",
                    Type = Entidades.Type.SUCCESS
                };
            }
            catch(Exception)
            {
                TempData["Notifcacion"] = new Entidades.Notification
                {
                    Message = "Ha ocurrido un error, intentelo nuevamente",
                    Title = "Error",
                    Type = Entidades.Type.ERROR
                };
            }
            
            return Content("OK");
        }

        /// <summary>
        /// Server-side handler for the members grid. FiltrosSociosBinder builds the request model,
        /// holding the grid's paging, search and sort values and the extra filters.
        /// </summary>
        [HttpPost]
        public ActionResult DataTables
        (
            [ModelBinder(typeof(Models.FiltrosDataTables.FiltrosSociosBinder))]
            Models.FiltrosDataTables.FiltrosSocios requestModel
        )
        {
            var source = SociosServices.GetSocios();

            // Aplicamos filtros 
            source = source.Where
            (
                x =>
                requestModel.EstadoSocio == EstadoSocio.Todos ||
                (requestModel.EstadoSocio == EstadoSocio.Activo ? x.Activo : !x.Activo)
            );
            // Guid.Empty, the value of the leading drop-down entry, means no category filter. The
            // same rule applies to the channel below.
            if (requestModel.CategoriaId != Guid.Empty)
            {
                source = source.Where(x => x.CategoriaId == requestModel.CategoriaId);
            }
            if (requestModel.CanalId != Guid.Empty)
            {
                source = source.Where(x => x.CanalDeIngresoId == requestModel.CanalId);
            }
            if (requestModel.FormaDePago != FormaDePago.Todos)
            {
                source = source.Where(x => x.FormaDePago == requestModel.FormaDePago);
            }
            if (requestModel.MediosDePago != MediosDePago.Todos)
            {
                source = source.Where(x => x.MedioDePago == requestModel.MediosDePago);
            }
            // CarnetImpreso and Interior are tri-state: -1 means no filter, 0 keeps members whose
            // flag is true, and any other value keeps those whose flag is false. For example,
            // Interior = 1 keeps only members with Interior false.
            if (requestModel.CarnetImpreso != -1)
            {
                source = requestModel.CarnetImpreso == 0 ?
                        source.Where(x => x.CarnetImpreso) :
                        source.Where(x => !x.CarnetImpreso);
            }
            if (requestModel.Interior != -1)
            {
                source = requestModel.Interior == 0 ?
                        source.Where(x => x.Interior) :
                        source.Where(x => !x.Interior);
            }

            // Aplicamos search
            var search = requestModel.Search.Value.ToLower();
            // A member matches when the lowercased search text appears in the name, surname, Ci,
            // category name, or member number as text.
            source = source.Where
            (
                x =>
                    x.Nombre.ToLower().Contains(search) ||
                    x.Apellido.ToLower().Contains(search) ||
                    x.Ci.ToLower().Contains(search) ||
                    x.Categoria.Nombre.ToLower().Contains(search) ||
                    x.NroSocio.ToString().Contains(search)
            );

            // Aplicamos Sorting
            var orderedColumns = requestModel.Columns.GetSortedColumns(); // The method is defined in the Nuget Package "DataTables.Mvc"
            // Only the first sorted column is applied, and the flag makes the loop skip the rest.
            // So a multi-column sort from the grid orders by one column. "Categoria" is mapped to
            // the nested path Categoria.Nombre because that column shows the category name.
            var firstOrder = false;
            foreach (var column in orderedColumns)
            {
                if (!firstOrder)
                {
                    var propertyName = column.Data.Equals("Categoria") ? "Categoria.Nombre" : column.Data;
                    if (column.SortDirection == Column.OrderDirection.Ascendant)
                    {
                        source = source.OrderBy(propertyName);
                    }
                    else
                    {
                        source = source.OrderByDescending(propertyName);
                    }
                    firstOrder = true;
                }
            }

            // Paging comes after filtering and sorting. For example, Start 20 and Length 10 return
            // rows 21–30 of the filtered result.
            var socios = source
                .Skip(requestModel.Start)
                .Take(requestModel.Length);

            // The response echoes Draw so the grid can match replies to its requests. It sends six
            // fields per row, with SocioID identifying each member. The filtered count comes from
            // source.Count() and the unfiltered total from SociosServices.Count(), and the grid
            // uses both for its record counts and page numbers.
            return Json
            (
                new DataTablesResponse
                (
                    requestModel.Draw,
                    socios.Select
                    (
                        x => new
                        {
                            NroSocio = x.NroSocio,
                            Ci = x.Ci,
                            Nombre = x.Nombre,
                            Apellido = x.Apellido,
                            Categoria = x.Categoria.Nombre,
                            SocioID = x.SocioID
                        }
                    ),
                    source.Count(),
                    SociosServices.Count()
                ), JsonRequestBehavior.AllowGet
            );
        }
    }
}
