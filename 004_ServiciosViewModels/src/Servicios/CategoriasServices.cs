/*
 * Manages member categories. It finds category rows by their fixed names and runs the periodic
 * automatic promotion of active members. Each instance creates its own ApplicationDbContext and
 * uses it for every query, so the promotion pass tracks all its changes and saves them once at the
 * end. The lookup helpers go through GetCategoriaId or GetCategoria, which return Guid.Empty or
 * null when a name is absent, while the promotion pass and TipoCategoria use First and throw
 * instead. Promotions are logged through LogServices.
 */
using Entidades;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Servicios
{
    public class CategoriasServices
    {
        /// <summary>
        /// Context owned by this instance; entities loaded through it stay tracked until
        /// SaveChanges runs.
        /// </summary>
        private ApplicationDbContext db { get; set; }
        private LogServices LogServices { get; set; }
        public CategoriasServices()
        {
            db = new ApplicationDbContext();
            this.LogServices = new LogServices();
        }

        #region Public Methods

        /// <summary>
        /// Runs one promotion pass over every active member. Each call adds one to
        /// DuracionCategoria before the checks, and the else-if chain allows at most one promotion
        /// per member per call. A promotion copies the duration into DuracionCategoriaBackup and
        /// restarts it at 0. Nothing reaches the database until the single SaveChanges at the end,
        /// so an exception midway saves nothing, though log lines already written remain.
        /// </summary>
        public void CalcularCambiosAutomaticosDeCategoria(string userName)
        {
            // First throws if any of these categories or the Parametros row is missing.
            var cat_cadete = db.Categorias.First(x => x.Nombre.ToLower() == "cadete");
            var cat_cadete_pago = db.Categorias.First(x => x.Nombre.ToLower() == "cadete con pago");
            var cat_suscriptor = db.Categorias.First(x => x.Nombre.ToLower() == "suscriptor");
            var cat_activo = db.Categorias.First(x => x.Nombre.ToLower() == "activo");
            var cat_vitalicio = db.Categorias.First(x => x.Nombre.ToLower() == "vitalicio");
            var parametros = db.Parametros.First();

            var EdadFinCadete = parametros.EdadFinCadete; 
            var EdadMinActivo = parametros.EdadMinActivo; 
            var TiempoMinActivoParaSerVitalicio = parametros.TiempoMinActivoParaSerVitalicio;
            var TiempoMinSuscriptorParaSerActivo = parametros.TiempoMinSuscriptorParaSerActivo;

            var sociosActivos = db.Socios.Where(x => x.Activo);

            foreach (var socio in sociosActivos)
            {
                // Records whether the member moves from a non-paying to a paying category, which
                // decides below whether a next payment date is set.
                var catAnteriorPaga = socio.Categoria.Paga;
                var catNuevaPaga = catAnteriorPaga;
                var edadEnElMesActual = SociosHelpers.EdadAFinDeMes(socio.FechaNacimiento);
                // Counted before the checks, so a member whose duration was 11 reaches 12 in this
                // pass and is compared as 12.
                socio.DuracionCategoria++;
                if (socio.CategoriaId == cat_cadete.CategoriaId || socio.CategoriaId == cat_cadete_pago.CategoriaId)
                {
                    // Both cadet variants move to suscriptor on age alone, with no minimum time in
                    // the category.
                    if (edadEnElMesActual >= EdadFinCadete)
                    {
                        var categoriaAnteriorId = socio.CategoriaId;
                        socio.CategoriaId = cat_suscriptor.CategoriaId;
                        socio.Categoria = cat_suscriptor;
                        socio.DuracionCategoriaBackup = socio.DuracionCategoria;
                        socio.DuracionCategoria = 0;

                        var logMsg = socio.ToOneLineString() + " - CAMBIO AUTOMÁTICO DE CATEGORÍA";
                        if (categoriaAnteriorId == cat_cadete.CategoriaId) logMsg += ": CADETE -> SUSCRIPTOR ";
                        else if (categoriaAnteriorId == cat_cadete_pago.CategoriaId) logMsg += ": CADETE CON PAGO -> SUSCRIPTOR ";
                        logMsg += "(" + userName + ")";

                        LogServices.LogCambiosCategoria(LogLevel.Info, logMsg);
                        catNuevaPaga = true;
                    }
                }
                else
                  if (socio.CategoriaId == cat_suscriptor.CategoriaId)
                {
                    // Both conditions are needed; e.g. with TiempoMinSuscriptorParaSerActivo at
                    // 12, a suscriptor who is old enough still waits until the incremented
                    // duration reaches 12.
                    if (edadEnElMesActual >= EdadMinActivo && socio.DuracionCategoria >= TiempoMinSuscriptorParaSerActivo)
                    {
                        socio.CategoriaId = cat_activo.CategoriaId;
                        socio.Categoria = cat_activo;
                        socio.DuracionCategoriaBackup = socio.DuracionCategoria;
                        socio.DuracionCategoria = 0;

                        var logMsg = socio.ToOneLineString() + " - CAMBIO AUTOMÁTICO DE CATEGORÍA: SUSCRIPTOR -> ACTIVO (" + userName + ")";
                        LogServices.LogCambiosCategoria(LogLevel.Info, logMsg);
                        catNuevaPaga = true;
                    }
                }
                else
                      if (socio.CategoriaId == cat_activo.CategoriaId)
                {
                    // The parameter is multiplied by 12 before it is compared with the duration,
                    // so a value of 10 needs DuracionCategoria of at least 120. Any nonzero
                    // Deuda() blocks the promotion.
                    if (socio.DuracionCategoria >= TiempoMinActivoParaSerVitalicio * 12 && socio.Deuda() == 0)
                    {
                        socio.CategoriaId = cat_vitalicio.CategoriaId;
                        socio.Categoria = cat_vitalicio;
                        socio.DuracionCategoriaBackup = socio.DuracionCategoria;
                        socio.DuracionCategoria = 0;

                        var notificacion = new NotificacionVitalicioNuevo
                        {
                            SocioId = socio.SocioID,
                            Archivada = false,
                            Fecha = DateTime.Now,
                        };
                        // The notification is only added to the context and is stored by the
                        // SaveChanges at the end.
                        db.NotificacionesVitalicioNuevo.Add(notificacion);

                        var logMsg = socio.ToOneLineString() + " - CAMBIO AUTOMÁTICO DE CATEGORÍA: ACTIVO -> VITALICIO (" + userName + ")";
                        LogServices.LogCambiosCategoria(LogLevel.Info, logMsg);
                        // Vitalicio counts as non-paying here, so this promotion never sets a new
                        // payment date.
                        catNuevaPaga = false;
                    }
                }

                // Only a switch into a paying category matters; if the last receipt no longer
                // covers the member, the next payment falls one month from now.
                if (!catAnteriorPaga && catNuevaPaga)
                {
                    if (!socio.UltimoReciboEstaVigente())
                    {
                        socio.FechaProximoPago = DateTime.Now.AddMonths(1);
                    }
                }
            }

            db.SaveChanges();
        }

        /// <summary>
        /// Builds a semicolon-separated line with the member's data, the old and new category and
        /// the duration.
        /// </summary>
        private string SocioToString(Socio socio, string catVieja, string catNueva, int duracion)
        {
            var str = socio.NroSocio.ToString() + ";"
                + socio.Nombre
                + socio.Apellido + ";"
                + socio.Ci + ";"
                + socio.FechaNacimiento.ToShortDateString() + ";"
                + socio.FechaIngreso.ToShortDateString() + ";"
                + catVieja + ";"
                + catNueva + ";"
                + duracion.ToString();
            return str;
        }

        /// <summary>
        /// Classifies an ID as 1 for either cadet category, 2 for either vitalicio category and 0
        /// otherwise. The vitalicio rows are queried only when the ID is not a cadet one, and First
        /// throws if a looked-up name is missing.
        /// </summary>
        public int TipoCategoria(Guid id)
        {
            var catCadeteId = db.Categorias.First(x => x.Nombre.ToLower() == "cadete").CategoriaId;
            var catCadetePagoId = db.Categorias.First(x => x.Nombre.ToLower() == "cadete con pago").CategoriaId;
            if (id == catCadeteId || id == catCadetePagoId) return 1;// cadete

            var catVitalicioId = db.Categorias.First(x => x.Nombre.ToLower() == "vitalicio").CategoriaId;
            var catVitalicioPagoId = db.Categorias.First(x => x.Nombre.ToLower() == "vitalicio con pago").CategoriaId;
            if (id == catVitalicioId || id == catVitalicioPagoId) return 2;// vitalicio
            return 0;
        }

        public bool ExisteCategoria(Guid id)
        {
            return db.Categorias.Any(x => x.CategoriaId == id);
        }

        /// <summary>
        /// Each cadet pair and each vitalicio pair counts as one group: cadete to cadete con pago
        /// returns false, cadete to suscriptor returns true. Any other previous category counts as
        /// changed whenever the IDs differ.
        /// </summary>
        public bool CambioDeCategoria(Guid catAnterior, Guid catNueva)
        {
            var cadeteId = GetCadeteId();
            var cadetePagoId = GetCadetePagoId();

            if (catAnterior == cadeteId || catAnterior == cadetePagoId)
                return catNueva != cadeteId && catNueva != cadetePagoId;

            var vitalicioId = GetVitalicioId();
            var vitalicioPagoId = GetVitalicioPagoId();

            if (catAnterior == vitalicioId || catAnterior == vitalicioPagoId)
                return catNueva != vitalicioId && catNueva != vitalicioPagoId;

            return catNueva != catAnterior;
        }

        /// <summary>
        /// A re-enrolling activo member goes back to suscriptor; every other category is kept.
        /// </summary>
        public Guid GetCategoriaReinscripcion(Guid categoriaId)
        {
            if (categoriaId == GetActivoId())
            {
                return GetSuscriptorId();
            }
            return categoriaId;
        }

        /// <summary>
        /// Four entries in fixed order; a name that is not found adds Guid.Empty.
        /// </summary>
        public List<Guid> GetCategoriasParaSociosInterior()
        {
            var lista = new List<Guid>();
            lista.Add(GetSuscriptorId());
            lista.Add(GetActivoId());
            lista.Add(GetVitalicioId());
            lista.Add(GetVitalicioPagoId());

            return lista;
        }

        /// <summary>
        /// True for the three "con pago" categories; each comparison runs its own query, and the ||
        /// stops at the first match.
        /// </summary>
        public bool EsCategoriaHonoraria(Guid categoriaId)
        {
            return
                (categoriaId == GetCadetePagoId()) ||
                (categoriaId == GetVitalicioPagoId()) ||
                (categoriaId == GetPresidenteHonorarioPagoId());
        }

        /// <summary>
        /// Only the argument is lowercased here, unlike the lookups above, which lowercase the
        /// stored name. The stored Nombre is compared as is against the lowercased text, and
        /// Guid.Empty comes back when nothing matches.
        /// </summary>
        public Guid GetCategoriaId(string nombre)
        {
            var cat = db.Categorias.FirstOrDefault(x => x.Nombre.Equals(nombre.ToLower()));
            if (cat==null)
                return Guid.Empty;
            return cat.CategoriaId;
         }

        public Guid GetCadeteId()
        {
            return GetCategoriaId("cadete");
        }

        public Guid GetCadetePagoId()
        {
            return GetCategoriaId("cadete con pago");
        }

        public Guid GetSuscriptorId()
        {
            return GetCategoriaId("suscriptor");
        }
        public Guid GetActivoId()
        {
            return GetCategoriaId("activo");
        }

        public Guid GetVitalicioId()
        {
            return GetCategoriaId("vitalicio");
        }

        public Guid GetVitalicioPagoId()
        {
            return GetCategoriaId("vitalicio con pago");
        }

        public Guid GetPresidenteHonorarioPagoId()
        {
            // GetCategoriaId lowercases this mixed-case name before comparing.
            return GetCategoriaId("Presidente honorario con pago");
        }

        /// <summary>
        /// Same lookup as GetCategoriaId, but it returns the entity, or null when no name matches.
        /// </summary>
        public Categoria GetCategoria(string nombre)
        {
            var cat = db.Categorias.FirstOrDefault(x => x.Nombre.Equals(nombre.ToLower()));
            if (cat == null)
                return null;
            return cat;
        }

        public Categoria GetCadete()
        {
            return GetCategoria("cadete");
        }

        public Categoria GetCadetePago()
        {
            return GetCategoria("cadete con pago");
        }

        public Categoria GetSuscriptor()
        {
            return GetCategoria("suscriptor");
        }

        public Categoria GetActivo()
        {
            return GetCategoria("activo");
        }

        public Categoria GetVitalicio()
        {
            return GetCategoria("vitalicio");
        }

        public Categoria GetVitalicioPago()
        {
            return GetCategoria("vitalicio con pago");
        }

        public Categoria GetPresidenteHonorarioPago()
        {
            return GetCategoria("Presidente honorario con pago");
        }
        #endregion

    }
}
