/*
 * Flattens a Socio entity into the fields a socio-and-receipts page shows, with a Display label
 * for each. The Socio constructor reads identity, category, payment settings and receipts from the
 * entity. It also turns the debt and the next payment date into ready-made strings. The
 * parameterless constructor leaves everything at its defaults.
 */
using Entidades;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Servicios.ViewModels
{
    public sealed class SocioRecibosMasterVM
    {
        public SocioRecibosMasterVM() { }

        public SocioRecibosMasterVM(Socio socio)
        {
            this.SocioID = socio.SocioID;
            this.Activo = socio.Activo;
            this.Interior = socio.Interior;
            this.NroSocio = socio.NroSocio;
            this.Nombre = socio.GetNombreCompleto();
            this.Ci = socio.Ci;
            this.CategoriaId = socio.CategoriaId;
            this.Categoria = socio.Categoria;
            this.FormaDePago = socio.FormaDePago;
            this.MedioDePago = socio.MedioDePago;
            // Assigns the entity's list reference, so the view model and the Socio share one list
            // of receipts.
            this.Recibos = socio.Recibos;
            // N0 rounds to whole units and adds culture group separators, so 12345.6 shows as
            // 12,346 under en-US.
            this.Deuda = socio.Deuda().ToString("N0");
            // The month is not zero-padded and the day is dropped, so month 3 gives "3/" followed
            // by the year.
            this.FechaProximoPago = socio.FechaProximoPago.Month.ToString() + "/" + socio.FechaProximoPago.Year.ToString();
        }

        public Guid SocioID { get; set; }

        [Display(Name = "Nro Socio")]
        public int NroSocio { get; set; }

        [Display(Name = "Nombre")]
        public string Nombre { get; set; }

        [Display(Name = "Documento")]
        public string Ci { get; set; }

        [Display(Name = "Categoría")]
        public Guid CategoriaId { get; set; }

        public Categoria Categoria { get; set; }

        [Display(Name = "Forma de Pago")]
        public FormaDePago FormaDePago { get; set; }

        [Display(Name = "Medio de Pago")]
        public MediosDePago MedioDePago { get; set; }

        [Display(Name = "Deuda del socio")]
        public string Deuda { get; set; }

        [Display(Name = "Fecha Próximo Pago")]
        public string FechaProximoPago { get; set; }

        public bool Activo { get; set; }
        public bool Interior { get; set; }
        public List<Recibo> Recibos { get; set; }
    }
}
