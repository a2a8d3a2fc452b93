/*
 * Bulk-inserts pre-members: every item is added to one context and saved in a single SaveChanges.
 * Any exception is logged and reported as false.
 */
using System.Collections.Generic;
using Entidades;

namespace Servicios
{
    public class PreSociosServices
    {
        private ApplicationDbContext Db { get; set; }

        public PreSociosServices()
        {
            Db = new ApplicationDbContext();
        }

        public bool CargarPreSocios(IEnumerable<PreSocio> preSocios)
        {
            try
            {
                foreach (var preSocio in preSocios)
                {
                    Db.PreSocios.Add(preSocio);
                }
                Db.SaveChanges();
                
                return true;
            }
            catch (System.Exception e)
            {
                new LogServices().Log(e);
                return false;
            }
            
        }
    }
}
