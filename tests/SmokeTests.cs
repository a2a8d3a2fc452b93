/*
 * Checks the seeded database and what happens when seeding fails, on a database that TestDb
 * rebuilds before each test. Seed counts the seeded rows. The second test writes an invalid
 * MasterPassword into the test configuration file and expects seeding a freshly deleted file to
 * throw. It restores the password in a finally block so later tests can still seed, then shows
 * that a re-seed yields the one Master user.
 */
using Servicios;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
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

        [Fact]
        public void Seed_ClaveMasterInvalida_NoQuedaBaseSembradaSinUsuario()
        {
            // Maps the running test configuration file so the lambda can rewrite its appSettings
            // on disk.
            var archivo = new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile };
            Action<string> clave = valor =>
            {
                var config = ConfigurationManager.OpenMappedExeConfiguration(archivo, ConfigurationUserLevel.None);
                config.AppSettings.Settings["MasterPassword"].Value = valor;
                config.Save();
                // Replaces ConfigurationManager's private configuration system with a new instance
                // of the same type, so the next read loads the saved value instead of a cached
                // one.
                var sistema = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
                sistema.SetValue(null, Activator.CreateInstance(sistema.GetValue(null).GetType(), true)); // Mono: RefreshSection does not reload
            };
            try
            {
                clave("1"); // too short for the password rules
                // Releases pooled connections that would keep tests.db open, so the file can be
                // deleted and seeding starts from an empty database.
                System.Data.SQLite.SQLiteConnection.ClearAllPools();
                File.Delete(Path.Combine((string)AppDomain.CurrentDomain.GetData("DataDirectory"), "tests.db"));
                using (var db = new ApplicationDbContext())
                    Assert.ThrowsAny<Exception>(() => db.Database.Initialize(true));
            }
            finally
            {
                // Runs even if the assertion above fails, so the rest of the run seeds with a
                // valid password.
                clave("Master123!");
            }
            using (var db = new ApplicationDbContext())
            {
                db.Database.Initialize(true);
                Assert.Equal("Master", db.Users.Single().Rol);
            }
        }
    }
}
