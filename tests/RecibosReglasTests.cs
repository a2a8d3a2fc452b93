/*
 * Exercises RecibosServices against the test database: the monthly GenerarRecibos run, receipt
 * numbering, and ConvertirRecibo, which changes a receipt's payment period. Members and receipts
 * are set up with the Socio, Recibo and Cambiar helpers. The service is called on a fresh
 * instance, and results are read back with Recibos, LeerSocio and Leer. The expected amounts
 * follow from a monthly fee of 500 for Activo and 300 for Suscriptor, multiplied by the months a
 * period covers. Points are one per 100 paid.
 */
using Entidades;
using Entidades.Dtos;
using Servicios;
using System;
using System.Linq;
using Xunit;
using static Tests.Datos;

namespace Tests
{
    /// <summary>The monthly run (RecibosServices.GenerarRecibos), receipt numbers and the periodicity change (ConvertirRecibo).</summary>
    public class RecibosReglasTests : TestDb
    {
        /// <summary>
        /// Captured once for the class, so a test's setup and its expectations share one instant.
        /// </summary>
        private static readonly DateTime Hoy = DateTime.Now;

        [Fact]
        public void GenerarRecibos_SegundaCorridaDelMesSeRechaza()
        {
            var socio = Socio(Activo);

            // The run returns how many receipts it created, one here, and records its date in
            // Parametros.
            Assert.Equal(1, new RecibosServices().GenerarRecibos("test"));
            Assert.True(MismoMes(Hoy, Leer(db => db.Parametros.Single().ultimaFechaGeneracionRecibos)));
            Assert.True(new RecibosServices().YaSeCorrioGeneracionDeRecibos());

            // Making the member due again isolates the monthly guard: the second run returns -1
            // and adds no receipt, though one would otherwise be due.
            Cambiar(db => db.Socios.Find(socio.SocioID).FechaProximoPago = Hoy); // aun si le vuelve a corresponder
            Assert.Equal(-1, new RecibosServices().GenerarRecibos("test"));
            Assert.Single(Recibos(socio.SocioID));
        }

        [Fact]
        public void Create_NumerosDeReciboNoSeRepiten()
        {
            var socio = Socio(Activo, MediosDePago.OCA);
            for (var i = 0; i < 2; i++)
                new RecibosServices().Create(new ReciboDto { SocioId = socio.SocioID, Estado = EstadoRecibo.Pendiente, Monto = 700, StrFechaGenerado = "3/" + Hoy.Year, FormaDePago = FormaDePago.Mensual }, "test");

            // Two manual creations for one member get the consecutive numbers 100000 and 100001,
            // so the second does not reuse the first number.
            Assert.Equal(new[] { 100000, 100001 }, Recibos(socio.SocioID).Select(x => x.NroRecibo).OrderBy(x => x).ToArray());
        }

