/*
 * Define the receipt hierarchy and its flat text views. Recibo holds the stored fields, and each
 * subclass overrides only Medio, so the payment medium comes from the receipt's class and is never
 * a column. ReciboPdf, RedPagos4Excel and TraduccionRecibo4Excel carry every value as preformatted
 * text for report and Excel output. Efectuado and the text builders read the friendly names from
 * the enum extensions.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Entidades
{
    // One table (EF TPH): the kind of receipt is the class (RedPagos, OCA, Visa, Default), queried with `x is OCA`.
    public class Recibo
    {
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public Guid ReciboId { get; set; }

        [Display(Name = "Nro de Recibo")]
        public int NroRecibo { get; set; }

        public Guid SocioId { get; set; }

        public virtual Socio Socio { get; set; }

        [Display(Name = "Estado")]
        public EstadoRecibo Estado { get; set; }

        [Display(Name = "Monto")]
        public Double Monto { get; set; }

        [Display(Name = "Fecha generado")]
        public DateTime FechaGenerado { get; set; }

        [Display(Name = "Fecha efectuado")]
        public DateTime? FechaEfectuado { get; set; }

        [Display(Name = "Año")]
        public int Ano { get; set; }

        [Display(Name = "Mes")]
        public int Mes { get; set; }

        [Display(Name = "Forma de Pago")]
        public FormaDePago FormaDePago { get; set; }

        [Display(Name = "Rebotó")]
        public Boolean Reboto { get; set; }

        /// <summary>Medio de pago del recibo, según su clase.</summary>
        [NotMapped]
        [Display(Name = "Medio de Pago")]
        public virtual String Medio
        {
            // Default does not override this, so a Default receipt shows "Otro". RedPagos, OCA and
            // Visa return their own MediosDePago friendly name.
            get { return "Otro"; }
        }

        /// <summary>Pagado por cualquier medio, o condonado.</summary>
        public Boolean Efectuado()
        {
            // Delegates to EsEfectuado, so Pagado, CONDONADO, PAGO_MANUAL, EfectuadoConSaldoAFavor
            // and PAGO_A_TRAVES_DE_WEB_SERVICE count as settled. Pendiente, MOROSO, Inactivo and
            // Rebotado do not.
            return Estado.EsEfectuado();
        }

        public String ToOneLineString()
        {
            // Falls back to the foreign key when Socio is not loaded, so this never dereferences a
            // null navigation property.
            string socio = Socio != null ? Socio.ToOneLineString() : "socioId " + SocioId;
            // The month is not padded. For example, receipt 15 for March 2019 with amount 1200
            // gives "recibo nro 15 - 3/2019 - $1200 - …". Monto is formatted with the current
            // culture.
            return "recibo nro " + NroRecibo + " - " + Mes + "/" + Ano + " - $" + Monto + " - " + socio;
        }

        public String ToLogString()
        {
            // A null FechaEfectuado prints as an empty value, and Medio is the virtual property,
            // so the subclass decides its text.
            return "ReciboId = " + ReciboId
                + ", NroRecibo = " + NroRecibo
                + ", SocioId = " + SocioId
                + ", Estado = " + this.Estado.ToFriendlyString()
                + ", Monto = " + Monto
                + ", FechaGenerado = " + FechaGenerado.ToShortDateString()
                + ", FechaEfectuado = " + (FechaEfectuado.HasValue ? FechaEfectuado.Value.ToShortDateString() : "")
                + ", Ano = " + Ano
                + ", Mes = " + Mes
                + ", FormaDePago = " + this.FormaDePago.ToFriendlyString()
                + ", Medio = " + Medio
                + ", Reboto = " + (Reboto ? "Sí" : "No");
        }
    }

    /// <summary>
    /// Stored in the same table as its siblings, with EF's discriminator telling them apart.
    /// </summary>
    public class RedPagos : Recibo
    {
        [NotMapped]
        public override String Medio
        {
            get { return MediosDePago.Red_Pagos.ToFriendlyString(); }
        }
    }

    public class OCA : Recibo
    {
        [NotMapped]
        public override String Medio
        {
            get { return MediosDePago.Tarjeta_OCA.ToFriendlyString(); }
        }
    }

    public class Visa : Recibo
    {
        [NotMapped]
        public override String Medio
        {
            get { return MediosDePago.Visa.ToFriendlyString(); }
        }
    }

    // Receipt of a socio whose medio de pago is none of the above.
    public class Default : Recibo
    {
    }

    /// <summary>Fila del reporte PDF de un recibo (data source "ReciboPdf").</summary>
    public class ReciboPdf
    {
        /// <summary>
        /// All values are copied as text at construction, so later changes to the receipt are not
        /// reflected.
        /// </summary>
        public ReciboPdf(Recibo recibo)
        {
            NroRecibo = recibo.NroRecibo.ToString();
            // Without a loaded Socio, NroSocio, Nombre, Documento and Categoria stay null rather
            // than empty.
            if (recibo.Socio != null)
            {
                NroSocio = recibo.Socio.NroSocio.ToString();
                Nombre = recibo.Socio.GetNombreCompleto();
                Documento = recibo.Socio.Ci;
                Categoria = recibo.Socio.Categoria != null ? recibo.Socio.Categoria.Nombre : "";
            }
            // The month is padded to two digits here, unlike in ToOneLineString. Mes 3 and Ano
            // 2019 give "03/2019".
            Periodo = recibo.Mes.ToString("00") + "/" + recibo.Ano;
            FormaDePago = recibo.FormaDePago.ToFriendlyString();
            Medio = recibo.Medio;
            // "N2" uses group separators and two decimals in the current culture, so 1200 becomes
            // "1,200.00" under en-US.
            Monto = recibo.Monto.ToString("N2");
            Estado = recibo.Estado.ToFriendlyString();
            FechaGenerado = recibo.FechaGenerado.ToShortDateString();
            FechaEfectuado = recibo.FechaEfectuado.HasValue ? recibo.FechaEfectuado.Value.ToShortDateString() : "";
        }

        public String NroRecibo { get; set; }

        public String NroSocio { get; set; }

        public String Nombre { get; set; }

        public String Documento { get; set; }

        public String Categoria { get; set; }

        public String Periodo { get; set; }

        public String FormaDePago { get; set; }

        public String Medio { get; set; }

        public String Monto { get; set; }

        public String Estado { get; set; }

        public String FechaGenerado { get; set; }

        public String FechaEfectuado { get; set; }
    }

    // Fila del archivo Excel para Red Pagos. The property order is the column order
    // (headers "Año", "Mes", "Secuencial", "Referencia", "Nombre", "Moneda", "Importe", "FechaVto", "Fecha Inicio").
    public class RedPagos4Excel
    {
        /// <summary>
        /// Every column is a string, so the caller decides the format of each cell.
        /// </summary>
        public String Ano { get; set; }

        public String Mes { get; set; }

        public String Secuencial { get; set; }

        public String Referencia { get; set; }

        public String Nombre { get; set; }

        public String Moneda { get; set; }

        public String Importe { get; set; }

        public String FechaVto { get; set; }

        public String FechaInicio { get; set; }
    }

    // Fila de la traducción a Excel de un archivo Visa / OCA. The property order is the column order
    // (headers "Nro Socio", "Nombre", "Documento", "Mes", "Ano", "Monto").
    public class TraduccionRecibo4Excel
    {
        /// <summary>
        /// Values are text, so zero padding or number formats are chosen by whoever fills the row.
        /// </summary>
        public String NroSocio { get; set; }

        public String Nombre { get; set; }

        public String Documento { get; set; }

        public String Mes { get; set; }

        public String Ano { get; set; }

        public String Monto { get; set; }
    }
}
