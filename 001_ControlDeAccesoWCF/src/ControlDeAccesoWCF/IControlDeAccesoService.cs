/*
 * WCF contract that clients use to pull member, date, exclusion and semi-enabled lists and to push
 * recorded accesses and pre-members; Service1 implements it.
 */
using ControlDeAccesoWCF.Entidades;
using System.Collections.Generic;
using System.ServiceModel;

namespace ControlDeAccesoWCF
{
    [ServiceContract]
    public interface IControlDeAccesoService
    {
        [OperationContract]
        List<CA_Socio> ObtenerSocios();

        [OperationContract]
        int ObtenerSociosCount();

        /// <summary>
        /// Returns the dates of the given calendar year; the implementation returns null when the
        /// query fails.
        /// </summary>
        [OperationContract]
        IEnumerable<CA_Fecha> ObtenerFechas(int ano);

        [OperationContract]
        void EnviarAccesos(IEnumerable<CA_Acceso> accesos);

        [OperationContract]
        bool CargarPreSocios(IEnumerable<CA_PreSocio> preSocios);

        [OperationContract]
        List<CA_Excluido> ObtenerExcluidos();

        [OperationContract]
        List<CA_Socio> ObtenerSociosAutoAfiliacion();

        [OperationContract]
        List<CA_SemiHabilitado> ObtenerSemiHabilitados();

        /// <summary>
        /// fechaId applies to every item in the batch; each item's own FechaId is not used when
        /// storing.
        /// </summary>
        [OperationContract]
        void EnviarAccesosAuf(IEnumerable<CA_AccesoAuf> accesos, System.Guid fechaId);
    }
}