        [Fact]
        public void GenerarRecibos_CuotaSegunFormaYMedioDePago()
        {
            // Each member covers one branch. The payment method picks the receipt subtype and the
            // period multiplies the fee. The last four must get no new receipt: a non-paying cadet
            // aged 12, a member due next month, an inactive member, and one already billed this
            // month.
            var mensualRedPagos = Socio(Activo);
            var anualOca = Socio(Suscriptor, MediosDePago.OCA, FormaDePago.Anual);
            var trimestralVisa = Socio(Activo, MediosDePago.Visa, FormaDePago.Trimestral);
            var sinMedio = Socio(Activo, MediosDePago.No_Seleccionado, FormaDePago.Semestral);
            var noPaga = Socio(Cadete, edad: 12);
            var otroMes = Socio(Activo, cambios: s => s.FechaProximoPago = Hoy.AddMonths(1));
            var inactivo = Socio(Activo, cambios: s => s.Activo = false);
            var yaTieneReciboDelMes = Socio(Activo);
            Recibo(yaTieneReciboDelMes, 500, Hoy);

            // Only the first four members are billed.
            Assert.Equal(4, new RecibosServices().GenerarRecibos("test"));

            var r = Recibos(mensualRedPagos.SocioID).Single();
            Assert.IsAssignableFrom<RedPagos>(r);
            Assert.Equal(new object[] { 500.0, EstadoRecibo.Pendiente, FormaDePago.Mensual, Hoy.Month, Hoy.Year }, new object[] { r.Monto, r.Estado, r.FormaDePago, r.Mes, r.Ano });
            // The monthly payer's next payment moves one month ahead; the annual and quarterly
            // ones below move 12 and 3 months.
            Assert.True(MismoMes(Hoy.AddMonths(1), LeerSocio(mensualRedPagos.SocioID).FechaProximoPago));

            r = Recibos(anualOca.SocioID).Single();
            Assert.IsAssignableFrom<OCA>(r);
            // 3600 is the Suscriptor fee of 300 times 12 months.
            Assert.Equal(3600.0, r.Monto);
            Assert.True(MismoMes(Hoy.AddMonths(12), LeerSocio(anualOca.SocioID).FechaProximoPago));

            r = Recibos(trimestralVisa.SocioID).Single();
            Assert.IsAssignableFrom<Visa>(r);
            // 1500 is the Activo fee of 500 times 3 months.
            Assert.Equal(1500.0, r.Monto);
            Assert.True(MismoMes(Hoy.AddMonths(3), LeerSocio(trimestralVisa.SocioID).FechaProximoPago));

            r = Recibos(sinMedio.SocioID).Single();
            Assert.IsAssignableFrom<Default>(r);
            // With no payment method selected the receipt is the Default subtype. It is billed
            // 3000, which is 500 times the six months of a semester, yet it is recorded as
            // monthly.
            Assert.Equal(new object[] { 3000.0, FormaDePago.Mensual }, new object[] { r.Monto, r.FormaDePago });

            foreach (var s in new[] { noPaga, otroMes, inactivo })
                Assert.Empty(Recibos(s.SocioID));
            Assert.Single(Recibos(yaTieneReciboDelMes.SocioID));
            // The four receipts of this run take 100000 to 100003 with no gap.
            Assert.Equal(Enumerable.Range(100000, 4), Leer(db => db.Reciboes.Where(x => x.NroRecibo >= 100000).Select(x => x.NroRecibo).OrderBy(x => x).ToList()));
        }

        [Fact]
        public void GenerarRecibos_SocioInteriorPagaElPorcentaje()
        {
            // With Interior set, the run charges a percentage of the category fee instead of the
            // full fee.
            var interior = Socio(Suscriptor, cambios: s => s.Interior = true);

            new RecibosServices().GenerarRecibos("test");

            Assert.Equal(150.0, Recibos(interior.SocioID).Single().Monto); // 50 % de 300
        }

        [Fact]
        public void GenerarRecibos_SaldoAFavorPagaLaCuota()
        {
            // Traced: 800 covers the 500 fee, leaving 300 and crediting 5 points. 499 falls one
            // short, so nothing is taken and the receipt stays pending. The balance is used only
            // when it covers the whole fee.
            var conSaldo = Socio(Activo, cambios: s => s.SaldoSocio = 800);
            var saldoCorto = Socio(Activo, cambios: s => s.SaldoSocio = 499);

            new RecibosServices().GenerarRecibos("test");

            var r = Recibos(conSaldo.SocioID).Single();
            Assert.Equal(EstadoRecibo.PAGO_CON_SALDO_A_FAVOR, r.Estado);
            Assert.NotNull(r.FechaEfectuado);
            var socio = LeerSocio(conSaldo.SocioID);
            Assert.Equal(300, socio.SaldoSocio);
            Assert.Equal(5, socio.TotalPremios()); // 500 / PagoCuota 100

            Assert.Equal(EstadoRecibo.Pendiente, Recibos(saldoCorto.SocioID).Single().Estado);
            Assert.Equal(499, LeerSocio(saldoCorto.SocioID).SaldoSocio);
        }

