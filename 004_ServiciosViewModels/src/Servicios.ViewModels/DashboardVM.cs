/*
 * Holds what a dashboard view shows: socio lists grouped by condition, rejected OCA and Visa
 * receipts, chart totals and per-panel hide flags. The constructors of DashboardVM and Rebotes
 * create empty lists, so a view can enumerate them before any data is added. ListasRebotes and
 * DataGraficas stay null until a caller assigns them. SocioDashboard and ReciboDashboardRebote
 * each turn one row into a display line through toLinea.
 */
using Entidades;
using System;
using System.Collections.Generic;

namespace Servicios.ViewModels
{
    public class DashboardVM
    {
        public List<SocioDashboard> SociosDashboardSaldo { get; set; }
        public List<SocioDashboard> SociosDashboardSinInfoPago { get; set; }
        public List<SocioDashboard> SociosDashboardVitaliciosDeuda { get; set; }
        public List<NotificacionVitalicioNuevo> SociosNuevosVitalicios { get; set; }
        public List<SolicitudImpresionCarnet> SolicitudesImpresionCarnet { get; set; }
        public Rebotes ListasRebotes { get; set; }

        public bool SeCorrioProcesoMensualEsteMes { get; set; }
        public int SociosInactivados { get; set; }

        public DataGraficas DataGraficas { get; set; }

        public bool OcultarAlertaSociosInactivados { get; set; }

        /// <summary>
        /// These hide flags share their names with the OpcionesDashboard fields that
        /// UsuariosServices sets, but nothing in this class links the two.
        /// </summary>
        public bool OcultarSociosSinInfoDePago { get; set; }
        public bool OcultarSociosVitalicioConDeuda { get; set; }
        public bool OcultarSociosConSaldoAFavor { get; set; }
        public bool OcultarRecibosReboteVisa { get; set; }
        public bool OcultarRecibosReboteOCA { get; set; }
        public bool OcultarNuevosVitalicios { get; set; }
        public bool OcultarSolicitudesImpresionCarnet { get; set; }

        public DashboardVM()
        {
            this.SociosDashboardSaldo = new List<SocioDashboard>();
            this.SociosDashboardSinInfoPago = new List<SocioDashboard>();
            this.SociosDashboardVitaliciosDeuda = new List<SocioDashboard>();
            this.SociosNuevosVitalicios = new List<NotificacionVitalicioNuevo>();
            this.SolicitudesImpresionCarnet = new List<SolicitudImpresionCarnet>();
        }
    }

    public class DataGraficas
    {
        public int SociosActivos { get; set; }
        public int SociosConDeuda { get; set; }
        public double DeudaTotal { get; set; }
        public double CobradoUltimoAno { get; set; }
        public int AltasUltimoAno { get; set; }
    }

    public class Rebotes
    {
        public List<ReciboDashboardRebote> RecibosDashboardReboteOCA { get; set; }
        public List<ReciboDashboardRebote> RecibosDashboardReboteVisa { get; set; }

        public Rebotes()
        {
            this.RecibosDashboardReboteOCA = new List<ReciboDashboardRebote>();
            this.RecibosDashboardReboteVisa = new List<ReciboDashboardRebote>();
        }
    }

    public class SocioDashboard
    {
        public Guid SocioId { get; set; }
        public string Nombre { get; set; }
        public string Ci { get; set; }
        public int NroSocio { get; set; }

        public string toLinea()
        {
            // NroSocio 125, Nombre "X" and Ci "123" give "125 - X (documento 123)"; a null Nombre
            // or Ci adds nothing, since string concatenation treats null as empty.
            var linea = NroSocio.ToString() + " - " + Nombre + " (documento " + Ci + ")";
            return linea;
        }
    }

    public class ReciboDashboardRebote
    {
        public Guid ReciboId { get; set; }
        public Guid SocioId { get; set; }
        public DateTime Fecha { get; set; }
        public double Monto { get; set; }

        public string Nombre { get; set; }

        public string toLinea()
        {
            // Monto.ToString and ToShortDateString follow the current culture, so 1500.5 may print
            // as 1500.5 or 1500,5 and the date order varies, giving lines like "X - $1500.5
            // (date)".
            var linea = Nombre + " - $" + Monto.ToString() + " (" + Fecha.ToShortDateString() + ")";
            return linea;
        }
    }
}
