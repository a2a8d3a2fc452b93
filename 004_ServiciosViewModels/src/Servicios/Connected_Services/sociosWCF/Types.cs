// Completes the generated proxy: the types its contract names. Only GetLogs and GetFile are called by this code,
// so the other messages carry no members here.
namespace Servicios.sociosWCF {
    using System.Runtime.Serialization;

    [DataContract]
    public partial class ResponseRegistrarse {
    }

    [DataContract]
    public partial class ResponseLogIn {
    }

    [DataContract]
    public partial class ResponseCambiarContrasena {
    }

    [DataContract]
    public partial class ResponseOlvideMiContrasenaSolicitarToken {
    }

    [DataContract]
    public partial class ResponseOlvideMiContrasenaSetearContrasena {
    }

    [DataContract]
    public partial class ResponseDetalleSocio {
    }

    [DataContract]
    public partial class ResponseDetalleCuentaCorriente {
    }

    [DataContract]
    public partial class ResponseRealizarPagos {
    }

    [DataContract]
    public partial class ResponseActualizarDatos {
    }

    [DataContract]
    public partial class ResponseInfoPagoSocio {
    }

    [DataContract]
    public partial class ResponseSetInfoPagoSocio {
    }

    [DataContract]
    public partial class ResponseSolicitarImpresionCarnet {
    }

    [DataContract]
    public partial class ResponseGetLogs {
        /// <summary>
        /// Left null when the service sends no folders; LogServices.GetLogs then uses an empty
        /// array instead.
        /// </summary>
        [DataMember]
        public LogFolder[] Folders { get; set; }
    }

    [DataContract]
    public partial class LogFolder {
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Plain file names inside this folder; LogServices.Carpeta treats null as no files and
        /// pairs each one with Name to build the folder/file key for GetFile.
        /// </summary>
        [DataMember]
        public string[] Files { get; set; }
    }

    public partial class MWFCServiceClient : global::System.ServiceModel.ClientBase<IMWFCService> {

        /// <summary>
        /// The binding and address are passed in rather than read from a config endpoint;
        /// LogServices builds both from appSettings on every call.
        /// </summary>
        public MWFCServiceClient(global::System.ServiceModel.Channels.Binding binding, global::System.ServiceModel.EndpointAddress remoteAddress) :
                base(binding, remoteAddress) {
        }

        /// <summary>
        /// A network call on the channel, so it can throw communication or fault exceptions;
        /// LogServices.GetLogs catches them per service.
        /// </summary>
        public ResponseGetLogs GetLogs(string user, string pass) {
            return base.Channel.GetLogs(user, pass);
        }

        /// <summary>
        /// Returns the whole file as one byte array, which is why LogServices raises the binding's
        /// message and array limits.
        /// </summary>
        public byte[] GetFile(string user, string pass, string folder, string filename) {
            return base.Channel.GetFile(user, pass, folder, filename);
        }
    }
}