        [Fact]
        public void GenerarRecibos_InactivaPorDeuda()
        {
            // DiasDeudaInactivar 180, MontoDeudaInactivar 1000
            var deudor = Socio(Activo);
            // Traced: this member owes 500 + 500 = 1000, reaching the amount limit, and the
            // receipt from 200 days ago passes the 180-day limit. deudaReciente owes the same, but
            // its oldest receipt is 150 days old. deudaChica's 300 is below 1000. The
            // VitalicioPago member meets both limits, yet is expected to stay active.
            Recibo(deudor, 500, Hoy.AddDays(-200));
            Recibo(deudor, 500, Hoy.AddDays(-170));
            var deudaReciente = Socio(Activo);
            Recibo(deudaReciente, 500, Hoy.AddDays(-150));
            Recibo(deudaReciente, 500, Hoy.AddDays(-120));
            var deudaChica = Socio(Suscriptor);
            Recibo(deudaChica, 300, Hoy.AddDays(-200));
            var honorario = Socio(VitalicioPago);
            Recibo(honorario, 500, Hoy.AddDays(-200));
            Recibo(honorario, 500, Hoy.AddDays(-170));
            // A credit of 7 points exists before the run; after inactivation the total is expected
            // to be 0.
            Cambiar(db => db.Premios.Add(new Premio { Id = Guid.NewGuid(), SocioId = deudor.SocioID, Rubro = Rubro.Credito, Valor = 7, Descripcion = "x", FechaCreacion = Hoy }));

            new RecibosServices().GenerarRecibos("test");

            var inactivado = LeerSocio(deudor.SocioID);
            Assert.False(inactivado.Activo);
            Assert.Equal(TipoInactividad.DEUDA, inactivado.Inactividad.Motivo);
            // The three receipts are the two old ones plus the one billed in this run, all marked
            // INACTIVO.
            Assert.All(inactivado.Recibos, x => Assert.Equal(EstadoRecibo.INACTIVO, x.Estado));
            Assert.Equal(3, inactivado.Recibos.Count);
            Assert.Equal(0, inactivado.TotalPremios());
            foreach (var s in new[] { deudaReciente, deudaChica, honorario })
                Assert.True(LeerSocio(s.SocioID).Activo);
            // The run keeps a count of the month's inactivations in Parametros.
            Assert.Equal(1, Leer(db => db.Parametros.Single().SociosInactivadosEsteMes));
        }

        [Fact]
        public void GenerarRecibos_CambiosAutomaticosDeCategoria()
        {
            var proximoMes = Hoy.AddMonths(1);
            // Traced: a cadet aged 18 with 40 months moves to Suscriptor, with duration reset to 0
            // and 41 kept as backup (40 plus this run's month). The 16-year-old stays Cadete with
            // a count of 1. A Suscriptor at 11 months reaches 12 and becomes Activo; one at 5
            // stays. An Activo aged 60 at 359 becomes Vitalicio with an unarchived notification,
            // unless it holds last month's receipt.
            var cadete = Socio(Cadete, edad: 18, cambios: s => s.DuracionCategoria = 40);
            // Due only next month, this member still changes category, so the change does not wait
            // for billing.
            var cadetePago = Socio(CadetePago, edad: 18, cambios: s => s.FechaProximoPago = proximoMes);
            var cadeteChico = Socio(Cadete, edad: 16);
            var suscriptor = Socio(Suscriptor, edad: 20, cambios: s => { s.DuracionCategoria = 11; s.FechaProximoPago = proximoMes; });
            var suscriptorNuevo = Socio(Suscriptor, edad: 20, cambios: s => { s.DuracionCategoria = 5; s.FechaProximoPago = proximoMes; });
            var activo = Socio(Activo, edad: 60, cambios: s => { s.DuracionCategoria = 359; s.FechaProximoPago = proximoMes; });
            var activoConDeuda = Socio(Activo, edad: 60, cambios: s => { s.DuracionCategoria = 359; s.FechaProximoPago = proximoMes; });
            Recibo(activoConDeuda, 500, Hoy.AddMonths(-1));

            new RecibosServices().GenerarRecibos("test");

            var c = LeerSocio(cadete.SocioID);
            Assert.Equal(new object[] { Suscriptor, 0, 41 }, new object[] { c.CategoriaId, c.DuracionCategoria, c.DuracionCategoriaBackup });
            Assert.True(MismoMes(proximoMes, c.FechaProximoPago)); // pasa a una categoría que paga: empieza a pagar el mes próximo
            Assert.Equal(Suscriptor, LeerSocio(cadetePago.SocioID).CategoriaId);
            Assert.Equal(new object[] { Cadete, 1 }, new object[] { LeerSocio(cadeteChico.SocioID).CategoriaId, LeerSocio(cadeteChico.SocioID).DuracionCategoria });
            Assert.Equal(new object[] { Activo, 0, 12 }, new object[] { LeerSocio(suscriptor.SocioID).CategoriaId, LeerSocio(suscriptor.SocioID).DuracionCategoria, LeerSocio(suscriptor.SocioID).DuracionCategoriaBackup });
            Assert.Equal(Suscriptor, LeerSocio(suscriptorNuevo.SocioID).CategoriaId);
            Assert.Equal(Vitalicio, LeerSocio(activo.SocioID).CategoriaId);
            Assert.Equal(Activo, LeerSocio(activoConDeuda.SocioID).CategoriaId);
            var notificacion = Leer(db => db.NotificacionesVitalicioNuevo.Single());
            Assert.Equal(activo.SocioID, notificacion.SocioId);
            Assert.False(notificacion.Archivada);
        }

