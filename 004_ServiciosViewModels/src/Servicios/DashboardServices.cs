/*
 * Builds the data for a dashboard over Socios and their Recibos: one view model with alert lists,
 * summary counts and the current user's hide settings, plus several chart tables. Each chart
 * method returns a list of rows whose first row holds the column titles and whose later rows hold
 * a label followed by one or more numbers. Every method queries through the same database context,
 * which the constructor creates together with the carnet-request and user services. Many figures
 * are measured from DateTime.Now, so the same data gives different results on different days.
 */
using Entidades;
using Servicios.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace Servicios
{
    public class DashboardServices
    {
        /// <summary>
        /// One context per service instance, shared by every method below, so all queries of a call
        /// see the same tracked entities.
        /// </summary>
        private ApplicationDbContext db { get; set; }
        private SolicitudesImpresionCarnetServices SolicitudesImpresionCarnetServices { get; set; }
        private UsuariosServices UsuarioServices { get; set; }
        public DashboardServices()
        {
            db = new ApplicationDbContext();
            SolicitudesImpresionCarnetServices = new SolicitudesImpresionCarnetServices();
            UsuarioServices = new UsuariosServices();
        }
        /// <summary>
        /// Gathers every dashboard list and count in one pass. userName is looked up with
        /// GetUsuarioByEmail, and the result's OpcionesDashboard is read without a check, so a
        /// matching user with options must exist or the method throws.
        /// </summary>
        public DashboardVM getDashboardVM(string userName)
        {
            // Only a query definition: each later use of activos sends its own database query.
            var activos = db.Socios.Where(x => x.Activo);
            // Socios with a positive SaldoSocio who also have at least one Pendiente or Rebotado
            // receipt.
            var sociosConSaldo = activos.Where(y => y.SaldoSocio > 0 && y.Recibos.Any(x => x.Estado == EstadoRecibo.Pendiente || x.Estado == EstadoRecibo.Rebotado)).Select(g => new SocioDashboard
            {
                SocioId = g.SocioID,
                Ci = g.Ci,
                Nombre = g.Nombre + " " + g.Apellido,
                NroSocio = g.NroSocio
            }).ToList();
            var idCatActivo = db.Categorias.First(x => x.Nombre.ToLower() == "activo").CategoriaId;
            int tiempoMinActivoParaSerVitalicio = db.Parametros.First().TiempoMinActivoParaSerVitalicio;
            // The years parameter is multiplied by 12 to compare with DuracionCategoria, so 10
            // years needs at least 120. ToList loads those rows first, so the Deuda() filter runs
            // in memory as ordinary C#.
            var sociosActivosConDeuda = activos.Where(y => y.CategoriaId == idCatActivo && y.DuracionCategoria >= (tiempoMinActivoParaSerVitalicio * 12)).ToList().Where(x => x.Deuda() != 0).Select(g => new SocioDashboard
            {
                SocioId = g.SocioID,
                Ci = g.Ci,
                Nombre = g.Nombre + " " + g.Apellido,
                NroSocio = g.NroSocio
            }).ToList();
            // Socios whose category pays but who either have FormaDePago individual or no defined
            // MedioDePago.
            var sociosSinInfoDePago = activos.Where(y => y.Categoria.Paga && (y.FormaDePago == FormaDePago.individual || y.MedioDePago == MediosDePago.Indefinido)).Select(g => new SocioDashboard
            {
                SocioId = g.SocioID,
                Ci = g.Ci,
                Nombre = g.Nombre + " " + g.Apellido,
                NroSocio = g.NroSocio
            }).ToList();
            var recibosRebotadosOCA = db.Reciboes.Where(y => y.Reboto && y is OCA).Select(g => new ReciboDashboardRebote
            {
                SocioId = g.SocioId,
                ReciboId = g.ReciboId,
                Nombre = g.Socio.Nombre + " " + g.Socio.Apellido,
                Monto = g.Monto,
                Fecha = g.FechaGenerado
            }).ToList();

            var recibosRebotadosVisa = db.Reciboes.Where(y => y.Reboto && y is Visa).Select(g => new ReciboDashboardRebote
            {
                SocioId = g.SocioId,
                ReciboId = g.ReciboId,
                Nombre = g.Socio.Nombre + " " + g.Socio.Apellido,
                Monto = g.Monto,
                Fecha = g.FechaGenerado
            }).ToList();
            var solicitudesCarnet = SolicitudesImpresionCarnetServices.GetSolicitudesActivas();
            var ultGeneracionRecibos = db.Parametros.First().ultimaFechaGeneracionRecibos;

            // True only when the stored last-generation date falls in the current month of the
            // current year.
            var seGeneroEsteMes = (ultGeneracionRecibos.Year == DateTime.Now.Year && ultGeneracionRecibos.Month == DateTime.Now.Month);
            var notificacionesVitNuevo = db.NotificacionesVitalicioNuevo.Where(x => !x.Archivada).ToList();

            // Start of the one-year window: the first day of the current month one year back, so
            // any day in March gives 1 March of the previous year.
            DateTime fecha = new DateTime(DateTime.Now.Year - 1, DateTime.Now.Month, 1);
            int sociosActivos = db.Socios.Count(x => x.Activo);
            // Casting to double? makes Sum over no rows give null, which becomes 0 instead of an
            // exception.
            double deudaTotal = db.Reciboes.Where(x => x.Estado == EstadoRecibo.Pendiente).Sum(x => (double?)x.Monto) ?? 0;
            int sociosConDeuda = db.Socios.Count(x => x.Recibos.Any(y => y.Estado == EstadoRecibo.Pendiente));
            // The Any check gives 0 when no receipt is in the window, since a non-nullable Sum
            // over an empty set would throw.
            double cobradoUltimoAno = db.Reciboes.Any(x => x.FechaEfectuado >= fecha) ? db.Reciboes.Where(x => x.FechaEfectuado >= fecha).Sum(x => x.Monto) : 0;
            int altasUltimoAno = db.Socios.Count(x => x.FechaIngreso >= fecha);
            var dataGraficas = new DataGraficas
            {
                SociosActivos = sociosActivos,
                DeudaTotal = deudaTotal,
                SociosConDeuda = sociosConDeuda,
                CobradoUltimoAno = cobradoUltimoAno,
                AltasUltimoAno = altasUltimoAno
            };
            ApplicationUser user = UsuarioServices.GetUsuarioByEmail(userName);
            // SociosInactivados is read from the first Parametros row, the same row used for the
            // earlier parameters.
            var dashboard = new DashboardVM
            {
                SociosDashboardVitaliciosDeuda = sociosActivosConDeuda,
                SeCorrioProcesoMensualEsteMes = seGeneroEsteMes,
                SociosDashboardSaldo = sociosConSaldo,
                SociosDashboardSinInfoPago = sociosSinInfoDePago,
                SolicitudesImpresionCarnet = solicitudesCarnet,
                SociosNuevosVitalicios = notificacionesVitNuevo,
                DataGraficas = dataGraficas,
                SociosInactivados = db.Parametros.First().SociosInactivadosEsteMes
            };
            dashboard.ListasRebotes = new Rebotes
            {
                RecibosDashboardReboteOCA = recibosRebotadosOCA,
                RecibosDashboardReboteVisa = recibosRebotadosVisa
            };

            // The inactivated-socios alert is hidden only if the user's last acknowledgement falls
            // in the current month and year; an older one shows it again.
            dashboard.OcultarAlertaSociosInactivados = (user.OpcionesDashboard.UltimoOkCantidadSociosInactivos.Month == DateTime.Now.Month
                    && user.OpcionesDashboard.UltimoOkCantidadSociosInactivos.Year == DateTime.Now.Year);

            // Each hide flag is copied as stored in the user's dashboard options.
            dashboard.OcultarSociosSinInfoDePago = user.OpcionesDashboard.OcultarSociosSinInfoDePago;
            dashboard.OcultarSociosVitalicioConDeuda = user.OpcionesDashboard.OcultarSociosVitalicioConDeuda;
            dashboard.OcultarSociosConSaldoAFavor = user.OpcionesDashboard.OcultarSociosConSaldoAFavor;
            dashboard.OcultarRecibosReboteVisa = user.OpcionesDashboard.OcultarRecibosReboteVisa;
            dashboard.OcultarRecibosReboteOCA = user.OpcionesDashboard.OcultarRecibosReboteOCA;
            dashboard.OcultarNuevosVitalicios = user.OpcionesDashboard.OcultarNuevosVitalicios;
            dashboard.OcultarSolicitudesImpresionCarnet = user.OpcionesDashboard.OcultarSolicitudesImpresionCarnet;
            return dashboard;
        }
        /// <summary>
        /// One row per category, ordered by name, holding the count of its active Socios;
        /// categories with none still appear with 0.
        /// </summary>
        public List<List<Object>> GetGraphDataCategorias()
        {
            List<List<Object>> grafica = new List<List<Object>>();
            grafica.Add(new List<object>() { "Categoría", "Socios" });
            foreach (var item in db.Categorias.OrderBy(x => x.Nombre))
            {
                List<Object> fila = new List<Object>()
                {
                    item.Nombre,
                    item.Socios.Count(x => x.Activo)
                };
                grafica.Add(fila);
            }
            return grafica;
        }
        public List<List<Object>> GetGraphDataMediosPagos()
        {
            List<List<Object>> grafica = new List<List<Object>>();
            grafica.Add(new List<object>() { "Medio de Pago", "Socios" });
            // Red Pagos is split in two by migradoDelSistemaViejo. Active Socios whose MedioDePago
            // is not one of the three listed values appear in no row.
            grafica.Add(new List<Object>() { "Red Pagos", db.Socios.Count(x => x.Activo && x.MedioDePago == MediosDePago.PagoRed && x.migradoDelSistemaViejo == false) });
            grafica.Add(new List<Object>() { "Red Pagos/Cobrador", db.Socios.Count(x => x.Activo && x.MedioDePago == MediosDePago.PagoRed && x.migradoDelSistemaViejo == true) });
            grafica.Add(new List<Object>() { "Visa", db.Socios.Count(x => x.Activo && x.MedioDePago == MediosDePago.Visa) });
            grafica.Add(new List<Object>() { "Oca", db.Socios.Count(x => x.Activo && x.MedioDePago == MediosDePago.OCA) });
            return grafica;
        }

        /// <summary>
        /// Counts debtors, not amounts: each active socio with nonzero Deuda falls in one bucket by
        /// the age of their oldest pending receipt.
        /// </summary>
        public List<List<Object>> GetGraphDataDeudaSocios()
        {
            // Loads every active socio into memory so Deuda() can be evaluated per socio.
            var sociosActivos = db.Socios.Where(x => x.Activo == true).ToList().Where(x => x.Deuda() != 0).ToList();
            int deuda1_30 = 0;
            int deuda31_90 = 0;
            int deuda91_180 = 0;
            int deuda181_360 = 0;
            int deudaMasDe360 = 0;
            foreach (var socio in sociosActivos)
            {
                // First throws if a socio with nonzero Deuda has no Pendiente receipt, so the two
                // must agree.
                var fecha = socio.Recibos.Where(x => x.Estado == EstadoRecibo.Pendiente).OrderBy(x => x.FechaGenerado).First().FechaGenerado;
                var date30Dias = DateTime.Now.AddDays(-30);
                var date90Dias = DateTime.Now.AddDays(-90);
                var date180Dias = DateTime.Now.AddDays(-180);
                var date360Dias = DateTime.Now.AddDays(-360);

                // Boundaries are strict: a receipt generated 45 days ago fails the 30-day test and
                // passes the 90-day one, landing in deuda31_90; one exactly 30 days old also falls
                // to the next bucket.
                if (fecha > date30Dias)
                {
                    deuda1_30++;
                }
                else if (fecha > date90Dias)
                {
                    deuda31_90++;
                }
                else if (fecha > date180Dias)
                {
                    deuda91_180++;
                }
                else if (fecha > date360Dias)
                {
                    deuda181_360++;
                }
                else
                {
                    deudaMasDe360++;
                }
            }
            var grafica = new List<List<Object>>() {
                new List<Object>(){ "Franja", "Socios" },
                new List<Object>(){ "0 a 30 días", deuda1_30 },
                new List<Object>(){ "30 a  90 días", deuda31_90},
                new List<Object>(){ "90 a 180 días", deuda91_180 },
                new List<Object>(){ "180 a 360 días", deuda181_360},
                new List<Object>(){ "más de 360 días", deudaMasDe360}};


            return grafica;
        }
        /// <summary>
        /// Sums amounts of pending receipts by each receipt's own age. The five ranges are
        /// contiguous, each upper bound inclusive and lower bound exclusive, so every pending
        /// receipt is counted exactly once.
        /// </summary>
        public List<List<Object>> GetGraphDataDeuda()
        {
            // Not executed here; each Where below sends its own query with a different date range.
            var recibos = db.Reciboes.Where(x => x.Estado == EstadoRecibo.Pendiente);
            var date30Dias = DateTime.Now.AddDays(-30);
            var date90Dias = DateTime.Now.AddDays(-90);
            var date180Dias = DateTime.Now.AddDays(-180);
            var date360Dias = DateTime.Now.AddDays(-360);

            List<Recibo> ultimoMes = recibos.Where(x => x.FechaGenerado > date30Dias).ToList();
            double aCobrarUltimoMes = ultimoMes.Sum(x => x.Monto);

            List<Recibo> ultimoDosMes = recibos.Where(x => x.FechaGenerado > date90Dias && x.FechaGenerado <= date30Dias).ToList();
            double aCobrarUltimosDosMeses = ultimoDosMes.Sum(x => x.Monto);

            List<Recibo> ultimoTresMes = recibos.Where(x => x.FechaGenerado > date180Dias && x.FechaGenerado <= date90Dias).ToList();
            double aCobrarUltimoTresMeses = ultimoTresMes.Sum(x => x.Monto);

            List<Recibo> ultimoMasMes = recibos.Where(x => x.FechaGenerado > date360Dias && x.FechaGenerado <= date180Dias).ToList();
            double aCobrarUltimoMasMeses = ultimoMasMes.Sum(x => x.Monto);

            List<Recibo> ultimoAno = recibos.Where(x => x.FechaGenerado <= date360Dias).ToList();
            double aCobrarUltimoAno = ultimoAno.Sum(x => x.Monto);

            var grafica = new List<List<Object>>() {
                new List<Object>(){ "Franja", "Deuda total" },
                new List<Object>(){ "0 a 30 días", aCobrarUltimoMes },
                new List<Object>(){ "30 a  90 días", aCobrarUltimosDosMeses},
                new List<Object>(){ "90 a 180 días", aCobrarUltimoTresMeses },
                new List<Object>(){ "180 a 360 días", aCobrarUltimoMasMeses},
                new List<Object>(){ "más de 360 días", aCobrarUltimoAno}};
            return grafica;
        }

        /// <summary>
        /// Builds 13 rows, from twelve months back through the current month, with counts of Socios
        /// who joined in each month, split by whether they are active now.
        /// </summary>
        public List<List<Object>> GetGraphDataAltasSocios()
        {
            var grafica = new List<List<Object>>() {
                new List<Object>(){ "Altas", "Socios Activos", "Socios inactivos" },
            };
            for (int i = 12; i >= 0; i--)
            {
                int ano = DateTime.Now.Year;
                int mes = DateTime.Now.Month - i;
                // Wraps into the previous year: with the current month March and i = 5, mes is -2,
                // so ano drops by one and mes becomes 12 - 5 + 3 = 10, October.
                if (DateTime.Now.Month - i < 1)
                {
                    ano--;
                    mes = 12 - i + DateTime.Now.Month;
                }
                int sociosActivos = db.Socios.Count(x => x.Activo && x.FechaIngreso.Year == ano && x.FechaIngreso.Month == mes);
                int sociosInactivos = db.Socios.Count(x => x.Activo == false && x.FechaIngreso.Year == ano && x.FechaIngreso.Month == mes);

                var fila = new List<Object>() { GetMes(mes) + "/" + ano.ToString(), sociosActivos, sociosInactivos };
                grafica.Add(fila);
            }

            return grafica;
        }
        /// <summary>
        /// Same 13-month walk as the signups chart, summing Monto of receipts whose FechaEfectuado
        /// falls in each month.
        /// </summary>
        public List<List<Object>> GetGraphDataCobranza()
        {
            var grafica = new List<List<Object>>() {
                new List<Object>(){ "Cobranza", "$" },
            };
            for (int i = 12; i >= 0; i--)
            {
                int ano = DateTime.Now.Year;
                int mes = DateTime.Now.Month - i;
                if (DateTime.Now.Month - i < 1)
                {
                    ano--;
                    mes = 12 - i + DateTime.Now.Month;
                }
                // ToList before Sum makes a month with no payments give 0 instead of throwing.
                double cobrado = db.Reciboes.Where(x => x.FechaEfectuado.HasValue && x.FechaEfectuado.Value.Year == ano && x.FechaEfectuado.Value.Month == mes).ToList().Sum(x => x.Monto);
                var fila = new List<Object>() { GetMes(mes) + "/" + ano.ToString(), cobrado };

                grafica.Add(fila);
            }

            return grafica;
        }

        /// <summary>
        /// One row per Fecha in the last two years, ordered by day, with the number of Accesos
        /// linked to it.
        /// </summary>
        public List<List<Object>> GetGraphDataAsistencia()
        {
            var grafica = new List<List<Object>>() {
                new List<Object>(){ "Asistencia socios", "#socios" }
            };
            var date = DateTime.Now.AddYears(-2);

            List<Fecha> fechas = db.Fechas.Where(x => x.Dia > date).OrderBy(x => x.Dia).ToList();
            grafica.AddRange(fechas.Select(fecha =>
            {
                var fila = new List<Object>();
                fila.Add(fecha.Nombre);
                // Runs a separate count query for each Fecha row.
                fila.Add(db.Accesos.Count(x => x.FechaId.Equals(fecha.Id)));
                return fila;
            }));
            return grafica;
        }
        /// <summary>
        /// Turns a month number into the three-letter label used in chart row names; any value
        /// outside 1 to 12 gives an empty string.
        /// </summary>
        public string GetMes(int mes)
        {
            switch (mes)
            {
                case 1:
                    return "ENE";
                case 2:
                    return "FEB";
                case 3:
                    return "MAR";
                case 4:
                    return "ABR";
                case 5:
                    return "MAY";
                case 6:
                    return "JUN";
                case 7:
                    return "JUL";
                case 8:
                    return "AGO";
                case 9:
                    return "SET";
                case 10:
                    return "OCT";
                case 11:
                    return "NOV";
                case 12:
                    return "DIC";
                default:
                    return "";
            }
        }
    }
}
