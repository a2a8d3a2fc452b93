/*
 * Exposes only the Cedula of each excluded person to service clients.
 */
using System.ServiceModel;

namespace ControlDeAccesoWCF.Entidades
{
    public class CA_Excluido
    {
        public string Cedula { get; set; }
    }
}
