/*
 * Runs the access-control operations of Service1 against data that the constructor seeds, which
 * xUnit does for each test. The seed sets the parameters, adds one Fecha for today with a points
 * multiplier of 2, and adds eight socios whose Ci names the case they cover. Receipt ages in days
 * decide each socio's traffic light. Esperado holds the result the service must give for each of
 * those Ci values. Tests check stored effects with new ApplicationDbContext instances, and the
 * interior socio's seeded access is the only Accesos row when a test starts.
 */
using ControlDeAccesoWCF;
using ControlDeAccesoWCF.Entidades;
using Entidades;
using Servicios;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    /// <summary>Jobs A1-A8: each operation of IControlDeAccesoService through Service1, as the service host creates it.</summary>
    public class ControlDeAccesoTests : TestDb
    {
        /// <summary>
        /// Fixed category ids, the same as Datos.Activo (Id(2)) and Datos.VitalicioPago (Id(6)).
        /// </summary>
        private static readonly Guid Activo = Guid.Parse("00000000-0000-0000-0000-000000000002");
        private static readonly Guid VitalicioConPago = Guid.Parse("00000000-0000-0000-0000-000000000006");
        private readonly Service1 service = new Service1();
        /// <summary>
        /// A new Fecha id per test instance. It is used by the seeded access and by the points and
        /// AUF tests.
        /// </summary>
        private readonly Guid fecha = Guid.NewGuid();
        /// <summary>
        /// Counter for NroSocio, so the eight seeded socios are numbered 1 to 8.
        /// </summary>
        private int nro;

        public ControlDeAccesoTests()
        {
            using (var db = new ApplicationDbContext())
            {
                // The interior socio gets one access at the seeded Fecha below. That single access
                // already reaches this limit of 1, so the socio yields NoHabilitadoSocioInterior.
                db.Parametros.First().CantidadMaximaAccesosSocioInterior = 1; // semáforo amarillo 30 días, rojo 60
                // Dated today with multiplier 2, which doubles the 10 attendance points expected
                // in the EnviarAccesos test.
                db.Fechas.Add(new Fecha { Id = fecha, Nombre = "Clásico", Dia = DateTime.Now.Date, MultiplicadorPuntos = 2 });
                // The newest paid receipt decides the traffic light; older paid and pending ones do not.
                db.Socios.Add(Socio("habilitado", Activo, pagados: new[] { 5, 200 }, pendientes: new[] { 1 }));
                // A newest paid receipt 45 days old falls between 30 and 60, giving
                // ProximoAVencer. For nohabilitado, 90 days is past 60, and its pending receipt of
                // 10 days does not count.
                db.Socios.Add(Socio("proximo", Activo, pagados: new[] { 45, 300 }));
                db.Socios.Add(Socio("nohabilitado", Activo, pagados: new[] { 90 }, pendientes: new[] { 10 }));
                db.Socios.Add(Socio("sinrecibos", Activo));
                // A VitalicioConPago socio whose only payment is 200 days old is still expected as
                // Habilitado.
                db.Socios.Add(Socio("conpago", VitalicioConPago, pagados: new[] { 200 }));
                var interior = Socio("interior", Activo, pagados: new[] { 5 });
                interior.Interior = true;
                db.Socios.Add(interior);
                // FehcaAcceso is the entity's property name as declared.
                db.Accesos.Add(new Acceso { Id = Guid.NewGuid(), SocioId = interior.SocioID, FechaId = fecha, FehcaAcceso = DateTime.Now });
                var excluido = Socio("excluido", Activo, pagados: new[] { 5 });
                excluido.Excluido = true;
                db.Socios.Add(excluido);
                // The inactive socio is not in Esperado: ObtenerSocios leaves it out, while
                // ObtenerSociosAutoAfiliacion includes it as Inactivo.
                var inactivo = Socio("inactivo", Activo, pagados: new[] { 5 });
                inactivo.Activo = false;
                db.Socios.Add(inactivo);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Builds an unsaved socio with the given Ci; the caller adds it to the context. The int
        /// arrays are the ages in days of its paid and pending receipts, and null means none.
        /// </summary>
        private Socio Socio(string ci, Guid categoria, int[] pagados = null, int[] pendientes = null)
        {
            var socio = new Socio
            {
                SocioID = Guid.NewGuid(), NroSocio = ++nro, Activo = true, Nombre = "N" + ci, Apellido = "A" + ci, Ci = ci,
                Direccion = "Calle 1", FechaNacimiento = new DateTime(1980, 1, 1), FechaIngreso = new DateTime(2010, 1, 1),
                CategoriaId = categoria, CanalDeIngresoId = Guid.Parse("00000000-0000-0000-0000-000000000101"),
                Foto = new Picture { Nombre = ci + ".jpg" }, Recibos = new List<Recibo>()
            };
            foreach (var dias in pagados ?? new int[0])
                socio.Recibos.Add(Recibo(dias, EstadoRecibo.Pagado));
            foreach (var dias in pendientes ?? new int[0])
                socio.Recibos.Add(Recibo(dias, EstadoRecibo.Pendiente));
            return socio;
        }

        /// <summary>
        /// Uses the Default receipt subtype. Ano and Mes are taken from the generation date so they
        /// always agree with it.
        /// </summary>
        private static Recibo Recibo(int diasAtras, EstadoRecibo estado)
        {
            var generado = DateTime.Now.AddDays(-diasAtras);
            return new Default { ReciboId = Guid.NewGuid(), Estado = estado, Monto = 500, FechaGenerado = generado, Ano = generado.Year, Mes = generado.Month };
        }

        /// <summary>
        /// Seven entries, one for each active seeded socio. ToDictionary in the tests would throw
        /// if the service returned a Ci twice.
        /// </summary>
        private static readonly Dictionary<string, CA_AccesoResult> Esperado = new Dictionary<string, CA_AccesoResult>
        {
            { "habilitado", CA_AccesoResult.Habilitado },
            { "proximo", CA_AccesoResult.ProximoAVencer },
            { "nohabilitado", CA_AccesoResult.NoHabilitado },
            { "sinrecibos", CA_AccesoResult.Habilitado },
            { "conpago", CA_AccesoResult.Habilitado },
            { "interior", CA_AccesoResult.NoHabilitadoSocioInterior },
            { "excluido", CA_AccesoResult.Excluido },
        };

        /// <summary>
        /// Builds an AUF access with the given card text, which the AUF test below expects the
        /// service to break into team, role and category.
        /// </summary>
        private static CA_AccesoAuf AccesoAuf(string cedula, string nombre, string carne)
        {
            var a = new CA_AccesoAuf { Cedula = cedula, Nombre = nombre, AccesoResult = CA_AccesoResult.Habilitado };
            typeof(CA_AccesoAuf).GetProperty("Carne").SetValue(a, carne); // internal set: filled by deserialization
            typeof(CA_AccesoAuf).GetProperty("FechaDeAcceso").SetValue(a, DateTime.Now);
            return a;
        }

        [Fact]
        public void ObtenerSocios_TrafficLightPerSocio_InactiveLeftOut()
        {
            var socios = service.ObtenerSocios();

            // Both sides are sorted by Ci, so the comparison does not depend on the order the
            // service returns.
            Assert.Equal(Esperado.OrderBy(x => x.Key), socios.ToDictionary(x => x.CI, x => x.AccesoResult).OrderBy(x => x.Key));
            var s = socios.Single(x => x.CI == "proximo");
            // Nombre joins first name and surname with a space, and Imagen is the photo's file
            // name.
            Assert.Equal("Nproximo Aproximo", s.Nombre);
            Assert.Equal("proximo.jpg", s.Imagen);
        }

        [Fact]
        public void ObtenerSociosCount_CountsActive()
        {
            // Seven of the eight seeded socios are active.
            Assert.Equal(7, service.ObtenerSociosCount());
        }

        [Fact]
        public void ObtenerFechas_OfTheYear_NewestFirst()
        {
            using (var db = new ApplicationDbContext())
            {
                db.Fechas.Add(new Fecha { Nombre = "Apertura", Dia = new DateTime(2020, 3, 1), MultiplicadorPuntos = 1 });
                db.Fechas.Add(new Fecha { Nombre = "Clausura", Dia = new DateTime(2020, 10, 4), MultiplicadorPuntos = 1 });
                db.Fechas.Add(new Fecha { Nombre = "Otro año", Dia = new DateTime(2021, 3, 1), MultiplicadorPuntos = 1 });
                db.SaveChanges();
            }

            // Only the two 2020 dates come back, the later one first; the 2021 date is left out by
            // year.
            Assert.Equal(new[] { "Clausura", "Apertura" }, service.ObtenerFechas(2020).Select(x => x.Nombre).ToArray());
        }

        [Fact]
        public void EnviarAccesos_StoresOncePerFecha_AndGivesPoints()
        {
            Guid id;
            // The seeded socio's id is read back because the constructor kept no reference to it.
            using (var db = new ApplicationDbContext())
                id = db.Socios.Single(x => x.Ci == "habilitado").SocioID;
            var acceso = new CA_Acceso { SocioId = id, FechaId = fecha, FehcaAcceso = DateTime.Now, AccesoResult = CA_AccesoResult.Habilitado };

            // The same access twice in one call and again in a second call must still store one
            // row and give points once.
            service.EnviarAccesos(new[] { acceso, acceso });
            service.EnviarAccesos(new[] { acceso });

            using (var db = new ApplicationDbContext())
            {
                Assert.Equal(1, db.Accesos.Count(x => x.SocioId == id));
                var premio = db.Premios.Single(x => x.SocioId == id);
                Assert.Equal(20, premio.Valor); // AsistenciaPartido 10 x multiplicador 2
                Assert.Equal("Acceso partido - Clásico", premio.Descripcion);
            }
        }

        [Fact]
        public void EnviarAccesosYAuf_SiNoSeGuardan_ElClienteRecibeElError()
        {
            // An access for a SocioId that does not exist must make the call throw rather than be
            // dropped.
            Assert.ThrowsAny<Exception>(() => service.EnviarAccesos(new[] { new CA_Acceso { SocioId = Guid.NewGuid(), FechaId = fecha, FehcaAcceso = DateTime.Now, AccesoResult = CA_AccesoResult.Habilitado } }));
            var clubes = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings["ClubesCsvFilePath"]);
            // Moving the clubes CSV aside makes EnviarAccesosAuf fail. The finally block puts it
            // back so later tests find it.
            File.Move(clubes, clubes + ".x");
            try
            {
                Assert.ThrowsAny<Exception>(() => service.EnviarAccesosAuf(new[] { AccesoAuf("77777777", "Juan", "Nacional") }, fecha));
            }
            finally
            {
                File.Move(clubes + ".x", clubes);
            }

            using (var db = new ApplicationDbContext())
                Assert.Equal(1, db.Accesos.Count() + db.AccesosAuf.Count()); // only the seeded access of "interior"
        }

        [Fact]
        public void ObtenerSocios_SocioInterior_CuentaSoloLosAccesosDeEsteAno()
        {
            using (var db = new ApplicationDbContext())
            {
                // Moves the only seeded access, the interior socio's, into next year, so it no
                // longer counts towards this year's limit.
                db.Accesos.Single().FehcaAcceso = new DateTime(DateTime.Now.Year + 1, 6, 1);
                db.SaveChanges();
            }

            Assert.Equal(CA_AccesoResult.Habilitado, service.ObtenerSocios().Single(x => x.CI == "interior").AccesoResult);
        }

        [Fact]
        public void ErroresDeLaBase_NoDanHabilitadoNiEscapanDelCatch()
        {
            using (var db = new ApplicationDbContext())
            {
                db.SemiHabilitadosAuf.Add(new SemiHabilitadoAuf { Cedula = "55555555" });
                db.SaveChanges();
                // Renaming the two tables makes the service's queries on them fail.
                db.Database.ExecuteSqlCommand("ALTER TABLE ExcluidoMIs RENAME TO Otra; ALTER TABLE Fechas RENAME TO Otra2");
            }

            // With the exclusion lookup failing, the semi-enabled cedula gets DebeConsultar
            // instead of a pass.
            Assert.Equal(CA_AccesoResult.DebeConsultar, service.ObtenerSemiHabilitados().Single().AccesoResult);
            // ObtenerFechas answers null instead of throwing when its query fails.
            Assert.Null(service.ObtenerFechas(2020));
        }

        [Fact]
        public void CargarPreSocios_Stores()
        {
            // The second pre-socio has only names and cedula, so the optional fields are left
            // empty.
            var ok = service.CargarPreSocios(new[]
            {
                new CA_PreSocio { Nombres = "Ana", Apellidos = "Pérez", Cedula = "11111111", Email = "ana@x.uy", Nacimiento = new DateTime(2000, 5, 1), ImagenBytes = new byte[] { 1, 2, 3 } },
                new CA_PreSocio { Nombres = "Luis", Apellidos = "Gómez", Cedula = "22222222" },
            });

            Assert.True(ok);
            using (var db = new ApplicationDbContext())
            {
                Assert.Equal(2, db.PreSocios.Count());
                // The image bytes are stored exactly as sent.
                Assert.Equal(new byte[] { 1, 2, 3 }, db.PreSocios.Single(x => x.Cedula == "11111111").ImagenBytes);
            }
        }

        [Fact]
        public void ObtenerExcluidos_ListsCedulas()
        {
            using (var db = new ApplicationDbContext())
            {
                db.Excluidos.Add(new ExcluidoMI { Cedula = "33333333" });
                db.Excluidos.Add(new ExcluidoMI { Cedula = "44444444" });
                db.SaveChanges();
            }

            // Sorted before comparing, since the test does not rely on the service's order.
            Assert.Equal(new[] { "33333333", "44444444" }, service.ObtenerExcluidos().Select(x => x.Cedula).OrderBy(x => x));
        }

        [Fact]
        public void ObtenerSociosAutoAfiliacion_AllSocios_InactiveIncluded()
        {
            // The same expectations plus the inactive socio, which this operation includes.
            var esperado = new Dictionary<string, CA_AccesoResult>(Esperado) { { "inactivo", CA_AccesoResult.Inactivo } };

            var socios = service.ObtenerSociosAutoAfiliacion();

            Assert.Equal(esperado.OrderBy(x => x.Key), socios.ToDictionary(x => x.CI, x => x.AccesoResult).OrderBy(x => x.Key));
        }

        [Fact]
        public void ObtenerSemiHabilitados_ExcluidoOrDebeConsultar()
        {
            using (var db = new ApplicationDbContext())
            {
                db.SemiHabilitadosAuf.Add(new SemiHabilitadoAuf { Cedula = "55555555" });
                db.SemiHabilitadosAuf.Add(new SemiHabilitadoAuf { Cedula = "66666666" });
                // 66666666 is both semi-enabled and excluded; the test expects Excluido for it.
                db.Excluidos.Add(new ExcluidoMI { Cedula = "66666666" });
                db.SaveChanges();
            }

            // Keyed by cedula, so a duplicate cedula in the result would throw.
            var semis = service.ObtenerSemiHabilitados().ToDictionary(x => x.Cedula, x => x.AccesoResult);

            Assert.Equal(CA_AccesoResult.DebeConsultarAccesoAuf, semis["55555555"]);
            Assert.Equal(CA_AccesoResult.Excluido, semis["66666666"]);
        }

        [Fact]
        public void EnviarAccesosAuf_ReadsCsvFiles_StoresOncePerCedula_ObtenerAccesosAufListsThem()
        {
            var dt = AccesoAuf("77777777", "Juan Técnico", "Nacional - Director Técnico - Primera División");
            // dt is sent twice in one call and again in a second call, and only one row per cedula
            // must remain.
            service.EnviarAccesosAuf(new[] { dt, dt, AccesoAuf("88888888", "Pedro Juez", "Sin club") }, fecha);
            service.EnviarAccesosAuf(new[] { dt }, fecha);

            // Sorted by cedula so that 77777777 comes first.
            var accesos = service.ObtenerAccesosAuf(fecha).OrderBy(x => x.Cedula).ToList();

            Assert.Equal(2, accesos.Count);
            var a = accesos[0];
            // The test expects the card text to be split at ' - ' into team, role and category,
            // each upper-cased.
            Assert.Equal(new[] { "77777777", "Juan Técnico", "NACIONAL", "DIRECTOR TÉCNICO", "PRIMERA DIVISIÓN" },
                new[] { a.Cedula, a.Nombre, a.Equipo, a.Cargo, a.CategoriaCarnet });
            // For the card text 'Sin club', all three parts come back as empty strings.
            Assert.Equal(new[] { "", "", "" }, new[] { accesos[1].Equipo, accesos[1].Cargo, accesos[1].CategoriaCarnet });
            Assert.All(accesos, x => Assert.Equal(CA_AccesoResult.DebeConsultarAccesoAuf, x.AccesoResult));
            // Every stored AUF access is tied to the Fecha passed in and returns
            // DebeConsultarAccesoAuf.
            Assert.All(accesos, x => Assert.Equal(fecha, x.FechaId));
        }
    }
}
