/*
 * Builds report files as byte arrays (mostly Excel workbooks from ExcelExporter, plus one
 * comma-separated text file) from the socios and receipts held in ApplicationDbContext. Every
 * method follows the same path: query the socios, narrow them with filters, project each one into
 * a row type, then pass the rows and a header array to an exporter. Database filters are applied
 * first on an IQueryable. Filters that depend on computed debt run afterwards in memory on the
 * loaded list. The dynamic report also records a readable label for every filter it applies and
 * sends those labels to the exporter along with the rows.
 */
using Entidades;
using Entidades.Extensions;
using Microsoft.Reporting.WebForms;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using NPOI.XWPF.UserModel;
using Servicios.ViewModels;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web;

namespace Servicios
{
    public class ReportesServices
    {
        #region Properties

        private CategoriasServices CategoriasServices { get; set; }
        private ParametrosServices ParametrosServices { get; set; }
        /// <summary>
        /// Created once per instance in the constructor, so every query made by one
        /// ReportesServices instance goes through this single context.
        /// </summary>
        private ApplicationDbContext db { get; set; }
        #endregion

        #region Constructor
        /// <summary>
        /// Each instance creates its own context and its own helper services; none of them are
        /// shared with other instances.
        /// </summary>
        public ReportesServices()
        {
            this.db = new ApplicationDbContext();
            CategoriasServices = new CategoriasServices();
            ParametrosServices = new ParametrosServices();
        }

        #endregion

        /// <summary>
        /// Exports every active socio, converted through ConvertToSocio4Excel, under the eight
        /// headers below. The header order has to match the column order that ExcelExporter
        /// produces from the Socio4Excel properties.
        /// </summary>
        public byte[] GenerateReporteSocios()
        {
            var socios = db.Socios.Where(x => x.Activo).ToList();
            var sociosExcel = new List<Socio4Excel>();
            foreach (var socio in socios)
            {
                sociosExcel.Add(socio.ConvertToSocio4Excel());
            }
            var encabezados = new[] { "Nro de Socio", "Nombre", "Apellido", "Documento", "Dirección", "Telefono", "Celular", "Mail" };
            var excel = ExcelExporter.ExcelExport("Hoja1", sociosExcel, encabezados, 30, true);
            return excel;
        }

        /// <summary>
        /// Same data source as GenerateReporteRedPagosTxt (active socios sorted by Nombre,
        /// converted to Socio4ReporteRedPagos), but written as an Excel sheet instead of text
        /// lines.
        /// </summary>
        public byte[] GenerateReporteRedPagosExcel()
        {
            var socios = db.Socios.Where(x => x.Activo).OrderBy(x => x.Nombre).ToList();
            var sociosExcel = new List<Socio4ReporteRedPagos>();
            foreach (var socio in socios)
            {
                Socio4ReporteRedPagos socio4Excel = socio.ConvertToSocio4ReporteRedPagos();
                sociosExcel.Add(socio4Excel);
            }
            // The trailing space in "NOMBRE " is part of the header text as written.
            var encabezados = new[] { "NOMBRE ", "NÚMERO CI", "DÍGITO VERIFICADOR", "NÚMERO SOCIO" };
            var excel = ExcelExporter.ExcelExport("Hoja1", sociosExcel, encabezados, 0, false);
            return excel;
        }

