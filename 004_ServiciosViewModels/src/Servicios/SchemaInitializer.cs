/*
 * Entity Framework initializer that builds and seeds the database only when it has no Parametros
 * table. The check reads sqlite_master, so it expects a SQLite connection. It then runs the
 * embedded schema.sql script, adds the seed rows through the context and saves them, and only then
 * creates the Master user through ASP.NET Identity. Everything runs in one transaction that is
 * committed at the very end.
 */
using Entidades;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using System;
using System.Configuration;
using System.Data.Entity;
using System.IO;
using System.Linq;

namespace Servicios
{
    /// <summary>
    /// Crea la base (schema.sql) la primera vez que se usa y la siembra: parámetros, categorías básicas,
    /// un canal de ingreso, una definición de mails a deudores, los roles y el primer usuario Master (MasterEmail / MasterPassword de la configuración).
    /// </summary>
    public class SchemaInitializer : IDatabaseInitializer<ApplicationDbContext>
    {
        public static readonly string[] Roles = { "Master", "Admin", "Contador", "Auxiliar", "Externo" };

        public void InitializeDatabase(ApplicationDbContext context)
        {
            // The Parametros table is the marker of a created database, so schema.sql must create
            // it; once it exists nothing below runs on later starts.
            if (context.Database.SqlQuery<int>("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'Parametros'").Single() > 0)
                return;

            // todo en una transacción: si algo falla (p. ej. el usuario Master) no queda una base a medio sembrar que pase por creada
            using (var transaccion = context.Database.BeginTransaction())
            {
                // The resource name must match the embedded schema.sql; if it is missing the
                // stream is null and StreamReader throws ArgumentNullException before anything is
                // written.
                using (var sql = new StreamReader(typeof(SchemaInitializer).Assembly.GetManifestResourceStream("Servicios.schema.sql")))
                    context.Database.ExecuteSqlCommand(sql.ReadToEnd());

                // The only Parametros row; the date fields left out keep DateTime's default value.
                context.Parametros.Add(new Parametros
                {
                    Id = Guid.NewGuid(),
                    EdadFinCadete = 18,
                    EdadMinActivo = 18,
                    TiempoMinSuscriptorParaSerActivo = 12,
                    TiempoMinActivoParaSerVitalicio = 30,
                    SemaforoAmarillo = 30,
                    SemaforoRojo = 60,
                    PorcentajeCuotaSocioInterior = 50,
                    CantidadMaximaAccesosSocioInterior = 5,
                    InactivarSocios = true,
                    DiasDeudaInactivar = 180,
                    MontoDeudaInactivar = 1000,
                    PagoCuota = 100,
                    AsistenciaPartido = 10,
                    ResultadoPenca = 5,
                    ResultadoPencaExacto = 10
                });

                // Fixed ids make each category's key the same in every newly created database.
                Categoria("00000000-0000-0000-0000-000000000001", "Suscriptor", 300, context);
                Categoria("00000000-0000-0000-0000-000000000002", "Activo", 500, context);
                Categoria("00000000-0000-0000-0000-000000000003", "Cadete", 0, context);
                Categoria("00000000-0000-0000-0000-000000000004", "Cadete con pago", 200, context);
                Categoria("00000000-0000-0000-0000-000000000005", "Vitalicio", 0, context);
                Categoria("00000000-0000-0000-0000-000000000006", "Vitalicio con pago", 250, context);
                Categoria("00000000-0000-0000-0000-000000000007", "Honorario", 0, context);
                Categoria("00000000-0000-0000-0000-000000000008", "Transeunte", 400, context);
                Categoria("00000000-0000-0000-0000-000000000009", "Presidente honorario", 0, context);
                Categoria("00000000-0000-0000-0000-00000000000a", "Presidente honorario con pago", 250, context);

                context.CanalDeIngresoes.Add(new CanalDeIngreso { Id = Guid.Parse("00000000-0000-0000-0000-000000000101"), Nombre = "Sede" });

                // the debt mails of the socios one to two years behind (the menu's "Mails deudores" opens this one)
                context.DefinicionesMailDeudores.Add(new DefinicionMailDeudores
                {
                    Id = Guid.Parse("00000000-0000-0000-0000-000000000201"),
                    DiasMinimo = 365,
                    DiasMaximo = 730,
                    Asunto = "Cuotas pendientes",
                    Cabezal = new Header { Prefix = "Estimado/a", IncluirNombre = MailDeudoresIncluirNombre.NOMBRE_Y_APELLIDO, Subfix = ":" },
                    Cuerpo = new Body { Begin = "Le recordamos que tiene cuotas pendientes con el club:", IncluirRecibos = MailDeudoresIncluirRecibos.PENDIENTES, End = "Le pedimos que regularice su situación." },
                    Firma = "Tesorería del club"
                });

                foreach (var rol in Roles)
                    context.Roles.Add(new IdentityRole(rol));
                // Saving here puts the roles in the database before the user is created and
                // AddToRole looks up "Master".
                context.SaveChanges();

                var email = ConfigurationManager.AppSettings["MasterEmail"];
                var userManager = new UserManager<ApplicationUser>(new UserStore<ApplicationUser>(context));
                var user = new ApplicationUser { Email = email, UserName = email, Habilitado = true, Rol = "Master", OpcionesDashboard = new OpcionesDashboard { UltimoOkCantidadSociosInactivos = DateTime.Now } };
                // Create reports failure through IdentityResult instead of throwing, so the errors
                // are turned into an exception; the transaction is then disposed uncommitted and
                // nothing seeded stays.
                var creado = userManager.Create(user, ConfigurationManager.AppSettings["MasterPassword"]);
                if (creado.Errors.Any())
                    throw new InvalidOperationException("No se pudo crear el usuario Master (MasterEmail / MasterPassword): " + string.Join(" ", creado.Errors));
                userManager.AddToRole(user.Id, "Master");
                transaccion.Commit();
            }
        }

        /// <summary>
        /// Derives every period price from the monthly one: 300 gives Trimestral 900, Semestral
        /// 1800, Anual 3600 and Paga true, while 0 gives all prices zero and Paga false.
        /// </summary>
        private static void Categoria(string id, string nombre, double mensual, ApplicationDbContext context)
        {
            context.Categorias.Add(new Categoria
            {
                CategoriaId = Guid.Parse(id),
                Nombre = nombre,
                Paga = mensual > 0,
                Mensual = mensual,
                Trimestral = mensual * 3,
                Semestral = mensual * 6,
                Anual = mensual * 12
            });
        }
    }
}
