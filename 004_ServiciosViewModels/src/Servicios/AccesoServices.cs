/*
 * Returns every access record with its Socio and Fecha, and stores a new access only if none
 * exists for the same FechaId and SocioId. It then loads the saved record's Fecha and passes the
 * record to RewardsServices.CrearAccesoPartido.
 */
using Entidades;
using NLog;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace Servicios
{
    public class AccesoServices
    {
        ApplicationDbContext db { get; set; }
        private RewardsServices _rewardsServices { get; set; }

        /// <summary>
        /// Each instance builds its own context and rewards service, so instances share no tracked
        /// state.
        /// </summary>
        public AccesoServices()
        {
            db = new ApplicationDbContext();
            _rewardsServices = new RewardsServices();
        }

        public IEnumerable<Acceso> Todos()
        {
            return
                db.Accesos.Include(x => x.Socio)
                    .Include(x => x.Fecha)
                    .ToList();
        }

        public void Crear(Acceso acceso)
        {
            // A repeated FechaId/SocioId pair is ignored silently, with no insert and no reward
            // call.
            if (!db.Accesos.Any(a => a.FechaId == acceso.FechaId && a.SocioId == acceso.SocioId))
            {
                // Any Id the caller set is overwritten here.
                acceso.Id = Guid.NewGuid();
                db.Accesos.Add(acceso);
                db.SaveChanges();
                db.Entry(acceso).Reference(x => x.Fecha).Load(); // the points use acceso.Fecha
                _rewardsServices.CrearAccesoPartido(acceso, "ControlDeAcceso WS");
            }
        }
    }
}
