/*
 * Data-contract snapshot of a member for entry checks, carrying the verdict computed when the list
 * was built.
 */
using System;
using System.Runtime.Serialization;

namespace ControlDeAccesoWCF.Entidades
{
    [DataContract]
    public class CA_Socio
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public int Numero { get; set; }

        /// <summary>
        /// Holds Nombre and Apellido joined by one space.
        /// </summary>
        [DataMember]
        public string Nombre { get; set; }

        [DataMember]
        public string CI { get; set; }

        [DataMember]
        public string Imagen { get; set; }

        [DataMember]
        public DateTime Ingreso { get; set; }

        [DataMember]
        public CA_AccesoResult AccesoResult { get; set; }
    }
}
