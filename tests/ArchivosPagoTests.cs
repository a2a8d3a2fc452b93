/*
 * Round-trips each payment channel through RecibosServices. A test seeds socios and receipts with
 * Datos and generates the outgoing file into the per-test folder from TestDbConCarpeta. It then
 * builds the answer the issuer would send from those generated lines and hands it to the matching
 * Procesar method. Results are read back with fresh contexts through Leer and LeerSocio, so only
 * saved state counts. The Procesar methods are expected to return 0 for an accepted answer and 1
 * for a malformed one, and each paid receipt is expected to give its socio 5 points.
 */
using Entidades;
using NPOI.XSSF.UserModel;
using Servicios;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using static Tests.Datos;

namespace Tests
{
    /// <summary>
    /// Each payment file is generated, answered the way the issuer does (the layout ProcesarArchivos* reads) and
    /// processed back: the receipts get paid (or bounced) and the points are given; a wrong answer is refused.
    /// </summary>
    public class ArchivosPagoTests : TestDbConCarpeta
    {
        /// <summary>
        /// Two Visa socios, one answered with 'A' and one with 'R'. A third socio keeps the default
        /// Red Pagos medium, so its receipt checks that other media stay out of the Visa file.
        /// </summary>
        [Fact]
        public void Visa_GeneradoYRespondidoMarcaPagosYRebotes()
        {
            var paga = Socio(Activo, MediosDePago.Visa);
            var rebota = Socio(Activo, MediosDePago.Visa);
            var r1 = Recibo(paga, 500, DateTime.Now);
            var r2 = Recibo(rebota, 500, DateTime.Now);
            Recibo(Socio(Activo), 500, DateTime.Now); // Red Pagos: no va en el archivo de Visa

            byte[] f1, f2;
            // Returns true when there was something to write. The out byte arrays are not checked
            // here; only the files written to the two paths are.
            Assert.True(new RecibosServices().GenerateArchivosVisa(out f1, out f2, Ruta("VISA1.txt"), Ruta("VISA2.txt")));
            var enviadas = File.ReadAllLines(Ruta("VISA1.txt"));
            // Three lines for the two Visa receipts. The responder below treats lines starting
            // with 'T' as non-detail lines and copies them unchanged.
            Assert.Equal(3, enviadas.Length);
            Assert.Equal(2, File.ReadAllLines(Ruta("VISA2.txt")).Length);

            // The answer: each detail line without the 7-digit line counter, the response code at column 139.
            Func<string, string> responder = l =>
            {
                if (l[0] == 'T') return l;
                // The socio number is read at offset 104, for 10 characters, before the counter is
                // removed. After Remove(8, 7), everything from column 15 onwards shifts left by 7,
                // so column 139 of the answer is column 146 of the sent line.
                var nroSocio = int.Parse(l.Substring(104, 10));
                var r = l.Remove(8, 7);
                // Puts one character over position 139, so the line keeps its length.
                return r.Substring(0, 139) + (nroSocio == paga.NroSocio ? "A" : "R") + r.Substring(140);
            };
            File.WriteAllLines(Ruta("respuesta.txt"), enviadas.Select(responder), Encoding.ASCII);
            // The sent lines with the response code set must be accepted, which is shown by a
            // return of 0.
            Assert.Equal(0, new RecibosServices().ProcesarArchivosVisa(Ruta("respuesta.txt"), "test"));

            var pagado = Leer(db => db.Reciboes.Find(r1.ReciboId));
            Assert.Equal(EstadoRecibo.PAGADO, pagado.Estado);
            Assert.NotNull(pagado.FechaEfectuado);
            // Only the paying socio gets points: 5 for its one paid receipt.
            Assert.Equal(5, LeerSocio(paga.SocioID).TotalPremios());
            var rebotado = Leer(db => db.Reciboes.Find(r2.ReciboId));
            // A bounced receipt stays Pendiente and is flagged Reboto instead of being paid.
            Assert.Equal(new object[] { EstadoRecibo.Pendiente, true }, new object[] { rebotado.Estado, rebotado.Reboto });
            Assert.False(new RecibosServices().GenerateArchivosVisa(out f1, out f2, Ruta("VISA1.txt"), Ruta("VISA2.txt"))); // ni pagos ni rebotados

            // Same answer, but with 'X' as the response code on every detail line. 'X' is neither
            // 'A' nor 'R', so processing is expected to return 1.
            File.WriteAllLines(Ruta("mal.txt"), enviadas.Select(responder).Select(l => l[0] == 'T' ? l : l.Substring(0, 139) + "X" + l.Substring(140)), Encoding.ASCII);
            Assert.Equal(1, new RecibosServices().ProcesarArchivosVisa(Ruta("mal.txt"), "test"));
        }

