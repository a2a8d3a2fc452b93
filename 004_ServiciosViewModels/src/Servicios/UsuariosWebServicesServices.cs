/*
 * Looks up a UsuariosWebService row by its Usuario value; Get returns the first match, or null
 * when none matches.
 */
using Entidades;
using System.Linq;

namespace Servicios
{
    public class UsuariosWebServicesServices
    {
        private ApplicationDbContext db { get; set; }

        public UsuariosWebServicesServices()
        {
            db = new ApplicationDbContext();
        }

        public UsuariosWebService Get(string user)
        {
            return db.UsuariosWebService.FirstOrDefault(u => u.Usuario == user);
        }
    }
}
