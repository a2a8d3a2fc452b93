/*
 * Data-contract record for an Auf access entry. When it is stored, EnviarAccesosAuf keeps Cedula,
 * Nombre, FechaDeAcceso, AccesoResult and Carne, replaces Id and FechaId, and derives Equipo,
 * Cargo and CategoriaCarnet from Carne.
 */
using System;
using System.Runtime.Serialization;

namespace ControlDeAccesoWCF.Entidades
{
    [DataContract]
    public class CA_AccesoAuf
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public Guid FechaId { get; set; }

        [DataMember]
        public string Nombre { get; set; }

        [DataMember]
        public string Equipo { get; set; }

        [DataMember]
        public string Cargo { get; set; }

        [DataMember]
        public string CategoriaCarnet { get; set; }

        [DataMember]
        public string Cedula { get; set; }

        [DataMember]
        public CA_AccesoResult AccesoResult { get; set; }

        [DataMember]
        public DateTime FechaDeAcceso { get; internal set; }

        /// <summary>
        /// Free-text carnet label that the CSV lookups search for club, cargo and category names.
        /// </summary>
        [DataMember]
        public string Carne { get; internal set; }
    }
}
