using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Entidades
{
    /// <summary>Parámetros del sistema: una sola fila.</summary>
    public class Parametros
    {
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public Guid Id { get; set; }

        #region Pasaje de categoría

        /// <summary>Edad (años) a la que un cadete pasa a suscriptor.</summary>
        [Display(Name = "Edad fin cadete")]
        public int EdadFinCadete { get; set; }

        /// <summary>Edad mínima (años) para ser activo.</summary>
        [Display(Name = "Edad mínima activo")]
        public int EdadMinActivo { get; set; }

        /// <summary>Meses como suscriptor para pasar a activo.</summary>
        [Display(Name = "Tiempo mínimo suscriptor para ser activo")]
        public int TiempoMinSuscriptorParaSerActivo { get; set; }

        /// <summary>Años como activo para pasar a vitalicio.</summary>
        [Display(Name = "Tiempo mínimo activo para ser vitalicio")]
        public int TiempoMinActivoParaSerVitalicio { get; set; }

        #endregion

        #region Socio interior

        /// <summary>Porcentaje (0-100) de la cuota que paga un socio interior.</summary>
        [Display(Name = "Porcentaje cuota socio interior")]
        public int PorcentajeCuotaSocioInterior { get; set; }

        /// <summary>Accesos por año permitidos a un socio interior.</summary>
        [Display(Name = "Cantidad máxima de accesos socio interior")]
        public int CantidadMaximaAccesosSocioInterior { get; set; }

        #endregion

        #region Semáforo del control de acceso

        /// <summary>Días desde el último recibo pago a partir de los cuales el acceso está próximo a vencer.</summary>
        [Display(Name = "Semáforo amarillo")]
        public int SemaforoAmarillo { get; set; }

        /// <summary>Días desde el último recibo pago a partir de los cuales el socio no está habilitado.</summary>
        [Display(Name = "Semáforo rojo")]
        public int SemaforoRojo { get; set; }

        #endregion

        #region Inactividad por deuda

        [Display(Name = "Inactivar socios")]
        public Boolean InactivarSocios { get; set; }

        [Display(Name = "Días de deuda para inactivar")]
        public int DiasDeudaInactivar { get; set; }

        [Display(Name = "Monto de deuda para inactivar")]
        public Double MontoDeudaInactivar { get; set; }

        /// <summary>Socios inactivados por deuda en la última generación mensual de recibos.</summary>
        public int SociosInactivadosEsteMes { get; set; }

        #endregion

        #region Acreditación de puntos (rewards)

        /// <summary>Monto de cuota que vale un punto.</summary>
        [Display(Name = "Pago de cuota")]
        public int PagoCuota { get; set; }

        [Display(Name = "Asistencia a partido")]
        public int AsistenciaPartido { get; set; }

        [Display(Name = "Resultado penca")]
        public int ResultadoPenca { get; set; }

        [Display(Name = "Resultado penca exacto")]
        public int ResultadoPencaExacto { get; set; }

        #endregion

        #region Procesos

        public DateTime ultimaFechaGeneracionRecibos { get; set; }

        public DateTime UltimaFechaGeneracionArchivoRedPagos { get; set; }

        public DateTime UltimaFechaGeneracionArchivoVisa { get; set; }

        public DateTime UltimaFechaGeneracionArchivoOCA { get; set; }

        #endregion
    }

    /// <summary>Usuario con el que un sistema externo llama a los web services.</summary>
    public class UsuariosWebService
    {
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public Guid Id { get; set; }

        public String Usuario { get; set; }
    }
}
