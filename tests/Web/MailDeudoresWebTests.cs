/*
 * Tests MailDeudoresController's debt mails over a real SMTP exchange with ServidorSmtp, a server
 * run in-process on loopback. Definicion creates one definition for debts from 30 to 60 days;
 * Deudor makes an active member with a receipt 45 days old, inside that range. The first test
 * generates, shows, sends, cancels and bulk-sends mails and counts the messages the server kept.
 * The second gives five members one reason each for a send to fail, then checks the code, the
 * notice and the REBOTADO state for each. ServidorSmtp listens on the HostMailPort setting,
 * upgrades with STARTTLS, accepts any login and stores each DATA body until disposed.
 */
using Entidades;
using Servicios;
using Servicios.ViewModels;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web.Mvc;
using Tests.Web;
using WebApplication1.Controllers;
using Xunit;
using static Tests.AdminTests;
using static Tests.Datos;

namespace Tests
{
    /// <summary>W26: the debt mails of a definition (the definitions themselves are L3's), and each reason Enviar refuses one.</summary>
    public class MailDeudoresWebTests : TestDb
    {
        private static Guid Definicion()
        {
            new MailDeudoresServices().CreateDefinition(new DefinicionMailDeudoresVM
            {
                DiasMinimo = "30", DiasMaximo = "60", Asunto = "Cuotas pendientes", Firma = "Tesoreria",
                Cabezal = new Header { Prefix = "Estimado", IncluirNombre = MailDeudoresIncluirNombre.NOMBRE },
                Cuerpo = new Body { Begin = "Tiene cuotas impagas", IncluirRecibos = MailDeudoresIncluirRecibos.PENDIENTES }
            });
            // Single needs exactly one stored definition with a minimum of 30 days, so the test
            // database must not already hold one.
            return new MailDeudoresServices().GetAllDefinitions().Single(x => x.DiasMinimo == 30).Id;
        }

        private static Socio Deudor(string email = null)
        {
            // The address is replaced only when one is given; "" stores an empty address, and null
            // keeps the one Socio sets.
            var s = Socio(Activo, cambios: x => { if (email != null) x.Email = email; });
            // 45 days back sits inside Definicion's 30 to 60 day range.
            Recibo(s, 700, DateTime.Now.AddDays(-45));
            return s;
        }

        /// <summary>
        /// Single needs exactly one mail row for the member at the time of reading.
        /// </summary>
        private static MailDeuda Mail(Guid socioId) => Leer(db => db.MailsDeuda.Single(x => x.SocioId == socioId));

        /// <summary>
        /// Reads the success member of the JSON data; its value differs by action: a count, a
        /// numeric code or a bool.
        /// </summary>
        private static object Exito(ActionResult r) => Prop(((JsonResult)r).Data, "success");

