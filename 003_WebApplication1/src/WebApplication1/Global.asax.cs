/*
 * Configure MVC routing at startup and, on each request, rebuild the signed-in user's principal so
 * it carries the role stored with that user in ApplicationDbContext.
 */
using Servicios;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Web.Mvc;
using System.Web.Routing;
using System.Web.Security;

namespace WebApplication1
{
    public class MvcApplication : HttpApplication
    {
        protected void Application_Start()
        {
            RouteTable.Routes.IgnoreRoute("{resource}.axd/{*pathInfo}");
            // With no path, "/" resolves to Dashboard/Index, and id may be omitted.
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}",
                new { controller = "Dashboard", action = "Index", id = UrlParameter.Optional });
        }

        /// <summary>[Authorize(Roles = ...)] is decided by the signed-in user's Rol.</summary>
        protected void Application_PostAuthenticateRequest()
        {
            var user = Context.User;
            // Only forms-cookie identities are handled; anonymous requests keep their principal.
            if (user == null || !user.Identity.IsAuthenticated || !(user.Identity is FormsIdentity))
                return;
            using (var db = new ApplicationDbContext())
            {
                // Runs one query on every authenticated request, matching the cookie name (the
                // e-mail) against Users.Email.
                var rol = db.Users.Where(x => x.Email == user.Identity.Name).Select(x => x.Rol).FirstOrDefault();
                // A user without a Rol gets no roles, so any role-restricted action refuses them.
                Context.User = new GenericPrincipal(user.Identity, rol == null ? new string[0] : new[] { rol });
            }
        }
    }
}
