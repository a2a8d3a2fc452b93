/*
 * Models a club member as a persisted entity, with links to its category, entry channel,
 * inactivity record, receipts, prizes and bets, plus the logic that works over those receipts.
 * Debt, payment from the credit balance, whether the newest receipt is still current and the next
 * payment date all read the Recibos collection. The payment routine changes both the receipts and
 * SaldoSocio in memory, so the collection must be loaded before these methods run. Several methods
 * build newline-separated "Campo = valor" text for logs, using the friendly-string extensions
 * below for enums and SociosHelpers to mask the card number. Small companion types hold Excel and
 * payment-report rows, photo metadata and the inactivity record.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using Entidades.exceptions;

namespace Entidades
{
    public class Socio
    {
        /// <summary>
        /// The key is assigned by the database on insert rather than by this code.
        /// </summary>
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public Guid SocioID { get; set; }

        [Display(Name = "Nro de Socio")]
        public int NroSocio { get; set; }

        public Boolean Activo { get; set; }

        [Display(Name = "Carnet Impreso")]
        public Boolean CarnetImpreso { get; set; }

        [Required(ErrorMessage = "El nombre es requerido")]
        [Display(Name = "Nombre")]
        public String Nombre { get; set; }

        [Display(Name = "Segundo Nombre")]
        public String SegundoNombre { get; set; }

        [Required(ErrorMessage = "El apellido es requerido")]
        [Display(Name = "Apellido")]
        public String Apellido { get; set; }

        [Display(Name = "Segundo Apellido")]
        public String SegundoApellido { get; set; }

        [Required(ErrorMessage = "El documento es requerido")]
        [Display(Name = "Documento")]
        public String Ci { get; set; }

        [Display(Name = "Tipo documento")]
        public TipoDocumento TipoDocumento { get; set; }

        [Required(ErrorMessage = "La fecha de nacimiento es requerida")]
        [Display(Name = "Fecha de nacimiento")]
        public DateTime FechaNacimiento { get; set; }

        [Display(Name = "Teléfono")]
        public String telefono { get; set; }

        [Display(Name = "Celular")]
        public String celular { get; set; }

        [Display(Name = "Email")]
        public String Email { get; set; }

        [Display(Name = "Email Alternativo")]
        public String Email2 { get; set; }

        [Display(Name = "País")]
        public String Pais { get; set; }

        [Display(Name = "Departamento")]
        public String Departamento { get; set; }

        [Required(ErrorMessage = "La dirección es requerida")]
        [Display(Name = "Dirección")]
        public String Direccion { get; set; }

        [Display(Name = "Fecha de ingreso")]
        public DateTime FechaIngreso { get; set; }

        /// <summary>
        /// Foreign key paired with the Categoria navigation below; ToEditLog reads Categoria.Paga,
        /// so Categoria must be non-null when that method runs.
        /// </summary>
        [Display(Name = "Categoría")]
        public Guid CategoriaId { get; set; }

        public virtual Categoria Categoria { get; set; }

        [Display(Name = "Canal de ingreso")]
        public Guid CanalDeIngresoId { get; set; }

        public virtual CanalDeIngreso CanalDeIngreso { get; set; }

        [Display(Name = "Socio Referido")]
        public Boolean Referido { get; set; }

        [Display(Name = "Documento del socio referente")]
        public String NroReferente { get; set; }

        [Display(Name = "Forma de Pago")]
        public FormaDePago FormaDePago { get; set; }

        /// <summary>
        /// Photo metadata held through the complex type Picture, so its fields are stored in the
        /// member's own row.
        /// </summary>
        public Picture Foto { get; set; }

        [Display(Name = "Medio de Pago")]
        public MediosDePago MedioDePago { get; set; }

        /// <summary>
        /// Raw card number; the payment log writes it only through EnmascararTarjeta.
        /// </summary>
        [Display(Name = "Nro de tarjeta")]
        public String NroTarjeta { get; set; }

        [Display(Name = "Mes")]
        public int VtoTarjetaMes { get; set; }

        [Display(Name = "Año")]
        public int VtoTarjetaAno { get; set; }

        [Display(Name = "Documento titular")]
        public String CiTitularTarjeta { get; set; }

        [Display(Name = "Tipo documento titular")]
        public TipoDocumento TipoDocumentoTitular { get; set; }

        /// <summary>
        /// Nullable foreign key to Inactividad; null means no inactivity record is attached.
        /// </summary>
        public Guid? InactividadId { get; set; }

        public virtual Inactividad Inactividad { get; set; }

        public DateTime FechaComienzoPago { get; set; }

        /// <summary>
        /// Stored value; CalcularFechaProximoPago computes a candidate date from the receipts but
        /// does not write it here.
        /// </summary>
        [Display(Name = "Fecha próximo recibo")]
        public DateTime FechaProximoPago { get; set; }

        [Display(Name = "NroSocio Anterior")]
        public String NroDeSocioViejo { get; set; }

        /// <summary>
        /// Credit balance that PagarFacturasConSaldoAFavor spends down as it marks receipts paid.
        /// </summary>
        [Display(Name = "Saldo a favor")]
        public Double SaldoSocio { get; set; }

        [Display(Name = "Migrado")]
        public Boolean migradoDelSistemaViejo { get; set; }

        [Display(Name = "Socio interior")]
        public Boolean Interior { get; set; }

        public int DuracionCategoria { get; set; }

        public int DuracionCategoriaBackup { get; set; }

        /// <summary>
        /// Deuda and PagarFacturasConSaldoAFavor enumerate this without a null check.
        /// UltimoReciboEstaVigente, CalcularFechaProximoPago and SeDebeInactivarDebidoADeuda treat
        /// null as having no receipts.
        /// </summary>
        public virtual List<Recibo> Recibos { get; set; }

        public String Comentarios { get; set; }

        public virtual ICollection<Premio> Premios { get; set; }

        public virtual ICollection<Apuesta> Apuestas { get; set; }

        public Boolean Excluido { get; set; }

        /// <summary>
        /// Builds the audit text for administrative edits: identity, document, dates, category and
        /// its two durations. Dates use the current culture's short date format.
        /// </summary>
        public String ToEditAdminLog()
        {
            string r = "SocioId = " + SocioID + Environment.NewLine;
            r = r + "NroSocio = " + NroSocio + Environment.NewLine;
            r = r + "Documento = " + Ci + Environment.NewLine;
            r = r + "TipoDocumento = " + TipoDocumentoExtensions.ToFriendlyString(this.TipoDocumento) + Environment.NewLine;
            r = r + "FechaNacimiento = " + FechaNacimiento.ToShortDateString() + Environment.NewLine;
            r = r + "FechaIngreso = " + FechaIngreso.ToShortDateString() + Environment.NewLine;
            r = r + "CategoriaId = " + CategoriaId + Environment.NewLine;
            r = r + "DuracionCategoria = " + DuracionCategoria + Environment.NewLine;
            r = r + "DuracionCategoriaBackup = " + DuracionCategoriaBackup + Environment.NewLine;
            r = r + "FechaProximoPago = " + FechaProximoPago.ToShortDateString() + Environment.NewLine;
            return r;

        }

        /// <summary>
        /// Audit text for a profile edit. Categoria must be loaded and non-null because its Paga
        /// flag is read, and null string fields concatenate as empty text.
        /// </summary>
        public String ToEditLog()
        {
            string r = "SocioId = " + SocioID + Environment.NewLine;
            r = r + "NroSocio = " + NroSocio + Environment.NewLine;
            r = r + "Nombre = " + Nombre + Environment.NewLine;
            r = r + "Segundo nombre = " + SegundoNombre + Environment.NewLine;
            r = r + "Apellido = " + Apellido + Environment.NewLine;
            r = r + "Segundo apellido = " + SegundoApellido + Environment.NewLine;
            r = r + "Documento = " + Ci + Environment.NewLine;
            r = r + "Teléfono = " + telefono + Environment.NewLine;
            r = r + "Celular = " + celular + Environment.NewLine;
            r = r + "Email = " + Email + Environment.NewLine;
            r = r + "Email alternativo = " + Email2 + Environment.NewLine;
            r = r + "País = " + Pais + Environment.NewLine;
            r = r + "Departamento = " + Departamento + Environment.NewLine;
            r = r + "Dirección = " + Direccion + Environment.NewLine;
            r = r + "Canal de ingreso = " + CanalDeIngresoId + Environment.NewLine;
            r = r + "Socio referente = " + NroReferente + Environment.NewLine;
            r = r + "Paga = " + (this.Categoria.Paga ? "Sí" : "No") + Environment.NewLine;
            r = r + "Forma de pago = " + FormaDePagoExtensions.ToFriendlyString(this.FormaDePago) + Environment.NewLine;
            r = r + "Medio de pago = " + MediosDePagoExtensions.ToFriendlyString(this.MedioDePago) + Environment.NewLine;
            r = r + "Carnet impreso = " + (CarnetImpreso ? "Sí" : "No") + Environment.NewLine;
            r = r + "Socio interior = " + (Interior ? "Sí" : "No") + Environment.NewLine;
            return r;
        }

        /// <summary>
        /// Audit text for payment-data changes; the card number passes through EnmascararTarjeta,
        /// so only its last four characters appear.
        /// </summary>
        public String ToWsSetInfoPagoLog()
        {
            string r = "NroSocio = " + NroSocio + Environment.NewLine;
            r = r + "Documento = " + Ci + Environment.NewLine;
            r = r + "Forma de Pago = " + FormaDePagoExtensions.ToFriendlyString(this.FormaDePago) + Environment.NewLine;
            r = r + "Medio de Pago = " + MediosDePagoExtensions.ToFriendlyString(this.MedioDePago) + Environment.NewLine;
            r = r + "Tipo Documento titular tarjeta = " + TipoDocumentoExtensions.ToFriendlyString(this.TipoDocumentoTitular) + Environment.NewLine;
            r = r + "Documento titular tarjeta = " + CiTitularTarjeta + Environment.NewLine;
            r = r + "Ano Vto tarjeta= " + VtoTarjetaAno + Environment.NewLine;
            r = r + "Mes Vto tarjeta = " + VtoTarjetaMes + Environment.NewLine;
            r = r + "Numero tarjeta = " + SociosHelpers.EnmascararTarjeta(NroTarjeta) + Environment.NewLine;
            return r;
        }

        /// <summary>
        /// Audit text for name, address and contact updates, covering the same personal fields as
        /// ToEditLog without the payment, channel or flag fields.
        /// </summary>
        public String ToWsActualizarDatosLog()
        {
            string r = "NroSocio = " + NroSocio + Environment.NewLine;
            r = r + "Nombre = " + this.Nombre + Environment.NewLine;
            r = r + "Segundo Nombre = " + this.SegundoNombre + Environment.NewLine;
            r = r + "Apellido = " + this.Apellido + Environment.NewLine;
            r = r + "Segundo Apellido = " + this.SegundoApellido + Environment.NewLine;
            r = r + "Documento = " + this.Ci + Environment.NewLine;
            r = r + "Pais = " + this.Pais + Environment.NewLine;
            r = r + "Departamento = " + this.Departamento + Environment.NewLine;
            r = r + "Direccion = " + this.Direccion + Environment.NewLine;
            r = r + "Telefono = " + this.telefono + Environment.NewLine;
            r = r + "Celular = " + this.celular + Environment.NewLine;
            r = r + "Email = " + this.Email + Environment.NewLine;
            r = r + "Email Alternativo = " + this.Email2 + Environment.NewLine;
            return r;
        }

        /// <summary>
        /// Sums the amounts of receipts still owed, counting both the Pendiente and Inactivo
        /// states. For example, pending 100, inactive 50 and an already paid 70 give 150; an empty
        /// list gives 0.
        /// </summary>
        public Double Deuda()
        {
            return Recibos.Where(x => x.Estado == EstadoRecibo.Pendiente || x.Estado == EstadoRecibo.Inactivo).Sum(x => x.Monto);
        }

        /// <summary>
        /// Pays owed receipts oldest first out of SaldoSocio, skipping any receipt larger than what
        /// remains rather than stopping. For example, a balance of 150 and receipts of 100, 80 and
        /// 40 in date order pays 100 (50 left), skips 80, pays 40, leaves 10 and returns 2. Changes
        /// are made only in memory, on the receipts and on this object.
        /// </summary>
        public int PagarFacturasConSaldoAFavor(string userName, out List<Recibo> recibosPagados)
        {
            // The list is created before any work, so the out parameter is set even when nothing
            // is paid.
            recibosPagados = new List<Recibo>();
            var recibosPendientes = Recibos.Where(x => x.Estado == EstadoRecibo.Pendiente || x.Estado == EstadoRecibo.Inactivo).OrderBy(x => x.FechaGenerado).ToList();
                
            int cantPagados = 0;
            foreach (var recibo in recibosPendientes)
            {
                if (recibo.Monto <= SaldoSocio)
                {
                    recibo.Estado = EstadoRecibo.EfectuadoConSaldoAFavor;
                    // Stamps the payment time with the local clock.
                    recibo.FechaEfectuado = DateTime.Now;
                    SaldoSocio -= recibo.Monto;
                    cantPagados++;
                    recibosPagados.Add(recibo);

                }
            }
            return cantPagados;
        }

        /// <summary>
        /// Decides whether the newest receipt still covers the current month. Its expiry is the
        /// generation date plus one period chosen by FormaDePago, and it counts only if that expiry
        /// falls in a later calendar month than today. The day of the month is ignored: a monthly
        /// receipt generated on day 15 expires on day 15 of the next month and is already not
        /// current on day 1 of that month.
        /// </summary>
        public Boolean UltimoReciboEstaVigente()
        {
            if (Recibos == null || !Recibos.Any()) return false;

            var ultimoRecibo = Recibos.OrderByDescending(x => x.FechaGenerado).FirstOrDefault();

            DateTime fechaVencimientoUltimoRecibo;
            switch (ultimoRecibo.FormaDePago)
            {
                case FormaDePago.Anual:
                    fechaVencimientoUltimoRecibo = ultimoRecibo.FechaGenerado.AddYears(1);
                    break;
                case FormaDePago.Semestral:
                    fechaVencimientoUltimoRecibo = ultimoRecibo.FechaGenerado.AddMonths(6);
                    break;
                case FormaDePago.Trimestral:
                    fechaVencimientoUltimoRecibo = ultimoRecibo.FechaGenerado.AddMonths(3);
                    break;
                // Any other value, including NoCorresponde, falls through to a one-month period.
                default: //Mensual
                    fechaVencimientoUltimoRecibo = ultimoRecibo.FechaGenerado.AddMonths(1);
                    break;
            }


            // Years are compared first, so an expiry in January counts as later than a December
            // today.
            if (fechaVencimientoUltimoRecibo.Year > DateTime.Now.Year)
            {
                return true;
            }
            if (fechaVencimientoUltimoRecibo.Year == DateTime.Now.Year)
            {
                if (fechaVencimientoUltimoRecibo.Month > DateTime.Now.Month)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The next payment date is the newest receipt's expiry (generation date plus its period),
        /// but never earlier than now; with no receipts it is now. A quarterly receipt generated
        /// three months and a day ago expired yesterday, so now is returned.
        /// </summary>
        public DateTime CalcularFechaProximoPago()
        {
            if (Recibos == null || !Recibos.Any()) return DateTime.Now;

            var ultimoRecibo = Recibos.OrderByDescending(x => x.FechaGenerado).FirstOrDefault();

            DateTime fechaVencimientoUltimoRecibo;
            switch (ultimoRecibo.FormaDePago)
            {
                case FormaDePago.Anual:
                    fechaVencimientoUltimoRecibo = ultimoRecibo.FechaGenerado.AddYears(1);
                    break;
                case FormaDePago.Semestral:
                    fechaVencimientoUltimoRecibo = ultimoRecibo.FechaGenerado.AddMonths(6);
                    break;
                case FormaDePago.Trimestral:
                    fechaVencimientoUltimoRecibo = ultimoRecibo.FechaGenerado.AddMonths(3);
                    break;
                default: //Mensual
                    fechaVencimientoUltimoRecibo = ultimoRecibo.FechaGenerado.AddMonths(1);
                    break;
            }

            // An expiry that has already passed gives the current time instead.
            return fechaVencimientoUltimoRecibo > DateTime.Now ? fechaVencimientoUltimoRecibo : DateTime.Now;
        }

        /// <summary>
        /// Flattens contact fields into a row of strings for Excel export; NroSocio becomes text.
        /// </summary>
        public Socio4Excel ConvertToSocio4Excel()
        {
            var socio = new Socio4Excel()
            {
                NroSocio = this.NroSocio.ToString(),
                Nombre = this.Nombre,
                Apellido = this.Apellido,
                Ci = this.Ci,
                Direccion = this.Direccion,
                Telefono = this.telefono,
                Celular = this.celular,
                Mail = this.Email
            };
            return socio;
        }

        /// <summary>
        /// Splits the document into its body and its last character, which becomes
        /// DigitoVerificador: "12345678" gives Ci "1234567" and digit "8". Ci must be non-null and
        /// at least one character long, or Substring throws.
        /// </summary>
        public Socio4ReporteRedPagos ConvertToSocio4ReporteRedPagos()
        {
            var socio = new Socio4ReporteRedPagos()
            {
                Nombre = this.Nombre + " " + this.Apellido,
                Ci = this.Ci.Substring(0, this.Ci.Length - 1),
                DigitoVerificador = this.Ci.Substring(this.Ci.Length - 1, 1),
                NroSocio = NroSocio.ToString()
            };
            return socio;
        }

        /// <summary>
        /// Joins the names with single spaces and skips an empty second name or second surname:
        /// "A", "", "B", "C" gives "A B C".
        /// </summary>
        public String GetNombreCompleto()
        {
            var nombreCompleto = this.Nombre;
            if (!string.IsNullOrEmpty(this.SegundoNombre))
            {
                nombreCompleto = nombreCompleto + " " + this.SegundoNombre;
            }
            nombreCompleto = nombreCompleto + " " + this.Apellido;
            if (!string.IsNullOrEmpty(this.SegundoApellido))
            {
                nombreCompleto = nombreCompleto + " " + this.SegundoApellido;
            }
            return nombreCompleto;
        }

        public String ToOneLineString()
        {
            return "nroSocio " + NroSocio + " - " + Nombre + " " + Apellido + " - documento " + Ci;
        }

        /// <summary>
        /// Inactivation is due only when the switch is on, at least one receipt is Pendiente, the
        /// oldest Pendiente receipt was generated on or before now minus DiasDeudaInactivar, and
        /// total debt reaches MontoDeudaInactivar. Example: 30 days and an amount of 500, with the
        /// oldest pending receipt 40 days old and a debt of 600, return true.
        /// </summary>
        public bool SeDebeInactivarDebidoADeuda(Parametros parametro)
        {
            if (!parametro.InactivarSocios)
            {
                return false;
            }

            var corte = DateTime.Now.AddDays(-parametro.DiasDeudaInactivar);

            // The Any check guards Min, which throws on an empty sequence.
            if (this.Recibos != null && this.Recibos.Any(x => x.Estado == EstadoRecibo.Pendiente))
            {
                // Deuda also counts Inactivo receipts, so they raise the amount even though only
                // Pendiente receipts set the age.
                var deuda = this.Deuda();
                DateTime fechaPrimerPendiente = this.Recibos.Where(x => x.Estado == EstadoRecibo.Pendiente)
                    .Min(x => x.FechaGenerado);
                return fechaPrimerPendiente <= corte && deuda >= parametro.MontoDeudaInactivar;
            }

            return false;
        }

        /// <summary>
        /// Net prize value: Credito entries add their Valor and every other rubro subtracts it; an
        /// empty collection gives 0.
        /// </summary>
        public int TotalPremios()
        {
            return Premios.Sum(z => z.Rubro == Rubro.Credito ? z.Valor : -z.Valor);
        }
    }


    /// <summary>
    /// As a complex type it has no key; its properties map to columns of the owning entity's table.
    /// </summary>
    [ComplexType]
    public class Picture
    {
        public String Nombre { get; set; }

        public String Extension { get; set; }

        public String ContentType { get; set; }

    }

    public class Socio4Excel
    {
        public String NroSocio { get; set; }

        public String Nombre { get; set; }

        public String Apellido { get; set; }

        public String Ci { get; set; }

        public String Direccion { get; set; }

        public String Telefono { get; set; }

        public String Celular { get; set; }

        public String Mail { get; set; }
    }

    /// <summary>
    /// Payment-report row holding the full name and the document split into number and check digit.
    /// </summary>
    public class Socio4ReporteRedPagos
    {
        public String Nombre { get; set; }

        public String Ci { get; set; }

        public String DigitoVerificador { get; set; }

        public String NroSocio { get; set; }
    }

    /// <summary>
    /// Inactivity record referenced from Socio.InactividadId, holding when the member was made
    /// inactive and why.
    /// </summary>
    public class Inactividad
    {
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public Guid Id { get; set; }

        public DateTime FechaInactivado { get; set; }

        [Display(Name = "Motivo Inactividad")]
        public TipoInactividad Motivo { get; set; }
    }


    /// <summary>
    /// Display names for FormaDePago; any value outside the listed cases gives an empty string.
    /// </summary>
    public static class FormaDePagoExtensions
    {
        public static string ToFriendlyString(this FormaDePago fp)
        {
            switch (fp)
            {
                case FormaDePago.NoCorresponde: return "No corresponde";
                case FormaDePago.Anual: return "Anual";
                case FormaDePago.Semestral: return "Semestral";
                case FormaDePago.Trimestral: return "Trimestral";
                case FormaDePago.Mensual: return "Mensual";
                default: return "";
            }
        }
    }

    /// <summary>
    /// Display names and short lowercase codes for TipoDocumento; an unlisted value gives an empty
    /// string in both methods.
    /// </summary>
    public static class TipoDocumentoExtensions
    {
        public static string ToFriendlyString(this TipoDocumento tp)
        {
            switch (tp)
            {
                case TipoDocumento.Cedula: return "Cédula";
                case TipoDocumento.Pasaporte: return "Pasaporte";
                case TipoDocumento.Dni: return "Dni";
                default: return "";
            }
        }

        public static string ToShortString(this TipoDocumento tp)
        {
            switch (tp)
            {
                case TipoDocumento.Cedula: return "ci";
                case TipoDocumento.Pasaporte: return "pasaporte";
                case TipoDocumento.Dni: return "dni";
                default: return "";
            }
        }
    }

    public static class SociosHelpers
    {
        /// <summary>
        /// Whole years since birth, less one while today's month and day come before the birthday.
        /// Example: a year difference of 24, in the same month with today's day earlier than the
        /// birth day, gives 23. Uses the local clock.
        /// </summary>
        public static int Edad(DateTime fechaNacimiento)
        {

            var today = DateTime.Now;
            // Calculate the age.
            var age = today.Year - fechaNacimiento.Year;
            if (today.Month < fechaNacimiento.Month || ((today.Month == fechaNacimiento.Month) && today.Day < fechaNacimiento.Day))
                age--;

            return age;
        }

        /// <summary>
        /// Age reached by the end of the current month: only months are compared, so a birthday
        /// later this month already counts. In the same case, a year difference of 24 gives 24
        /// where Edad gives 23.
        /// </summary>
        public static int EdadAFinDeMes(DateTime fechaNacimiento)
        {

            var today = DateTime.Now;

            // Calculate the age.
            var age = today.Year - fechaNacimiento.Year;
            
            if (today.Month < fechaNacimiento.Month)
                age--;

            return age;
        }

        /// <summary>
        /// Null, empty or shorter than four characters returns the input unchanged. Otherwise it
        /// returns twelve asterisks plus the last four characters, whatever the original length:
        /// "1234567890123456" gives "************3456".
        /// </summary>
        public static string EnmascararTarjeta(string nro)
        {
            if (String.IsNullOrEmpty(nro) || nro.Length < 4)
            {
                return nro;
            }
            var ultimos4Digitos = nro.Substring(nro.Length - 4, 4);
            var enmascarado = string.Format("{0}{1}", "************", ultimos4Digitos);

            return enmascarado;
        }
    }
}
