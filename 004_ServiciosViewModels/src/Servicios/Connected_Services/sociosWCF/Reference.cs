/*
 * Declares a SOAP service contract for member accounts: registration, login, password change and
 * reset, member details, receipts, payments, contact and payment data updates, card printing
 * requests, logs and file download. Almost every operation takes a user and pass pair, which is
 * separate from the member's own credentials such as ci and passSocio; RealizarPagos, GetLogs and
 * GetFile take only the pair. Each operation has a synchronous form and a Task-returning form that
 * share one Action. Many parameters are plain strings in a fixed order, so a swapped argument
 * still compiles and is sent to the server as written.
 */
namespace Servicios.sociosWCF {
    /// <summary>
    /// Esta clase se generó automáticamente.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [global::System.ServiceModel.ServiceContractAttribute(ConfigurationName="sociosWCF.IMWFCService")]
    public interface IMWFCService {
        
        /// <summary>
        /// Registration sends the member's ci, chosen passSocio and birth date alongside the
        /// service-level user and pass.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/Registrarse", ReplyAction="http://tempuri.org/IMWFCService/RegistrarseResponse")]
        ResponseRegistrarse Registrarse(string user, string pass, string ci, string passSocio, System.DateTime fechaNacimiento);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/Registrarse", ReplyAction="http://tempuri.org/IMWFCService/RegistrarseResponse")]
        System.Threading.Tasks.Task<ResponseRegistrarse> RegistrarseAsync(string user, string pass, string ci, string passSocio, System.DateTime fechaNacimiento);
        
        /// <summary>
        /// Login checks the member's ci and passSocio. The user and pass pair is a separate set of
        /// credentials that is sent as well.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/LogIn", ReplyAction="http://tempuri.org/IMWFCService/LogInResponse")]
        ResponseLogIn LogIn(string user, string pass, string ci, string passSocio);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/LogIn", ReplyAction="http://tempuri.org/IMWFCService/LogInResponse")]
        System.Threading.Tasks.Task<ResponseLogIn> LogInAsync(string user, string pass, string ci, string passSocio);
        
        /// <summary>
        /// Both the old and the new member password are sent in one call.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/CambiarContrasena", ReplyAction="http://tempuri.org/IMWFCService/CambiarContrasenaResponse")]
        ResponseCambiarContrasena CambiarContrasena(string user, string pass, string ci, string passSocioVieja, string passSocioNueva);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/CambiarContrasena", ReplyAction="http://tempuri.org/IMWFCService/CambiarContrasenaResponse")]
        System.Threading.Tasks.Task<ResponseCambiarContrasena> CambiarContrasenaAsync(string user, string pass, string ci, string passSocioVieja, string passSocioNueva);
        
        /// <summary>
        /// This is the first step of the forgot-password pair and takes only ci besides user and
        /// pass.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/OlvideMiContrasenaSolicitarToken", ReplyAction="http://tempuri.org/IMWFCService/OlvideMiContrasenaSolicitarTokenResponse")]
        ResponseOlvideMiContrasenaSolicitarToken OlvideMiContrasenaSolicitarToken(string user, string pass, string ci);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/OlvideMiContrasenaSolicitarToken", ReplyAction="http://tempuri.org/IMWFCService/OlvideMiContrasenaSolicitarTokenResponse")]
        System.Threading.Tasks.Task<ResponseOlvideMiContrasenaSolicitarToken> OlvideMiContrasenaSolicitarTokenAsync(string user, string pass, string ci);
        
        /// <summary>
        /// This is the second step of the forgot-password pair and takes a token together with ci
        /// and the new passSocio.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/OlvideMiContrasenaSetearContrasena", ReplyAction="http://tempuri.org/IMWFCService/OlvideMiContrasenaSetearContrasenaResponse")]
        ResponseOlvideMiContrasenaSetearContrasena OlvideMiContrasenaSetearContrasena(string user, string pass, string ci, string token, string passSocio);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/OlvideMiContrasenaSetearContrasena", ReplyAction="http://tempuri.org/IMWFCService/OlvideMiContrasenaSetearContrasenaResponse")]
        System.Threading.Tasks.Task<ResponseOlvideMiContrasenaSetearContrasena> OlvideMiContrasenaSetearContrasenaAsync(string user, string pass, string ci, string token, string passSocio);
        
        /// <summary>
        /// Here ci comes before user and pass, unlike the operations above. Because all three are
        /// strings, passing them in the wrong order still compiles.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/GetDetalleSocio", ReplyAction="http://tempuri.org/IMWFCService/GetDetalleSocioResponse")]
        ResponseDetalleSocio GetDetalleSocio(string ci, string user, string pass);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/GetDetalleSocio", ReplyAction="http://tempuri.org/IMWFCService/GetDetalleSocioResponse")]
        System.Threading.Tasks.Task<ResponseDetalleSocio> GetDetalleSocioAsync(string ci, string user, string pass);
        