        /// <summary>
        /// The bounced socio is also Interior, and its amount carries cents. OCA reports bounces in
        /// a separate file rather than with a code on each line.
        /// </summary>
        [Fact]
        public void Oca_GeneradoYRespondidoConRebotesMarcaPagos()
        {
            var paga = Socio(Activo, MediosDePago.OCA);
            var rebota = Socio(Activo, MediosDePago.OCA, cambios: s => s.Interior = true);
            var r1 = Recibo(paga, 500, DateTime.Now);
            var r2 = Recibo(rebota, 250.5, DateTime.Now); // con centésimos: el archivo lleva la parte entera

            byte[] archivoSocios, archivoRecibos;
            // The receipts path comes before the socios path, in the same order as the out
            // parameters. A return of 0 means success here.
            Assert.Equal(0, new RecibosServices().GenerateArchivosOCA(out archivoSocios, out archivoRecibos, Ruta("OCARecibos.prn"), Ruta("OCASocios.prn")));
            Assert.Equal(2, File.ReadAllLines(Ruta("OCASocios.prn")).Length);
            var lineas = File.ReadAllLines(Ruta("OCARecibos.prn"));
            // Every receipt line has a fixed width of 112 characters; the malformed case at the
            // end breaks exactly this.
            Assert.All(lineas, l => Assert.Equal(112, l.Length));

            // OCA answers with the same lines (.prn) plus a file with the bounced ones.
            File.WriteAllLines(Ruta("respuesta.prn"), lineas, Encoding.ASCII);
            // The first 50 characters hold the socio number, and int.Parse accepts the padding.
            // Only the bounced socio's line goes into the bounce file.
            File.WriteAllLines(Ruta("rebotes.prn"), lineas.Where(l => int.Parse(l.Substring(0, 50)) == rebota.NroSocio), Encoding.ASCII);
            var servicio = new RecibosServices();
            // CargarRebotesOCA turns the bounce file into receipt ids. ProcesarArchivosOCA then
            // marks those receipts as bounced instead of paid.
            var rebotados = servicio.CargarRebotesOCA(Ruta("rebotes.prn"), "test");
            Assert.Equal(new[] { r2.ReciboId }, rebotados);
            Assert.Equal(0, servicio.ProcesarArchivosOCA(rebotados, Ruta("respuesta.prn"), "test"));

            Assert.Equal(EstadoRecibo.PAGADO, Leer(db => db.Reciboes.Find(r1.ReciboId)).Estado);
            Assert.Equal(5, LeerSocio(paga.SocioID).TotalPremios());
            var rebotado = Leer(db => db.Reciboes.Find(r2.ReciboId));
            Assert.Equal(new object[] { EstadoRecibo.Pendiente, true }, new object[] { rebotado.Estado, rebotado.Reboto });
            // The bounced socio receives no points.
            Assert.Equal(0, LeerSocio(rebota.SocioID).TotalPremios());

            File.WriteAllLines(Ruta("mal.prn"), lineas.Select(l => l + "0"), Encoding.ASCII);
            Assert.Equal(1, new RecibosServices().ProcesarArchivosOCA(new Guid[0], Ruta("mal.prn"), "test"));
        }

