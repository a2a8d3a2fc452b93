/*
 * Checks that FechaRewardServices.Procesar turns each bet on a played match into points, and that
 * it refuses to process in three cases. Bets are created through ApuestaServices while the match
 * start is ahead. The match is then moved into the past and given its result through Editar before
 * processing.
 */
using Entidades;
using Entidades.exceptions;
using Servicios;
using System;
using System.Linq;
using Xunit;
using static Tests.Datos;

namespace Tests
{
    /// <summary>FechaRewardServices.Procesar: the penca points for each bet, and when processing is refused.</summary>
    public class RewardsReglasTests : TestDb
    {
        [Fact]
        public void Procesar_DaPuntosPorResultadoExactoOGanadorAcertado()
        {
            // Created first, so ApuestaServices.Crear, given only member and score, has a match to
            // attach the bets to.
            new FechaRewardServices().Crear(new FechaReward { Descripcion = "Clásico", Inicio = DateTime.Now.AddDays(2) });
            var exacto = Socio(Activo);
            var ganador = Socio(Activo);
            var empate = Socio(Activo);
            var perdedor = Socio(Activo);
            new ApuestaServices().Crear(new Apuesta { Socio = exacto, Local = 2, Visitante = 1 });
            new ApuestaServices().Crear(new Apuesta { Socio = ganador, Local = 1, Visitante = 0 });
            new ApuestaServices().Crear(new Apuesta { Socio = empate, Local = 1, Visitante = 1 });
            new ApuestaServices().Crear(new Apuesta { Socio = perdedor, Local = 0, Visitante = 3 });

            var fecha = new FechaRewardServices().Todas().Single();
            fecha.Inicio = DateTime.Now.AddHours(-2); // el partido ya se jugó
            fecha.ResultadoLocal = 2;
            fecha.ResultadoVisitante = 1;
            new FechaRewardServices().Editar(fecha);

            new FechaRewardServices().Procesar(fecha.Id);

            Assert.True(new FechaRewardServices().Get(fecha.Id).Procesada);
            // With a 2–1 result, the exact 2–1 bet earns 10 and the 1–0 bet names the winner and
            // earns 5. The 1–1 draw and the 0–3 bet earn nothing.
            Assert.Equal(new[] { 10, 5, 0, 0 }, new[] { exacto, ganador, empate, perdedor }.Select(s => LeerSocio(s.SocioID).TotalPremios()));
            // The points are stored as a Premio with the Accreditation rubro and the match
            // description in its text.
            var premio = Leer(db => db.Premios.Single(x => x.SocioId == exacto.SocioID));
            Assert.Equal(Rubro.Accreditation, premio.Rubro);
            Assert.Contains("Clásico", premio.Descripcion);
        }

        /// <summary>
        /// Each row breaks one condition: already processed, start still two hours ahead, or no
        /// result. The match and a bet are written with Cambiar, outside the services. Every
        /// refusal throws ReglaDeNegocioException with its code, writes no premio and leaves
        /// Procesada unchanged.
        /// </summary>
        [Theory]
        [InlineData(-2, true, true, "REWARDS_FECHA_YA_PROCESADA")]
        [InlineData(2, false, true, "REWARDS_FECHA_NO_PASADA")]
        [InlineData(-2, false, false, "REWARDS_RESULTADO_VACIO")]
        public void Procesar_Rechazos(int horas, bool procesada, bool conResultado, string codigo)
        {
            var socio = Socio(Activo);
            var fecha = new FechaReward { Id = Guid.NewGuid(), Descripcion = "Fecha", Inicio = DateTime.Now.AddHours(horas), Procesada = procesada, ResultadoLocal = conResultado ? (int?)1 : null, ResultadoVisitante = conResultado ? (int?)0 : null };
            Cambiar(db =>
            {
                db.FechaRewards.Add(fecha);
                db.Apuestas.Add(new Apuesta { Id = Guid.NewGuid(), SocioId = socio.SocioID, FechaRewardId = fecha.Id, Local = 1, Visitante = 0 });
            });

            var e = Assert.Throws<ReglaDeNegocioException>(() => new FechaRewardServices().Procesar(fecha.Id));
            Assert.Equal(codigo, e.Code);
            Assert.Empty(Leer(db => db.Premios.ToList()));
            Assert.Equal(procesada, new FechaRewardServices().Get(fecha.Id).Procesada);
        }
    }
}
