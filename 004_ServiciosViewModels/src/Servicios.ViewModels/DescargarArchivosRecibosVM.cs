/*
 * Per-channel summary for RedPagos, Visa and OCA, giving each channel's last file generation time,
 * active socio count and pending receipt count. A date that is never set stays DateTime.MinValue.
 */
using Entidades;
using System;

namespace Servicios.ViewModels
{
    public class DescargarArchivosRecibosVM
    {
        public DateTime UltimaFechaGeneracionArchivoRedPagos { get; set; }
        public DateTime UltimaFechaGeneracionArchivoVisa { get; set; }
        public DateTime UltimaFechaGeneracionArchivoOCA { get; set; }
        public int SociosActivosRedPagos { get; set; }
        public int SociosActivosOCA { get; set; }
        public int SociosActivosVisa { get; set; }
        public int RecibosRedPagosPendientes { get; set; }
        public int RecibosOCAPendientes { get; set; }
        public int RecibosVisaPendientes { get; set; }

    }
}
