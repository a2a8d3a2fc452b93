/*
 * Handles the web screens and JSON endpoints for Socio records in an ASP.NET MVC site. It covers a
 * DataTables listing, details, creation, editing, deactivation, reactivation, balance and admin
 * edits, photo upload and cropping, card printing, and form validation calls. Most entity reads
 * and writes go through the shared db context field, and larger operations are handed to service
 * objects built in the constructor. Form actions report their outcome through
 * TempData["Notifcacion"]. They then either redisplay the view, after reloading the ViewBag select
 * lists with a CargarViewbags method, or redirect. Photos are stored as files under ~/Fotos, and
 * the Socio keeps only the file name, extension and content type.
 */
using DataTables.Mvc;
using Entidades;
using Entidades.exceptions;
using Servicios;
using Servicios.Helpers;
using Servicios.ViewModels;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Entity;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;
using WebApplication1.Models;
using WebApplication1.Models.FiltrosDataTables;
using WebApplication1.Models.ViewModels;

namespace WebApplication1.Controllers
{
    /// <summary>
    /// Every action needs an authenticated user; actions with their own Roles list are narrowed
    /// further to those roles.
    /// </summary>
    [Authorize]
    public class SociosController : Controller
    {
        /// <summary>
        /// One context lives as long as the controller instance. Create, Edit, DataTables, the
        /// photo actions and several lookups query and save through it, and Dispose releases it.
        /// </summary>
        private Servicios.ApplicationDbContext db = new Servicios.ApplicationDbContext();

        /// <summary>
        /// Built in the constructor. ValidarFormatos and ValidarFormatos2 replace this instance
        /// with a fresh one before using it.
        /// </summary>
        private SociosServices SociosServices { get; set; }
        private CategoriasServices CategoriasServices { get; set; }
        private ParametrosServices ParametrosServices { get; set; }
        private LogServices LogServices { get; set; }

        /// <summary>
        /// Builds every service up front so each action can use them without null checks.
        /// </summary>
        public SociosController()
        {
            SociosServices = new SociosServices();
            ParametrosServices = new ParametrosServices();
            CategoriasServices = new CategoriasServices();
            LogServices = new LogServices();
        }
       

        /// <summary>
        /// Only the Canales list is needed by the create form, because the category is picked from
        /// the age in the POST and not by the user.
        /// </summary>
        public void CargarViewbagsCreate()
        {
            //Carga de Viewbags
            ViewBag.Canales = SociosServices.GetCanalesAsSelectListItemList();
        }

        /// <summary>
        /// The edit form also gets Categorias alongside Canales; both Edit actions call this before
        /// redisplaying the view.
        /// </summary>
        public void CargarViewbagsEdit()
        {
            //Carga de Viewbags
            ViewBag.Categorias = SociosServices.GetCategoriasAsSelectListItemList();
            ViewBag.Canales = SociosServices.GetCanalesAsSelectListItemList();
        }


        public void CargarViewbagsIndex()
        {
            //Creamos el primer elemento "Todas"
            var CategoriasList = new List<SelectListItem>
            {
                new SelectListItem{ Text = "Todas", Value = Guid.Empty.ToString() }
            };

            //Seteamos el select de las categorias
            var categorias = SociosServices.GetCategoriasAsSelectListItemList();

            //Concatenar el primer elemento
            CategoriasList.AddRange(categorias);

            // The "Todas" entry stays first because AddRange appends the real categories after it.
            ViewBag.Categorias = CategoriasList;

            //Creamos el primer elemento "Todos"
            var CanalesList = new List<SelectListItem>
            {
                new SelectListItem{ Text = "Todos", Value = Guid.Empty.ToString() }
            };

            //Seteamos el select de los canales
            var canales = SociosServices.GetCanalesAsSelectListItemList();

            //Concatenar el primer elemento
            CanalesList.AddRange(canales);

            // Same pattern as categories: Guid.Empty in the first entry means all channels.
            ViewBag.Canales = CanalesList;
        }

        /// <summary>
        /// Renders only the filter page; the rows are fetched afterwards through the DataTables
        /// POST action.
        /// </summary>
        public ActionResult Index()
        {
            CargarViewbagsIndex();
            return View();
        }

        /// <summary>
        /// A missing id gives 400 Bad Request, and an id with no matching Socio gives 404.
        /// </summary>
        public ActionResult Details(Guid? id)
        {
            if (id == null)
            {
                return new HttpStatusCodeResult(HttpStatusCode.BadRequest);
            }

            Socio Socio = SociosServices.Find(id.Value);

            if (Socio == null)
            {
                return HttpNotFound();
            }

            return View(Socio);
        }

        /// <summary>
        /// Only the listed roles may open the create form.
        /// </summary>
        [Authorize(Roles = "Master, Admin, Contador, Auxiliar")]
        public ActionResult Create()
        {
            CargarViewbagsCreate();
            return View();
        }

