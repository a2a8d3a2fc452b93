// Stands in for the Red Pagos web service (client proxy Servicios.RedPagosWCF.MWFCServiceClient), answering only
// the two operations this code calls, GetLogs and GetFile, with the contract names, actions and data contracts the
// proxy expects (Query, PaymentConfirmation and PaymentCancelation are not offered).
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace WsLogs.RedPagos
{
    // Same data contracts as the proxy's Servicios.RedPagosWCF types (namespace = the proxy's CLR namespace).
    [DataContract(Name = "GetLogsResponse", Namespace = "http://schemas.datacontract.org/2004/07/Servicios.RedPagosWCF")]
    public class GetLogsResponse
    {
        [DataMember]
        public LogFolder[] Folders { get; set; }
    }

    [DataContract(Name = "LogFolder", Namespace = "http://schemas.datacontract.org/2004/07/Servicios.RedPagosWCF")]
    public class LogFolder
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string[] Files { get; set; }
    }

    [ServiceContract(Name = "IMWFCService", Namespace = "http://tempuri.org/")]
    public interface IMWFCService
    {
        [PlainFaults]
        [OperationContract(Action = "http://tempuri.org/IMWFCService/GetLogs", ReplyAction = "http://tempuri.org/IMWFCService/GetLogsResponse")]
        GetLogsResponse GetLogs(string user, string pass);

        [PlainFaults]
        [OperationContract(Action = "http://tempuri.org/IMWFCService/GetFile", ReplyAction = "http://tempuri.org/IMWFCService/GetFileResponse")]
        byte[] GetFile(string user, string pass, string folder, string filename);
    }

    public class RedPagosService : IMWFCService
    {
        static readonly LogFolders logs = new LogFolders("RedPagos");

        public GetLogsResponse GetLogs(string user, string pass)
        {
            logs.CheckUser(user, pass);
            return new GetLogsResponse { Folders = logs.List().Select(f => new LogFolder { Name = f.Item1, Files = f.Item2 }).ToArray() };
        }

        public byte[] GetFile(string user, string pass, string folder, string filename)
        {
            logs.CheckUser(user, pass);
            return logs.Read(folder, filename);
        }
    }
}
