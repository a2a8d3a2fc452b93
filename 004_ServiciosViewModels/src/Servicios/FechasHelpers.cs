using System;
using System.Data.SqlTypes;
using System.Globalization;

namespace Servicios
{
    public static class FechasHelpers
    {
        /// <summary>Una fecha es válida si la base de datos la puede guardar y no es futura.</summary>
        public static bool ValidarFecha(DateTime fecha)
        {
            return fecha >= SqlDateTime.MinValue.Value && fecha <= DateTime.Now;
        }

        /// <summary>"MM/yyyy" (o "M/yyyy", "MM-yyyy") al primer día de ese mes; FormatException si no lo es.</summary>
        public static DateTime GetDateTimeFromMonthYearString(string mesAno)
        {
            return DateTime.ParseExact(mesAno.Trim().Replace('-', '/'), new[] { "MM/yyyy", "M/yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None);
        }

        /// <summary>1 si el mes de la primera fecha es posterior al de la segunda, -1 si es anterior, 0 si es el mismo.</summary>
        public static int CompararMesesFechas(this DateTime fecha1, DateTime fecha2)
        {
            return (fecha1.Year * 12 + fecha1.Month).CompareTo(fecha2.Year * 12 + fecha2.Month);
        }

        /// <summary>Meses cumplidos desde la primera fecha hasta la segunda.</summary>
        public static int MesesEntreDosFechas(DateTime desde, DateTime hasta)
        {
            int meses = (hasta.Year - desde.Year) * 12 + hasta.Month - desde.Month;
            if (hasta.Day < desde.Day) meses--;
            return meses;
        }
    }
}