        /// <summary>
        /// Checks the model state, assigns NroSocio and defaults, normalizes the document and
        /// names, picks the category from the age, validates payment, stores the photo, and saves
        /// the Socio if the document is not already registered. Every failure redisplays the form
        /// with a notification and reloaded lists.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "Master, Admin, Contador, Auxiliar")]
        public ActionResult Create(Socio socio)
        {
            // When model binding fails, the whole block is skipped and the form is shown again at
            // the end of the method.
            if (ModelState.IsValid)
            {

                //Obtenemos el límite de edad para cades
                int edadLimiteCadete = db.Parametros.First().EdadFinCadete;

                //Sacar nuevo id para los socios
                int nroSocio = 1000001;

                // With no Socios yet, the first number is the fixed 1000001. Otherwise the check
                // digit is dropped from the current maximum, one is added, and a new check digit
                // is appended. For example, a maximum of 1000001 becomes 100000, then 100001, and
                // NroSocio gives 1000010.
                if (db.Socios.Any())
                {
                    // Max reads the highest stored number, so each new number builds on the last
                    // one issued.
                    nroSocio = db.Socios.Max(x => x.NroSocio);

                    //Para obtener el id sin dígito
                    nroSocio = nroSocio / 10;

                    //Llamar al algoritmo para obtener dígito de control
                    nroSocio = NroSocio(nroSocio + 1);
                }

                //Setear campos del socio
                socio.NroSocio = nroSocio;
                // The key is generated here and not by the database, so the redirect to Details
                // can use it right after saving.
                socio.SocioID = Guid.NewGuid();
                // A Socio created through this form is flagged as not migrated and starts with no
                // old number and no printed card.
                socio.NroDeSocioViejo = null;
                socio.migradoDelSistemaViejo = false;
                socio.CarnetImpreso = false;

                // Removes '.', '-' and '/' from the document. For example, "01.234.567-8" becomes
                // "012345678"; leading zeros are trimmed further down, before the duplicate check.
                var ci = socio.Ci;
                ci = ci.Replace(".", "");
                ci = ci.Replace("-", "");
                ci = ci.Replace("/", "");

                socio.Ci = ci;

                // A department is kept only when the country is "Uruguay"; for any other country
                // it is cleared.
                if (socio.Pais != "Uruguay")
                {
                    socio.Departamento = null;
                }

                // Payment starts one month after the entry date, and the next payment date is set
                // to that same month.
                socio.FechaIngreso = DateTime.Now;
                socio.FechaComienzoPago = DateTime.Now.AddMonths(1);
                socio.FechaProximoPago = DateTime.Now.AddMonths(1);

                // The age decides the category: at or above EdadFinCadete from the first
                // Parametros row it is "suscriptor", below it is "cadete".
                var edad = SociosHelpers.Edad(socio.FechaNacimiento);

                // For example, with EdadFinCadete 18, a person aged 18 gets "suscriptor" and one
                // aged 17 gets "cadete".
                if (edad >= edadLimiteCadete)
                {
                    //Setear categoria normal
                    socio.Categoria = db.Categorias.First(x => x.Nombre.ToLower() == "suscriptor");

                    // A "suscriptor" must have both a payment medium and a payment form chosen; if
                    // either is No_Seleccionado, the form comes back.
                    if (socio.MedioDePago == MediosDePago.No_Seleccionado ||
                        socio.FormaDePago == FormaDePago.No_Seleccionado)
                    {
                        TempData["Notifcacion"] = new Notification()
                        {
                            Message = "El medio de pago y/o la forma de pago no son correctos",
                            Title = "Error",
                            Type = Entidades.Type.error
                        };

                        CargarViewbagsCreate();

                        return View(socio);
                    }
                }
                else
                {

                    //Verificar que medios y forma de pago sean nulos
                    if (socio.MedioDePago != MediosDePago.No_Seleccionado ||
                        socio.FormaDePago != FormaDePago.No_Seleccionado)
                    {
                        // A "cadete" does not pay, so any payment choices sent by the form are
                        // reset to No_Seleccionado and the record is still accepted.
                        socio.MedioDePago = MediosDePago.No_Seleccionado;
                        socio.FormaDePago = FormaDePago.No_Seleccionado;
                    }

                    //Setear categoria cadete
                    socio.Categoria = db.Categorias.First(x => x.Nombre.ToLower() == "cadete");

                }

                // Red Pagos combined with monthly payment is rejected. Edit checks the same rule.
                if (socio.MedioDePago == MediosDePago.Red_Pagos && socio.FormaDePago == FormaDePago.Mensual)
                {
                    TempData["Notifcacion"] = new Notification()
                    {
                        Message =
                            "Los socios con medio de pago Red Pagos no pueden pagar de forma mensual.",
                        Title = "Error",
                        Type = Entidades.Type.error
                    };

                    CargarViewbagsCreate();
                    return View(socio);
                }

                // Each name part that is present is recased with AjustarMayusculas, so "jUAN" is
                // stored as "Juan"; null or empty parts are left unchanged.
                socio.Activo = true;
                if (!string.IsNullOrEmpty(socio.Nombre))
                {
                    socio.Nombre = AjustarMayusculas(socio.Nombre);
                }
                if (!string.IsNullOrEmpty(socio.Apellido))
                {
                    socio.Apellido = AjustarMayusculas(socio.Apellido);
                }
                if (!string.IsNullOrEmpty(socio.SegundoApellido))
                {
                    socio.SegundoApellido = AjustarMayusculas(socio.SegundoApellido);
                }
                if (!string.IsNullOrEmpty(socio.SegundoNombre))
                {
                    socio.SegundoNombre = AjustarMayusculas(socio.SegundoNombre);
                }

                //Guardar la foto
                try
                {
                    // Request.Files is scanned by key and the last non-empty upload wins; empty
                    // file inputs are ignored.
                    HttpPostedFileBase file = null;
                    foreach (string fileLoaded in Request.Files)
                    {
                        var archivo = Request.Files[fileLoaded];
                        if (archivo != null && archivo.ContentLength > 0)
                        {
                            file = archivo;
                        }
                    }

                    // GuardarFoto writes the file under a new GUID name. A null nombreFisico means
                    // the extension was not an accepted image type, and the Socio is not saved.
                    if (file != null)
                    {
                        string nombreFisico;
                        string extension;
                        string contentType;
                        GuardarFoto(file, Guid.NewGuid().ToString(), out nombreFisico, out extension,
                            out contentType);

                        if (!string.IsNullOrEmpty(nombreFisico))
                        {
                            // Only the photo's metadata is stored on the Socio; the image itself
                            // stays on disk under ~/Fotos.
                            socio.Foto = new Entidades.Picture
                            {
                                ContentType = contentType,
                                Extension = extension,
                                Nombre = nombreFisico
                            };
                        }
                        else
                        {
                            CargarViewbagsCreate();
                            TempData["Notifcacion"] = new Notification()
                            {
                                Message = "Error en el guardado de la foto",
                                Title = "Error",
                                Type = Entidades.Type.error
                            };

                            return View(socio);

                        }
                    }
                    else
                    {
                        //Verificar que foto no exista
                        if (socio.Foto == null)
                        {
                            CargarViewbagsCreate();
                            TempData["Notifcacion"] = new Notification()
                            {
                                Message = "Error en el guardado de la foto",
                                Title = "Error",
                                Type = Entidades.Type.error
                            };

                            return View(socio);
                        }
                    }


                }
                catch (Exception e)
                {
                    CargarViewbagsCreate();
                    TempData["Notifcacion"] = new Notification()
                    {
                        Message = "Error en el guardado de la foto",
                        Title = "Error",
                        Type = Entidades.Type.error
                    };

                    return View(socio);
                }

                // Both e-mail fields are trimmed when present; null stays null.
                socio.Email = socio.Email != null ? socio.Email.Trim() : socio.Email;
                socio.Email2 = socio.Email2 != null ? socio.Email2.Trim() : socio.Email2;

                //Remover ceros adelante
                socio.Ci = socio.Ci.TrimStart('0');
                // The card holder's document gets the same cleanup as the Socio's: separators
                // removed and leading zeros trimmed. Blank values are left as they are.
                if (!string.IsNullOrWhiteSpace(socio.CiTitularTarjeta))
                {
                    var ciTitular = socio.CiTitularTarjeta.Replace(".", "");
                    ciTitular = ciTitular.Replace("-", "");
                    ciTitular = ciTitular.Replace("/", "");
                    socio.CiTitularTarjeta = ciTitular.TrimStart('0');
                }

                //Verificar que no esté repetido el documento
                if (!db.Socios.Any(x => x.Ci.ToLower() == socio.Ci.ToLower()))
                {
                    //Guardar el socio
                    socio.Ci = socio.Ci.ToUpper();
                    // The document is stored upper-cased, and the new Socio is inserted together
                    // with the category entity loaded above.
                    db.Socios.Add(socio);
                    db.SaveChanges();

                    
                    // The creation is logged after SaveChanges succeeds, with the Socio's one-line
                    // summary and the user name.
                    var user = User.Identity.Name;
                    var str = socio.ToOneLineString() + " - SOCIO CREADO (" + user + ")";
                    LogServices.LogCreacionSocios(NLog.LogLevel.Info, str);


                    TempData["Notifcacion"] = new Notification()
                    {
                        Message = "El nuevo socio fue guardado correctamente",
                        Title = "Éxito",
                        Type = Entidades.Type.success
                    };

                    // On success the browser is redirected to Details, which avoids a second post
                    // if the page is refreshed.
                    return RedirectToAction("Details", "Socios", new { id = socio.SocioID });
                }

                // Reached only when the document already exists. The code then falls through to
                // reload the lists and redisplay the form.
                TempData["Notifcacion"] = new Notification()
                {
                    Message = "Ya existe un socio en el sistema con el nro de documento ingresado",
                    Title = "Error",
                    Type = Entidades.Type.error
                };
            }

            CargarViewbagsCreate();

            return View(socio);
        }

        /// <summary>
        /// Loads the edit view model through the service; an inactive Socio is sent back to Index
        /// with an error instead of the form.
        /// </summary>
        public ActionResult Edit(Guid id)
        {
            EditSocioVM socio = SociosServices.GetSocioEdit(id);

            if (!socio.Activo)
            {
                TempData["Notifcacion"] = new Notification()
                {
                    Message = "No puede editarse un socio inactivo",
                    Title = "Error",
                    Type = Entidades.Type.error
                };
                return RedirectToAction("Index");
            }

            CargarViewbagsEdit();

            return View(socio);
        }

