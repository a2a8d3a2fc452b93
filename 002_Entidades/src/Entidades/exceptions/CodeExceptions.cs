/*
 * Defines the business-rule error codes as string constants whose values match their names.
 * ReglaDeNegocioException keeps one of these as Code and uses the same string as the key for its
 * ExceptionMessages lookup. Changing a value without a matching resource entry gives a null
 * Mensaje, because ResourceManager.GetString returns null for an unknown key.
 */
using System;
using System.Resources;

namespace Entidades.exceptions
{
    /// <summary>
    /// The fields are static readonly rather than const, so they are read at run time and cannot
    /// appear in switch case labels or attribute arguments.
    /// </summary>
    public class CodeExceptions
    {

        public static readonly String OPCION_INVALIDA = "OPCION_INVALIDA";

        public static readonly String FORMA_DE_PAGO_INVALIDA = "FORMA_DE_PAGO_INVALIDA";

        public static readonly String FECHA_GENERADO_INVALIDA = "FECHA_GENERADO_INVALIDA";

        public static readonly String FECHA_EFECTUADO_INVALIDA = "FECHA_EFECTUADO_INVALIDA";

        public static readonly String FECHA_EFECTUADO_MENOR_FECHA_GENERADO = "FECHA_EFECTUADO_MENOR_FECHA_GENERADO";

        public static readonly String ESTADO_EFECTUADO_SIN_FECHA_EFECTUADO = "ESTADO_EFECTUADO_SIN_FECHA_EFECTUADO";

        public static readonly String ESTADO_PENDIENTE_SOCIO_INACTIVO = "ESTADO_PENDIENTE_SOCIO_INACTIVO";

        public static readonly String ESTADO_INACTIVO_SOCIO_ACTIVO = "ESTADO_INACTIVO_SOCIO_ACTIVO";

        public static readonly String FEE_HAS_NOT_BEEN_PAID_IN_WEB_SERVICE = "FEE_HAS_NOT_BEEN_PAID_IN_WEB_SERVICE";

        public static readonly String FECHA_PROXIMO_PAGO_INVALIDA = "FECHA_PROXIMO_PAGO_INVALIDA";

        public static readonly String NO_EXISTE_SOCIO_DOCUMENTO = "NO_EXISTE_SOCIO_DOCUMENTO";

        public static readonly String SOCIO_YA_ACTIVO = "SOCIO_YA_ACTIVO";

        public static readonly String APUESTAS_UNICA_APUESTA_POR_FECHA = "APUESTAS_UNICA_APUESTA_POR_FECHA";

        public static readonly String REWARDS_NO_BORRAR_FECHAS_PROCESADAS = "REWARDS_NO_BORRAR_FECHAS_PROCESADAS";

        public static readonly String REWARDS_YA_EXISTE_FECHA_PARA_ESE_DIA = "REWARDS_YA_EXISTE_FECHA_PARA_ESE_DIA";

        public static readonly String REWARDS_FECHA_POSTERIOR = "REWARDS_FECHA_POSTERIOR";

        public static readonly String REWARDS_FECHA_NO_PASADA = "REWARDS_FECHA_NO_PASADA";

        public static readonly String REWARDS_FECHA_YA_PROCESADA = "REWARDS_FECHA_YA_PROCESADA";

        public static readonly String REWARDS_RESULTADO_VACIO = "REWARDS_RESULTADO_VACIO";

        public static readonly String FECHAS_DATE_DUPLICADO = "FECHAS_DATE_DUPLICADO";

        public static readonly String FECHAS_BORRAR_ACCESOS_ASOCIADOS = "FECHAS_BORRAR_ACCESOS_ASOCIADOS";
    }
}
