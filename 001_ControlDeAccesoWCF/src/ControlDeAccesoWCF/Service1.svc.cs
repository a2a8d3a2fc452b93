/*
 * Implements the access-control service on top of ApplicationDbContext and the Servicios layer.
 * Read operations open a context per call, load members, dates, exclusions or semi-enabled
 * cédulas, and project them into the CA_ contracts. Member lists get a verdict from ObtenerAcceso,
 * which weighs exclusion, activity, category, a yearly entry cap and the age of the latest paid
 * receipt against the Parametros thresholds. Write operations turn incoming accesses and
 * pre-members into entities: plain accesses go one by one through AccesoServices, while Auf
 * accesses are deduplicated by cédula and saved in one batch, with equipo, cargo and category
 * matched from CSV files named in app settings.
 */
using ControlDeAccesoWCF.Entidades;
using Entidades;
using Servicios;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Hosting;
using Z.EntityFramework.Plus;

namespace ControlDeAccesoWCF
{
    public class Service1 : IControlDeAccesoService
    {
        /// <summary>
        /// Builds the list of active members with a verdict for each, materializing everything
        /// before the context is disposed.
        /// </summary>
        public List<CA_Socio> ObtenerSocios()
        {
            using (var context = new ApplicationDbContext())
            {
                var sociosLista = new List<CA_Socio>();
                // Receipts are filtered to Pagado at load time, and AsNoTracking is used because
                // these entities are only read.
                var lista =
                    context.Socios.Where(x => x.Activo)
                        .IncludeOptimized(y => y.Recibos.Where(r => r.Estado == global::Entidades.EstadoRecibo.Pagado))
                        .AsNoTracking().ToList();

                // First() throws if Parametros has no row; this single row supplies the thresholds
                // for every member.
                var parametro = context.Parametros.First();

                foreach (var s in lista)
                {
                    sociosLista.Add(new CA_Socio
                    {
                        CI = s.Ci,
                        Id = s.SocioID,
                        Imagen = s.Foto.Nombre,
                        Ingreso = s.FechaIngreso,
                        Nombre = string.Format("{0} {1}", s.Nombre, s.Apellido),
                        Numero = s.NroSocio,
                        AccesoResult = ObtenerAcceso(s.Recibos, parametro, s)
                    });
                }

                return sociosLista;
            }
        }

        /// <summary>
        /// Counts active members in the database without loading them.
        /// </summary>
        public int ObtenerSociosCount()
        {
            using (var context = new ApplicationDbContext())
                return context.Socios.Count(x => x.Activo);
        }

        /// <summary>
        /// Filters on Dia.Year, so ano is a full calendar year; ToList runs the query before the
        /// context is disposed.
        /// </summary>
        public IEnumerable<CA_Fecha> ObtenerFechas(int ano)
        {
            try
            {
                using (var context = new ApplicationDbContext())
                    return
                        context.Fechas.Where(f => f.Dia.Year == ano)
                            .OrderByDescending(x => x.Dia)
                            .Select(x => new CA_Fecha
                            {
                                Dia = x.Dia,
                                Id = x.Id,
                                Nombre = x.Nombre
                            }).ToList();
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, and execution falls through to return null,
                // so callers must handle a null result.
                var log = new LogServices();
                log.Log(ex);
            }

            return null;
        }

        /// <summary>
        /// Stores each access with a separate AccesoServices.Crear call; the incoming Id is not
        /// copied.
        /// </summary>
        public void EnviarAccesos(IEnumerable<CA_Acceso> accesos)
        {
            var servicioAcceso = new AccesoServices();

            try
            {
                foreach (var acceso in accesos)
                {
                    servicioAcceso.Crear(new Acceso()
                    {
                        AccesoResult = acceso.AccesoResult,
                        FechaId = acceso.FechaId,
                        SocioId = acceso.SocioId,
                        FehcaAcceso = acceso.FehcaAcceso
                    });
                }
            }
            catch (Exception ex)
            {
                // Nothing here undoes the items already passed to Crear before the failing one;
                // the error is logged and rethrown to the client.
                var log = new LogServices();
                log.Log(ex);
                throw;
            }
        }

