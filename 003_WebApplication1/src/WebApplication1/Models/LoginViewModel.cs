/*
 * Login form model: MVC validation rejects a missing email or password with the Spanish messages
 * shown, and ReturnUrl carries no validation.
 */
using System.ComponentModel.DataAnnotations;

namespace WebApplication1.Models
{
    public class LoginViewModel
    {
        [Required(ErrorMessage = "El email es requerido")]
        [Display(Name = "Email")]
        public string Email { get; set; }

        [Required(ErrorMessage = "La clave es requerida")]
        [DataType(DataType.Password)]
        [Display(Name = "Clave")]
        public string Password { get; set; }

        public string ReturnUrl { get; set; }
    }
}
