namespace Entidades
{
    // These stay in namespace Entidades: Socio.cs, RecibosController and MailDeudoresServices call them
    // with only `using Entidades;`. FormaDePagoExtensions and TipoDocumentoExtensions are in Socio.cs.

    public static class EstadoReciboExtensions
    {
        public static string ToFriendlyString(this EstadoRecibo estado)
        {
            switch (estado)
            {
                case EstadoRecibo.Pendiente: return "Pendiente";
                case EstadoRecibo.Pagado: return "Pagado";
                case EstadoRecibo.CONDONADO: return "Condonado";
                case EstadoRecibo.PAGO_MANUAL: return "Pago manual";
                case EstadoRecibo.MOROSO: return "Moroso";
                case EstadoRecibo.Inactivo: return "Inactivo";
                case EstadoRecibo.EfectuadoConSaldoAFavor: return "Pagado con saldo a favor";
                case EstadoRecibo.PAGO_A_TRAVES_DE_WEB_SERVICE: return "Pagado por web service";
                case EstadoRecibo.Rebotado: return "Rebotado";
                default: return "";
            }
        }

        // A receipt is "efectuado" once it has been settled (paid by any means, or condoned): it then needs a
        // FechaEfectuado and is no longer marked paid again when the payment files are processed.
        internal static bool EsEfectuado(this EstadoRecibo estado)
        {
            switch (estado)
            {
                case EstadoRecibo.Pagado:
                case EstadoRecibo.CONDONADO:
                case EstadoRecibo.PAGO_MANUAL:
                case EstadoRecibo.EfectuadoConSaldoAFavor:
                case EstadoRecibo.PAGO_A_TRAVES_DE_WEB_SERVICE:
                    return true;
                default:
                    return false;
            }
        }
    }

    public static class MediosDePagoExtensions
    {
        public static string ToFriendlyString(this MediosDePago mp)
        {
            switch (mp)
            {
                case MediosDePago.No_Seleccionado: return "No corresponde";
                case MediosDePago.Red_Pagos: return "Red Pagos";
                case MediosDePago.Tarjeta_OCA: return "OCA";
                case MediosDePago.Visa: return "Visa";
                default: return "";
            }
        }
    }
}

namespace Entidades.Extensions
{
    // ReportesServices imports `Entidades.Extensions`; nothing there is called from it. The ToFriendlyString
    // extensions cannot move here (callers without this using would lose them, and a second ToFriendlyString
    // for the same enum would be ambiguous where both namespaces are imported), so the namespace only holds this.
    public static class EnumExtensions
    {
    }
}
