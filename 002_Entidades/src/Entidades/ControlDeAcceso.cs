using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using ControlDeAccesoWCF.Entidades;

namespace Entidades
{
    /// <summary>Fecha (partido) del control de acceso.</summary>
    public class Fecha
    {
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public Guid Id { get; set; }

        [Required(ErrorMessage = "El nombre es requerido")]
        [Display(Name = "Nombre")]
        public String Nombre { get; set; }

        [Display(Name = "Día")]
        public DateTime Dia { get; set; }

        /// <summary>Factor por el que se multiplican los puntos de asistencia de esta fecha.</summary>
        [Display(Name = "Multiplicador de puntos")]
        public Double MultiplicadorPuntos { get; set; }
    }

    /// <summary>Acceso de un socio a una fecha, enviado por el control de acceso.</summary>
    public class Acceso
    {
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public Guid Id { get; set; }

        public Guid SocioId { get; set; }

        public virtual Socio Socio { get; set; }

        public Guid FechaId { get; set; }

        public virtual Fecha Fecha { get; set; }

        [Display(Name = "Fecha de acceso")]
        public DateTime FehcaAcceso { get; set; }

        [Display(Name = "Resultado")]
        public CA_AccesoResult AccesoResult { get; set; }
    }

    /// <summary>Acceso de un carné AUF (jugadores, cuerpo técnico, etc.) a una fecha.</summary>
    public class AccesoAuf
    {
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public Guid Id { get; set; }

        public Guid FechaId { get; set; }

        [Display(Name = "Fecha de acceso")]
        public DateTime FehcaAcceso { get; set; }

        [Display(Name = "Resultado")]
        public CA_AccesoResult Acceso { get; set; }

        [Display(Name = "Nombre")]
        public String Nombre { get; set; }

        [Display(Name = "Cédula")]
        public String Cedula { get; set; }

        /// <summary>Texto del carné tal como lo leyó el control de acceso.</summary>
        [Display(Name = "Carné")]
        public String Carne { get; set; }

        [Display(Name = "Equipo")]
        public String Equipo { get; set; }

        [Display(Name = "Cargo")]
        public String Cargo { get; set; }

        [Display(Name = "Categoría del carné")]
        public String CategoriaCarnet { get; set; }
    }

    /// <summary>Cédula con carné AUF semi habilitado.</summary>
    public class SemiHabilitadoAuf
    {
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public Guid Id { get; set; }

        [Display(Name = "Cédula")]
        public String Cedula { get; set; }
    }

    /// <summary>Cédula excluida (lista del Ministerio del Interior).</summary>
    public class ExcluidoMI
    {
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public Guid Id { get; set; }

        [Display(Name = "Cédula")]
        public String Cedula { get; set; }
    }

    /// <summary>Persona que se preinscribió en el control de acceso y todavía no es socio.</summary>
    public class PreSocio
    {
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public Guid Id { get; set; }

        [Display(Name = "Nombres")]
        public String Nombres { get; set; }

        [Display(Name = "Apellidos")]
        public String Apellidos { get; set; }

        [Display(Name = "Fecha de nacimiento")]
        public DateTime? Nacimiento { get; set; }

        [Display(Name = "Email")]
        public String Email { get; set; }

        [Display(Name = "Teléfono")]
        public String Telefono { get; set; }

        [Display(Name = "Cédula")]
        public String Cedula { get; set; }

        public byte[] ImagenBytes { get; set; }
    }
}
