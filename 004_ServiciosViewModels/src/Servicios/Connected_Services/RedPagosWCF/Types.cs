// Completes the generated proxy: the types its contract names. Only GetLogs and GetFile are called by this code,
// so the other messages carry no members here.
namespace Servicios.RedPagosWCF {
    using System.Runtime.Serialization;

    [DataContract]
    public partial class QueryRequest {
    }

    [DataContract]
    public partial class QueryResponse {
    }

    [DataContract]
    public partial class PaymentConfirmationRequest {
    }

    [DataContract]
    public partial class PaymentConfirmationResponse {
    }

    [DataContract]
    public partial class PaymentCancelationRequest {
    }

    [DataContract]
    public partial class PaymentCancelationResponse {
    }

    [DataContract]
    public partial class GetLogsResponse {
        /// <summary>
        /// Array of folders; it can be null if the service omits the member, so callers should
        /// check before iterating.
        /// </summary>
        [DataMember]
        public LogFolder[] Folders { get; set; }
    }

    [DataContract]
    public partial class LogFolder {
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Plain file names, without the folder part, which is carried separately in Name.
        /// </summary>
        [DataMember]
        public string[] Files { get; set; }
    }
}
