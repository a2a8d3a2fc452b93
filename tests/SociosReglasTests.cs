/*
 * Exercises the reactivation and administrative-edit rules of SociosServices on the freshly seeded
 * database. Members and receipts are built with the Datos helpers and read back afterwards.
 * Reactivation tests first take a member through DarDeBajaSocio. They then check category,
 * seniority, receipts and next payment after option 0 or 1, and the error codes for a missing
 * document, an active member or an unknown option. EditAdmin tests copy the stored member into a
 * model and change one field. They check either the returned message with nothing saved, or the
 * stored result when the message is empty.
 */
using Entidades;
using Entidades.exceptions;
using Servicios;
using Servicios.ViewModels;
using System;
using System.Linq;
using Xunit;
using static Tests.Datos;

namespace Tests
{
    /// <summary>SociosServices: ReactivarSocio (both options, errors) and EditAdmin (category and data checks).</summary>
    public class SociosReglasTests : TestDb
    {
        private static Socio DadoDeBaja(Socio socio)
        {
            // DarDeBajaSocio must return 0 here, so a failed baja stops the calling test at this
            // point rather than at a later, less clear assertion.
            Assert.Equal(0, new SociosServices().DarDeBajaSocio(new BajaSocioVM { Id = socio.SocioID, motivo = TipoInactividad.DEUDA }, "test"));
            return socio;
        }

        [Fact]
        public void Reactivar_ManteniendoAntiguedad()
        {
            var socio = Socio(CadetePago, edad: 19, cambios: s => s.DuracionCategoria = 5);
            Recibo(socio, 200, DateTime.Now.AddMonths(-2));
            DadoDeBaja(socio);
            // The baja leaves the two-month-old receipt INACTIVO and links an Inactividad record,
            // both of which reactivation must undo below.
            Assert.Equal(EstadoRecibo.INACTIVO, Recibos(socio.SocioID).Single().Estado);
            Assert.NotNull(LeerSocio(socio.SocioID).InactividadId);

            // The document is passed lower-cased, so the lookup must not depend on its case;
            // option 0 keeps seniority and returns the member's id.
            Assert.Equal(socio.SocioID, new SociosServices().ReactivarSocio(socio.Ci.ToLower(), 0, "test"));

            var s2 = LeerSocio(socio.SocioID);
            Assert.True(s2.Activo);
            Assert.Null(s2.InactividadId);
            // Reactivation deletes the Inactividad row itself, not only the member's link to it.
            Assert.Empty(Leer(db => db.Set<Inactividad>().ToList()));
            Assert.Equal(new object[] { Suscriptor, 5 }, new object[] { s2.CategoriaId, s2.DuracionCategoria }); // ya no es cadete
            // The receipt returns from INACTIVO to EMITIDA, and the next payment moves to next
            // month.
            Assert.Equal(EstadoRecibo.EMITIDA, s2.Recibos.Single().Estado);
            Assert.True(MismoMes(DateTime.Now.AddMonths(1), s2.FechaProximoPago));
        }

        [Fact]
        public void Reactivar_PerdiendoAntiguedad()
        {
            // A long duration and an old join date make the reset of both by option 1 visible.
            var socio = DadoDeBaja(Socio(Activo, cambios: s => { s.DuracionCategoria = 50; s.FechaIngreso = new DateTime(2000, 1, 1); }));
            Recibo(socio, 500, DateTime.Now.AddMonths(-2));

            new SociosServices().ReactivarSocio(socio.Ci, 1, "test");

            var s2 = LeerSocio(socio.SocioID);
            Assert.True(s2.Activo);
            // Losing seniority removes the old receipt instead of reissuing it.
            Assert.Empty(s2.Recibos);
            Assert.Equal(new object[] { Suscriptor, 0, DateTime.Today }, new object[] { s2.CategoriaId, s2.DuracionCategoria, s2.FechaIngreso.Date });
            Assert.True(MismoMes(DateTime.Now.AddMonths(1), s2.FechaProximoPago));
        }

        [Theory]
        [InlineData(false, true, 0, "NO_EXISTE_SOCIO_DOCUMENTO")]
        [InlineData(true, false, 0, "SOCIO_YA_ACTIVO")]
        [InlineData(true, true, 2, "OPCION_INVALIDA")]
        public void Reactivar_Errores(bool existe, bool inactivo, int opcion, string codigo)
        {
            var socio = Socio(Activo);
            if (inactivo) DadoDeBaja(socio);

            // When existe is false, a document that no member has is passed.
            var e = Assert.Throws<ReglaDeNegocioException>(() => new SociosServices().ReactivarSocio(existe ? socio.Ci : "99999999", opcion, "test"));
            Assert.Equal(codigo, e.Code);
            Assert.NotNull(e.Mensaje);
            // The failed call must leave the member as it was: active unless it was given a baja
            // above.
            Assert.Equal(!inactivo, LeerSocio(socio.SocioID).Activo);
        }