        public byte[] GenerateReporteSociosDinamico(AntiguedadDeuda antiguedadDeuda, MontoDeuda montoDeuda, EstadoSocio estadoSocio,
                                           Guid categoriaId, Guid canalId, FormaDePago formaDePagoFiltro, MediosDePago medioDePagoFiltro,
                                            int carnetImpresoFiltro, int interiorFiltro, ColumnasReporteSociosDinamico columnas)
        {
            // Collects the readable text for each filter choice; every branch below sets exactly
            // one of its properties.
            FiltrosReporteSociosDinamico filtros = new FiltrosReporteSociosDinamico();

            // Stays an IQueryable until the ToList call, so the filters up to that point are built
            // into the database query.
            var socios = db.Socios.AsQueryable();

            switch (estadoSocio)
            {
                case EstadoSocio.Activo:
                    socios = socios.Where(x => x.Activo);
                    filtros.EstadoSocio = "Activo";
                    break;
                case EstadoSocio.InActivo:
                    socios = socios.Where(x => !x.Activo);
                    filtros.EstadoSocio = "Inactivo";
                    break;
                default:
                    filtros.EstadoSocio = "Todos";
                    break;
            }

            // Looks up the category name for the label with First, so an id that is not in
            // Categorias throws instead of producing an empty report.
            if (categoriaId != Guid.Empty)
            {
                socios = socios.Where(x => x.CategoriaId == categoriaId);
                filtros.Categoria = db.Categorias.First(x => x.CategoriaId == categoriaId).Nombre;
            }
            else
            {
                filtros.Categoria = "Todas";
            }
            // Same pattern for the entry channel: the label comes from CanalDeIngresoes, and an
            // unknown id makes First throw.
            if (canalId != Guid.Empty)
            {
                socios = socios.Where(x => x.CanalDeIngresoId == canalId);
                filtros.Canal = db.CanalDeIngresoes.First(x => x.Id == canalId).Nombre;
            }
            else
            {
                filtros.Canal = "Todos";
            }
            if (formaDePagoFiltro != FormaDePago.Todas)
            {
                socios = socios.Where(x => x.FormaDePago == formaDePagoFiltro);
                filtros.FormaDePago = formaDePagoFiltro.ToFriendlyString();
            }
            else
            {
                filtros.FormaDePago = "Todos";
            }
            if (medioDePagoFiltro != MediosDePago.Todos)
            {
                socios = socios.Where(x => x.MedioDePago == medioDePagoFiltro);
                filtros.MediosDePago = medioDePagoFiltro.ToFriendlyString();
            }
            else
            {
                filtros.MediosDePago = "Todos";
            }
            if (carnetImpresoFiltro == 0)
            {
                socios = socios.Where(x => x.CarnetImpreso);
                filtros.CarnetImpreso = "Sí";
            }
            else if (carnetImpresoFiltro == 1)
            {
                socios = socios.Where(x => !x.CarnetImpreso);
                filtros.CarnetImpreso = "No";
            }
            else
            {
                filtros.CarnetImpreso = "Todos";
            }
            // Follows the same 0/1/other convention as the carnet filter, this time on the
            // Interior flag.
            if (interiorFiltro == 0)
            {
                socios = socios.Where(x => x.Interior);
                filtros.Interior = "Sí";
            }
            else if (interiorFiltro == 1)
            {
                socios = socios.Where(x => !x.Interior);
                filtros.Interior = "No";
            }
            else
            {
                filtros.Interior = "Todos";
            }
            // From here on the filtering runs in memory on the loaded list, because the debt
            // checks call Deuda() on each socio. The ordering by Nombre set here is kept through
            // the later Where calls.
            var sociosFiltrados = socios.OrderBy(x => x.Nombre).ToList();

            // Each band is lower-exclusive and upper-inclusive, so the bands never overlap. For
            // example, a debt of 1000 falls in De1A1000 and a debt of 1000.5 falls in De1001a3000.
            // Deuda() is called again for every comparison.
            switch (montoDeuda)
            {
                case MontoDeuda.Sin:
                    sociosFiltrados = sociosFiltrados.Where(x => x.Deuda() == 0).ToList();
                    filtros.MontoDeuda = "$0";
                    break;
                case MontoDeuda.De1A1000:
                    sociosFiltrados = sociosFiltrados.Where(x => x.Deuda() > 0 && x.Deuda() <= 1000).ToList();
                    filtros.MontoDeuda = "$1 a $1.000";
                    break;
                case MontoDeuda.De1001a3000:
                    sociosFiltrados = sociosFiltrados.Where(x => x.Deuda() > 1000 && x.Deuda() <= 3000).ToList();
                    filtros.MontoDeuda = "$1.001 a $3.000";
                    break;
                case MontoDeuda.De3001a5000:
                    sociosFiltrados = sociosFiltrados.Where(x => x.Deuda() > 3000 && x.Deuda() <= 5000).ToList();
                    filtros.MontoDeuda = "$3.001 a $5.000";
                    break;
                case MontoDeuda.Mas5000:
                    sociosFiltrados = sociosFiltrados.Where(x => x.Deuda() > 5000).ToList();
                    filtros.MontoDeuda = "Más de $5.000";
                    break;
                default:
                    filtros.MontoDeuda = "Todos";
                    break;
            }

            // The cutoffs are taken once, so every socio is compared against the same instants.
            // Each cutoff is a point in the past, so a later FechaGenerado means a newer receipt.
            DateTime date30Dias = DateTime.Now.AddDays(-30);
            DateTime date90Dias = DateTime.Now.AddDays(-90);
            DateTime date180Dias = DateTime.Now.AddDays(-180);
            DateTime date360Dias = DateTime.Now.AddDays(-360);
            DateTime date720Dias = DateTime.Now.AddDays(-720);


            // Socios with zero debt are removed first. The age of the debt is then taken from the
            // earliest FechaGenerado among that socio's Pendiente receipts. First needs at least
            // one pending receipt to exist, otherwise it throws.
            if (antiguedadDeuda != AntiguedadDeuda.Todas)
            {
                sociosFiltrados = sociosFiltrados.Where(x => x.Deuda() != 0).ToList();
                switch (antiguedadDeuda)
                {
                    // Keeps socios whose oldest pending receipt was generated after the 30-day
                    // cutoff, which means it is less than 30 days old.
                    case AntiguedadDeuda.MenosDe30Dias:
                        sociosFiltrados = sociosFiltrados.Where(s => s.Recibos.Where(x => x.Estado == EstadoRecibo.Pendiente)
                                                                              .OrderBy(x => x.FechaGenerado)
                                                                              .First()
                                                                              .FechaGenerado > date30Dias).ToList();
                        filtros.AntiguedadDeuda = "Menos de 30 días";
                        break;
                    // Example: an oldest pending receipt from 45 days ago is later than the 90-day
                    // cutoff and not later than the 30-day cutoff, so it lands here. One from
                    // exactly 30 days ago would also land here, because of the <= on the upper
                    // bound.
                    case AntiguedadDeuda.A30Dias90Dias:
                        sociosFiltrados = sociosFiltrados.Where(s => s.Recibos.Where(x => x.Estado == EstadoRecibo.Pendiente)
                                                                              .OrderBy(x => x.FechaGenerado)
                                                                              .First()
                                                                              .FechaGenerado > date90Dias
                                                                              &&
                                                                            s.Recibos.Where(x => x.Estado == EstadoRecibo.Pendiente)
                                                                              .OrderBy(x => x.FechaGenerado)
                                                                              .First()
                                                                              .FechaGenerado <= date30Dias).ToList();
                        filtros.AntiguedadDeuda = "30 a 90 días";
                        break;
                    case AntiguedadDeuda.A90Dias180Dias:
                        sociosFiltrados = sociosFiltrados.Where(s => s.Recibos.Where(x => x.Estado == EstadoRecibo.Pendiente)
                                                                              .OrderBy(x => x.FechaGenerado)
                                                                              .First()
                                                                              .FechaGenerado > date180Dias
                                                                              &&
                                                                            s.Recibos.Where(x => x.Estado == EstadoRecibo.Pendiente)
                                                                              .OrderBy(x => x.FechaGenerado)
                                                                              .First()
                                                                              .FechaGenerado <= date90Dias).ToList();
                        filtros.AntiguedadDeuda = "90 a 180 días";
                        break;
                    case AntiguedadDeuda.A180Dias360Dias:
                        sociosFiltrados = sociosFiltrados.Where(s => s.Recibos.Where(x => x.Estado == EstadoRecibo.Pendiente)
                                                                              .OrderBy(x => x.FechaGenerado)
                                                                              .First()
                                                                              .FechaGenerado > date360Dias
                                                                              &&
                                                                            s.Recibos.Where(x => x.Estado == EstadoRecibo.Pendiente)
                                                                              .OrderBy(x => x.FechaGenerado)
                                                                              .First()
                                                                              .FechaGenerado <= date180Dias).ToList();
                        filtros.AntiguedadDeuda = "180 a 360 días";
                        break;
                    case AntiguedadDeuda.A360Dias720Dias:
                        sociosFiltrados = sociosFiltrados.Where(s => s.Recibos.Where(x => x.Estado == EstadoRecibo.Pendiente)
                                                                              .OrderBy(x => x.FechaGenerado)
                                                                              .First()
                                                                              .FechaGenerado > date720Dias
                                                                              &&
                                                                            s.Recibos.Where(x => x.Estado == EstadoRecibo.Pendiente)
                                                                              .OrderBy(x => x.FechaGenerado)
                                                                              .First()
                                                                              .FechaGenerado <= date360Dias).ToList();
                        filtros.AntiguedadDeuda = "360 a 720 días";
                        break;
                    // Receipts exactly at the 720-day cutoff fall in this band, matching the <=
                    // bound that the 360–720 band uses on its lower side.
                    case AntiguedadDeuda.Mas720Dias:
                        sociosFiltrados = sociosFiltrados.Where(s => s.Recibos.Where(x => x.Estado == EstadoRecibo.Pendiente)
                                                                              .OrderBy(x => x.FechaGenerado)
                                                                              .First()
                                                                              .FechaGenerado <= date720Dias).ToList();
                        filtros.AntiguedadDeuda = "Más de 720 días";
                        break;
                }
            }
            else
            {
                filtros.AntiguedadDeuda = "Todos";
            }

            // Receives the filtered socios together with the column selection and the filter
            // labels; how they are laid out is decided by ExcelExporter.
            var excel = ExcelExporter.ExcelExportReporteSociosDinamico("Hoja1", sociosFiltrados, columnas, filtros);
            return excel;
        }