        /// <summary>
        /// Runs a fixed chain of business rules, and the first one that fails sets a notification
        /// and redirects back to the edit GET. If all pass, it copies the editable fields onto the
        /// stored Socio, may switch between a paid and unpaid category of the same kind, saves,
        /// logs before and after, and refreshes pending receipts when the payment medium changed.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]

        public ActionResult Edit(EditSocioVM model)
        {
            var user = User.Identity.Name;

            // An inactive model skips editing entirely and only redisplays the form, just like a
            // model that fails binding.
            if (ModelState.IsValid && model.Activo)
            {
                if (model.Pais != "Uruguay")
                {
                    model.Departamento = null;
                }

                var socio = db.Socios.AsNoTracking().First(x => x.SocioID == model.SocioID);
                // The before text is taken here, before any field is overwritten, so the log can
                // compare old and new.
                var strAnt = socio.ToEditLog();

                //Validar cadete | cadete con pago
                if (model.Paga && model.TipoCategoria == 1 && model.FormaDePago != FormaDePago.Anual)
                {
                    TempData["Notifcacion"] = new Notification()
                    {
                        Message = "Los cadete con pago deben pagar de forma Anual",
                        Title = "Error",
                        Type = Entidades.Type.error
                    };
                }
                else if (!model.Paga && socio.Categoria.Paga && socio.Deuda() != 0)
                {
                    TempData["Notifcacion"] = new Notification()
                    {
                        Message = "Un socio que mantiene deuda no puede ser cambiado a una categoría que no paga",
                        Title = "Error",
                        Type = Entidades.Type.error
                    };
                }
                else if (model.Paga && (model.FormaDePago == FormaDePago.No_Seleccionado ||
                                        model.MedioDePago == MediosDePago.No_Seleccionado) ||
                         !model.Paga && (model.FormaDePago != FormaDePago.No_Seleccionado ||
                                         model.MedioDePago != MediosDePago.No_Seleccionado))
                {
                    TempData["Notifcacion"] = new Notification()
                    {
                        Message = "Forma y/o medio de pago incorrecto",
                        Title = "Error",
                        Type = Entidades.Type.error
                    };
                }
                else if (!socio.Interior && model.Interior)
                {
                    TempData["Notifcacion"] = new Notification()
                    {
                        Message =
                            "Solo los usuarios con rol admin pueden hacer que los socios pasen a ser interior desde la sección editar datos sensibles",
                        Title = "Error",
                        Type = Entidades.Type.error
                    };
                }
                else if (model.MedioDePago == MediosDePago.Red_Pagos && model.FormaDePago == FormaDePago.Mensual)
                {
                    TempData["Notifcacion"] = new Notification()
                    {
                        Message =
                            "Los socios con medio de pago Red Pagos no pueden pagar de forma mensual.",
                        Title = "Error",
                        Type = Entidades.Type.error
                    };
                }
                else
                {
                    //Cambia de una categoría que no paga a una que paga
                    if (!socio.Categoria.Paga && model.Paga)
                    {
                        if (!socio.UltimoReciboEstaVigente())
                        {
                            socio.FechaProximoPago = DateTime.Now.AddMonths(1);
                        }
                    }

                    bool cambioMedioDePago = model.MedioDePago != socio.MedioDePago;

                    //Editar el socio
                    db.Entry(socio).State = EntityState.Modified;

                    //Guardar la foto
                    try
                    {
                        HttpPostedFileBase file = null;
                        foreach (string fileLoaded in Request.Files)
                        {
                            var archivo = Request.Files[fileLoaded];
                            if (archivo != null && archivo.ContentLength > 0)
                            {
                                file = archivo;
                            }
                        }

                        // The new photo is written first and the old file is deleted only after
                        // the new file has a name. A rejected extension leaves the old photo in
                        // place and shows the form again.
                        if (file != null)
                        {
                            string nombreFisico;
                            string extension;
                            string contentType;
                            GuardarFoto(file, Guid.NewGuid().ToString(), out nombreFisico, out extension,
                                out contentType);

                            if (!string.IsNullOrEmpty(nombreFisico))
                            {
                                // BorrarFoto ignores a missing file and swallows delete errors, so
                                // a stale path does not stop the edit.
                                BorrarFoto(socio.Foto.Nombre, socio.Foto.Extension);
                                socio.Foto = new Entidades.Picture
                                {
                                    ContentType = contentType,
                                    Extension = extension,
                                    Nombre = nombreFisico
                                };
                            }
                            else
                            {
                                CargarViewbagsEdit();
                                TempData["Notifcacion"] = new Notification()
                                {
                                    Message = "Error en el guardado de la foto",
                                    Title = "Error",
                                    Type = Entidades.Type.error
                                };

                                return View(model);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        CargarViewbagsEdit();
                        TempData["Notifcacion"] = new Notification()
                        {
                            Message = "Error en el guardado de la foto",
                            Title = "Error",
                            Type = Entidades.Type.error
                        };

                        return View(model);
                    }

                    //Setear campos del socio
                    if (!string.IsNullOrEmpty(model.Nombre))
                    {
                        socio.Nombre = AjustarMayusculas(model.Nombre);
                    }
                    if (!string.IsNullOrEmpty(model.Apellido))
                    {
                        socio.Apellido = AjustarMayusculas(model.Apellido);
                    }
                    if (!string.IsNullOrEmpty(model.SegundoApellido))
                    {
                        socio.SegundoApellido = AjustarMayusculas(model.SegundoApellido);
                    }
                    if (!string.IsNullOrEmpty(model.SegundoNombre))
                    {
                        socio.SegundoNombre = AjustarMayusculas(model.SegundoNombre);
                    }
                    socio.telefono = model.telefono;
                    socio.celular = model.celular;
                    // E-mails are trimmed when present, as in Create.
                    socio.Email = model.Email == null ? model.Email : model.Email.Trim();
                    socio.Email2 = model.Email2 == null ? model.Email2 : model.Email2.Trim();
                    socio.Pais = model.Pais;
                    socio.Departamento = model.Departamento;
                    socio.Direccion = model.Direccion;
                    socio.Referido = model.Referido;
                    // NroReferente is stored only when Referido is set; otherwise it is cleared.
                    socio.NroReferente = model.Referido ? model.NroReferente : null;
                    socio.FormaDePago = model.FormaDePago;
                    socio.MedioDePago = model.MedioDePago;
                    socio.CanalDeIngresoId = model.CanalDeIngresoId;
                    socio.CarnetImpreso = model.CarnetImpreso;
                    socio.Comentarios = model.Comentarios;
                    // Card details are kept only when the Socio pays by something other than Red
                    // Pagos; otherwise the number, expiry month and year, and holder document are
                    // cleared, with the expiry values set to zero.
                    if (model.Paga && model.MedioDePago != MediosDePago.Red_Pagos)
                    {

                        socio.NroTarjeta = model.NroTarjeta;
                        socio.VtoTarjetaMes = model.VtoTarjetaMes;
                        socio.VtoTarjetaAno = model.VtoTarjetaAno;
                        socio.CiTitularTarjeta = model.CiTitularTarjeta;
                        socio.TipoDocumentoTitular = model.TipoDocumentoTitular;

                    }
                    else
                    {
                        socio.NroTarjeta = null;
                        socio.VtoTarjetaMes = 0;
                        socio.VtoTarjetaAno = 0;
                        socio.CiTitularTarjeta = null;
                    }


                    //Verificar si cambia de cadete a cadete con pago o viceversa
                    if (model.TipoCategoria != 0 && socio.Categoria.Paga != model.Paga)
                    {
                        if (model.TipoCategoria == 1)
                        {
                            var cadete = CategoriasServices.GetCadeteId();
                            var cadetePago = CategoriasServices.GetCadetePagoId();
                            // Only the two ids of the pair are switched; a Socio in any other
                            // category keeps it even if TipoCategoria is 1.
                            if (socio.CategoriaId == cadete)
                            {
                                socio.CategoriaId = cadetePago;
                                // The navigation property is replaced too, so Categoria and
                                // CategoriaId point to the same row when the entity is saved.
                                socio.Categoria = db.Categorias.First(c => c.CategoriaId.Equals(cadetePago));
                            }
                            else if (socio.CategoriaId == cadetePago)
                            {
                                socio.CategoriaId = cadete;
                                socio.Categoria = db.Categorias.First(c => c.CategoriaId.Equals(cadete));
                            }
                        }
                        else if (model.TipoCategoria == 2)
                        {
                            var vitalicio = CategoriasServices.GetVitalicioId();
                            var vitalicioPago = CategoriasServices.GetVitalicioPagoId();
                            if (socio.CategoriaId == vitalicio)
                            {
                                socio.CategoriaId = vitalicioPago;
                                socio.Categoria = db.Categorias.First(c => c.CategoriaId.Equals(vitalicioPago));
                            }
                            else if (socio.CategoriaId == vitalicioPago)
                            {
                                socio.CategoriaId = vitalicio;
                                socio.Categoria = db.Categorias.First(c => c.CategoriaId.Equals(vitalicio));
                            }
                        }
                    }

                    //Verificar si corresponde tildar el checkbox de interior
                    var categoriasInterior = CategoriasServices.GetCategoriasParaSociosInterior();

                    if (model.Interior && categoriasInterior.Contains(socio.CategoriaId))
                    {
                        socio.Interior = true;
                    }
                    else
                    {
                        socio.Interior = false;
                    }


                    //Guardar en el log
                    var strNew = socio.ToEditLog();
                    // The after snapshot was taken just before saving. If SaveChanges throws, the
                    // log lines below are never written.
                    db.SaveChanges();

                    // The log entry has the user, the before block, the after block and a closing
                    // separator, each on its own lines.
                    string strLog = "(" + user + ") Edit:" + Environment.NewLine;
                    strLog += "----------Antes----------" + Environment.NewLine + strAnt;
                    strLog += "----------Despues----------" + Environment.NewLine + strNew;
                    strLog += "---------------------------";
                    LogServices.LogEditSocios(NLog.LogLevel.Info, strLog);




                    //Si se cambió el medio de pago, actualizo los recibos pendientes
                    if (cambioMedioDePago)
                    {
                        // Run after SaveChanges so the service sees the new payment medium when it
                        // updates the pending receipts.
                        SociosServices.ActualizarRecibos(socio.SocioID);
                    }


                    TempData["Notifcacion"] = new Notification()
                    {
                        Message = "El socio fue editado correctamente",
                        Title = "Éxito",
                        Type = Entidades.Type.success
                    };

                    return RedirectToAction("Details", "Socios", new { id = model.SocioID });
                }

                // Reached when a business rule failed. The redirect shows the edit GET again, and
                // that page displays the notification from TempData.
                return RedirectToAction("Edit", new { id = model.SocioID });
            }

            CargarViewbagsEdit();

            return View(model);
        }

        /// <summary>
        /// The service does the deactivation and returns 0 on success; any other value is reported
        /// as an error. Both cases go back to Index.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "Master, Admin, Contador")]
        public ActionResult DarDeBaja(BajaSocioVM entity)
        {
            var user = User.Identity.Name;

            var result = SociosServices.DarDeBajaSocio(entity, user);

            if (result == 0)
            {
                TempData["Notifcacion"] = new Notification()
                {
                    Message = "El socio fue dado de baja correctamente",
                    Title = "Éxito",
                    Type = Entidades.Type.success
                };
                return RedirectToAction("Index");
            }

            TempData["Notifcacion"] = new Notification()
            {
                Message = "Ha ocurrido un error, intentelo nuevamente",
                Title = "Error",
                Type = Entidades.Type.error
            };

            return RedirectToAction("Index");


        }

        /// <summary>
        /// Prefills the document when it comes in the query string; otherwise an empty model is
        /// shown.
        /// </summary>
        [Authorize(Roles = "Master, Admin, Contador")]
        public ActionResult Reactivar(string ci)
        {
            ReactivacionVM model;
            if (ci != null)
            {
                model = new ReactivacionVM
                {
                    ci = ci
                };
            }
            else
            {
                model = new ReactivacionVM();
            }

            return View(model);
        }

        /// <summary>
        /// ReactivarSocio returns the reactivated Socio's id for the redirect. Business rule
        /// failures show their own message, while any other exception shows a generic warning, and
        /// the form is redisplayed in both cases.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        [Authorize(Roles = "Master, Admin, Contador")]
        public ActionResult Reactivar(ReactivacionVM model)
        {
            var user = User.Identity.Name;
            try
            {
                Guid socioId = SociosServices.ReactivarSocio(model.ci, model.OpcionReactivacion, user);

                TempData["Notifcacion"] = new Notification()
                {
                    Message = "El socio fue reactivado correctamente",
                    Title = "Éxito",
                    Type = Entidades.Type.success
                };
                
                return RedirectToAction("Details", "Socios", new { id = socioId });

            }
            catch (ReglaDeNegocioException e)
            {
                TempData["Notifcacion"] = new Notification()
                {
                    Message = e.Mensaje,
                    Title = "Error",
                    Type = Entidades.Type.error
                };
            }
            catch (Exception e)
            {
                TempData["Notifcacion"] = new Notification()
                {
                    Message = "Ha ocurrido un error",
                    Title = "Error",
                    Type = Entidades.Type.warning
                };
            }

            return View(model);
        }

        /// <summary>
        /// Disposes the shared context only on managed disposal, then lets the base controller
        /// dispose itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                db.Dispose();
            }
            base.Dispose(disposing);
        }

