/*
 * Handle sign-in and sign-out with a forms-authentication cookie. The credentials are checked
 * against the Identity users in ApplicationDbContext, and suspended users are rejected. After a
 * successful check the user's e-mail is written as the cookie name, which
 * Application_PostAuthenticateRequest later uses to look up the role.
 */
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Servicios;
using System.Web.Mvc;
using System.Web.Security;
using WebApplication1.Models;

namespace WebApplication1.Controllers
{
    /// <summary>Sign-in with the users of ApplicationDbContext; the cookie carries the user's e-mail.</summary>
    [Authorize]
    public class AccountController : Controller
    {
        [AllowAnonymous]
        public ActionResult Login(string returnUrl)
        {
            // Keeps returnUrl in the model so the POST can send the user back after signing in.
            return View(new LoginViewModel { ReturnUrl = returnUrl });
        }

        [HttpPost]
        [AllowAnonymous]
        [ValidateAntiForgeryToken]
        public ActionResult Login(LoginViewModel model)
        {
            if (!ModelState.IsValid)
                return View(model);

            using (var db = new ApplicationDbContext())
            {
                var userManager = new UserManager<ApplicationUser>(new UserStore<ApplicationUser>(db));
                var user = userManager.FindByEmail(model.Email);
                // An unknown e-mail and a wrong password give the same message, so the response
                // does not reveal which one failed.
                if (user == null || !userManager.CheckPassword(user, model.Password))
                {
                    ModelState.AddModelError("", "Usuario o clave incorrectos.");
                    return View(model);
                }
                // The suspension check runs only after the password matches.
                if (new UsuariosServices().EstaSuspendido(user.Email))
                {
                    ModelState.AddModelError("", "El usuario está suspendido.");
                    return View(model);
                }
                // The cookie is not persistent (false), so it ends with the browser session.
                FormsAuthentication.SetAuthCookie(user.Email, false);
            }
            // Only local URLs are followed; an empty or external ReturnUrl sends the user to the
            // Dashboard instead.
            if (Url.IsLocalUrl(model.ReturnUrl))
                return Redirect(model.ReturnUrl);
            return RedirectToAction("Index", "Dashboard");
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public ActionResult LogOff()
        {
            // Removes the forms cookie, so later requests are unauthenticated and [Authorize]
            // sends them back to Login.
            FormsAuthentication.SignOut();
            return RedirectToAction("Login");
        }
    }
}