        /// <summary>
        /// Produces one line per active socio in the form Nombre,Ci,DigitoVerificador,NroSocio.
        /// Values are joined with commas and nothing is quoted.
        /// </summary>
        public byte[] GenerateReporteRedPagosTxt(string path)
        {
            var lineas = new List<string>();
            var socios = db.Socios.Where(x => x.Activo).OrderBy(x => x.Nombre).ToList();
            foreach (var socio in socios)
            {
                Socio4ReporteRedPagos socio4Excel = socio.ConvertToSocio4ReporteRedPagos();
                lineas.Add(socio4Excel.Nombre + "," + socio4Excel.Ci + "," + socio4Excel.DigitoVerificador + "," + socio4Excel.NroSocio);
            }

            // The lines are written to the given path first (replacing any existing file there)
            // and then read back, so the returned bytes are the UTF-8 file content. The file stays
            // on disk after the method returns.
            System.IO.File.WriteAllLines(path, lineas, System.Text.Encoding.UTF8);
            var txt = System.IO.File.ReadAllBytes(path);
            return txt;
        }

        /// <summary>
        /// Lists active socios that pay through a Cobrador and have at least one Pendiente receipt.
        /// The migrados argument selects either the socios migrated from the previous system or the
        /// rest, never both.
        /// </summary>
        public byte[] GenerateReporteRecibosCobrador(bool migrados)
        {
            var socios = db.Socios.Where(x => x.Activo
                                            && x.MedioDePago == MediosDePago.Cobrador
                                            && x.Recibos.Any(r => r.Estado == EstadoRecibo.Pendiente)
                                            && x.migradoDelSistemaViejo == migrados
                                            ).ToList();
            // Select is deferred, so these rows, including each Deuda() call, are built while
            // ExcelExport enumerates data.
            var data = socios.Select(x => new DataCobrador
            {
                NroSocio = x.NroSocio.ToString(),
                Nombre = x.Nombre + (string.IsNullOrWhiteSpace(x.SegundoNombre) ? "" : " " + x.SegundoNombre),
                Apellido = x.Apellido + (string.IsNullOrWhiteSpace(x.SegundoApellido) ? "" : " " + x.SegundoApellido),
                Documento = x.Ci,
                Direccion = x.Direccion,
                FormaDePago = x.FormaDePago.ToFriendlyString(),
                Deuda = x.Deuda().ToString(),
                FechaIngreso = x.FechaIngreso.ToShortDateString(),
                Nacimiento = x.FechaNacimiento.ToShortDateString(),
                Telefono = x.telefono,
                Celular = x.celular,
                Correo = x.Email,
            });

            // There are twelve headers, in the same order as the twelve DataCobrador properties
            // assigned above.
            var encabezados = new[] { "Nro", "Nombre", "Apellido", "Documento", "Dirección", "Forma de pago", "Deuda", "Fecha ingreso", "Fecha nacimiento", "Teléfono", "Celular", "Correo" };
            var excel = ExcelExporter.ExcelExport("Hoja1", data, encabezados, 0, false);
            return excel;
        }