        //Data table pipeline
        [HttpPost]
        public ActionResult DataTables([ModelBinder(typeof(FiltrosSociosBinder))] FiltrosSocios requestModel)
        {
            //Filtrar por estado del socio
            var QuerySocios = db.Socios.AsQueryable()
                .Where(x => requestModel.EstadoSocio == EstadoSocio.Todos ||
                            (requestModel.EstadoSocio == EstadoSocio.Activos ? x.Activo : !x.Activo));

            //Seleccionar todos los socios o los de la categoria correspondiente
            if (requestModel.CategoriaId != Guid.Empty)
            {
                QuerySocios = QuerySocios.Where(x => x.CategoriaId == requestModel.CategoriaId);
            }

            //Seleccionar todos los socios en base al canal o los correspondientes a cada uno
            if (requestModel.CanalId != Guid.Empty)
            {
                QuerySocios = QuerySocios.Where(x => x.CanalDeIngresoId == requestModel.CanalId);
            }


            //Filtra en base a la forma de pago
            if (requestModel.FormaDePago != FormaDePago.Todos)
            {
                QuerySocios = QuerySocios.Where(x => x.FormaDePago == requestModel.FormaDePago).AsQueryable();
            }

            //Filtra en base al medio de pago
            if (requestModel.MediosDePago != MediosDePago.Todos)
            {
                QuerySocios = QuerySocios.Where(x => x.MedioDePago == requestModel.MediosDePago).AsQueryable();
            }

            //Filtra en base a si el carnet fue impreso
            if (requestModel.CarnetImpreso != -1)
            {
                if (requestModel.CarnetImpreso == 0)
                {
                    //mostrar impresos
                    QuerySocios = QuerySocios.Where(x => x.CarnetImpreso == true).AsQueryable();
                }
                else
                {
                    //mostrar no impresos
                    QuerySocios = QuerySocios.Where(x => x.CarnetImpreso == false).AsQueryable();
                }

            }
            //Filtra en base al interior
            if (requestModel.Interior != -1)
            {
                if (requestModel.Interior == 0)
                {
                    //mostrar interiores
                    QuerySocios = QuerySocios.Where(x => x.Interior == true).AsQueryable();
                }
                else
                {
                    //mostrar no interiores
                    QuerySocios = QuerySocios.Where(x => x.Interior == false).AsQueryable();
                }

            }


            //Aplica filtro de nombre/categoria/ci/nrosocio segun el input del filtro
            var search = requestModel.Search.Value.ToLower();

            // The lower-cased search text is matched as a substring of the name, surname,
            // document, category name or NroSocio. An empty search matches every row.
            QuerySocios = QuerySocios.Where(x =>

            x.Nombre.ToLower().Contains(search) ||
            x.Apellido.ToLower().Contains(search) ||
            x.Ci.ToLower().Contains(search) ||
            x.Categoria.Nombre.ToLower().Contains(search) ||
            x.NroSocio.ToString().Contains(search)

            );

            //Ordenar segun lo que se aplicó en el orden dinámico
            var sortedColumns = requestModel.Columns.GetSortedColumns();

            //sete el indicador para ver si se ordenó por al menos una columna
            bool OrderByAtLeastOneColumn = false;

            //Para cada columna de las que vienen para ordenar
            foreach (var column in sortedColumns)
            {
                //Si aún no se ordenó por ninguna columna
                if (!OrderByAtLeastOneColumn)
                {
                    //Lo que viene del frontend cuando ordena por la columna "categoria" es sort por Categoria. Eso no existe en la DB. En la DB existe Categoria.Nombre. 
                    string orderBy = column.Data.Equals("Categoria") ? "Categoria.Nombre" : column.Data;

                    if (column.SortDirection == Column.OrderDirection.Ascendant)
                    {
                        // Sorting uses the string overload of OrderBy/OrderByDescending, so
                        // column.Data must name a property path on Socio.
                        QuerySocios = QuerySocios.OrderBy(orderBy);
                    }
                    else
                    {
                        QuerySocios = QuerySocios.OrderByDescending(orderBy);
                    }

                    OrderByAtLeastOneColumn = true;

                    //En caso de que ya se haya ordenado por al menos una columna
                }
                else
                {
                    continue;

                }

            }



            //Seleccionar los datos que se mostrarán => Los de la página actual      
            var data = QuerySocios.Skip(requestModel.Start).Take(requestModel.Length);


            //El número de registros totales (no solo los de la página actual) después de aplicar los filtros 
            var CountNrosFiltrados = QuerySocios.Count();

            // Only the grid columns are projected, and the category is flattened to its name.
            var gridData = data.Select(x => new
            {
                NroSocio = x.NroSocio,
                Ci = x.Ci,
                Nombre = x.Nombre,
                Apellido = x.Apellido,
                Categoria = x.Categoria.Nombre,
                SocioID = x.SocioID
            });

            // The response holds the echoed Draw value, the page rows, the filtered count and the
            // unfiltered count of all Socios.
            return Json(new DataTablesResponse(requestModel.Draw, gridData, CountNrosFiltrados, db.Socios.Count()), JsonRequestBehavior.AllowGet);

        }