        [Fact]
        public void W26_MailsDeudores_GenerarVerEnviarYCancelar()
        {
            var def = Definicion();
            Socio a = Deudor(), b = Deudor();
            // A debt 5 days old is outside 30 to 60, so only a and b get mails and the count is 2.
            Recibo(Socio(Activo), 700, DateTime.Now.AddDays(-5)); // deuda fuera del rango

            var gen = ControllerHarness.Create(new MailDeudoresController());
            Assert.Equal(2, Exito(gen.GenerateEmails(def)));
            Assert.Equal("Se crearon 2 mails a deudores dentro del rango", Aviso(gen).Message);
            var vista = (DefinicionMailDeudores)((ViewResult)ControllerHarness.Create(new MailDeudoresController()).Index(def)).Model;
            // Both sides are sorted, because the order of the model is not part of the check.
            Assert.Equal(new[] { a.SocioID, b.SocioID }.OrderBy(x => x), vista.MailsDeuda.Select(x => x.SocioId).OrderBy(x => x));

            var html = ((JsonResult)ControllerHarness.Create(new MailDeudoresController()).GetHtmlMailDeuda(Mail(a.SocioID).Id)).Data;
            // The greeting is the header prefix followed by the first name, per the NOMBRE option
            // in Definicion.
            Assert.Contains("Estimado Ana", (string)Prop(html, "content"));
            Assert.Contains(a.Apellido, (string)Prop(html, "title"));

            // Sends succeed only while the server is up; disposing it closes the port and restores
            // the certificate callback.
            using (var smtp = new ServidorSmtp())
            {
                var enviar = ControllerHarness.Create(new MailDeudoresController());
                // 0 is SendEmail's success code; the failure codes 1 to 5 are checked in the next
                // test.
                Assert.Equal(0, Exito(enviar.SendEmail(Mail(a.SocioID).Id)));
                Assert.Equal("El email ha sido enviado correctamente", Aviso(enviar).Message);
                Assert.Contains("To: " + a.Email, smtp.Mensajes.Single());
                // With a sent and b cancelled, GetAll for the definition is empty.
                Assert.Equal(true, Exito(ControllerHarness.Create(new MailDeudoresController()).CancelEmail(Mail(b.SocioID).Id)));
                Assert.Empty(new MailDeudoresServices().GetAll(def));

                // Both members are still in debt, so generating again makes two new mails, which
                // SendAllEmail sends: 2 here plus the first makes 3 messages.
                ControllerHarness.Create(new MailDeudoresController()).GenerateEmails(def);
                var todos = ControllerHarness.Create(new MailDeudoresController());
                Assert.Equal(true, Exito(todos.SendAllEmail(def)));
                Assert.Equal("Se han enviado 2 y han rebotado 0 mails", Aviso(todos).Message);
                Assert.Equal(3, smtp.Mensajes.Count);
            }
            // By now the server is stopped, but cancelling sends nothing.
            ControllerHarness.Create(new MailDeudoresController()).GenerateEmails(def);
            Assert.Equal(true, Exito(ControllerHarness.Create(new MailDeudoresController()).CancelAllEmail(def)));
            Assert.Empty(new MailDeudoresServices().GetAll(def));
        }

        [Fact]
        public void MailDeudor_RebotadoPorCadaMotivo()
        {
            var def = Definicion();
            // Each debtor gets one reason to fail: an empty address, an invalid address, a paid
            // receipt, a receipt moved out of range, and, for the last, no server, since no
            // ServidorSmtp runs in this test.
            Socio sinMail = Deudor(""), mailMalo = Deudor("no es un mail"), pago = Deudor(), viejo = Deudor(), sinServidor = Deudor();
            // The mails are generated before the two changes below, so all five exist and the
            // changes are seen only at send time.
            new MailDeudoresServices().GenerateMails(def, "test");
            Cambiar(db => db.Reciboes.Single(x => x.SocioId == pago.SocioID).Estado = EstadoRecibo.Pagado);
            // 90 days back is outside 30 to 60, so the debt no longer fits the definition.
            Cambiar(db => db.Reciboes.Single(x => x.SocioId == viejo.SocioID).FechaGenerado = DateTime.Now.AddDays(-90));

            // Each tuple holds the member, the expected success code and the notice message.
            var casos = new[]
            {
                Tuple.Create(sinMail, 1, "El socio no tiene una dirección de email asociada"),
                Tuple.Create(mailMalo, 2, "La dirección de email asociada al socio es incorrecta"),
                Tuple.Create(pago, 3, "El socio ya no mantiene deuda con el club"),
                Tuple.Create(viejo, 4, "La deuda del socio ya no cae dentro de los parámetros definidos"),
                Tuple.Create(sinServidor, 5, "Ha ocurrido un error") // no mail server listening
            };
            // Each case must come back as an Error notice and leave its mail REBOTADO.
            foreach (var caso in casos)
            {
                var c = ControllerHarness.Create(new MailDeudoresController());
                Assert.Equal(caso.Item2, Exito(c.SendEmail(Mail(caso.Item1.SocioID).Id)));
                Assert.Equal(caso.Item3, Aviso(c).Message);
                Assert.Equal(Entidades.Type.Error, Aviso(c).Type);
                Assert.Equal(EstadoMailDeuda.REBOTADO, Mail(caso.Item1.SocioID).Estado);
            }
        }
    }

