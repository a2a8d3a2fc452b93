/*
 * Static helpers write test socios and receipts the way the application stores them, each in its
 * own ApplicationDbContext that is saved and disposed. Reads use a new context, so a test checks
 * saved state rather than tracked objects. The counters _nro and _nroRecibo are static, so their
 * numbers keep rising across all tests in the process. TestDbConCarpeta gives each test instance a
 * temporary folder for the files the services write or read.
 */
using Entidades;
using Servicios;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Tests
{
    /// <summary>Datos de prueba escritos en la base como lo haría la aplicación, y lectura con un contexto nuevo.</summary>
    public static class Datos
    {
        // Categorías sembradas por SchemaInitializer (ids fijos).
        public static readonly Guid Suscriptor = Id(1), Activo = Id(2), Cadete = Id(3), CadetePago = Id(4),
            Vitalicio = Id(5), VitalicioPago = Id(6), Honorario = Id(7), PresidentePago = Id(10);
        /// <summary>
        /// The same Guid as Id(257), since 257 is 0x101.
        /// </summary>
        public static readonly Guid Canal = Guid.Parse("00000000-0000-0000-0000-000000000101");

        /// <summary>
        /// Starts at 1000, so the first socio is number 1001, with Ci 40001001 and card holder Ci
        /// 30001001.
        /// </summary>
        private static int _nro = 1000;

        /// <summary>
        /// Writes n as 12 lower-case hex digits in the last group: Id(10) gives
        /// 00000000-0000-0000-0000-00000000000a.
        /// </summary>
        public static Guid Id(int n) => Guid.Parse("00000000-0000-0000-0000-" + n.ToString("x12"));

        /// <summary>
        /// Defaults are Red Pagos, monthly payment and age 30. cambios can change any field before
        /// the socio is saved.
        /// </summary>
        public static Socio Socio(Guid categoria, MediosDePago medio = MediosDePago.Red_Pagos, FormaDePago forma = FormaDePago.Mensual,
            int edad = 30, Action<Socio> cambios = null)
        {
            var nro = ++_nro;
            // Ci, email, address and card number all include nro, so no two socios clash. The
            // birth date is edad years and 10 days back, so the socio's age is already edad today.
            var s = new Socio
            {
                SocioID = Guid.NewGuid(), NroSocio = nro, Activo = true, Nombre = "Ana", Apellido = "Socia" + nro,
                Ci = (40000000 + nro).ToString(), Direccion = "Calle " + nro, Email = "socio" + nro + "@club.test",
                FechaNacimiento = DateTime.Now.AddYears(-edad).AddDays(-10), FechaIngreso = DateTime.Now.AddYears(-5),
                CategoriaId = categoria, CanalDeIngresoId = Canal, FormaDePago = forma, MedioDePago = medio,
                FechaProximoPago = DateTime.Now, NroTarjeta = (medio == MediosDePago.OCA ? "589892000000" : "400000000000") + nro,
                VtoTarjetaAno = 2030, VtoTarjetaMes = 12, CiTitularTarjeta = (30000000 + nro).ToString(), Foto = new Picture()
            };
            cambios?.Invoke(s);
            using (var db = new ApplicationDbContext())
            {
                db.Socios.Add(s);
                db.SaveChanges();
            }
            return s;
        }

        private static int _nroRecibo; // por debajo de 100000, el primer número que usa la aplicación

        public static Recibo Recibo(Socio socio, double monto, DateTime generado, EstadoRecibo estado = EstadoRecibo.Pendiente,
            FormaDePago forma = FormaDePago.Mensual)
        {
            Recibo r;
            // The receipt subtype follows the socio's medium, and any other medium gets Default.
            switch (socio.MedioDePago)
            {
                case MediosDePago.Red_Pagos: r = new RedPagos(); break;
                case MediosDePago.OCA: r = new OCA(); break;
                case MediosDePago.Visa: r = new Visa(); break;
                default: r = new Default(); break;
            }
            r.ReciboId = Guid.NewGuid();
            r.NroRecibo = ++_nroRecibo;
            r.SocioId = socio.SocioID;
            r.Monto = monto;
            r.FechaGenerado = generado;
            r.Ano = generado.Year;
            r.Mes = generado.Month;
            r.Estado = estado;
            r.FormaDePago = forma;
            // Only non-pending receipts get a FechaEfectuado, set to the generation date.
            if (estado != EstadoRecibo.Pendiente) r.FechaEfectuado = generado;
            using (var db = new ApplicationDbContext())
            {
                db.Reciboes.Add(r);
                db.SaveChanges();
            }
            return r;
        }

        /// <summary>
        /// The context is disposed once consulta returns, so a query must materialize its result
        /// (Find, ToList, Single) inside it.
        /// </summary>
        public static T Leer<T>(Func<ApplicationDbContext, T> consulta)
        {
            using (var db = new ApplicationDbContext())
                return consulta(db);
        }

        public static void Cambiar(Action<ApplicationDbContext> cambio)
        {
            using (var db = new ApplicationDbContext())
            {
                cambio(db);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Loads Recibos, Premios and Inactividad with the socio, so TotalPremios and other checks
        /// on them work after the context is gone.
        /// </summary>
        public static Socio LeerSocio(Guid id) => Leer(db => db.Socios.Include("Recibos").Include("Premios").Include("Inactividad").Single(x => x.SocioID == id));

        public static List<Recibo> Recibos(Guid socioId) => Leer(db => db.Reciboes.Where(x => x.SocioId == socioId).OrderBy(x => x.FechaGenerado).ToList());

        public static bool MismoMes(DateTime a, DateTime b) => a.Year == b.Year && a.Month == b.Month;
    }

    /// <summary>Una carpeta temporal para los archivos que los servicios escriben o leen.</summary>
    public abstract class TestDbConCarpeta : TestDb, IDisposable
    {
        /// <summary>
        /// A unique folder name per instance under the system temp path.
        /// </summary>
        protected readonly string Carpeta = Path.Combine(Path.GetTempPath(), "club-tests-archivos-" + Guid.NewGuid().ToString("N"));

        protected TestDbConCarpeta()
        {
            Directory.CreateDirectory(Carpeta);
        }

        protected string Ruta(string nombre) => Path.Combine(Carpeta, nombre);

        public void Dispose()
        {
            // Deletes the folder recursively, and an IOException is caught so cleanup does not
            // fail the test.
            try { Directory.Delete(Carpeta, true); } catch (IOException) { }
        }
    }
}
