/*
 * Pairs a Cedula with the verdict ObtenerSemiHabilitados computes for it from the exclusion list.
 */
using System.Runtime.Serialization;

namespace ControlDeAccesoWCF.Entidades
{
    [DataContract]
    public class CA_SemiHabilitado
    {
        [DataMember]
        public string Cedula { get; set; }

        [DataMember]
        public CA_AccesoResult AccesoResult { get; set; }
    }
}