        [Fact]
        public void GenerarRecibos_ActivoQueYaCumplioElTiempoDeVitalicioNoPaga()
        {
            // At 360 months the member becomes Vitalicio and the run creates no receipt, returning
            // 0.
            var socio = Socio(Activo, edad: 60, cambios: s => s.DuracionCategoria = 360);

            Assert.Equal(0, new RecibosServices().GenerarRecibos("test"));
            Assert.Equal(Vitalicio, LeerSocio(socio.SocioID).CategoriaId);
        }

        /// <summary>
        /// Each row breaks one condition, traced: a paid receipt gives 1, an inactive member 2, the
        /// category Id(4) gives 3, and a later receipt 4. EsUsuarioExterno.No on an otherwise valid
        /// request gives -1.
        /// </summary>
        [Theory]
        [InlineData(EstadoRecibo.Pagado, true, 2, EsUsuarioExterno.Si, false, 1)]
        [InlineData(EstadoRecibo.Pendiente, false, 2, EsUsuarioExterno.Si, false, 2)]
        [InlineData(EstadoRecibo.Pendiente, true, 4, EsUsuarioExterno.Si, false, 3)]
        [InlineData(EstadoRecibo.Pendiente, true, 2, EsUsuarioExterno.Si, true, 4)]
        [InlineData(EstadoRecibo.Pendiente, true, 2, EsUsuarioExterno.No, false, -1)]
        public void ConvertirRecibo_CodigosDeRechazo(EstadoRecibo estado, bool activo, int categoria, EsUsuarioExterno externo, bool hayReciboPosterior, int esperado)
        {
            var socio = Socio(Id(categoria), cambios: s => s.Activo = activo);
            // Two months old, so the fourth row can add a later receipt from last month.
            var recibo = Recibo(socio, 500, Hoy.AddMonths(-2), estado);
            if (hayReciboPosterior) Recibo(socio, 500, Hoy.AddMonths(-1));

            Guid socioId;
            int pagados;
            Assert.Equal(esperado, new RecibosServices().ConvertirRecibo(recibo.ReciboId, FormaDePago.Anual, externo, out socioId, "test", out pagados));
            // The member id comes back through the out parameter even when the conversion is
            // refused.
            Assert.Equal(socio.SocioID, socioId);
            Assert.Contains(Recibos(socio.SocioID), x => x.ReciboId == recibo.ReciboId); // nada cambió
        }