        /// <summary>
        /// Select is lazy, so each record is mapped to a PreSocio only when CargarPreSocios
        /// enumerates the sequence; its bool is returned unchanged.
        /// </summary>
        public bool CargarPreSocios(IEnumerable<CA_PreSocio> preSocios)
        {
            var servicio = new PreSociosServices();
            return
                servicio.CargarPreSocios(preSocios.Select(x => new PreSocio
                {
                    ImagenBytes = x.ImagenBytes,
                    Apellidos = x.Apellidos,
                    Cedula = x.Cedula,
                    Email = x.Email,
                    Nacimiento = x.Nacimiento,
                    Nombres = x.Nombres,
                    Telefono = x.Telefono
                }));
        }

        /// <summary>
        /// Returns every row of Excluidos, reduced to its Cedula.
        /// </summary>
        public List<CA_Excluido> ObtenerExcluidos()
        {
            using (var context = new ApplicationDbContext())
            {
                var lista = context.Excluidos;

                return lista.Select(x => new CA_Excluido
                {
                    Cedula = x.Cedula
                }).ToList();
            }
        }

        /// <summary>
        /// Unlike ObtenerSocios, this loads all members, active or not, with all their receipts, so
        /// ObtenerAcceso can return Inactivo here and applies the paid-only filter itself.
        /// </summary>
        public List<CA_Socio> ObtenerSociosAutoAfiliacion()
        {
            using (var context = new ApplicationDbContext())
            {
                List<CA_Socio> lista = new List<CA_Socio>();
                var socios = context.Socios.Include(x => x.Recibos).ToList();
                var parametros = context.Parametros.First();

                // Verdicts are computed in parallel, so the returned list is not in the order of
                // socios and its order can vary between calls.
                System.Threading.Tasks.Parallel.ForEach(socios, x =>
                {
                    var socio = new CA_Socio()
                    {
                        CI = x.Ci,
                        Id = x.SocioID,
                        Imagen = x.Foto.Nombre,
                        Ingreso = x.FechaIngreso,
                        Nombre = string.Format("{0} {1}", x.Nombre, x.Apellido),
                        Numero = x.NroSocio,
                        AccesoResult = ObtenerAcceso(x.Recibos, parametros, x)
                    };

                    // List<T> is not thread-safe, so the shared result list is locked for each
                    // Add.
                    lock (lista)
                    {
                        lista.Add(socio);
                    }
                });

                return lista;
            }
        }

        /// <summary>
        /// Lists the Auf accesses stored for one fecha and marks each one DebeConsultarAccesoAuf
        /// whatever its stored value; FechaDeAcceso and Carne are left unset.
        /// </summary>
        public List<CA_AccesoAuf> ObtenerAccesosAuf(Guid fechaId)
        {
            using (var context = new ApplicationDbContext())
            {
                List<CA_AccesoAuf> lista = new List<CA_AccesoAuf>();
                var accesos = context.AccesosAuf.Where(x => x.FechaId == fechaId);

                // The query is enumerated inside the using block, so it runs before the context is
                // disposed.
                foreach (var a in accesos)
                {
                    lista.Add(new CA_AccesoAuf
                    {
                        AccesoResult = CA_AccesoResult.DebeConsultarAccesoAuf,
                        Cargo = a.Cargo,
                        CategoriaCarnet = a.CategoriaCarnet,
                        Cedula = a.Cedula,
                        Equipo = a.Equipo,
                        FechaId = a.FechaId,
                        Id = a.Id,
                        Nombre = a.Nombre
                    });
                }

                return lista;
            }
        }

        public List<CA_SemiHabilitado> ObtenerSemiHabilitados()
        {
            using (var context = new ApplicationDbContext())
            {
                List<CA_SemiHabilitado> lista = new List<CA_SemiHabilitado>();
                var semis = context.SemiHabilitadosAuf;

                // Each row costs one more database query, because ObtenerAccesoSemiHabilitado
                // opens its own context.
                foreach (var s in semis)
                {
                    lista.Add(new CA_SemiHabilitado
                    {
                        Cedula = s.Cedula,
                        AccesoResult = ObtenerAccesoSemiHabilitado(s.Cedula)
                    });
                }

                return lista;
            }
        }

