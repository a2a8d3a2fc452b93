/*
 * Edit form for a socio's administrative data. Display names supply the labels, and Required
 * checks cover the document, both dates and the category duration. The next payment date appears
 * both as a DateTime and as a string under the same label. DuracionCategoriaBackup holds a second
 * duration with no validation.
 */
using Entidades;
using System;
using System.ComponentModel.DataAnnotations;

namespace Servicios.ViewModels
{
    public class EditAdminVM
    {
        public Guid SocioId { get; set; }

        [Display(Name = "Nro de Socio")]
        public int NroSocio { get; set; }

        public string Nombre { get; set; }

        [Required(ErrorMessage = "El documento es requerido")]
        [Display(Name = "Documento")]
        public string Documento { get; set; }

        [Display(Name = "Tipo documento")]
        public TipoDocumento TipoDocumento { get; set; }

        [Required(ErrorMessage = "La fecha de nacimiento es requerida")]
        [Display(Name = "Fecha de nacimiento")]
        public DateTime FechaNacimiento { get; set; }

        [Required(ErrorMessage = "La fecha de ingreso es requerida")]
        [Display(Name = "Fecha de ingreso")]
        public DateTime FechaIngreso { get; set; }

        [Display(Name = "Categoría")]
        public Guid CategoriaId { get; set; }

        [Required(ErrorMessage = "La duración es requerida")]
        [Display(Name = "Duración categoría")]
        public int DuracionCategoria { get; set; }

        [Display(Name = "Duración categoría backup")]
        public int DuracionCategoriaBackup { get; set; }

        [Display(Name = "Socio interior")]
        public bool Interior { get; set; }

        [Display(Name = "Fecha próximo pago")]
        public DateTime FechaProximoPago { get; set; }

        /// <summary>
        /// Shares the label of FechaProximoPago but is a separate string, and nothing here keeps
        /// the two in step.
        /// </summary>
        [Display(Name = "Fecha próximo pago")]
        public string StrFechaProximoPago { get; set; }
    }
}