        /// <summary>
        /// Collects the display names of required fields that are null. A card medium (OCA or Visa)
        /// also requires the card number and the holder's document.
        /// </summary>
        public ActionResult ValidarRequeridos(Socio s)
        {

            var faltanDatos = new List<string>();
            if (s.Nombre == null)
            {
                faltanDatos.Add("Nombre");
            }
            if (s.Apellido == null)
            {
                faltanDatos.Add("Apellido");
            }
            if (s.Ci == null)
            {
                faltanDatos.Add("Documento");
            }
            if (s.Direccion == null)
            {
                faltanDatos.Add("Dirección");
            }
            if (string.IsNullOrEmpty(s.Pais))
            {
                faltanDatos.Add("País");
            }
            if (s.MedioDePago == MediosDePago.Tarjeta_OCA || s.MedioDePago == MediosDePago.Visa)
            {
                if (s.NroTarjeta == null)
                {
                    faltanDatos.Add("Nro de tarjeta");
                }
                if (s.CiTitularTarjeta == null)
                {
                    faltanDatos.Add("Cédula del titular");
                }
            }

            // The faltantes flag is true when nothing is missing. When it is false, datosFaltantes
            // lists the missing field names.
            if (!faltanDatos.Any())
            {
                return Json(new { faltantes = true }, JsonRequestBehavior.AllowGet);
            }

            return Json(new { faltantes = false, datosFaltantes = faltanDatos }, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Checks formats for the create form and returns one flag per check. Each flag starts
        /// true, so checks that do not apply, such as card checks for a non-card medium, report
        /// true.
        /// </summary>
        public ActionResult ValidarFormatos(Socio s)
        {
            SociosServices = new SociosServices();

            //inicializar en true
            var existeNroReferente = true;
            var mesCorrecto = true;
            var anoCorrecto = true;
            var tarjetaVigente = true;
            var fechaNacimientoIsValid = true;
            var nroTarjetaValido = true;


            //Validar fecha del socio
            fechaNacimientoIsValid = FechasHelpers.ValidarFecha(s.FechaNacimiento);
            //Validar número de referente existente
            if (s.Referido)
            {
                // The referral number is checked with ExisteCiEnSistema, so it has to match a
                // document already registered.
                existeNroReferente = SociosServices.ExisteCiEnSistema(s.NroReferente);
            }

            //Validar fechas - solo si el medio de pago es tarjeta
            if (s.MedioDePago == MediosDePago.Tarjeta_OCA || s.MedioDePago == MediosDePago.Visa)
            {
                // The month must be in 1..12 and the year in 1990..2100; expiry is checked only
                // when both pass.
                if (s.VtoTarjetaMes > 12 || s.VtoTarjetaMes < 1)
                {
                    mesCorrecto = false;
                }
                if (s.VtoTarjetaAno > 2100 || s.VtoTarjetaAno < 1990)
                {
                    anoCorrecto = false;
                }
                if (anoCorrecto & mesCorrecto)
                {
                    //Chequear que no esté vencida
                    if (DateTime.Now.Year > s.VtoTarjetaAno)
                    {
                        tarjetaVigente = false;
                    }
                    else if (DateTime.Now.Year == s.VtoTarjetaAno)
                    {
                        if (DateTime.Now.Month > s.VtoTarjetaMes)
                        {
                            tarjetaVigente = false;
                        }
                    }

                }

                //Validar nroTarjeta segun su medio de pago
                if (s.MedioDePago == MediosDePago.Tarjeta_OCA)
                {
                    nroTarjetaValido = SociosServices.ValidarTarjetaOca(s.NroTarjeta);
                }
                if (s.MedioDePago == MediosDePago.Visa)
                {
                    nroTarjetaValido = SociosServices.ValidarTarjetaVisa(s.NroTarjeta);
                }
            }

            // The vencido key carries tarjetaVigente, so true means the card has not expired.
            return Json(
                new
                {
                    fechaIsValid = fechaNacimientoIsValid,
                    existeNroReferente = existeNroReferente,
                    mesCorrecto = mesCorrecto,
                    anoCorrecto = anoCorrecto,
                    vencido = tarjetaVigente,
                    nroTarjetaValido = nroTarjetaValido
                },
                JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Same checks as ValidarFormatos, plus validation of FechaIngreso. The birth date flag is
        /// returned as fechaNacimientoIsValid instead of fechaIsValid.
        /// </summary>
        public ActionResult ValidarFormatos2(Socio s)
        {
            SociosServices = new SociosServices();

            //inicializar en true
            var existeNroReferente = true;
            var mesCorrecto = true;
            var anoCorrecto = true;
            var tarjetaVigente = true;
            var fechaNacimientoIsValid = true;
            var nroTarjetaValido = true;


            //Validar fecha del socio
            fechaNacimientoIsValid = FechasHelpers.ValidarFecha(s.FechaNacimiento);
            var fechaIngresoIsValid = FechasHelpers.ValidarFecha(s.FechaIngreso);
            //Validar número de referente existente
            if (s.Referido)
            {
                existeNroReferente = SociosServices.ExisteCiEnSistema(s.NroReferente);
            }

            //Validar fechas - solo si el medio de pago es tarjeta
            if (s.MedioDePago == MediosDePago.Tarjeta_OCA || s.MedioDePago == MediosDePago.Visa)
            {
                if (s.VtoTarjetaMes > 12 || s.VtoTarjetaMes < 1)
                {
                    mesCorrecto = false;
                }
                if (s.VtoTarjetaAno > 2100 || s.VtoTarjetaAno < 1990)
                {
                    anoCorrecto = false;
                }
                if (anoCorrecto & mesCorrecto)
                {
                    //Chequear que no esté vencida
                    if (DateTime.Now.Year > s.VtoTarjetaAno)
                    {
                        tarjetaVigente = false;
                    }
                    else if (DateTime.Now.Year == s.VtoTarjetaAno)
                    {
                        if (DateTime.Now.Month > s.VtoTarjetaMes)
                        {
                            tarjetaVigente = false;
                        }
                    }

                }

                //Validar nroTarjeta segun su medio de pago
                if (s.MedioDePago == MediosDePago.Tarjeta_OCA)
                {
                    nroTarjetaValido = SociosServices.ValidarTarjetaOca(s.NroTarjeta);
                }
                if (s.MedioDePago == MediosDePago.Visa)
                {
                    nroTarjetaValido = SociosServices.ValidarTarjetaVisa(s.NroTarjeta);
                }
            }

            return Json(
                new
                {
                    fechaNacimientoIsValid = fechaNacimientoIsValid,
                    fechaIngresoIsValid = fechaIngresoIsValid,
                    existeNroReferente = existeNroReferente,
                    mesCorrecto = mesCorrecto,
                    anoCorrecto = anoCorrecto,
                    vencido = tarjetaVigente,
                    nroTarjetaValido = nroTarjetaValido
                },
                JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Contact fields are reported separately from required ones, with the same flag
        /// convention: faltantes is true when telephone, mobile and e-mail are all present.
        /// </summary>
        public ActionResult ValidarPseudoRequeridos(Socio s)
        {

            var faltanDatos = new List<string>();
            if (s.telefono == null)
            {
                faltanDatos.Add("Teléfono");
            }
            if (s.celular == null)
            {
                faltanDatos.Add("Celular");
            }
            if (s.Email == null)
            {
                faltanDatos.Add("Email");
            }

            if (!faltanDatos.Any())
            {
                return Json(new { faltantes = true }, JsonRequestBehavior.AllowGet);
            }

            return Json(new { faltantes = false, datosFaltantes = faltanDatos }, JsonRequestBehavior.AllowGet);
        }






        #region FOTOS

        /// <summary>
        /// The accepted photo extensions, compared in lower case, so ".JPG" is accepted.
        /// </summary>
        private static readonly string[] ExtensionesFoto = { ".jpg", ".jpeg", ".png", ".gif", ".bmp" };

        /// <summary>
        /// Always fills contentType and extension from the upload. nombreFisico stays null for any
        /// other extension, and the caller takes that as a rejected photo. An accepted image is
        /// saved as fotoId plus its original extension, for example "&lt;guid&gt;.png".
        /// </summary>
        private void GuardarFoto(HttpPostedFileBase archivo, string fotoId, out string nombreFisico, out string extension, out string contentType)
        {
            contentType = archivo.ContentType;
            extension = Path.GetExtension(archivo.FileName);
            nombreFisico = null;
            //Solo imágenes: otro archivo deja nombreFisico vacío y el alta/edición lo rechaza
            if (!ExtensionesFoto.Contains(extension.ToLowerInvariant())) return;
            nombreFisico = fotoId + extension;
            var DirectorioDestino = Server.MapPath("~/Fotos");
            // Creates ~/Fotos on first use so SaveAs does not fail on a missing folder.
            if (!Directory.Exists(DirectorioDestino)) Directory.CreateDirectory(DirectorioDestino);
            // Path.GetFileName keeps only a bare file name, so the file is always written directly
            // inside ~/Fotos.
            var path = Path.Combine(Server.MapPath("~/Fotos"), Path.GetFileName(nombreFisico));
            archivo.SaveAs(path);
        }

        /// <summary>
        /// Deletes a stored photo by its stored name, which already includes the extension because
        /// GuardarFoto builds it that way. A missing file is skipped and a failed delete is
        /// ignored.
        /// </summary>
        private void BorrarFoto(string nombre, string extension)
        {
            var path = Request.MapPath("~/Fotos/" + nombre);

            if (System.IO.File.Exists(path))
            {
                try
                {
                    System.IO.File.Delete(path);
                }
                catch (Exception e)
                {
                    //No hacer nada
                }
            }
        }

        #endregion FOTOS


        /// <summary>
        /// Returns whether the document already exists, as JSON {existe}.
        /// </summary>
        public ActionResult ValidarExistenciaCi(string ci)
        {
            var res = SociosServices.ExisteCiEnSistema(ci);
            return Json(new { existe = res }, JsonRequestBehavior.AllowGet);
        }

        #region AGREGAR DIGITO DE CONTROL

        /// <summary>
        /// Appends the check digit as the last decimal digit. For example, 100001 gets digit 0 and
        /// becomes 1000010.
        /// </summary>
        public static int NroSocio(int numero)
        {
            var digitoControl = CalcularDigitoVerificador(numero);

            var nroSocio = numero * 10 + digitoControl;

            return nroSocio;
        }

        /// <summary>
        /// Weighs the first six decimal digits by 1, 2, 5, 6, 3 and 9 and takes the sum modulo 11,
        /// with a remainder of 10 mapped to 0. For 100001 the sum is 1 + 9 = 10, so the digit is 0.
        /// A number with fewer than six digits makes Num[5] throw IndexOutOfRangeException.
        /// </summary>
        public static int CalcularDigitoVerificador(int numero)
        {
            string Num = numero.ToString();

            Int32 Digito1 = Convert.ToInt32(Num[0]);
            Int32 Digito2 = Convert.ToInt32(Num[1]);
            Int32 Digito3 = Convert.ToInt32(Num[2]);
            Int32 Digito4 = Convert.ToInt32(Num[3]);
            Int32 Digito5 = Convert.ToInt32(Num[4]);
            Int32 Digito6 = Convert.ToInt32(Num[5]);

            // Convert.ToInt32 on a char gives its character code, so subtracting the code of '0'
            // turns each digit character into its numeric value.
            int valorCeroAsci = Convert.ToInt32('0');

            Digito1 -= valorCeroAsci;
            Digito2 -= valorCeroAsci;
            Digito3 -= valorCeroAsci;
            Digito4 -= valorCeroAsci;
            Digito5 -= valorCeroAsci;
            Digito6 -= valorCeroAsci;

            #region Algoritmo

            Digito1 = Digito1 * 1;
            Digito2 = Digito2 * 2;
            Digito3 = Digito3 * 5;
            Digito4 = Digito4 * 6;
            Digito5 = Digito5 * 3;
            Digito6 = Digito6 * 9;

            Int32 Total = Digito1 + Digito2 + Digito3 + Digito4 + Digito5 + Digito6;

            // Integer division followed by multiplication rounds Total down to a multiple of 11,
            // so the subtraction below gives Total mod 11, a value in 0..10.
            int division = Total;
            division = division / 11;
            division = division * 11;

            int resto = Total - division;



            // A remainder of 10 cannot fit in one digit, so it becomes 0 and the check digit
            // always stays in 0..9.
            if (resto == 10)
            {
                resto = 0;
            }

            return resto;

            #endregion
        }

        #endregion

        #region VALIDACIONES

        /// <summary>
        /// Reports fechaValida false for a null or invalid date. Otherwise it reports whether the
        /// age reaches EdadFinCadete, the same threshold Create uses to choose between "suscriptor"
        /// and "cadete".
        /// </summary>
        public ActionResult EsMayor(DateTime? fechaNacimiento)
        {
            if (fechaNacimiento == null)
            {
                return Json(new { fechaValida = false }, JsonRequestBehavior.AllowGet);
            }
            DateTime fecha = fechaNacimiento.Value;
            //Primero validar que sea una fecha válida
            bool fechaValida = FechasHelpers.ValidarFecha(fecha);
            if (!fechaValida)
            {
                return Json(new { fechaValida = false }, JsonRequestBehavior.AllowGet);
            }

            int edad = SociosHelpers.Edad(fecha);
            //Obtenemos el límite de edad para cades
            int edadLimiteCadete = ParametrosServices.getParametrosPasajeCategoriaVM().EdadFinCadete;

            if (edad >= edadLimiteCadete)
            {
                return Json(new { fechaValida = true, esMayor = true }, JsonRequestBehavior.AllowGet);
            }

            return Json(new { fechaValida = true, esMayor = false }, JsonRequestBehavior.AllowGet);
        }

        public ActionResult DebePagar(Socio s)
        {
            Categoria categoria = s.Categoria = db.Categorias.Find(s.CategoriaId);

            if (categoria.Paga)
            {
                return Json(new { todoCorrecto = true, debePagar = true }, JsonRequestBehavior.AllowGet);
            }

            return Json(new { todoCorrecto = true, debePagar = false }, JsonRequestBehavior.AllowGet);

        }

        /// <summary>
        /// Lowercasing first matters because TextInfo.ToTitleCase leaves words that are entirely
        /// upper case unchanged, so "PEREZ" would otherwise stay "PEREZ". The result depends on the
        /// current culture.
        /// </summary>
        private string AjustarMayusculas(string s)
        {
            var lower = s.ToLower();
            var formattedText = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(lower);

            return formattedText;
        }
        #endregion

        #region Saldo socio
        /// <summary>
        /// Renders the balance search page; the ci parameter is not used here, and the Socio is
        /// loaded later through GetSocioSaldo.
        /// </summary>
        [Authorize(Roles = "Master, Admin, Contador")]
        public ActionResult SaldoSocio(string ci)
        {
            return View();
        }
        /// <summary>
        /// Finds the Socio by a case-insensitive document match and returns the balance edit
        /// partial, or 404 if there is no match.
        /// </summary>
        [Authorize(Roles = "Master, Admin, Contador")]
        public ActionResult GetSocioSaldo(string ci)
        {

            Socio Socio = db.Socios.FirstOrDefault(x => x.Ci.ToLower() == ci.ToLower());
            if (Socio == null)
            {
                return HttpNotFound();
            }

            SaldoSocioVM model = new SaldoSocioVM
            {
                SocioId = Socio.SocioID,
                Nombre = Socio.Nombre + " " + Socio.Apellido,
                NroSocio = Socio.NroSocio,
                Ci = Socio.Ci,
                Saldo = Socio.SaldoSocio
            };

            return PartialView("_EditSaldoSocio", model);
        }

        /// <summary>
        /// EditarSaldoSocio returns 0 for a plain save and a positive count when it also marked
        /// that many receipts as paid. A negative value is an error, and the view is redisplayed.
        /// </summary>
        [HttpPost]
        [Authorize(Roles = "Master, Admin, Contador")]
        [ValidateAntiForgeryToken]
        public ActionResult SaldoSocio(SaldoSocioVM model)
        {
            if (ModelState.IsValid)
            {
                var user = User.Identity.Name;
                int res = SociosServices.EditarSaldoSocio(model, user);
                if (res == 0)
                {
                    TempData["Notifcacion"] = new Notification()
                    {
                        Message = "El saldo del socio fue editado correctamente",
                        Title = "Éxito",
                        Type = Entidades.Type.success
                    };
                }
                else if (res > 0)
                {
                    TempData["Notifcacion"] = new Notification()
                    {
                        Message = "El saldo del socio fue editado correctamente y se marcaron como pagos " + res + " recibos",
                        Title = "Éxito",
                        Type = Entidades.Type.success
                    };
                }
                else
                {
                    TempData["Notifcacion"] = new Notification()
                    {
                        Message = "Ha ocurrido un error, intentelo nuevamente",
                        Title = "Error",
                        Type = Entidades.Type.error
                    };
                    return View();
                }

                return RedirectToAction("Details", "Socios", new { id = model.SocioId });
            }

            return View();

        }
        #endregion

        #region EditarSocioAdmin
        /// <summary>
        /// Renders the admin edit search page; the Socio is fetched afterwards by
        /// GetSocioEditadoAdmin.
        /// </summary>
        [Authorize(Roles = "Master, Admin")]
        public ActionResult EditAdmin(string ci)
        {
            return View();
        }

        /// <summary>
        /// Finds the Socio by document, ignoring case, and returns the admin form partial with the
        /// category list in ViewBag, or 404 if there is no match.
        /// </summary>
        [Authorize(Roles = "Master, Admin")]
        public ActionResult GetSocioEditadoAdmin(string ci)
        {

            Socio Socio = db.Socios.FirstOrDefault(x => x.Ci.ToLower() == ci.ToLower());
            if (Socio == null)
            {
                return HttpNotFound();
            }

            // Formatted as month/year with no zero padding; month 3 gives "3/" followed by the
            // year.
            var fechaProximoPago = Socio.FechaProximoPago.Month.ToString() + "/" + Socio.FechaProximoPago.Year.ToString();

            EditAdminVM model = new EditAdminVM
            {
                SocioId = Socio.SocioID,
                Nombre = Socio.Nombre + " " + Socio.Apellido,
                NroSocio = Socio.NroSocio,
                Documento = Socio.Ci,
                CategoriaId = Socio.CategoriaId,
                DuracionCategoria = Socio.DuracionCategoria,
                DuracionCategoriaBackup = Socio.DuracionCategoriaBackup,
                FechaNacimiento = Socio.FechaNacimiento,
                FechaIngreso = Socio.FechaIngreso,
                Interior = Socio.Interior,
                StrFechaProximoPago = fechaProximoPago,
                TipoDocumento = Socio.TipoDocumento
            };

            ViewBag.Categorias = SociosServices.GetCategoriasAsSelectListItemList();

            return PartialView("_editAdminForm", model);
        }

        /// <summary>
        /// EditAdmin returns an empty string on success and an error message otherwise. The caller
        /// gets JSON, and the success notification goes into TempData for the next page the browser
        /// loads.
        /// </summary>
        [HttpPost]
        [Authorize(Roles = "Master, Admin")]
        [ValidateAntiForgeryToken]
        public ActionResult EditAdmin(EditAdminVM model)
        {
            var user = User.Identity.Name;
            string str = SociosServices.EditAdmin(model, user);

            if (str == "")
            {
                TempData["Notifcacion"] = new Notification()
                {
                    Message = "Se han guardado los datos con éxito",
                    Title = "Éxito",
                    Type = Entidades.Type.success
                };

                return Json(new { success = true, errorMessage = str }, JsonRequestBehavior.AllowGet);

            }
            else
            {
                return Json(new { success = false, errorMessage = str }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Any exception from the service is reduced to success = false, with no further detail.
        /// </summary>
        [Authorize(Roles = "Master, Admin")]
        public ActionResult CalcularFechaProximoPago(Guid socioId)
        {
            try
            {
                var fechaProximoPago = SociosServices.CalcularFechaProximoPago(socioId);
                return Json(new { success = true, fechaProximoPago =  fechaProximoPago}, JsonRequestBehavior.AllowGet);
            }
            catch (Exception e)
            {
                return Json(new { success = false }, JsonRequestBehavior.AllowGet);
            }

        }

        #endregion

        #region Otros

        /// <summary>
        /// Archives the notification through the service and returns plain "OK" text, with the
        /// success message left in TempData.
        /// </summary>
        public ActionResult ArchivarNotificacionVitalicio(Guid id)
        {
            SociosServices.ArchivarNotificacionVitalicio(id);

            TempData["Notifcacion"] = new Notification()
            {
                Message = "Se ha archivado la notificación con éxito",
                Title = "Éxito",
                Type = Entidades.Type.success
            };

            return Content("OK");
        }

        /// <summary>
        /// Saves the comment through the service. On success the user goes to the Socio's Details,
        /// and on any exception to Index with an error.
        /// </summary>
        [HttpPost]
        public ActionResult GuardarComentario(Guid socioId, string comentarios)
        {
            try
            {
                SociosServices.GuardarComentario(socioId, comentarios);

                TempData["Notifcacion"] = new Notification()
                {
                    Message = "El comentario fue guardado correctamente",
                    Title = "Éxito",
                    Type = Entidades.Type.success
                };

                return RedirectToAction("Details", "Socios", new { id = socioId });
            }
            catch (Exception e)
            {
                TempData["Notifcacion"] = new Notification()
                {
                    Message = "Ha ocurrido un error, intentelo nuevamente",
                    Title = "Error",
                    Type = Entidades.Type.error
                };
                return RedirectToAction("Index", "Socios");
            }


        }

        #region Editar Foto

        /// <summary>
        /// Reads the target photo size from the PhotoHeightPx and PhotoWidthPx appSettings, which
        /// must parse as integers. It also opens the current photo to read its width in pixels for
        /// the cropping view.
        /// </summary>
        [Authorize(Roles = "Master, Admin, Contador, Auxiliar")]
        public ActionResult EditarFoto(Guid socioId)
        {
            var height = int.Parse(ConfigurationManager.AppSettings["PhotoHeightPx"]);
            var width = int.Parse(ConfigurationManager.AppSettings["PhotoWidthPx"]);

            //Obtener nombre de la foto y pasarlo por viewbag
            var socio = db.Socios.Find(socioId);
            var foto = socio.Foto;

            var path = Path.Combine(Server.MapPath("~/Fotos"), Path.GetFileName(foto.Nombre));
            int widthFotoActual;
            // The using block disposes the image right away, because Image.FromFile keeps the file
            // locked until the image is disposed.
            using (var imagen = Image.FromFile(path))
            {
                widthFotoActual = imagen.Width;
            }

            EditFotoVM model = new EditFotoVM("/Fotos/" + socio.Foto.Nombre, socio.SocioID, height, width, widthFotoActual);

            return View(model);

        }

        /// <summary>
        /// Crops the stored photo to the rectangle (x1, y1, w, h), resizes it to resultWidthPx x
        /// resultHeightPx and saves it under a new GUID name with the same extension. It then
        /// points the Socio at the new file and deletes the old one. Any failure reports an error,
        /// and the user returns to Details either way.
        /// </summary>
        [HttpPost]
        virtual public ActionResult EditarFoto(int x1, int y1, int w, int h, Guid socioId, int resultWidthPx,
            int resultHeightPx)
        {
            try
            {
                //Traer la foto desde la db
                Socio socio = db.Socios.Find(socioId);
                Entidades.Picture Foto = socio.Foto;
                var rutaFisicaFoto = Path.Combine(Server.MapPath("~/Fotos"), Path.GetFileName(Foto.Nombre));

                //Generar iamgen nueva para guardar ahí la foto editada
                var newFileName = Guid.NewGuid().ToString() + Foto.Extension;
                // A new file name is used so the original is never overwritten while it is still
                // open for reading.
                var newPath = Path.Combine(Server.MapPath("~/Fotos"), newFileName);

                //Abrir la foto original (los using liberan las imágenes al terminar, aun si algo falla)
                using (Image original = Image.FromFile(rutaFisicaFoto))
                {
                    //Obtener un cropped image
                    var rectan = new Rectangle(x1, y1, w, h);
                    // Crop and resize results are disposed by the nested using blocks, even if
                    // saving fails.
                    using (var croppedImage = ImageHelper.CropImage(original, rectan))
                    //Obtener imagen con el tamaño original
                    using (var resizedImage = ImageHelper.ResizeImage(croppedImage, resultWidthPx,
                        resultHeightPx))
                    {
                        //Setear nuevo nombre de la foto en la db
                        socio.Foto.Nombre = newFileName;

                        //Guardar la imagen y los cambios en la db
                        resizedImage.Save(newPath);

                        // The database is updated only after the new file exists, so a failed save
                        // leaves the Socio pointing at the original photo.
                        db.SaveChanges();
                    }
                }
                //Dispose funciona como una sugerencia, por eso hacemos a continuación los colect y waiting for finalizers
                GC.Collect();
                // Runs after the using blocks close the original so that its file lock is released
                // before the delete below.
                GC.WaitForPendingFinalizers();

                //Borramos el archivo original
                System.IO.File.Delete(rutaFisicaFoto);

                //output successful message
                TempData["Notifcacion"] = new Notification()
                {
                    Message = "La foto fue editada correctamente",
                    Title = "Éxito",
                    Type = Entidades.Type.success
                };
            }
            catch (Exception e)
            {
                TempData["Notifcacion"] = new Notification()
                {
                    Message = "Ha ocurrido un error",
                    Title = "Error",
                    Type = Entidades.Type.error
                };
            }

            return RedirectToAction("Details", "Socios", new { id = socioId });

        }

        #endregion

        #endregion

        /// <summary>
        /// Returns every active Socio as JSON with the name, surname, number, document and id.
        /// </summary>
        [HttpGet]
        public ActionResult Socios()
        {
            var socios = SociosServices.GetSocios().Where(s => s.Activo == true);
            var sociosJson = socios.Select(x => new
            {
                nombre = x.Nombre,
                apellido = x.Apellido,
                nrosocio = x.NroSocio,
                ci = x.Ci,
                socioId = x.SocioID
            });

            return Json(sociosJson, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// The service renders the carnet PDF from the template path in the carnetPDF appSetting,
        /// mapped to a physical path. The inline Content-Disposition lets the browser show the PDF
        /// instead of downloading it, using the file name returned by the service.
        /// </summary>
        public FileContentResult Imprimir(Guid id)
        {
            byte[] reportpdf;
            string mimeType;
            string nombreArchivo;

            SociosServices.ImprimirCarnet(id, Server.MapPath(ConfigurationManager.AppSettings["carnetPDF"]), out reportpdf, out mimeType, out nombreArchivo);

            Response.AppendHeader("Content-Disposition", string.Format("inline; filename={0}.pdf", nombreArchivo));
            return File(reportpdf, "application/pdf");
        }
    }
}
