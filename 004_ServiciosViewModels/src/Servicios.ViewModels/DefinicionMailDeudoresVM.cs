/*
 * Form model for a debtor mail definition: a day range, header, body, signature and subject,
 * validated through data annotations. The constructor creates Cabezal and Cuerpo so their nested
 * fields have objects to bind into, while Firma and Asunto start null.
 */
using Entidades;
using Entidades.dataAnnotations;
using System;
using System.ComponentModel.DataAnnotations;

namespace Servicios.ViewModels
{
    public class DefinicionMailDeudoresVM
    {
        public DefinicionMailDeudoresVM()
        {
            Cabezal = new Header();
            Cuerpo = new Body();
        }
        public Guid Id { get; set; }

        /// <summary>
        /// The days stay strings checked by ValidInteger, so code that uses them must parse them
        /// before comparing.
        /// </summary>
        [Required(ErrorMessage = "Los días son requeridos")]
        [ValidInteger(ErrorMessage = "Los días deben ser números")]
        public string DiasMinimo { get; set; }

        [Required(ErrorMessage = "Los días son requeridos")]
        [ValidInteger(ErrorMessage = "Los días deben ser números")]
        public string DiasMaximo { get; set; }

        public Header Cabezal { get; set; }
        public Body Cuerpo { get; set; }
        public string Firma { get; set; }

        [Required(ErrorMessage = "El asunto es requerido")]
        public string Asunto { get; set; }
    }
}
