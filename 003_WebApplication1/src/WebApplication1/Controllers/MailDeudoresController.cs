/*
 * Serves the debtor-mail pages: it shows a mail definition by id, asks MailDeudoresServices to
 * generate the mails for it, returns one mail's HTML for a preview, and sends or cancels one or
 * all mails. Every action hands the work to the one service instance made in the constructor. Each
 * turns the outcome into a JSON result for the calling page script, and most also store a
 * Notification in TempData under "Notifcacion" so the next page can show it. Both send actions
 * stop early when the Testing app setting is "true".
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.Mvc;
using Entidades;
using Servicios;
using Type = Entidades.Type;

namespace WebApplication1.Controllers
{
    /// <summary>
    /// Only users in the Master or Admin roles reach any action. The attribute splits the role
    /// string on commas.
    /// </summary>
    [Authorize(Roles = "Master, Admin")]
    public class MailDeudoresController : Controller
    {
        private Servicios.MailDeudoresServices MailDeudoresServices { get; set; }

        /// <summary>
        /// A new service is created with each controller, and MVC creates a controller for each
        /// request by default.
        /// </summary>
        public MailDeudoresController()
        {
            MailDeudoresServices = new Servicios.MailDeudoresServices();
        }

        /// <summary>
        /// Renders the default view, passing it whatever the service returns for this definition
        /// id.
        /// </summary>
        public ActionResult Index(System.Guid id)
        {
            var mailView = MailDeudoresServices.GetDefinition(id);
            return View(mailView);
        }

        /// <summary>
        /// Returns the number of mails created as success, or -1 when the service throws. A real
        /// result is never negative, so a count of zero can be told apart from a failure. The
        /// notification is set only on success, and the exception detail is dropped.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult GenerateEmails(Guid id)
        {
            try
            {
                var user = User.Identity.Name;
                var count = MailDeudoresServices.GenerateMails(id, user);
                TempData["Notifcacion"] = new Notification
                {
                    Message = "Se crearon " + count + " mails a deudores dentro del rango",
                    Title = "Éxito",
                    Type = Type.SUCCESS
                };
                return Json(new {success = count}, JsonRequestBehavior.AllowGet);
            }
            catch (Exception)
            {
                return Json(new {success = -1}, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Has no HttpPost attribute, so it answers GET. AllowGet is required for MVC to serialize
        /// JSON on a GET. Only the modal's Content and Title are sent.
        /// </summary>
        public ActionResult GetHtmlMailDeuda(Guid id)
        {
            var mailSocioModal = MailDeudoresServices.GetModal(id);

            return Json(new {content = mailSocioModal.Content, title = mailSocioModal.Title},
                JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult SendEmail(Guid id)
        {
            // Testing
            var isTest = ConfigurationManager.AppSettings["Testing"];

            // The check is an exact string comparison, so only the lowercase "true" stops here,
            // and a missing key (null) lets the send go ahead. In test mode the result is -1 and
            // no notification is set.
            if (isTest == "true")
                return Json(new {success = -1}, JsonRequestBehavior.AllowGet);

            // The service's status code picks the message: 0 sent, 1 no address, 2 invalid
            // address, 3 no debt left, 4 debt outside the defined parameters, 5 general error.
            var status = MailDeudoresServices.Enviar(id);

            switch (status)
            {
                case 0:
                    TempData["Notifcacion"] = new Notification
                    {
                        Message = "El email ha sido enviado correctamente",
                        Title = "Éxito",
                        Type = Type.SUCCESS
                    };
                    break;
                case 1:
                    TempData["Notifcacion"] = new Notification
                    {
                        Message = "El socio no tiene una dirección de email asociada",
                        Title = "Error",
                        Type = Type.ERROR
                    };
                    break;
                case 2:
                    TempData["Notifcacion"] = new Notification
                    {
                        Message = "La dirección de email asociada al socio es incorrecta",
                        Title = "Error",
                        Type = Type.ERROR
                    };
                    break;
                case 3:
                    TempData["Notifcacion"] = new Notification
                    {
                        Message = "El socio ya no mantiene deuda con el club",
                        Title = "Error",
                        Type = Type.ERROR
                    };
                    break;
                case 4:
                    TempData["Notifcacion"] = new Notification
                    {
                        Message = "La deuda del socio ya no cae dentro de los parámetros definidos",
                        Title = "Error",
                        Type = Type.ERROR
                    };
                    break;
                case 5:
                    TempData["Notifcacion"] = new Notification
                    {
                        Message = "Ha ocurrido un error",
                        Title = "Error",
                        Type = Type.ERROR
                    };
                    break;
            }
            // The raw status is returned whether or not a case matched. For example, status 2
            // gives an error notification about the wrong address and {success: 2}. A value
            // outside 0–5 sets no notification.
            return Json(new {success = status}, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult SendAllEmail(Guid id)
        {
            // Testing
            var isTest = ConfigurationManager.AppSettings["Testing"];

            // Unlike the other results in this action, the test-mode result is the number -1, not
            // a boolean.
            if (isTest == "true")
                return Json(new {success = -1}, JsonRequestBehavior.AllowGet);

            try
            {
                int success, fails;
                // The sent and bounced counts come back through out parameters. For example, 12
                // and 3 give "Se han enviado 12 y han rebotado 3 mails".
                MailDeudoresServices.EnviarTodos(id, out success, out fails);

                TempData["Notifcacion"] = new Notification
                {
                    Message = "Se han enviado " + success + " y han rebotado " + fails + " mails",
                    Title = "Éxito",
                    Type = Type.SUCCESS
                };
                return Json(new {success = true}, JsonRequestBehavior.AllowGet);
            }
            catch (Exception)
            {
                return Json(new {success = false}, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Has no try/catch, so an exception from Cancel goes to MVC's error handling instead of
        /// returning success false.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult CancelEmail(Guid id)
        {
            MailDeudoresServices.Cancel(id);
            TempData["Notifcacion"] = new Notification
            {
                Message = "El email ha sido cancelado correctamente",
                Title = "Éxito",
                Type = Type.SUCCESS
            };
            return Json(new {success = true}, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult CancelAllEmail(Guid id)
        {
            // Any exception from the bulk cancel becomes success false, with no notification.
            try
            {
                MailDeudoresServices.CancelarTodos(id);
                TempData["Notifcacion"] = new Notification
                {
                    Message = "Mails cancelados correctamente",
                    Title = "Éxito",
                    Type = Type.SUCCESS
                };
                return Json(new {success = true}, JsonRequestBehavior.AllowGet);
            }
            catch (Exception)
            {
                return Json(new {success = false}, JsonRequestBehavior.AllowGet);
            }
        }
    }
}
