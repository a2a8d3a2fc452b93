/*
 * Define the points-and-prediction-game entities. Premio records one points movement for a socio,
 * with Rubro giving its direction. FechaReward is a match socios predict a score for, and each
 * Apuesta links one socio to one FechaReward with predicted local and away goals. All keys are
 * Guids generated by the database.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Entidades
{
    /// <summary>Movimiento de puntos (rewards) de un socio.</summary>
    public class Premio
    {
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public Guid Id { get; set; }

        [Display(Name = "Socio")]
        public Guid SocioId { get; set; }

        public virtual Socio Socio { get; set; }

        [Display(Name = "Rubro")]
        public Rubro Rubro { get; set; }

        /// <summary>
        /// Stored as a positive magnitude in practice, because ToOneLineString adds the sign from
        /// Rubro.
        /// </summary>
        [Display(Name = "Puntos")]
        public int Valor { get; set; }

        [Display(Name = "Descripción")]
        public String Descripcion { get; set; }

        [Display(Name = "Fecha")]
        public DateTime FechaCreacion { get; set; }

        public String ToOneLineString()
        {
            string socio = Socio != null ? Socio.ToOneLineString() : "socioId " + SocioId;
            // Only Rubro.Credito gets "+"; every other Rubro value is shown as a debit.
            string signo = Rubro == Rubro.Credito ? "+" : "-";
            // For example, a credit of 50 points gives "premio +50 puntos - <Descripcion> -
            // <socio>".
            return "premio " + signo + Valor + " puntos - " + Descripcion + " - " + socio;
        }
    }

    /// <summary>Fecha de la penca: los socios apuestan el resultado del partido.</summary>
    public class FechaReward
    {
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public Guid Id { get; set; }

        [Required(ErrorMessage = "La descripción es requerida")]
        [Display(Name = "Descripción")]
        public String Descripcion { get; set; }

        [Display(Name = "Inicio")]
        public DateTime Inicio { get; set; }

        /// <summary>
        /// Nullable, so a fecha can be created before its score is entered; both goals are null
        /// until then.
        /// </summary>
        [Display(Name = "Goles local")]
        public int? ResultadoLocal { get; set; }

        [Display(Name = "Goles visitante")]
        public int? ResultadoVisitante { get; set; }

        /// <summary>
        /// Separate from the score fields: a fecha can have a result yet still be unprocessed.
        /// </summary>
        [Display(Name = "Procesada")]
        public Boolean Procesada { get; set; }
    }

    /// <summary>Apuesta de un socio al resultado de una fecha de la penca.</summary>
    public class Apuesta
    {
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public Guid Id { get; set; }

        public Guid SocioId { get; set; }

        public virtual Socio Socio { get; set; }

        public Guid FechaRewardId { get; set; }

        public virtual FechaReward FechaReward { get; set; }

        /// <summary>
        /// Non-nullable, so an unset prediction defaults to 0 goals rather than "no prediction".
        /// </summary>
        [Display(Name = "Local")]
        public int Local { get; set; }

        [Display(Name = "Visitante")]
        public int Visitante { get; set; }
    }
}
