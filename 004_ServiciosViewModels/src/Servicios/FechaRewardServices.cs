/*
 * Manages the reward fechas: it creates, edits and deletes them while unprocessed, finds the one
 * open for bets, and turns a finished one into points. Each instance keeps one
 * ApplicationDbContext for all its calls. Procesar also builds ParametrosServices for the point
 * values and RewardsServices to record each Premio. The expected order is Crear with a future
 * start, optional Editar, then Procesar once the start has passed and both scores are set. After
 * Procesada is true, Editar, Borrar and Procesar refuse the fecha. ValidarDia refuses any save
 * that would put two fechas on the same calendar day.
 */
using Entidades;
using Entidades.exceptions;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace Servicios
{
    /// <summary>Fechas de la penca de rewards: los socios apuestan el resultado y al procesarla ganan puntos.</summary>
    public class FechaRewardServices
    {
        /// <summary>
        /// Long-lived context: entities returned by Get and Todas stay tracked by it across later
        /// calls.
        /// </summary>
        private ApplicationDbContext db { get; set; }

        public FechaRewardServices()
        {
            db = new ApplicationDbContext();
        }

        public IEnumerable<FechaReward> Todas()
        {
            return db.FechaRewards.ToList();
        }

        public FechaReward Get(Guid id)
        {
            return db.FechaRewards.Find(id);
        }

        /// <summary>La fecha en juego: la próxima sin procesar que todavía no empezó.</summary>
        public FechaReward FechaActual()
        {
            // Uses local time. Once a fecha's Inicio passes, it drops out and the next unprocessed
            // one takes its place; null comes back when none remains.
            var ahora = DateTime.Now;
            return db.FechaRewards.Where(x => !x.Procesada && x.Inicio > ahora).OrderBy(x => x.Inicio).FirstOrDefault();
        }

        public void Crear(FechaReward fecha)
        {
            if (fecha.Inicio <= DateTime.Now)
                throw new ReglaDeNegocioException(CodeExceptions.REWARDS_FECHA_POSTERIOR);
            ValidarDia(fecha);
            fecha.Id = Guid.NewGuid();
            fecha.Procesada = false;
            db.FechaRewards.Add(fecha);
            db.SaveChanges();
        }

        public void Editar(FechaReward fecha)
        {
            var existente = db.FechaRewards.Find(fecha.Id);
            if (existente.Procesada)
                throw new ReglaDeNegocioException(CodeExceptions.REWARDS_FECHA_YA_PROCESADA);
            ValidarDia(fecha);
            // Forced false so an edit cannot mark the fecha processed. SetValues then copies every
            // scalar value of the incoming object onto the tracked row.
            fecha.Procesada = false;
            db.Entry(existente).CurrentValues.SetValues(fecha);
            db.SaveChanges();
        }

        public void Borrar(Guid id)
        {
            var fecha = db.FechaRewards.Find(id);
            if (fecha.Procesada)
                throw new ReglaDeNegocioException(CodeExceptions.REWARDS_NO_BORRAR_FECHAS_PROCESADAS);
            // The fecha's bets are removed in the same SaveChanges as the fecha itself.
            db.Apuestas.RemoveRange(db.Apuestas.Where(x => x.FechaReward.Id == id));
            db.FechaRewards.Remove(fecha);
            db.SaveChanges();
        }

        /// <summary>Da a cada apuesta de una fecha pasada los puntos del resultado exacto o del ganador acertado.</summary>
        public void Procesar(Guid id)
        {
            var fecha = db.FechaRewards.Find(id);
            if (fecha.Procesada)
                throw new ReglaDeNegocioException(CodeExceptions.REWARDS_FECHA_YA_PROCESADA);
            if (fecha.Inicio > DateTime.Now)
                throw new ReglaDeNegocioException(CodeExceptions.REWARDS_FECHA_NO_PASADA);
            if (!fecha.ResultadoLocal.HasValue || !fecha.ResultadoVisitante.HasValue)
                throw new ReglaDeNegocioException(CodeExceptions.REWARDS_RESULTADO_VACIO);

            var parametros = new ParametrosServices().Get();
            var rewards = new RewardsServices();
            int local = fecha.ResultadoLocal.Value, visitante = fecha.ResultadoVisitante.Value;
            foreach (var apuesta in db.Apuestas.Include(x => x.Socio).Where(x => x.FechaReward.Id == id).ToList())
            {
                int puntos = 0;
                // Example with a final score of 2-1: a bet of 2-1 gets ResultadoPencaExacto. A bet
                // of 3-0 has the same sign of difference (+1) and gets ResultadoPenca. A bet of
                // 1-1 (sign 0) gets nothing. With a 0-0 final, every drawn bet that is not 0-0
                // gets ResultadoPenca.
                if (apuesta.Local == local && apuesta.Visitante == visitante)
                    puntos = parametros.ResultadoPencaExacto;
                else if (Math.Sign(apuesta.Local - apuesta.Visitante) == Math.Sign(local - visitante))
                    puntos = parametros.ResultadoPenca;
                // Zero points create no Premio, so a parameter set to 0 or below also creates
                // none.
                if (puntos > 0)
                    rewards.Crear(new Premio { Descripcion = "Penca - " + fecha.Descripcion, Rubro = Rubro.Accreditation, SocioId = apuesta.Socio.SocioID, Valor = puntos }, "Penca");
            }
            // Set only after every bet has been scored, then saved through this context, so a
            // second Procesar call hits the check above.
            fecha.Procesada = true;
            db.SaveChanges();
        }

        private void ValidarDia(FechaReward fecha)
        {
            // The window runs from 00:00 of the fecha's date to 00:00 of the next day. The Id
            // exclusion lets Editar keep a fecha on its own day.
            var desde = fecha.Inicio.Date;
            var hasta = desde.AddDays(1);
            if (db.FechaRewards.Any(x => x.Id != fecha.Id && x.Inicio >= desde && x.Inicio < hasta))
                throw new ReglaDeNegocioException(CodeExceptions.REWARDS_YA_EXISTE_FECHA_PARA_ESE_DIA);
        }
    }
}