        [Fact]
        public void ConvertirRecibo_AnualSeParteEnMensualesYPagaConSaldo()
        {
            // Traced: the annual 6000 receipt from three months ago becomes monthly receipts of
            // 500 for months -3 to 0. The 1200 balance pays the first two (1000), leaving 200 and
            // 10 points. The next payment moves to next month.
            var socio = Socio(Activo, MediosDePago.Visa, FormaDePago.Anual, cambios: s => s.SaldoSocio = 1200);
            var anual = Recibo(socio, 6000, Hoy.AddMonths(-3), forma: FormaDePago.Anual);
            Cambiar(db => db.Parametros.Single().ultimaFechaGeneracionRecibos = Hoy); // ya corrió este mes: también el recibo del mes

            Guid socioId;
            int pagados;
            Assert.Equal(0, new RecibosServices().ConvertirRecibo(anual.ReciboId, FormaDePago.Mensual, EsUsuarioExterno.No, out socioId, "test", out pagados));

            var recibos = Recibos(socio.SocioID);
            Assert.Equal(4, recibos.Count);
            Assert.DoesNotContain(recibos, x => x.ReciboId == anual.ReciboId);
            Assert.All(recibos, x => Assert.IsAssignableFrom<Visa>(x));
            Assert.All(recibos, x => Assert.Equal(new object[] { 500.0, FormaDePago.Mensual }, new object[] { x.Monto, x.FormaDePago }));
            Assert.Equal(new[] { -3, -2, -1, 0 }.Select(m => Hoy.AddMonths(m).Month), recibos.Select(x => x.Mes));
            Assert.Equal(2, pagados);
            Assert.Equal(new[] { EstadoRecibo.PAGO_CON_SALDO_A_FAVOR, EstadoRecibo.PAGO_CON_SALDO_A_FAVOR, EstadoRecibo.Pendiente, EstadoRecibo.Pendiente }, recibos.Select(x => x.Estado).ToArray());
            var s2 = LeerSocio(socio.SocioID);
            Assert.Equal(200, s2.SaldoSocio);
            Assert.True(MismoMes(Hoy.AddMonths(1), s2.FechaProximoPago));
            Assert.Equal(10, s2.TotalPremios());
        }

        [Fact]
        public void ConvertirRecibo_PartidoAntesDeLaCorridaDelMesLaCorridaFacturaEsteMes()
        {
            // This test records no run this month, so only the three past months get receipts. The
            // next payment is set to this month, replacing the date 9 months ahead, so the coming
            // run bills it.
            var socio = Socio(Activo, MediosDePago.Visa, FormaDePago.Anual, cambios: s => s.FechaProximoPago = Hoy.AddMonths(9));
            var anual = Recibo(socio, 6000, Hoy.AddMonths(-3), forma: FormaDePago.Anual);

            Guid socioId;
            int pagados;
            Assert.Equal(0, new RecibosServices().ConvertirRecibo(anual.ReciboId, FormaDePago.Mensual, EsUsuarioExterno.No, out socioId, "test", out pagados));

            Assert.Equal(new[] { -3, -2, -1 }.Select(m => Hoy.AddMonths(m).Month), Recibos(socio.SocioID).Select(x => x.Mes));
            Assert.True(MismoMes(Hoy, LeerSocio(socio.SocioID).FechaProximoPago));
        }

        [Fact]
        public void ConvertirRecibo_UsuarioExternoUneMensualEnAnual()
        {
            // Traced: the interior Suscriptor's monthly 150 becomes one annual receipt of 1800
            // (150 times 12). It keeps the original receipt number, and the next payment moves 12
            // months ahead.
            var socio = Socio(Suscriptor, MediosDePago.OCA, cambios: s => s.Interior = true);
            var mensual = Recibo(socio, 150, Hoy);

            Guid socioId;
            int pagados;
            Assert.Equal(0, new RecibosServices().ConvertirRecibo(mensual.ReciboId, FormaDePago.Anual, EsUsuarioExterno.Si, out socioId, "externo", out pagados));

            var anual = Recibos(socio.SocioID).Single();
            Assert.IsAssignableFrom<OCA>(anual);
            Assert.Equal(new object[] { mensual.NroRecibo, 1800.0, FormaDePago.Anual, EstadoRecibo.Pendiente }, new object[] { anual.NroRecibo, anual.Monto, anual.FormaDePago, anual.Estado });
            Assert.True(MismoMes(Hoy.AddMonths(12), LeerSocio(socio.SocioID).FechaProximoPago));
        }
    }
}
