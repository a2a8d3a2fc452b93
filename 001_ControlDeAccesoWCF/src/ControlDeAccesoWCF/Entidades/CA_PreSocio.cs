/*
 * Data-contract record of a prospective member sent by clients; CargarPreSocios copies every
 * field, including the raw ImagenBytes, into a PreSocio for PreSociosServices.
 */
using ControlDeAccesoWCF.Entidades;
using System;
using System.Runtime.Serialization;

namespace ControlDeAccesoWCF.Entidades
{
    [DataContract]
    public class CA_PreSocio
    {
        [DataMember]
        public string Nombres { get; set; }

        [DataMember]
        public string Apellidos { get; set; }

        /// <summary>
        /// Nullable, so a pre-socio can arrive without a birth date.
        /// </summary>
        [DataMember]
        public DateTime? Nacimiento { get; set; }

        [DataMember]
        public string Email { get; set; }

        [DataMember]
        public string Telefono { get; set; }

        [DataMember]
        public string Cedula { get; set; }

        [DataMember]
        public byte[] ImagenBytes { get; set; }
    }
}
