/*
 * View models for the users screens and the balance list. UsuarioVM shows an account's enabled
 * flag and role, RegisterViewModel carries the sign-up form with its validation rules, and
 * SaldoSocioVM holds one socio's credit balance.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Servicios.ViewModels
{
    public class UsuarioVM
    {
        public string Id { get; set; }

        public string Email { get; set; }

        public bool Habilitado { get; set; }

        public string Rol { get; set; }
    }

    public class RegisterViewModel
    {
        [Required(ErrorMessage = "El email es requerido")]
        [EmailAddress]
        [Display(Name = "Email")]
        public string Email { get; set; }

        [Required(ErrorMessage = "La clave es requerida")]
        [DataType(DataType.Password)]
        [Display(Name = "Clave")]
        public string Password { get; set; }

        /// <summary>
        /// Not Required on its own, but Compare fails whenever the value differs from Password, so
        /// leaving it empty while Password is filled is still rejected.
        /// </summary>
        [DataType(DataType.Password)]
        [Display(Name = "Confirmar clave")]
        [Compare("Password", ErrorMessage = "Las claves no coinciden")]
        public string ConfirmPassword { get; set; }

        [Required(ErrorMessage = "El rol es requerido")]
        [Display(Name = "Rol")]
        public string Role { get; set; }
    }

    public class SaldoSocioVM
    {
        public Guid SocioId { get; set; }

        public string Nombre { get; set; }

        [Display(Name = "Nro de Socio")]
        public int NroSocio { get; set; }

        [Display(Name = "Documento")]
        public string Ci { get; set; }

        [Display(Name = "Saldo a favor")]
        public double Saldo { get; set; }
    }
}
