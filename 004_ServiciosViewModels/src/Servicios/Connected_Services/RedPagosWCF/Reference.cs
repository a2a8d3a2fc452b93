/*
 * Declares the client side of a SOAP service for payment queries, payment confirmation and
 * cancellation, log listing and file download, plus a proxy class that forwards each call to that
 * service. Callers build MWFCServiceClient from an endpoint configuration name, an address or a
 * binding. Every operation then goes through the Channel property of ClientBase. Each operation
 * comes as a synchronous method and a Task-returning method that share one Action and ReplyAction,
 * so both reach the same server operation and differ only in how the caller waits.
 */
namespace Servicios.RedPagosWCF {
    /// <summary>
    /// Esta clase se generó automáticamente.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [global::System.ServiceModel.ServiceContractAttribute(ConfigurationName="RedPagosWCF.IMWFCService")]
    public interface IMWFCService {
        
        /// <summary>
        /// The Action header is what the server routes on. The Query and QueryAsync pair therefore
        /// map to one wire operation, and changing one Action without the other would split them.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/Query", ReplyAction="http://tempuri.org/IMWFCService/QueryResponse")]
        QueryResponse Query(QueryRequest request);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/Query", ReplyAction="http://tempuri.org/IMWFCService/QueryResponse")]
        System.Threading.Tasks.Task<QueryResponse> QueryAsync(QueryRequest request);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/PaymentConfirmation", ReplyAction="http://tempuri.org/IMWFCService/PaymentConfirmationResponse")]
        PaymentConfirmationResponse PaymentConfirmation(PaymentConfirmationRequest request);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/PaymentConfirmation", ReplyAction="http://tempuri.org/IMWFCService/PaymentConfirmationResponse")]
        System.Threading.Tasks.Task<PaymentConfirmationResponse> PaymentConfirmationAsync(PaymentConfirmationRequest request);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/PaymentCancelation", ReplyAction="http://tempuri.org/IMWFCService/PaymentCancelationResponse")]
        PaymentCancelationResponse PaymentCancelation(PaymentCancelationRequest request);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/PaymentCancelation", ReplyAction="http://tempuri.org/IMWFCService/PaymentCancelationResponse")]
        System.Threading.Tasks.Task<PaymentCancelationResponse> PaymentCancelationAsync(PaymentCancelationRequest request);
        
        /// <summary>
        /// Unlike the three message-style operations above, GetLogs takes user and pass directly as
        /// operation parameters rather than inside a request object.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/GetLogs", ReplyAction="http://tempuri.org/IMWFCService/GetLogsResponse")]
        GetLogsResponse GetLogs(string user, string pass);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/GetLogs", ReplyAction="http://tempuri.org/IMWFCService/GetLogsResponse")]
        System.Threading.Tasks.Task<GetLogsResponse> GetLogsAsync(string user, string pass);
        
        /// <summary>
        /// Returns the raw bytes of the file named by folder and filename; the caller passes user
        /// and pass on every call.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/GetFile", ReplyAction="http://tempuri.org/IMWFCService/GetFileResponse")]
        byte[] GetFile(string user, string pass, string folder, string filename);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/GetFile", ReplyAction="http://tempuri.org/IMWFCService/GetFileResponse")]
        System.Threading.Tasks.Task<byte[]> GetFileAsync(string user, string pass, string folder, string filename);
    }
    
    /// <summary>
    /// Esta clase se generó automáticamente.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public interface IMWFCServiceChannel : IMWFCService, global::System.ServiceModel.IClientChannel {
    }
    
    /// <summary>
    /// Esta clase se generó automáticamente.
    /// </summary>
    [global::System.Diagnostics.DebuggerStepThroughAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class MWFCServiceClient : global::System.ServiceModel.ClientBase<IMWFCService>, IMWFCService {
        
        /// <summary>
        /// Takes the binding and address from the application's configuration endpoint for the
        /// contract named in ConfigurationName, so that endpoint must exist before the first call.
        /// </summary>
        public MWFCServiceClient() {
        }
        
        /// <summary>
        /// Selects one named endpoint element from configuration, which is needed when several
        /// endpoints declare the same contract.
        /// </summary>
        public MWFCServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        /// <summary>
        /// Keeps the binding from the named configuration endpoint but replaces its address with
        /// remoteAddress.
        /// </summary>
        public MWFCServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public MWFCServiceClient(string endpointConfigurationName, global::System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        /// <summary>
        /// Needs no configuration at all, because the binding and the address are both supplied in
        /// code.
        /// </summary>
        public MWFCServiceClient(global::System.ServiceModel.Channels.Binding binding, global::System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        /// <summary>
        /// Each proxy method only forwards to Channel, so faults and communication errors raised by
        /// the channel reach the caller unchanged.
        /// </summary>
        public QueryResponse Query(QueryRequest request) {
            return base.Channel.Query(request);
        }
        
        /// <summary>
        /// The returned Task completes when the reply arrives, so the caller must await it or read
        /// its result to see any fault.
        /// </summary>
        public System.Threading.Tasks.Task<QueryResponse> QueryAsync(QueryRequest request) {
            return base.Channel.QueryAsync(request);
        }
        
        public PaymentConfirmationResponse PaymentConfirmation(PaymentConfirmationRequest request) {
            return base.Channel.PaymentConfirmation(request);
        }
        
        public System.Threading.Tasks.Task<PaymentConfirmationResponse> PaymentConfirmationAsync(PaymentConfirmationRequest request) {
            return base.Channel.PaymentConfirmationAsync(request);
        }
        
        public PaymentCancelationResponse PaymentCancelation(PaymentCancelationRequest request) {
            return base.Channel.PaymentCancelation(request);
        }
        
        public System.Threading.Tasks.Task<PaymentCancelationResponse> PaymentCancelationAsync(PaymentCancelationRequest request) {
            return base.Channel.PaymentCancelationAsync(request);
        }
        
        /// <summary>
        /// The credentials travel as plain parameters of the message, in the same way as in GetFile
        /// below.
        /// </summary>
        public GetLogsResponse GetLogs(string user, string pass) {
            return base.Channel.GetLogs(user, pass);
        }
        
        public System.Threading.Tasks.Task<GetLogsResponse> GetLogsAsync(string user, string pass) {
            return base.Channel.GetLogsAsync(user, pass);
        }
        
        public byte[] GetFile(string user, string pass, string folder, string filename) {
            return base.Channel.GetFile(user, pass, folder, filename);
        }
        
        public System.Threading.Tasks.Task<byte[]> GetFileAsync(string user, string pass, string folder, string filename) {
            return base.Channel.GetFileAsync(user, pass, folder, filename);
        }
    }
}
