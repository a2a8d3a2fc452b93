/*
 * Access verdicts the service returns per person; ObtenerAcceso and ObtenerAccesoSemiHabilitado
 * choose among them.
 */
namespace ControlDeAccesoWCF.Entidades
{
    public enum CA_AccesoResult
    {
        Habilitado,
        NoHabilitado,
        DebeConsultar,
        ProximoAVencer,
        NoHabilitadoSocioInterior,
        Excluido,
        Inactivo,
        DebeConsultarAccesoAuf
    }
}
