using Servicios;
using System.Linq;
using Xunit;

namespace Tests
{
    public class SmokeTests : TestDb
    {
        [Fact]
        public void Seed()
        {
            using (var db = new ApplicationDbContext())
            {
                Assert.Equal(10, db.Categorias.Count());
                Assert.Single(db.Parametros);
                Assert.Equal(5, db.Roles.Count());
                Assert.Equal("Master", db.Users.Single().Rol);
            }
        }
    }
}
