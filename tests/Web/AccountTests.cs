using System.Collections.Specialized;
using System.Web.Mvc;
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
            var wrong = (ViewResult)c.Login(new LoginViewModel { Email = "master@club.test", Password = "otra" });
            Assert.False(wrong.ViewData.ModelState.IsValid);

            var servicios = new Servicios.UsuariosServices();
            servicios.Suspender(servicios.GetUsuarioByEmail("master@club.test").Id);
            var suspendido = (ViewResult)ControllerHarness.Create(new AccountController(), user: null, role: null)
                .Login(new LoginViewModel { Email = "master@club.test", Password = "Master123!" });
            Assert.Contains("suspendido", suspendido.ViewData.ModelState[""].Errors[0].ErrorMessage);
        }
    }
}