        /// <summary>
        /// Lists, for a given year, the socios who changed to lifetime category. Past changes come
        /// from NotificacionesVitalicioNuevo; when ano is the current year, projected changes for
        /// the rest of the year are added after them.
        /// </summary>
        public byte[] GenerateReporteSociosVitalicios(int ano)
        {
            var categoriaActivo = CategoriasServices.GetActivoId();
            // ToList runs before Select so that GetNombreCompleto and the date formatting run in
            // memory. Include loads Socio in the same query so that each x.Socio is already
            // available.
            var data = db.NotificacionesVitalicioNuevo.Where(x => x.Fecha.Year == ano)
                                                       .Include(x => x.Socio)
                                                       .OrderBy(x => x.Fecha)
                                                       .ToList()
                                                       .Select(x => new SocioVMReporteVitalicios
                                                       {
                                                           Documento = x.Socio.Ci,
                                                           Fecha = x.Fecha.ToString("MM-yyyy"),
                                                           Nombre = x.Socio.GetNombreCompleto(),
                                                           NroSocio = x.Socio.NroSocio.ToString(),
                                                       })
                                                       .ToList();
            // Projections are only added for the current year; for any other year the report
            // contains only recorded notifications.
            if (ano == DateTime.Now.Year)
            {
                // The parameter is multiplied by 12, and the result is compared with
                // DuracionCategoria and passed to AddMonths, so both are handled as month counts.
                int duracionPasajeVitalicio = ParametrosServices.getParametrosPasajeCategoriaVM().TiempoMinActivoParaSerVitalicio * 12;
                data.AddRange(
                    db.Socios.Where(x => x.Activo
                                        && x.CategoriaId == categoriaActivo
                                        && (((duracionPasajeVitalicio - x.DuracionCategoria) < (12 - DateTime.Now.Month))))
                                        .OrderBy(x => x.DuracionCategoria)
                                        .ToList()
                                        .Select(x => new SocioVMReporteVitalicios
                                        {
                                            Documento = x.Ci,
                                            Fecha = DateTime.Now.AddMonths(duracionPasajeVitalicio - x.DuracionCategoria).ToString("MM-yyyy"),
                                            Nombre = x.GetNombreCompleto(),
                                            NroSocio = x.NroSocio.ToString(),
                                        }));
            }
            // There are four headers, in the order of the SocioVMReporteVitalicios properties as
            // ExcelExporter emits them. Recorded and projected rows share the same sheet.
            var encabezados = new[] { "Nro de socio", "Nombre", "Documento", "Fecha de cambio de cat." };
            var excel = ExcelExporter.ExcelExport("Hoja1", data, encabezados, 0, false);
            return excel;
        }
    }
}