        /// <summary>
        /// Adds one AccesoAuf for each incoming item whose cédula is new for fechaId, then saves
        /// them with a single SaveChanges, so a failure during the save stores none of the batch.
        /// </summary>
        public void EnviarAccesosAuf(IEnumerable<CA_AccesoAuf> accesos, Guid fechaId)
        {
            try
            {
                using (var context = new ApplicationDbContext())
                {
                    foreach (var acceso in accesos)
                    {
                        // Checks the database for the same Cedula on this fecha, and the Local set
                        // for rows added earlier in this call; for example, two items with the
                        // same Cedula produce one new row.
                        bool existeAcceso = context.AccesosAuf.Any(x => x.Cedula == acceso.Cedula &&
                            x.FechaId == fechaId) || context.AccesosAuf.Local.Any(x => x.Cedula == acceso.Cedula);

                        if (!existeAcceso)
                        {
                            // Each new item rereads the CSV files, and ObtenerCategoriaCarnet
                            // calls ObtenerCargo again, so the cargos file is read twice per item.
                            context.AccesosAuf.Add(new global::Entidades.AccesoAuf
                            {
                                // A fresh Guid is used; the incoming Id and FechaId give way to a
                                // new key and the fechaId parameter.
                                Id = Guid.NewGuid(),
                                Cedula = acceso.Cedula,
                                Nombre = acceso.Nombre,
                                FechaId = fechaId,
                                FehcaAcceso = acceso.FechaDeAcceso,
                                Acceso = acceso.AccesoResult,
                                Carne = acceso.Carne,
                                Equipo = ObtenerEquipo(acceso),
                                Cargo = ObtenerCargo(acceso),
                                CategoriaCarnet = ObtenerCategoriaCarnet(acceso)
                            });
                        }
                    }

                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                // The error is logged and rethrown; since SaveChanges is the last step, an earlier
                // failure leaves nothing stored.
                var log = new LogServices();
                log.Log(ex);
                throw;
            }
        }

        #region Utils

        /// <summary>
        /// Decides a member's verdict in a fixed order: Excluido, then Inactivo, then Habilitado
        /// when there is no paid receipt or the member is in one of three configured categories,
        /// then the yearly cap for Interior members, and last the age of the latest paid receipt.
        /// </summary>
        private CA_AccesoResult ObtenerAcceso(IEnumerable<Recibo> recibos, Parametros parametro, Socio socio)
        {
            // Latest paid receipt by FechaGenerado; null when the member has no paid receipt.
            var recibo = recibos
                .Where(r => r.Estado == global::Entidades.EstadoRecibo.Pagado)
                .OrderByDescending(x => x.FechaGenerado)
                .FirstOrDefault();

            // Exclusion is checked before activity, so a member who is both excluded and inactive
            // gets Excluido.
            if (socio.Excluido)
            {
                return CA_AccesoResult.Excluido;
            }

            if (!socio.Activo)
            {
                return CA_AccesoResult.Inactivo;
            }

            int semaforoAmarillo = parametro.SemaforoAmarillo;
            int semaforoRojo = parametro.SemaforoRojo;

            if (recibo == null)
                return CA_AccesoResult.Habilitado;
            else
            {
                // Guid.Parse throws if a setting is missing or malformed; the category comes from
                // the receipt's Socio, and these three categories are Habilitado whatever the
                // receipt's age.
                if (recibo.Socio.CategoriaId == Guid.Parse(ConfigurationManager.AppSettings["IdCategoriaVitalicioConPago"]) ||
                    recibo.Socio.CategoriaId == Guid.Parse(ConfigurationManager.AppSettings["IdCategoriaCadeteConPago"]) ||
                    recibo.Socio.CategoriaId == Guid.Parse(ConfigurationManager.AppSettings["IdCategoriaPresidenteHonorarioConPago"]))
                {
                    return CA_AccesoResult.Habilitado;
                }
                else
                {
                    //Si el socio tiene carnet Interior limita la cantidad de accesos según el parámetro
                    if (recibo.Socio.Interior)
                    {
                        // Counts this member's stored accesses in the current year in a separate
                        // context; at or above the cap the verdict is NoHabilitadoSocioInterior
                        // before receipt age is looked at. For example, a cap of 5 with 5 accesses
                        // gives NoHabilitadoSocioInterior.
                        int cantidadMaximaDeAccesos = parametro.CantidadMaximaAccesosSocioInterior;
                        using (var context = new ApplicationDbContext())
                        {
                            DateTime fechaDesde = new DateTime(DateTime.Now.Year, 1, 1);
                            // The range is half-open, from the start of this year up to but not
                            // including the start of the next.
                            DateTime fechaHasta = new DateTime(DateTime.Now.Year + 1, 1, 1);
                            int accesosDelSocio = context.Accesos.Count(a => a.SocioId == recibo.SocioId &&
                                a.FehcaAcceso >= fechaDesde && a.FehcaAcceso < fechaHasta);

                            if (accesosDelSocio >= cantidadMaximaDeAccesos)
                                return CA_AccesoResult.NoHabilitadoSocioInterior;
                        }
                    }

                    // Receipt age in days: up to SemaforoAmarillo is Habilitado, above it up to
                    // SemaforoRojo is ProximoAVencer, and above SemaforoRojo is NoHabilitado. For
                    // example, with 30 and 45, a receipt 40 days old gives ProximoAVencer.
                    if ((DateTime.Now - recibo.FechaGenerado).TotalDays <= semaforoAmarillo)
                        return CA_AccesoResult.Habilitado;
                    else if ((DateTime.Now - recibo.FechaGenerado).TotalDays > semaforoAmarillo &&
                        (DateTime.Now - recibo.FechaGenerado).TotalDays <= semaforoRojo)
                        return CA_AccesoResult.ProximoAVencer;
                    else if ((DateTime.Now - recibo.FechaGenerado).TotalDays > semaforoRojo)
                        return CA_AccesoResult.NoHabilitado;
                    else
                        return CA_AccesoResult.DebeConsultar;
                }
            }
        }

        /// <summary>
        /// Returns Excluido when the cédula is in Excluidos and DebeConsultarAccesoAuf otherwise; a
        /// database error is logged and yields DebeConsultar rather than failing the whole list.
        /// </summary>
        private CA_AccesoResult ObtenerAccesoSemiHabilitado(string cedula)
        {
            try
            {
                using (var context = new ApplicationDbContext())
                {
                    return context.Excluidos.Any(x => x.Cedula == cedula) ?
                        CA_AccesoResult.Excluido :
                        CA_AccesoResult.DebeConsultarAccesoAuf;
                }
            }
            catch (Exception ex)
            {
                var log = new LogServices();
                log.Log(ex);

                return CA_AccesoResult.DebeConsultar;
            }
        }

        /// <summary>
        /// Finds the longest category name that occurs in the part of Carne after the cargo,
        /// comparing in lowercase, and returns it uppercased, or empty when nothing matches.
        /// </summary>
        private string ObtenerCategoriaCarnet(CA_AccesoAuf acceso)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["CategoriasCsvFilePath"]);
            // Each line is split on ';' and its second field is taken, so every line needs at
            // least two fields; ReadLines streams the file while the query runs.
            var lineas = File.ReadLines(path).Select(x => x.Split(';')[1].ToLower());

