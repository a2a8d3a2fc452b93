/*
 * Sends notification emails over SMTP with SSL, one method per kind of message, each reading
 * sender credentials, host and port from AppSettings at call time. Account creation and password
 * reset share the MailAddress and HostMail settings and send plain text. Debt notices use the
 * separate Deuda settings and an HTML body supplied by the caller. Each method builds its own
 * message and client and disposes both after a single synchronous Send.
 */
using Entidades;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace Servicios
{
    public class MailsServices
    {
        /// <summary>
        /// The recipient must parse as an email address, or To.Add throws before anything is sent.
        /// </summary>
        public void EnviarCorreoCreacionUsuario(string email)
        {
            string mailSender = System.Configuration.ConfigurationManager.AppSettings["MailAddress"];
            string passSender = System.Configuration.ConfigurationManager.AppSettings["PassMailAddress"];

            MailMessage correo = new MailMessage();
            correo.To.Add(email);
            correo.IsBodyHtml = false;
            correo.Subject = "Usuario creado con éxito";
            correo.SubjectEncoding = Encoding.UTF8;
            correo.Body = "Su usuario para el sistema de socios ha sido creado con éxito";
            correo.BodyEncoding = Encoding.UTF8;
            correo.From = new MailAddress(mailSender);

            SmtpClient smtp = new SmtpClient();
            smtp.Credentials = new NetworkCredential(mailSender, passSender);
            // int.Parse throws if HostMailPort is missing or not numeric, so the mail is never
            // sent.
            smtp.Port = int.Parse(System.Configuration.ConfigurationManager.AppSettings["HostMailPort"]); ;
            smtp.EnableSsl = true;
            smtp.Host = System.Configuration.ConfigurationManager.AppSettings["HostMail"];
            // The nested using blocks dispose the message and the client even when Send throws,
            // and the exception still reaches the caller.
            using (correo)
            using (smtp)
                smtp.Send(correo);
        }
        public void EnviarCorreoReseteoPass(string email, string pass)
        {
            string mailSender = System.Configuration.ConfigurationManager.AppSettings["MailAddress"];
            string passSender = System.Configuration.ConfigurationManager.AppSettings["PassMailAddress"];

            MailMessage correo = new MailMessage();
            correo.To.Add(email);
            correo.Subject = "Nueva contraseña";
            correo.SubjectEncoding = Encoding.UTF8;
            correo.IsBodyHtml = false;
            // The password is appended to the body exactly as the caller passes it.
            correo.Body = "Su nueva contraseña es: " + pass;
            correo.BodyEncoding = Encoding.UTF8;
            correo.From = new MailAddress(mailSender);

            SmtpClient smtp = new SmtpClient();
            smtp.Credentials = new NetworkCredential(mailSender, passSender);
            smtp.Port = int.Parse(System.Configuration.ConfigurationManager.AppSettings["HostMailPort"]); ;
            smtp.EnableSsl = true;
            smtp.Host = System.Configuration.ConfigurationManager.AppSettings["HostMail"];
            using (correo)
            using (smtp)
                smtp.Send(correo);
        }
        /// <summary>
        /// content goes out as HTML unchanged, so the caller builds the markup; subject and
        /// recipient come straight from the arguments, and the port and host come from the
        /// HostMailDeuda settings.
        /// </summary>
        public void EnviarCorreoDeuda(string content, string subject, string emailSocio)
        {
            string mailSender = System.Configuration.ConfigurationManager.AppSettings["MailAddressDeuda"];
            string passSender = System.Configuration.ConfigurationManager.AppSettings["PassMailAddressDeuda"];

            MailMessage correo = new MailMessage();
            correo.To.Add(emailSocio);
            correo.IsBodyHtml = true;
            correo.Subject = subject;
            correo.SubjectEncoding = Encoding.UTF8;
            correo.Body = content;
            correo.BodyEncoding = Encoding.UTF8;
            correo.From = new MailAddress(mailSender);

            SmtpClient smtp = new SmtpClient();
            smtp.Credentials = new NetworkCredential(mailSender, passSender);
            smtp.Port = int.Parse(System.Configuration.ConfigurationManager.AppSettings["HostMailDeudaPort"]);
            smtp.EnableSsl = true;
            smtp.Host = System.Configuration.ConfigurationManager.AppSettings["HostMailDeuda"];
            using (correo)
            using (smtp)
                smtp.Send(correo);
        }
    }
}
