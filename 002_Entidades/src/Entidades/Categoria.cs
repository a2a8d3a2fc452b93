/*
 * Define two entity types stored through Entity Framework: member categories, which hold a fee
 * amount for each payment period, and intake channels. In both, the database generates the Guid
 * key because of the Identity option.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Entidades
{
    public class Categoria
    {
        /// <summary>
        /// The key is assigned by the database on insert, so a new Categoria has an empty Guid
        /// until it is saved.
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public Guid CategoriaId { get; set; }

        [Required(ErrorMessage = "El nombre es requerido")]
        [Display(Name = "Nombre")]
        public String Nombre { get; set; }

        [Display(Name = "Descripción")]
        public String Descripcion { get; set; }

        /// <summary>Los socios de la categoría pagan cuota (se les generan recibos).</summary>
        [Display(Name = "Paga")]
        public Boolean Paga { get; set; }

        // Cuota por período, según la forma de pago del socio.
        [Display(Name = "Anual")]
        public Double Anual { get; set; }

        /// <summary>
        /// Only the amount matching the member's payment form applies; the other three amounts stay
        /// stored but unused for that member.
        /// </summary>
        [Display(Name = "Semestral")]
        public Double Semestral { get; set; }

        [Display(Name = "Trimestral")]
        public Double Trimestral { get; set; }

        [Display(Name = "Mensual")]
        public Double Mensual { get; set; }

        /// <summary>
        /// This is a lazy-loaded navigation property and is null until EF populates it or code
        /// assigns it.
        /// </summary>
        public virtual ICollection<Socio> Socios { get; set; }
    }

    /// <summary>
    /// Holds only a required name and an optional description; Required fails on a null or empty
    /// Nombre.
    /// </summary>
    public class CanalDeIngreso
    {
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public Guid Id { get; set; }

        [Required(ErrorMessage = "El nombre es requerido")]
        [Display(Name = "Nombre")]
        public String Nombre { get; set; }

        [Display(Name = "Descripción")]
        public String Descripcion { get; set; }
    }
}
