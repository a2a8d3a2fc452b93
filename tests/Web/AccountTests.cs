/*
 * Tests the web application's sign-in checks and role authorization without running the
 * application. Login is called through ControllerHarness with a wrong password and with a
 * suspended account. For roles, a forms principal is passed through the application's
 * Application_PostAuthenticateRequest to obtain the principal it builds from the stored Rol.
 * SociosController actions are then checked against that principal using the roles in their own
 * [Authorize] attributes.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Web;
using System.Web.Mvc;
using System.Web.Security;
using WebApplication1;
using Tests.Web;
using WebApplication1.Controllers;
using WebApplication1.Models;
using Xunit;

namespace Tests
{
    /// <summary>W0: sign-in (the cookie itself needs the running app; here the checks before it).</summary>
    public class AccountTests : TestDb
    {
        [Fact]
        public void LoginRefusesWrongPasswordAndSuspendedUser()
        {
            var c = ControllerHarness.Create(new AccountController(), user: null, role: null);
            // A wrong password returns the view with an invalid ModelState rather than a redirect.
            var wrong = (ViewResult)c.Login(new LoginViewModel { Email = "master@club.test", Password = "otra" });
            Assert.False(wrong.ViewData.ModelState.IsValid);

            var servicios = new Servicios.UsuariosServices();
            servicios.Suspender(servicios.GetUsuarioByEmail("master@club.test").Id);
            // The same email with the correct password is refused once the account is suspended,
            // with the message under the model-wide "" key.
            var suspendido = (ViewResult)ControllerHarness.Create(new AccountController(), user: null, role: null)
                .Login(new LoginViewModel { Email = "master@club.test", Password = "Master123!" });
            Assert.Contains("suspendido", suspendido.ViewData.ModelState[""].Errors[0].ErrorMessage);
        }

        private class Autorizar : AuthorizeAttribute
        {
            /// <summary>
            /// Exposes the protected AuthorizeCore so a role list can be checked without the full
            /// filter pipeline.
            /// </summary>
            public bool Decide(HttpContextBase http) => AuthorizeCore(http);
        }

        // [Authorize(Roles = ...)] of a SociosController action for the principal Global.asax gives the signed-in user.
        private static bool Autorizado(IPrincipal usuario, string accion)
        {
            // The request method is set to GET because FindAction picks among overloads by the
            // request method.
            var c = ControllerHarness.Create(new SociosController(), method: "GET");
            c.HttpContext.User = usuario;
            // Single fails unless the action carries exactly one AuthorizeAttribute.
            var roles = new ReflectedControllerDescriptor(typeof(SociosController)).FindAction(c.ControllerContext, accion)
                .GetCustomAttributes(typeof(AuthorizeAttribute), true).Cast<AuthorizeAttribute>().Single().Roles;
            return new Autorizar { Roles = roles }.Decide(c.HttpContext);
        }

        // Runs Global.asax's Application_PostAuthenticateRequest for a signed-in (forms) user.
        private static IPrincipal UsuarioDeGlobalAsax(string email)
        {
            // The ticket's principal carries no roles, so any roles on the result come from
            // Application_PostAuthenticateRequest.
            var http = ControllerHarness.SystemWebContext(new GenericPrincipal(new FormsIdentity(new FormsAuthenticationTicket(email, false, 30)), new string[0]));
            var app = new MvcApplication();
            // Sets every private HttpContext field of HttpApplication, so the handler's Context
            // reads this request.
            foreach (var f in typeof(HttpApplication).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => f.FieldType == typeof(HttpContext)))
                f.SetValue(app, http);
            typeof(MvcApplication).GetMethod("Application_PostAuthenticateRequest", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(app, null);
            return http.User;
        }

        [Fact]
        public void RolesDeAuthorize_LosDecideElRolDelUsuario()
        {
            // The role is changed in the database before each principal is built, because the
            // handler reads it at that moment.
            Datos.Cambiar(db => db.Users.Single(u => u.Email == "master@club.test").Rol = "Auxiliar");
            var auxiliar = UsuarioDeGlobalAsax("master@club.test");
            Assert.True(auxiliar.IsInRole("Auxiliar"));
            Assert.True(Autorizado(auxiliar, "Create"));
            Assert.False(Autorizado(auxiliar, "SaldoSocio"));

            Datos.Cambiar(db => db.Users.Single(u => u.Email == "master@club.test").Rol = "Contador");
            var contador = UsuarioDeGlobalAsax("master@club.test");
            Assert.True(Autorizado(contador, "SaldoSocio"));
            Assert.False(Autorizado(contador, "EditAdmin"));
        }
    }
}