            string cargo = ObtenerCargo(acceso).ToLower();
            string carnet = acceso.Carne.ToLower();
            // Drops everything up to and including the last occurrence of the cargo. For example,
            // carnet "juez a" with cargo "juez" leaves " a"; with no cargo the whole carnet is
            // kept.
            int lastIndexOfCargo = cargo.Length == 0 ? 0 : carnet.LastIndexOf(cargo);
            string carnetSinCargo = carnet.Substring(lastIndexOfCargo + cargo.Length);

            // The longest match wins, so a longer category name is preferred over a shorter one
            // contained in it.
            string result = lineas
                .Where(x => carnetSinCargo.ToLower().Contains(x))
                .OrderByDescending(x => x.Length)
                .FirstOrDefault();

            return result == null ? string.Empty : result.ToUpper();
        }

        /// <summary>
        /// Does the same lowercase, longest-match lookup against the cargos CSV over the whole
        /// Carne, returning it uppercased or empty.
        /// </summary>
        private string ObtenerCargo(CA_AccesoAuf acceso)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["CargosCsvFilePath"]);
            var lineas = File.ReadLines(path).Select(x => x.Split(';')[1].ToLower());
            string result = lineas
                .Where(x => acceso.Carne.ToLower().Contains(x))
                .OrderByDescending(x => x.Length)
                .FirstOrDefault();

            return result == null ? string.Empty : result.ToUpper();
        }

        /// <summary>
        /// Unlike the other two lookups, this match is case-sensitive and takes the first club in
        /// file order that occurs in Carne, not the longest.
        /// </summary>
        private string ObtenerEquipo(CA_AccesoAuf acceso)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["ClubesCsvFilePath"]);
            var lineas = File.ReadLines(path).Select(x => x.Split(';')[1]);
            string result = lineas
                .FirstOrDefault(x => acceso.Carne.Contains(x));

            return result == null ? string.Empty : result.ToUpper();
        }

        #endregion
    }
}