    /// <summary>
    /// A mail server for the tests on 127.0.0.1 and the port of the settings HostMailPort (= HostMailDeudaPort): STARTTLS with
    /// a fixed self-signed certificate (accepted through ServicePointManager while it runs), any AUTH, keeps each message.
    /// </summary>
    public sealed class ServidorSmtp : IDisposable
    {
        /// <summary>
        /// Base64 PKCS #12 data with the server's certificate and key, read below with an empty
        /// password.
        /// </summary>
        private const string Pfx =
            "MIIJaQIBAzCCCS8GCSqGSIb3DQEHAaCCCSAEggkcMIIJGDCCA88GCSqGSIb3DQEHBqCCA8AwggO8AgEAMIIDtQYJKoZIhvcNAQcBMBwGCiqGSIb3DQEMAQMw"
            + "DgQI4TsUcBrKI0YCAggAgIIDiH1MoN1frTVXmVJgt5XvkoqYx8/JtfvvXxIyXaiRaAr1aZ0WAdYZqtBdYX+E9Bety/FjrEN+TxXm9RQBn2uQp+UTYX2FYCL8"
            + "LQAbnMFaRlXJXucOzqA489yffbfaBNrFW8YZvG2r9S0SRijhl96nwDFmIIR0q4ngKZSzijHjLbFmHmumCZFHsvD/SotbfA2v3ukN8H3+M6tJr1r0cMg9iVjI"
            + "WXCJ13d/uBg/llzRYr3k6/LLEkcjZxPcPs+eEUQR7IQ3fB5O/9XZbxKl2F4pQ3fT2GatjcbHGHCsbcQZ32dvjwifE8SjuvsfZmUb7MHKIPQZbl9hemcr77zM"
            + "pJyu92fraJS4CLZ8yxktjeDZThaiuz311WrIfV0UoaJg3nt2UTzfE2j9CMHjU/jX40XejLiuXPeT0ISrlVcfmTaD4y62eYchmv+b7QkFixy6qYO9M7KAmxHL"
            + "m43iu7WSoFrMh+2da+Oyz9ooqYMSbKIXuc6z73M7DPPe0koIf10A54LEIUzjXWroA3UkbM3YiHkkTaDzWPUzMd6dSBrdi0idFJ0j4GBV7/AKQ8PqdXOioSVZ"
            + "SMTan/njWogY5pFqg+W9D3rf40UzoP2K/2nkFgSlaBadPwmZ+4UTJz17IYGbGh+Ebu02ry5OYA8o9VrrYkBFOI6diUpOTC5qgImFtpfwhtKHEMIo0iV+YfJz"
            + "dReFMwz6ARDfs5rUgdoqG1Rx0y6xsbl/VpaOge4oEfg2FiCYnrS/AhTWZGOJ27fQnhppXHgup8hbhEDIY5wH0rWnde72kof/avcOokrTNg3qsrhnLLJctBaZ"
            + "0/d9qNxzPEfVR5eZjS/4vQ3ib2dv1NfUe5VWoQ+mkDSd4W4V+1tZ0HKFx69ueI6VRdTJp3E6T/rxHCiwDEdslRlpcbRZXLNdvhS6swvWQImVNe6pVIyeyO71"
            + "nZyOw/1rHf9GHb0UgcxF4wKF3Yb6N6P+pKtDeVSe5M7aQ+iWsqw8qp9qsAEmlM7EyLYB8cFzs28jG9LL/aBCkKhH3t/K1uqrc0Wa68B9EGA8ebvVSmcXsVpe"
            + "SA/oo98Uc8TOnz/xLhRrvLswmnmp2is113Cluo+ORgh7e9lmsbniCebx4/klKLfWk/P+JNR2R3ytx1LKpJN/R/OD9yfNrDLzdUL0Ny4h89nbuRJq6axudV29"
            + "7eah2GpJUegbo7YmrcexbtlLYgY0LWgwggVBBgkqhkiG9w0BBwGgggUyBIIFLjCCBSowggUmBgsqhkiG9w0BDAoBAqCCBO4wggTqMBwGCiqGSIb3DQEMAQMw"
            + "DgQI1vdMhwGQaYsCAggABIIEyGDaFdVWQlIHXyW0HFVyBlNN0N0M0C0uMr8CFqSEqQAKOSFGdA12Uh23W7YMA6H3GtZQlv/6b1kx9aDUCR4rdnAsiSwHHBh0"
            + "GHcopSlOlOcbxIdsL+zxC0sT9lwTceVvZBJrlxZq3CeO1UtKjm+JxoZJU/5U0mf0acWmALD99X4+bkvoSnN5LWOQ/Lkq7nA7s2zRBBkkfijJVf9Saa3pvLIW"
            + "ehRnhPMpYVJoZC9MIqArhhDI63M40sscVhVekRD4mUZQD3tWx/KFt4cJ2KbqkgPdVY7+7K0gvtdv1Iu7Gi8wOvKCvkEgNjrW6W1UPhpnV85vs9HqD5x8HMH5"
            + "El3GCICFPwMFGyzC25cL0mYj1S4ZIguYoicYZF1CYbuoKQXoGtF/g5vNMuPK8YhPDut20PrOw0yf1CLIRMAKLPUiqsryymTsxWwGBb3utDENMsjO0UQ5EeLI"
            + "M6Vke2f/3Y37imY6gxVw3Pv/L8L0cLLQdPW3/KnKn4tS84+5RD2IktZfbf4SI+wIiaByK4VW6L+z49VAU+LmKdF2HttHU6ZSEemjOON3bHev2tUAWhQGRLFS"
            + "OtDH+t493ckxfLaCvJHwl2z/dZm5TrLHHNFoXuI15QgTTt1BdLO9E943ZORojFkCVgwCEKG9aLIChiWM8SVt6ruRqw6Q8bV4GD4Q9jeh8Jx1GMmwxyAlNT6A"
            + "XpuhflXY8Coki43M2tUC4TEKwM8MBoCbBAiaEFEf8y35QYlcmStG5AlqdsAPqPVZ+yiCfnqg5cB+UhWEaMFNPCYvTdG4h8/MsHG/KeSzVw5jcC+pBGdHfAjt"
            + "nXUs4QmOurMSXwk2TOeeFlnKbbJuEpJrfLt+0xMC4w+VC7DRgjsO0WO65YzSaPlfl5BxsPLGsxJqYxrSWenlmj59uc+fC1OqSaQh3WMFfHG+/t7ASTO/G38s"
            + "9nwCLQzpUw4gLeJm0DbulHAY9MuqtC93VHvylTKTHjU5GCm7cKzaLExkUQmXmi27iw3kpuZM20TmGibTJAXjpGPTyva6SoCGJ8Mc8MFpSa1MC/RxSVUs0l5l"
            + "kr8VpGF6dGTfQKUJxUVddk8bOzPOdwpg/IrIFA1LbJ++eGs/HxgZe823h8+ZWpa5DwxDZPPppCLo0r1DhpcW3efeEXkaeG1bn0hK1iqLLnlqVhLbyzsgwGAX"
            + "2J1pIr5dSvkUPv+aFFqcHAuQ09GOK6/QHhG+A4bbTv4u+pPCS+6iMyy+46te66extR10MBUDu6/f6rCEwhCYJt1ODyfo1Zozydqai8XxlyZgAj1XvGCqRKFF"
            + "QlKbw5blBH9Ai952ZJPHPt94wMhqAB25YNYjB2c3kKFnPmygGdjxvfCdjAj16Bi/PTXN3Vhmm1JgbK9N+vXLG0yAVJSkZ1QQW0hFe8Yg9GOuOkQ8owrQawKB"
            + "6vUj12/E+936ttJ3XDIWkX9Vgn55rDrngfCtRDOobPdUfF8fT0K9Pj/fsVpaTDlJm4Qw2vdeAhFY3SR8LC49U1zG1+Ge7gTDubxFd1gPbhB2uKNNm6S0L/ex"
            + "gJ2je4h36a2FGqI2hwibbOg/+sCLt8f051GvclYJCelS3Kdu82y53cUL017gq2TCv675I86Vf5l5F3I0Ac5jnHr06qx+gn2oRjElMCMGCSqGSIb3DQEJFTEW"
            + "BBSk3dmkcQARKTqsX9LjziFKisTwsjAxMCEwCQYFKw4DAhoFAAQUjBrc/+upfQmAgfhnhJ0rDmyTdFUECIh6NaeAsCiPAgIIAA==";

