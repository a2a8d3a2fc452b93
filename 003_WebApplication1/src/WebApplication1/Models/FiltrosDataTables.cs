using DataTables.Mvc;
using Entidades;
using System;
using System.Collections.Specialized;

namespace WebApplication1.Models.FiltrosDataTables
{
    /// <summary>DataTables request plus the filter fields of the socios list.</summary>
    public class FiltrosSocios : DefaultDataTablesRequest
    {
        public EstadoSocio EstadoSocio { get; set; }
        public Guid CategoriaId { get; set; }
        public Guid CanalId { get; set; }
        public FormaDePago FormaDePago { get; set; }
        public MediosDePago MediosDePago { get; set; }
        /// <summary>
        /// Kept as int rather than bool so the field can hold the -1 passed by the binder as well
        /// as other values; Interior follows the same pattern.
        /// </summary>
        public int CarnetImpreso { get; set; }
        public int Interior { get; set; }
    }

    public class FiltrosSociosBinder : DataTablesBinder
    {
        protected override void MapAdditionalProperties(IDataTablesRequest requestModel, NameValueCollection requestParameters)
        {
            // The cast throws InvalidCastException if this binder is paired with any request class
            // other than FiltrosSocios.
            var filtros = (FiltrosSocios)requestModel;
            filtros.EstadoSocio = Get(requestParameters, "EstadoSocio", EstadoSocio.Todos);
            filtros.CategoriaId = Get<Guid>(requestParameters, "CategoriaId");
            filtros.CanalId = Get<Guid>(requestParameters, "CanalId");
            filtros.FormaDePago = Get(requestParameters, "FormaDePago", FormaDePago.Todos);
            filtros.MediosDePago = Get(requestParameters, "MediosDePago", MediosDePago.Todos);
            filtros.CarnetImpreso = Get(requestParameters, "CarnetImpreso", -1);
            filtros.Interior = Get(requestParameters, "Interior", -1);
        }
    }

    /// <summary>DataTables request plus the filter fields of the receipts list.</summary>
    public class FiltrosRecibos : DefaultDataTablesRequest
    {
        public int EstadoRecibo { get; set; }
        public int MedioRecibo { get; set; }
        public int PerioricidadRecibo { get; set; }
        /// <summary>
        /// The date range stays as the raw posted strings; nothing here parses or checks them.
        /// </summary>
        public string FechaDesde { get; set; }
        public string FechaHasta { get; set; }
    }

    public class FiltrosRecibosBinder : DataTablesBinder
    {
        protected override void MapAdditionalProperties(IDataTablesRequest requestModel, NameValueCollection requestParameters)
        {
            var filtros = (FiltrosRecibos)requestModel;
            filtros.EstadoRecibo = Get(requestParameters, "EstadoRecibo", -1);
            filtros.MedioRecibo = Get(requestParameters, "MedioRecibo", -1);
            filtros.PerioricidadRecibo = Get(requestParameters, "PerioricidadRecibo", -1);
            filtros.FechaDesde = Get<string>(requestParameters, "FechaDesde");
            filtros.FechaHasta = Get<string>(requestParameters, "FechaHasta");
        }
    }

    public class FiltrosPreSocios : DefaultDataTablesRequest
    {
    }

    /// <summary>
    /// Overrides nothing, so only the standard DataTables parameters are bound.
    /// </summary>
    public class FiltrosPreSociosBinder : DataTablesBinder
    {
    }

    /// <summary>DataTables request plus the estado filter of the rewards list.</summary>
    public class FiltrosSociosRewards : DefaultDataTablesRequest
    {
        public EstadoSocio EstadoSocio { get; set; }
    }

    public class FiltrosSociosRewardsBinder : DataTablesBinder
    {
        protected override void MapAdditionalProperties(IDataTablesRequest requestModel, NameValueCollection requestParameters)
        {
            ((FiltrosSociosRewards)requestModel).EstadoSocio = Get(requestParameters, "EstadoSocio", EstadoSocio.Todos);
        }
    }
}
