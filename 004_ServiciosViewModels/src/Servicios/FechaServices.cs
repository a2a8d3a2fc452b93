/*
 * CRUD for access-control fechas over one ApplicationDbContext per instance. It allows a single
 * fecha per calendar day and refuses to delete a fecha that Accesos rows reference.
 */
using Entidades;
using Entidades.exceptions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Servicios
{
    /// <summary>Fechas (partidos) del control de acceso.</summary>
    public class FechaServices
    {
        private ApplicationDbContext db { get; set; }

        public FechaServices()
        {
            db = new ApplicationDbContext();
        }

        public IEnumerable<Fecha> Todas()
        {
            return db.Fechas.ToList();
        }

        public Fecha Get(Guid id)
        {
            return db.Fechas.Find(id);
        }

        public void Crear(Fecha fecha)
        {
            ValidarDia(fecha);
            // The Id is set here, so the key filling in ApplicationDbContext.SaveChanges leaves it
            // as is.
            fecha.Id = Guid.NewGuid();
            db.Fechas.Add(fecha);
            db.SaveChanges();
        }

        public void Editar(Fecha fecha)
        {
            // Validation runs before the row is loaded; the Id exclusion in ValidarDia lets an
            // edited fecha stay on its own day.
            ValidarDia(fecha);
            var existente = db.Fechas.Find(fecha.Id);
            db.Entry(existente).CurrentValues.SetValues(fecha);
            db.SaveChanges();
        }

        public void Borrar(Guid id)
        {
            if (db.Accesos.Any(x => x.FechaId == id))
                throw new ReglaDeNegocioException(CodeExceptions.FECHAS_BORRAR_ACCESOS_ASOCIADOS);
            db.Fechas.Remove(db.Fechas.Find(id));
            db.SaveChanges();
        }

        private void ValidarDia(Fecha fecha)
        {
            // A fecha at 20:00 conflicts with any other fecha from 00:00 that day up to, but not
            // including, 00:00 the next day.
            var desde = fecha.Dia.Date;
            var hasta = desde.AddDays(1);
            if (db.Fechas.Any(x => x.Id != fecha.Id && x.Dia >= desde && x.Dia < hasta))
                throw new ReglaDeNegocioException(CodeExceptions.FECHAS_DATE_DUPLICADO);
        }
    }
}
