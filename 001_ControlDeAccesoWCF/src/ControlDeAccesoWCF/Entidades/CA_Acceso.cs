/*
 * Carries one recorded entry from a client; EnviarAccesos copies its result, fecha, socio and
 * access time into a stored Acceso.
 */
using System;
using System.ServiceModel;

namespace ControlDeAccesoWCF.Entidades
{
    public class CA_Acceso
    {
        public Guid Id { get; set; }

        public DateTime FehcaAcceso { get; set; }

        public Guid FechaId { get; set; }

        public Guid SocioId { get; set; }

        public CA_AccesoResult AccesoResult { get; set; }
    }
}
