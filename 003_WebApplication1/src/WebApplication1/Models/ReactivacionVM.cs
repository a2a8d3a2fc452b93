/*
 * Carries the document number and the chosen reactivation option from the reactivation form; only
 * the document is required.
 */
using System.ComponentModel.DataAnnotations;

namespace WebApplication1.Models
{
    public class ReactivacionVM
    {
        [Required(ErrorMessage = "El documento es requerido")]
        [Display(Name = "Documento")]
        public string ci { get; set; }

        /// <summary>La opción de SociosServices.ReactivarSocio.</summary>
        [Display(Name = "Opción de reactivación")]
        public int OpcionReactivacion { get; set; }
    }
}
