// Stands in for the club's socios web service (client proxy Servicios.sociosWCF.MWFCServiceClient), answering only
// the two operations this code calls, GetLogs and GetFile, with the contract names, actions and data contracts the
// proxy expects (its other operations are not offered).
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace WsLogs.Socios
{
    // Same data contracts as the proxy's Servicios.sociosWCF types (namespace = the proxy's CLR namespace).
    [DataContract(Name = "ResponseGetLogs", Namespace = "http://schemas.datacontract.org/2004/07/Servicios.sociosWCF")]
    public class ResponseGetLogs
    {
        [DataMember]
        public LogFolder[] Folders { get; set; }
    }

    [DataContract(Name = "LogFolder", Namespace = "http://schemas.datacontract.org/2004/07/Servicios.sociosWCF")]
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
        ResponseGetLogs GetLogs(string user, string pass);

        [PlainFaults]
        [OperationContract(Action = "http://tempuri.org/IMWFCService/GetFile", ReplyAction = "http://tempuri.org/IMWFCService/GetFileResponse")]
        byte[] GetFile(string user, string pass, string folder, string filename);
    }

    public class SociosService : IMWFCService
    {
        static readonly LogFolders logs = new LogFolders("Socios");

        public ResponseGetLogs GetLogs(string user, string pass)
        {
            logs.CheckUser(user, pass);
            return new ResponseGetLogs { Folders = logs.List().Select(f => new LogFolder { Name = f.Item1, Files = f.Item2 }).ToArray() };
        }

        public byte[] GetFile(string user, string pass, string folder, string filename)
        {
            logs.CheckUser(user, pass);
            return logs.Read(folder, filename);
        }
    }
}