        /// <summary>
        /// Copies the stored member into the edit model with a valid month/year next-payment
        /// string, which some edits below replace.
        /// </summary>
        private static EditAdminVM Modelo(Socio s) => new EditAdminVM
        {
            SocioId = s.SocioID, Documento = s.Ci, FechaNacimiento = s.FechaNacimiento, FechaIngreso = s.FechaIngreso, CategoriaId = s.CategoriaId,
            DuracionCategoria = s.DuracionCategoria, StrFechaProximoPago = "01/2030", TipoDocumento = s.TipoDocumento
        };

        [Theory]
        [InlineData("nacimiento", "Fecha de nacimiento inválida")]
        [InlineData("cadete", "El socio no tiene la edad necesaria para esa categoría")]
        [InlineData("vitalicio", "El socio no tiene la edad necesaria para esa categoría")]
        [InlineData("activo", "El socio no ha estado el tiempo suficiente en la institución para esa categoría")]
        [InlineData("inexistente", "Categoría inválida")]
        [InlineData("documento", "El documento ingresado ya se encuentra en el sistema")]
        [InlineData("proximoPago", "La fecha de próximo pago no es válida.")]
        [InlineData("interior", "Solo los socio con categoría suscriptor, activo o vitalicio pueden ser socios interior")]
        public void EditAdmin_Rechazos(string caso, string mensaje)
        {
            // Six months of membership is enough for Suscriptor but not for Activo; otro supplies
            // a document that is already in use.
            var socio = Socio(Suscriptor, cambios: s => s.FechaIngreso = DateTime.Now.AddMonths(-6));
            var otro = Socio(Suscriptor);
            var m = Modelo(socio);
            switch (caso)
            {
                case "nacimiento": m.FechaNacimiento = DateTime.Now.AddDays(1); break;
                case "cadete": m.CategoriaId = Cadete; break;
                case "vitalicio": m.CategoriaId = Vitalicio; break; // 30 años
                case "activo": m.CategoriaId = Activo; break; // 6 meses como socio
                case "inexistente": m.CategoriaId = Guid.NewGuid(); break;
                case "documento": m.Documento = otro.Ci; break;
                // Month 13 cannot be read as a valid month/year.
                case "proximoPago": m.StrFechaProximoPago = "13/2030"; break;
                case "interior": m.CategoriaId = Honorario; m.Interior = true; break;
            }

            Assert.Equal(mensaje, new SociosServices().EditAdmin(m, "test"));

            var s2 = LeerSocio(socio.SocioID);
            // Every rejection leaves category, document and Interior as they were stored.
            Assert.Equal(new object[] { Suscriptor, socio.Ci, false }, new object[] { s2.CategoriaId, s2.Ci, s2.Interior });
        }

        [Fact]
        public void EditAdmin_CadeteQuePasaAUnaCategoriaQuePaga()
        {
            // A 19-year-old cadete with duration 30 moves to the paying Suscriptor category, with
            // a lower-case passport number and Interior set.
            var socio = Socio(Cadete, edad: 19, cambios: s => s.DuracionCategoria = 30);
            var m = Modelo(socio);
            m.CategoriaId = Suscriptor;
            m.Documento = "ab123";
            m.Interior = true;
            m.TipoDocumento = TipoDocumento.Pasaporte;

            Assert.Equal("", new SociosServices().EditAdmin(m, "test"));

            var s2 = LeerSocio(socio.SocioID);
            // The document is stored upper-cased, the duration restarts at 0, and the previous 30
            // is kept in DuracionCategoriaBackup.
            Assert.Equal(new object[] { Suscriptor, 0, 30, "AB123", true, TipoDocumento.Pasaporte }, new object[] { s2.CategoriaId, s2.DuracionCategoria, s2.DuracionCategoriaBackup, s2.Ci, s2.Interior, s2.TipoDocumento });
            Assert.True(MismoMes(DateTime.Now.AddMonths(1), s2.FechaProximoPago)); // empieza a pagar: no el 01/2030 pedido

            // A second edit on a member who already pays takes the requested values: duration 7,
            // the backup cleared to 0, and a one-digit month read as the first day of that month.
            m = Modelo(s2);
            m.DuracionCategoria = 7;
            m.StrFechaProximoPago = "3/2031";
            Assert.Equal("", new SociosServices().EditAdmin(m, "test"));
            var s3 = LeerSocio(socio.SocioID);
            Assert.Equal(new object[] { 7, 0, new DateTime(2031, 3, 1) }, new object[] { s3.DuracionCategoria, s3.DuracionCategoriaBackup, s3.FechaProximoPago });
        }
    }
}
