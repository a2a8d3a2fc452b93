/*
 * Saves a member's bet for the current reward date and rejects a second bet by the same member on
 * that date. The stored bet is a new entity built from the incoming one.
 */
using Entidades;
using Entidades.exceptions;
using System;
using System.Linq;

namespace Servicios
{
    public class ApuestaServices
    {
        private ApplicationDbContext db { get; set; }

        public ApuestaServices()
        {
            this.db = new ApplicationDbContext();    
        }
        public void Crear(Apuesta apuesta)
        {
            var fechaRewardServices = new FechaRewardServices();
		 // The current date drives both the duplicate check and the date given to the new bet.
		 FechaReward fechaActual= fechaRewardServices.FechaActual();
	     //Verificar si ya realizo una apuesta. UNA APUESTA POR FECHA
	        if (db.Apuestas.Any(a => a.Socio.SocioID==apuesta.Socio.SocioID && a.FechaReward.Id == fechaActual.Id))
	        {
		        throw new ReglaDeNegocioException(CodeExceptions.APUESTAS_UNICA_APUESTA_POR_FECHA);
	        }
            Apuesta nuevaApuesta=new Apuesta();
            // The date and member are fetched by id through this context, so the new bet points at
            // entities it tracks.
            nuevaApuesta.FechaReward=db.FechaRewards.Find( fechaActual.Id);
            nuevaApuesta.Id = Guid.NewGuid();
            nuevaApuesta.Local = apuesta.Local;
            nuevaApuesta.Socio=db.Socios.Find( apuesta.Socio.SocioID);
            nuevaApuesta.Visitante = apuesta.Visitante;

            db.Apuestas.Add(nuevaApuesta);
            db.SaveChanges();
           
        }
    }
}