        /// <summary>
        /// The receipts are keyed by identificadorSocio rather than by ci.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/GetRecibosSocio", ReplyAction="http://tempuri.org/IMWFCService/GetRecibosSocioResponse")]
        ResponseDetalleCuentaCorriente GetRecibosSocio(string identificadorSocio, string user, string pass);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/GetRecibosSocio", ReplyAction="http://tempuri.org/IMWFCService/GetRecibosSocioResponse")]
        System.Threading.Tasks.Task<ResponseDetalleCuentaCorriente> GetRecibosSocioAsync(string identificadorSocio, string user, string pass);
        
        /// <summary>
        /// The payment is keyed only by receipt Guids, with no member identifier in the call.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/RealizarPagos", ReplyAction="http://tempuri.org/IMWFCService/RealizarPagosResponse")]
        ResponseRealizarPagos RealizarPagos(string user, string pass, System.Guid[] reciboIds);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/RealizarPagos", ReplyAction="http://tempuri.org/IMWFCService/RealizarPagosResponse")]
        System.Threading.Tasks.Task<ResponseRealizarPagos> RealizarPagosAsync(string user, string pass, System.Guid[] reciboIds);
        
        /// <summary>
        /// The update takes fourteen positional strings. The server receives each one in this exact
        /// order, so a reordered caller silently swaps fields.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/ActualizarDatos", ReplyAction="http://tempuri.org/IMWFCService/ActualizarDatosResponse")]
        ResponseActualizarDatos ActualizarDatos(string ci, string user, string pass, string direccion, string departamento, string pais, string telefono, string celular, string email, string emailAlternativo, string nombre, string segundoNombre, string apellido, string segundoApellido);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/ActualizarDatos", ReplyAction="http://tempuri.org/IMWFCService/ActualizarDatosResponse")]
        System.Threading.Tasks.Task<ResponseActualizarDatos> ActualizarDatosAsync(string ci, string user, string pass, string direccion, string departamento, string pais, string telefono, string celular, string email, string emailAlternativo, string nombre, string segundoNombre, string apellido, string segundoApellido);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/GetInfoPagoSocio", ReplyAction="http://tempuri.org/IMWFCService/GetInfoPagoSocioResponse")]
        ResponseInfoPagoSocio GetInfoPagoSocio(string ci, string user, string pass);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/GetInfoPagoSocio", ReplyAction="http://tempuri.org/IMWFCService/GetInfoPagoSocioResponse")]
        System.Threading.Tasks.Task<ResponseInfoPagoSocio> GetInfoPagoSocioAsync(string ci, string user, string pass);
        
        /// <summary>
        /// formaDePago, medioDePago, anoVto and mesVto are sent as raw ints with no checks on the
        /// client side, while numero travels as a string.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/SetInfoPagoSocio", ReplyAction="http://tempuri.org/IMWFCService/SetInfoPagoSocioResponse")]
        ResponseSetInfoPagoSocio SetInfoPagoSocio(string ci, string user, string pass, int formaDePago, int medioDePago, string documentoTitular, int anoVto, int mesVto, string numero);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/SetInfoPagoSocio", ReplyAction="http://tempuri.org/IMWFCService/SetInfoPagoSocioResponse")]
        System.Threading.Tasks.Task<ResponseSetInfoPagoSocio> SetInfoPagoSocioAsync(string ci, string user, string pass, int formaDePago, int medioDePago, string documentoTitular, int anoVto, int mesVto, string numero);
        
        /// <summary>
        /// urlFoto is sent as a string reference rather than as image bytes.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/SolicitarImpresionCarnet", ReplyAction="http://tempuri.org/IMWFCService/SolicitarImpresionCarnetResponse")]
        ResponseSolicitarImpresionCarnet SolicitarImpresionCarnet(string ci, string user, string pass, string nombre, string segundoNombre, string apellido, string segundoApellido, string direccionDeEntrega, string horarioDeEntrega, string urlFoto);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/SolicitarImpresionCarnet", ReplyAction="http://tempuri.org/IMWFCService/SolicitarImpresionCarnetResponse")]
        System.Threading.Tasks.Task<ResponseSolicitarImpresionCarnet> SolicitarImpresionCarnetAsync(string ci, string user, string pass, string nombre, string segundoNombre, string apellido, string segundoApellido, string direccionDeEntrega, string horarioDeEntrega, string urlFoto);
        
        /// <summary>
        /// The Action names match the GetLogs of the payments contract, but this one returns
        /// ResponseGetLogs. The two contracts are kept apart by their ConfigurationName.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/GetLogs", ReplyAction="http://tempuri.org/IMWFCService/GetLogsResponse")]
        ResponseGetLogs GetLogs(string user, string pass);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/GetLogs", ReplyAction="http://tempuri.org/IMWFCService/GetLogsResponse")]
        System.Threading.Tasks.Task<ResponseGetLogs> GetLogsAsync(string user, string pass);
        
        /// <summary>
        /// This has the same shape as the file download of the payments contract and returns the
        /// raw bytes of the named file.
        /// </summary>
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/GetFile", ReplyAction="http://tempuri.org/IMWFCService/GetFileResponse")]
        byte[] GetFile(string user, string pass, string folder, string filename);
        
        [global::System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IMWFCService/GetFile", ReplyAction="http://tempuri.org/IMWFCService/GetFileResponse")]
        System.Threading.Tasks.Task<byte[]> GetFileAsync(string user, string pass, string folder, string filename);
    }
}
