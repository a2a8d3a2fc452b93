/*
 * Data-contract view of a stored date entry; ObtenerFechas fills it for one year, newest Dia
 * first.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace ControlDeAccesoWCF.Entidades
{
    [DataContract]
    public class CA_Fecha
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string Nombre { get; set; }

        [DataMember]
        public DateTime Dia { get; set; }
    }
}
