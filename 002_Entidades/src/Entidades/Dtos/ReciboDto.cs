using System;
using System.ComponentModel.DataAnnotations;

namespace Entidades.Dtos
{
    /// <summary>Recibo as the master user creates and edits it: the dates travel as text and are validated by RecibosServices.</summary>
    public class ReciboDto
    {
        public Guid ReciboId { get; set; }

        public Guid SocioId { get; set; }

        [Display(Name = "Nro de Recibo")]
        public int NroRecibo { get; set; }

        [Display(Name = "Estado")]
        public EstadoRecibo Estado { get; set; }

        [Display(Name = "Monto")]
        public Double Monto { get; set; }

        public DateTime FechaGenerado { get; set; }

        public DateTime? FechaEfectuado { get; set; }

        /// <summary>Mes/año, e.g. "3/2019".</summary>
        [Display(Name = "Fecha generado (mes/año)")]
        public String StrFechaGenerado { get; set; }

        [Display(Name = "Fecha efectuado")]
        public String StrFechaEfectuado { get; set; }

        [Display(Name = "Año")]
        public int Ano { get; set; }

        [Display(Name = "Mes")]
        public int Mes { get; set; }

        [Display(Name = "Forma de Pago")]
        public FormaDePago FormaDePago { get; set; }

        [Display(Name = "Rebotó")]
        public Boolean Reboto { get; set; }

        [Display(Name = "Medio de Pago")]
        public String Medio { get; set; }

        /// <summary>Pagado por cualquier medio, o condonado (same rule as Recibo.Efectuado).</summary>
        public Boolean Efectuado()
        {
            return Estado.EsEfectuado();
        }
    }
}
