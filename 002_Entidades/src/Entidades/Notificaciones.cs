using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Entidades
{
    /// <summary>Mensaje para el usuario que los controllers dejan en TempData["Notifcacion"].</summary>
    [Serializable]
    public class Notification
    {
        public String Title { get; set; }

        public String Message { get; set; }

        public Type Type { get; set; }
    }

    /// <summary>Aviso del dashboard: un socio pasó automáticamente a vitalicio.</summary>
    public class NotificacionVitalicioNuevo
    {
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public Guid Id { get; set; }

        public Guid SocioId { get; set; }

        public virtual Socio Socio { get; set; }

        [Display(Name = "Fecha")]
        public DateTime Fecha { get; set; }

        [Display(Name = "Archivada")]
        public Boolean Archivada { get; set; }
    }
}
