/*
 * Groups the settings into five view models, one per area, each copied field by field from a
 * single Parametros entity. Every group has a constructor that takes Parametros and a
 * parameterless one, so it can be built from stored settings or created empty and filled property
 * by property. ParametrosVM creates none of its groups, so each stays null until assigned.
 */
using Entidades;

namespace Servicios.ViewModels
{
    public class ParametrosVM
    {
        public ParametrosPasajeCategoriaVm ParametrosPasajeCategoriaVm { get; set; }
        public ParametrosSocioInteriorVm ParametrosSocioInteriorVm { get; set; }
        /// <summary>
        /// The property is named ParametrosControlDeAcceso but holds the semáforo group with
        /// SemaforoAmarillo and SemaforoRojo.
        /// </summary>
        public ParametrosSemaforoVm ParametrosControlDeAcceso { get; set; }
        public ParametrosInactividadVm ParametrosInactividadVm { get; set; }
        public ParametrosAcreditacionPuntosVm ParametrosAcreditacionPuntosVm { get; set; }
    }

    #region Parametros Pasaje de Categoria 

    public class ParametrosPasajeCategoriaVm
    {
        /// <summary>
        /// Copies the four age and tenure thresholds; a null parametro throws
        /// NullReferenceException before any field is set.
        /// </summary>
        public ParametrosPasajeCategoriaVm(Parametros parametro)
        {
            this.EdadFinCadete = parametro.EdadFinCadete;
            this.TiempoMinSuscriptorParaSerActivo = parametro.TiempoMinSuscriptorParaSerActivo;
            this.EdadMinActivo = parametro.EdadMinActivo;
            this.TiempoMinActivoParaSerVitalicio = parametro.TiempoMinActivoParaSerVitalicio;
        }

        public ParametrosPasajeCategoriaVm() { }
        public int EdadFinCadete { get; set; }
        public int TiempoMinSuscriptorParaSerActivo { get; set; }
        public int EdadMinActivo { get; set; }
        public int TiempoMinActivoParaSerVitalicio { get; set; }
    }

    #endregion

    #region ParametrosSocioInterior

    public class ParametrosSocioInteriorVm
    {
        /// <summary>
        /// Copies the interior socio fee percentage and the maximum access count.
        /// </summary>
        public ParametrosSocioInteriorVm(Parametros parametro)
        {
            this.PorcentajeCuotaSocioInterior = parametro.PorcentajeCuotaSocioInterior;
            this.CantidadMaximaAccesosSocioInterior = parametro.CantidadMaximaAccesosSocioInterior;
        }

        public ParametrosSocioInteriorVm() { }
        public int PorcentajeCuotaSocioInterior { get; set; }
        public int CantidadMaximaAccesosSocioInterior { get; set; }
    }

    #endregion

    #region Parametros Semaforo

    public class ParametrosSemaforoVm
    {
        /// <summary>
        /// Copies both semáforo levels as plain ints.
        /// </summary>
        public ParametrosSemaforoVm(Parametros parametro)
        {
            this.SemaforoAmarillo = parametro.SemaforoAmarillo;
            this.SemaforoRojo = parametro.SemaforoRojo;
        }

        public ParametrosSemaforoVm() { }

        public int SemaforoAmarillo { get; set; }
        public int SemaforoRojo { get; set; }
    }

    #endregion

    #region Parametros Inactividad

    public class ParametrosInactividadVm
    {
        /// <summary>
        /// Copies the inactivation switch and its two limits. The amount is the only field in these
        /// classes that is converted rather than copied as is.
        /// </summary>
        public ParametrosInactividadVm(Parametros parametro)
        {
            this.InactivarSocios = parametro.InactivarSocios;
            this.DiasDeudaInactivar = parametro.DiasDeudaInactivar;
            // The explicit cast to int drops any fraction, so 1500.75 becomes 1500.
            this.MontoDeudaInactivar = (int)parametro.MontoDeudaInactivar;
        }

        public ParametrosInactividadVm() { }

        public bool InactivarSocios { get; set; }

        public int DiasDeudaInactivar { get; set; }

        public int MontoDeudaInactivar { get; set; }
    }

    #endregion

    #region Parametros Acreditacion de Puntos

    public class ParametrosAcreditacionPuntosVm
    {
        /// <summary>
        /// Copies the point values for fee payment, match attendance, penca result and exact penca
        /// result.
        /// </summary>
        public ParametrosAcreditacionPuntosVm(Parametros parametro)
        {
            this.PagoCuota = parametro.PagoCuota;
            this.AsistenciaPartido = parametro.AsistenciaPartido;
            this.ResultadoPenca = parametro.ResultadoPenca;
            this.ResultadoPencaExacto = parametro.ResultadoPencaExacto;
        }
        public ParametrosAcreditacionPuntosVm() { }

        public int PagoCuota { get; set; }
        public int AsistenciaPartido { get; set; }
        public int ResultadoPenca { get; set; }
        public int ResultadoPencaExacto { get; set; }
    }

    #endregion
}
