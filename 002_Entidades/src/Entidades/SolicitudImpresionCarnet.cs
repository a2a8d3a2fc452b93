/*
 * Holds a request to print a member's card: it links to the Socio by foreign key and stores its
 * own name fields, delivery address and schedule, photo URL, an active flag and the request date.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Entidades
{
    public class SolicitudImpresionCarnet
    {
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public Guid Id { get; set; }

        public Guid SocioId { get; set; }
        public virtual Socio Socio { get; set; }

        public string Nombre { get; set; }

        public string SegundoNombre { get; set; }

        public string Apellido { get; set; }

        public string SegundoApellido { get; set; }

        public string DireccionDeEntrega { get; set; }

        public string HorarioDeEntrega { get; set; }

        public string UrlFoto { get; set; }

        public bool Activa { get; set; }

        public DateTime Fecha { get; set;}
    }
}