        /// <summary>
        /// One socio has last month's and this month's receipts and pays both; another socio leaves
        /// its receipt unpaid.
        /// </summary>
        [Fact]
        public void RedPagos_PlanillaGeneradaYCobradaMarcaPagos()
        {
            var paga = Socio(Activo);
            var debe = Socio(Activo);
            var anterior = Recibo(paga, 500, DateTime.Now.AddMonths(-1));
            var actual = Recibo(paga, 500, DateTime.Now);
            var impago = Recibo(debe, 500, DateTime.Now);

            // Returns the xlsx bytes directly. Its cells are read as strings, including the
            // numeric ones.
            var xlsx = new RecibosServices().GenerateArchivoRedPagos();
            var enviada = new XSSFWorkbook(new MemoryStream(xlsx)).GetSheetAt(0);
            Assert.Equal(new[] { "Año", "Mes", "Secuencial", "Referencia", "Nombre", "Moneda", "Importe" }, Enumerable.Range(0, 7).Select(i => enviada.GetRow(0).GetCell(i).StringCellValue));
            // LastRowNum is zero-based, so 3 means three data rows under the header, one per
            // pending receipt.
            Assert.Equal(3, enviada.LastRowNum);

            // Red Pagos answers with the paid rows: año, mes, secuencial, documento, moneda, importe (numbers).
            Func<int, string, bool> cobrar = (fila, ci) => enviada.GetRow(fila).GetCell(3).StringCellValue == ci;
            // The answer sheet gets only the paying socio's rows, matched by comparing the
            // Referencia column (cell 3) with its Ci.
            var respuesta = new XSSFWorkbook();
            var hoja = respuesta.CreateSheet("Cobros");
            // Only row 0 acts as a header here; data rows start at 1.
            hoja.CreateRow(0).CreateCell(0).SetCellValue("Año");
            var n = 1;
            for (int i = 1; i <= enviada.LastRowNum; i++)
            {
                if (!cobrar(i, paga.Ci)) continue;
                var fila = hoja.CreateRow(n++);
                // Columns 0 to 3 keep their place, Moneda moves from 5 to 4 and Importe from 6 to
                // 5, and Nombre is dropped. Each sent string is parsed with the current culture
                // and stored as a number.
                foreach (var c in new[] { 0, 1, 2, 3, 5, 6 })
                    fila.CreateCell(c == 6 ? 5 : c == 5 ? 4 : c).SetCellValue(double.Parse(enviada.GetRow(i).GetCell(c).StringCellValue, CultureInfo.CurrentCulture));
            }
            using (var f = File.Create(Ruta("cobros.xlsx"))) respuesta.Write(f);

            Assert.Equal(0, new RecibosServices().ProcesarArchivosRedPagos(Ruta("cobros.xlsx"), "test"));
            Assert.All(new[] { anterior, actual }, r => Assert.Equal(EstadoRecibo.PAGADO, Leer(db => db.Reciboes.Find(r.ReciboId)).Estado));
            // Two paid receipts at 5 points each give 10.
            Assert.Equal(10, LeerSocio(paga.SocioID).TotalPremios());
            Assert.Equal(EstadoRecibo.Pendiente, Leer(db => db.Reciboes.Find(impago.ReciboId)).Estado);

            // Rewrites the first answer row with a document no seeded socio has. The whole file
            // must then be refused with 1.
            hoja.GetRow(1).GetCell(3).SetCellValue(12345678); // documento de nadie
            using (var f = File.Create(Ruta("mal.xlsx"))) respuesta.Write(f);
            Assert.Equal(1, new RecibosServices().ProcesarArchivosRedPagos(Ruta("mal.xlsx"), "test"));
        }
    }
}
