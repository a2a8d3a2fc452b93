/*
 * EF6 context over SQLite that holds the Identity user tables plus the application's entity sets,
 * with the user row extended by an enabled flag, a role name and dashboard options. The
 * DbConfigurationType attribute makes EF use SQLiteConfiguration, the static constructor installs
 * SchemaInitializer, and the connection comes from the "DefaultConnection" entry. The model drops
 * DatabaseGeneratedAttributeConvention, so SaveChanges fills in identity-marked Guid keys on new
 * entities before saving.
 */
using Entidades;
using Microsoft.AspNet.Identity.EntityFramework;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Linq;
using System.Reflection;

namespace Servicios
{
    /// <summary>
    /// Habilitado and Rol are extra AspNetUsers columns beside the Identity ones; role membership
    /// through UserManager lives in AspNetUserRoles, so Rol is a separate plain value.
    /// </summary>
    public class ApplicationUser : IdentityUser
    {
        public bool Habilitado { get; set; }

        public string Rol { get; set; }

        public OpcionesDashboard OpcionesDashboard { get; set; }
    }

    /// <summary>
    /// As a complex type its properties become columns of the owning AspNetUsers row, not a table
    /// of their own, and EF requires the instance to be non-null when the user is saved.
    /// </summary>
    [ComplexType]
    public class OpcionesDashboard
    {
        public DateTime UltimoOkCantidadSociosInactivos { get; set; }
        public bool OcultarSolicitudesImpresionCarnet { get; set; }
        public bool OcultarRecibosReboteOCA { get; set; }
        public bool OcultarRecibosReboteVisa { get; set; }
        public bool OcultarSociosConSaldoAFavor { get; set; }
        public bool OcultarSociosSinInfoDePago { get; set; }
        public bool OcultarSociosVitalicioConDeuda { get; set; }
        public bool OcultarNuevosVitalicios { get; set; }
    }

    [DbConfigurationType(typeof(SQLiteConfiguration))]
    public class ApplicationDbContext : IdentityDbContext<ApplicationUser>
    {
        /// <summary>
        /// Runs once per AppDomain, before the first instance, so every later context shares the
        /// same initializer.
        /// </summary>
        static ApplicationDbContext()
        {
            Database.SetInitializer(new SchemaInitializer());
        }

        public ApplicationDbContext() : base("DefaultConnection")
        {
        }

        public DbSet<Socio> Socios { get; set; }
        public DbSet<Recibo> Reciboes { get; set; }
        public DbSet<Categoria> Categorias { get; set; }
        public DbSet<CanalDeIngreso> CanalDeIngresoes { get; set; }
        public DbSet<Parametros> Parametros { get; set; }
        public DbSet<Premio> Premios { get; set; }
        public DbSet<Apuesta> Apuestas { get; set; }
        public DbSet<Fecha> Fechas { get; set; }
        public DbSet<FechaReward> FechaRewards { get; set; }
        public DbSet<Acceso> Accesos { get; set; }
        public DbSet<AccesoAuf> AccesosAuf { get; set; }
        public DbSet<SemiHabilitadoAuf> SemiHabilitadosAuf { get; set; }
        public DbSet<ExcluidoMI> Excluidos { get; set; }
        public DbSet<PreSocio> PreSocios { get; set; }
        public DbSet<NotificacionVitalicioNuevo> NotificacionesVitalicioNuevo { get; set; }
        public DbSet<DefinicionMailDeudores> DefinicionesMailDeudores { get; set; }
        public DbSet<MailDeuda> MailsDeuda { get; set; }
        public DbSet<SolicitudImpresionCarnet> SolicitudesImpresionCarnet { get; set; }
        public DbSet<UsuariosWebService> UsuariosWebService { get; set; }

        /// <summary>
        /// True only for Guid properties carrying [DatabaseGenerated(Identity)]; int keys and Guids
        /// with other options are left to the caller.
        /// </summary>
        private static bool EsClaveGenerada(PropertyInfo p)
        {
            var generada = p.GetCustomAttribute<DatabaseGeneratedAttribute>();
            return p.PropertyType == typeof(Guid) && generada != null && generada.DatabaseGeneratedOption == DatabaseGeneratedOption.Identity;
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            // Must stay: it maps AspNetUsers, AspNetUserRoles and AspNetRoles.
            base.OnModelCreating(modelBuilder);
            // SQLite cannot hand back a generated Guid key: the context gives it before the insert (SaveChanges).
            modelBuilder.Conventions.Remove<DatabaseGeneratedAttributeConvention>();
        }

        public override int SaveChanges()
        {
            // Only Added entries are scanned, and a key is replaced only while it is Guid.Empty,
            // so ids assigned before Add (as FechaServices.Crear does) are kept. Example: a new
            // entity whose identity-marked Guid key is still Guid.Empty receives Guid.NewGuid()
            // here, and the value is then sent in the INSERT.
            foreach (var entry in ChangeTracker.Entries().Where(x => x.State == EntityState.Added))
                foreach (var p in entry.Entity.GetType().GetProperties().Where(EsClaveGenerada))
                    if ((Guid)p.GetValue(entry.Entity) == Guid.Empty)
                        p.SetValue(entry.Entity, Guid.NewGuid());
            return base.SaveChanges();
        }
    }
}