        /// <summary>
        /// Filled by the server thread under a lock on the list itself, in arrival order; each
        /// entry is one DATA body.
        /// </summary>
        public readonly List<string> Mensajes = new List<string>();
        private readonly TcpListener _listener;
        private readonly X509Certificate2 _cert = new X509Certificate2(Convert.FromBase64String(Pfx), "", X509KeyStorageFlags.Exportable);
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the callback before
        /// it is replaced and Dispose can put it back.
        /// </summary>
        private readonly RemoteCertificateValidationCallback _anterior = ServicePointManager.ServerCertificateValidationCallback;

        public ServidorSmtp()
        {
            // While the server runs, the process-wide callback returns true for every certificate,
            // so the client goes on past the self-signed one offered after STARTTLS.
            ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => true;
            // The port comes from the HostMailPort app setting; a missing key makes int.Parse
            // throw, and Start fails if the port is already bound.
            _listener = new TcpListener(IPAddress.Loopback, int.Parse(ConfigurationManager.AppSettings["HostMailPort"]));
            _listener.Start();
            // A background thread, so a server that is never disposed does not keep the test
            // process alive.
            new Thread(Atender) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Serves one client at a time. Stop makes AcceptTcpClient throw, which ends the loop, and
        /// an exception inside a session ends it as well.
        /// </summary>
        private void Atender()
        {
            try
            {
                while (true)
                    using (var cliente = _listener.AcceptTcpClient())
                        Sesion(cliente.GetStream());
            }
            catch (Exception) { } // stopped
        }

        /// <summary>
        /// Replies are single lines except the two-line EHLO, and any command not matched is
        /// answered 250.
        /// </summary>
        private void Sesion(Stream s)
        {
            var r = new StreamReader(s, Encoding.ASCII);
            // Each reply is ASCII ending in CRLF and is flushed at once, so the client has it
            // before its next read.
            Action<string> w = linea => { var b = Encoding.ASCII.GetBytes(linea + "\r\n"); s.Write(b, 0, b.Length); s.Flush(); };
            w("220 pruebas");
            string l;
            while ((l = r.ReadLine()) != null)
            {
                var cmd = l.ToUpperInvariant();
                // Before TLS only STARTTLS is offered and after it only AUTH, so the client must
                // negotiate TLS first.
                if (cmd.StartsWith("EHLO")) { w("250-pruebas"); w(s is SslStream ? "250 AUTH LOGIN PLAIN" : "250 STARTTLS"); }
                else if (cmd.StartsWith("STARTTLS"))
                {
                    w("220 listo");
                    // Both s and the reader are replaced, so every later reply and read go through
                    // TLS; a reader left on the plain stream would see encrypted bytes.
                    var ssl = new SslStream(s);
                    ssl.AuthenticateAsServer(_cert);
                    s = ssl;
                    r = new StreamReader(s, Encoding.ASCII);
                }
                else if (cmd.StartsWith("AUTH LOGIN")) { w("334 VXNlcm5hbWU6"); r.ReadLine(); w("334 UGFzc3dvcmQ6"); r.ReadLine(); w("235 ok"); }
                else if (cmd.StartsWith("AUTH")) w("235 ok");
                else if (cmd.StartsWith("DATA"))
                {
                    w("354 datos");
                    var m = new StringBuilder();
                    while ((l = r.ReadLine()) != null && l != ".") m.AppendLine(l);
                    lock (Mensajes) Mensajes.Add(m.ToString());
                    w("250 ok");
                }
                else if (cmd.StartsWith("QUIT")) { w("221 chau"); return; }
                else w("250 ok");
            }
        }

        public void Dispose()
        {
            // Stopping the listener ends Atender's loop; the earlier certificate callback is then
            // put back.
            _listener.Stop();
            ServicePointManager.ServerCertificateValidationCallback = _anterior;
        }
    }
}
