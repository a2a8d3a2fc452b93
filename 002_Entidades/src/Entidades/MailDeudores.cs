using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Entidades
{
    /// <summary>Mail a los socios cuya deuda más antigua tiene entre DiasMinimo y DiasMaximo días.</summary>
    public class DefinicionMailDeudores
    {
        public DefinicionMailDeudores()
        {
            Cabezal = new Header();
            Cuerpo = new Body();
            MailsDeuda = new List<MailDeuda>();
        }

        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public Guid Id { get; set; }

        [Display(Name = "Días mínimo")]
        public int DiasMinimo { get; set; }

        [Display(Name = "Días máximo")]
        public int DiasMaximo { get; set; }

        [Display(Name = "Asunto")]
        public String Asunto { get; set; }

        public Header Cabezal { get; set; }

        public Body Cuerpo { get; set; }

        [Display(Name = "Firma")]
        public String Firma { get; set; }

        /// <summary>Última vez que se generaron los mails de esta definición.</summary>
        [Display(Name = "Última generación")]
        public DateTime? UltimasFechaGeneracion { get; set; }

        public virtual ICollection<MailDeuda> MailsDeuda { get; set; }
    }

    /// <summary>Cabezal del mail: Prefix, el nombre del socio (según IncluirNombre) y Subfix.</summary>
    [ComplexType]
    public class Header
    {
        [Display(Name = "Prefijo")]
        public String Prefix { get; set; }

        [Display(Name = "Incluir nombre")]
        public MailDeudoresIncluirNombre IncluirNombre { get; set; }

        [Display(Name = "Sufijo")]
        public String Subfix { get; set; }
    }

    /// <summary>Cuerpo del mail: Begin, la tabla de recibos (según IncluirRecibos) y End.</summary>
    [ComplexType]
    public class Body
    {
        [Display(Name = "Comienzo")]
        public String Begin { get; set; }

        [Display(Name = "Incluir recibos")]
        public MailDeudoresIncluirRecibos IncluirRecibos { get; set; }

        [Display(Name = "Final")]
        public String End { get; set; }
    }

    /// <summary>Mail generado para un socio deudor, pendiente de envío (o rebotado).</summary>
    public class MailDeuda
    {
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public Guid Id { get; set; }

        public Guid DefinicionMailDeudoresId { get; set; }

        public virtual DefinicionMailDeudores DefinicionMailDeudores { get; set; }

        public Guid SocioId { get; set; }

        public virtual Socio Socio { get; set; }

        [Display(Name = "Estado")]
        public EstadoMailDeuda Estado { get; set; }

        [Display(Name = "Motivo del rebote")]
        public String MotivoRebote { get; set; }
    }
}
