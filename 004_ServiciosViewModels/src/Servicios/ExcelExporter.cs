/*
 * Builds Excel workbooks in memory with EPPlus and returns each one as a byte array, with no state
 * kept between calls. The generic exporter writes a header row, taken from the given names or from
 * the first item's properties, and then one row per item. Each item is read either through
 * reflection or, for ExpandoObject items, as key/value pairs, and bools, dates and numbers are
 * turned into text. The member-report exporter writes a block of filter labels, then a header row
 * and data rows whose columns are switched on by boolean flags. Headers and values line up only
 * because both passes test the flags in the same order and share one column counter.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Web;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System.Drawing;
using Entidades;

namespace Servicios
{
    /// <summary>
    /// Every method here is static and builds its own package, so calls do not affect one another.
    /// </summary>
    public static class ExcelExporter
    {
        /// <summary>
        /// Puts every item of data on one sheet named sheetName and returns the serialized
        /// workbook. tamaño is passed to AutoFit as a minimum column width and is used only when it
        /// is above zero. usarEstilos adds a filled bold header and bordered, wrapped data cells.
        /// </summary>
        public static byte[] ExcelExport(string sheetName, IEnumerable<object> data, string[] headers, int tamaño = 0, bool usarEstilos = false)
        {
            // The package lives only in memory until GetAsByteArray serializes it at the end.
            var package = new ExcelPackage();
            var worksheet = package.Workbook.Worksheets.Add(sheetName);
            int colCount;
            // When headers are given they are written as they stand. Data values are still placed
            // by property or key order, not matched to header text, so the caller must supply
            // names in that same order.
            if (headers != null)
            {
                // EPPlus cells are 1-based, so column i shows headers[i - 1]. For example, headers
                // {"Id", "Nombre"} puts "Id" in A1 and "Nombre" in B1.
                for (int i = 1; i <= headers.Count(); i++)
                {
                    worksheet.Cells[1, i].Value = headers[i - 1];
                    if (usarEstilos)
                    {
                        worksheet.Cells[1, i].Style.Fill.PatternType = ExcelFillStyle.Solid;
                        worksheet.Cells[1, i].Style.Fill.BackgroundColor.SetColor(Color.RoyalBlue);
                        worksheet.Cells[1, i].Style.Font.Color.SetColor(Color.White);
                        worksheet.Cells[1, i].Style.Font.Bold = true;
                    }
                }
                // colCount later limits which columns the tamaño auto-fit touches.
                colCount = headers.Count();
            }
            else
            {
                // Without headers, the names come from the runtime type of the first item only. An
                // empty data sequence therefore writes no header and leaves colCount at 0.
                int i = 1;
                foreach (var propertyInfo in data.Take(1).SelectMany(x => x.GetType().GetProperties()))
                {
                    worksheet.Cells[1, i].Value = propertyInfo.Name;
                    if (usarEstilos)
                    {
                        worksheet.Cells[1, i].Style.Fill.PatternType = ExcelFillStyle.Solid;
                        worksheet.Cells[1, i].Style.Fill.BackgroundColor.SetColor(Color.RoyalBlue);
                        worksheet.Cells[1, i].Style.Font.Color.SetColor(Color.White);
                        worksheet.Cells[1, i].Style.Font.Bold = true;
                        // ShrinkToFit is set only in this branch, so supplied headers never get
                        // it.
                        worksheet.Column(i).Style.ShrinkToFit = true;
                    }
                    i++;
                }

                // The loop leaves i one past the last column written. For example, three
                // properties end with i = 4, which gives colCount = 3.
                colCount = i - 1;
            }
            // Data starts on row 2, right under the header row, and j moves down one row per item.
            int j = 2;
            foreach (var item in data)
            {
                // k restarts at column 1 for each item, so each row fills from the left.
                int k = 1;
                // ExpandoObject members are not CLR properties, so they are read through its
                // dictionary interface instead of by reflection.
                if (!(item is ExpandoObject))
                {
                    // Columns follow the order GetProperties returns. This matches the header row
                    // when headers is null and each item has the first item's type.
                    foreach (var propertyInfo in item.GetType().GetProperties())
                    {
                        var value = propertyInfo.GetValue(item, null);

                        // Every value is stored as a string, so Excel treats these cells as text,
                        // not numbers or dates. For example, true becomes "Sí".
                        if (value is bool)
                        {
                            worksheet.Cells[j, k].Value = ((bool)value) ? "Sí" : "No";
                        }
                        else if (value is DateTime)
                        {
                            // ToShortDateString follows the current culture, so the same date can
                            // come out differently on servers with other settings.
                            worksheet.Cells[j, k].Value = ((DateTime)value).ToShortDateString();
                        }
                        else if (value is double || value is decimal)
                        {
                            // F2 gives two decimals: 3.14159 becomes "3.14" and 2 becomes "2.00",
                            // using the current culture's decimal separator.
                            worksheet.Cells[j, k].Value = Convert.ToDouble(value).ToString("F2");
                        }
                        else if (value is int || value is short)
                        {
                            // Integers go through the same conversion, so 5 is shown as "5.00".
                            // Other numeric types, such as long or float, fall through to the
                            // ToString branch below.
                            worksheet.Cells[j, k].Value = Convert.ToDouble(value).ToString("F2");
                        }
                        else
                        {
                            // A null value yields an empty cell string, which keeps the following
                            // columns in place.
                            worksheet.Cells[j, k].Value = value != null ? value.ToString() : string.Empty;
                        }
                        if (usarEstilos)
                        {
                            // Styles are set cell by cell, so styling costs grow with rows times
                            // columns.
                            worksheet.Cells[j, k].Style.WrapText = true;
                            worksheet.Cells[j, k].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                        }
                        k++;
                    }
                }
                else
                {

                    // The same formatting chain is applied to the dictionary values. The column
                    // order is the order in which the expando's entries are enumerated.
                    foreach (var keyValuePair in (IDictionary<string, object>)item)
                    {
                        if (keyValuePair.Value is bool)
                        {
                            worksheet.Cells[j, k].Value = ((bool)keyValuePair.Value) ? "Sí" : "No";
                        }
                        else if (keyValuePair.Value is DateTime)
                        {
                            worksheet.Cells[j, k].Value = ((DateTime)keyValuePair.Value).ToShortDateString();
                        }
                        else if (keyValuePair.Value is double || keyValuePair.Value is decimal)
                        {
                            worksheet.Cells[j, k].Value = Convert.ToDouble(keyValuePair.Value).ToString("F2");
                        }
                        else if (keyValuePair.Value is int || keyValuePair.Value is short)
                        {
                            worksheet.Cells[j, k].Value = Convert.ToDouble(keyValuePair.Value).ToString("F2");
                        }
                        else
                        {
                            worksheet.Cells[j, k].Value = keyValuePair.Value != null ? keyValuePair.Value.ToString() : string.Empty;
                        }
                        if (usarEstilos)
                        {
                            worksheet.Cells[j, k].Style.WrapText = true;
                            worksheet.Cells[j, k].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                        }
                        k++;
                    }
                }
                // One row per item, whichever branch handled it.
                j++;
            }

            // Auto-fit covers only columns 1 to colCount. Data columns to the right of the header
            // row keep their default width. With tamaño = 10 and colCount = 3, columns A to C are
            // fitted with a minimum width of 10.
            if (tamaño > 0)
            {
                for (int column = 1; column <= colCount; column++)
                {
                    worksheet.Column(column).AutoFit(tamaño);

                }
            }
            // Serializes the whole workbook. The caller receives only bytes and never the package.
            return package.GetAsByteArray();
        }

        /// <summary>
        /// Lays out a fixed sheet. Rows 1 to 9 hold filter labels with their values in bold, row 10
        /// is left blank, row 11 holds the selected headers, and member data starts on row 12. Each
        /// filter value is written as given.
        /// </summary>
        public static byte[] ExcelExportReporteSociosDinamico(string sheetName, IEnumerable<Socio> socios, ColumnasReporteSociosDinamico columnas,FiltrosReporteSociosDinamico filtros)
        {
            var package = new ExcelPackage();
            var worksheet = package.Workbook.Worksheets.Add(sheetName);
            int colCount = 0;

            // row is the running cursor for the filter block. Each label and value pair takes one
            // row, label in column A and value in column B.
            int row = 1;
            worksheet.Cells[row, 1].Value = "Estado Socio";
            worksheet.Cells[row, 2].Value = filtros.EstadoSocio;
            worksheet.Cells[row, 2].Style.Font.Bold = true;
            row++;
            worksheet.Cells[row, 1].Value = "Categoría";
            worksheet.Cells[row, 2].Value = filtros.Categoria;
            worksheet.Cells[row, 2].Style.Font.Bold = true;
            row++;
            worksheet.Cells[row, 1].Value = "Canal de ingreso";
            worksheet.Cells[row, 2].Value = filtros.Canal;
            worksheet.Cells[row, 2].Style.Font.Bold = true;
            row++;
            worksheet.Cells[row, 1].Value = "Forma De Pago";
            worksheet.Cells[row, 2].Value = filtros.FormaDePago;
            worksheet.Cells[row, 2].Style.Font.Bold = true;
            row++;
            worksheet.Cells[row, 1].Value = "Medio De Pago";
            worksheet.Cells[row, 2].Value = filtros.MediosDePago;
            worksheet.Cells[row, 2].Style.Font.Bold = true;
            row++;
            worksheet.Cells[row, 1].Value = "Carnet Impreso";
            worksheet.Cells[row, 2].Value = filtros.CarnetImpreso;
            worksheet.Cells[row, 2].Style.Font.Bold = true;
            row++;
            worksheet.Cells[row, 1].Value = "Antiguedad deuda";
            worksheet.Cells[row, 2].Value = filtros.AntiguedadDeuda;
            worksheet.Cells[row, 2].Style.Font.Bold = true;
            row++;
            worksheet.Cells[row, 1].Value = "Monto deuda";
            worksheet.Cells[row, 2].Value = filtros.MontoDeuda;
            worksheet.Cells[row, 2].Style.Font.Bold = true;
            row++;
            worksheet.Cells[row, 1].Value = "Socio interior";
            worksheet.Cells[row, 2].Value = filtros.Interior;
            worksheet.Cells[row, 2].Style.Font.Bold = true;
            row++;
            // The second increment leaves row 10 empty between the filter block and the header row
            // at 11.
            row++;
            // i is the next free column. Each enabled flag writes at i and then advances it, so
            // switched-off columns leave no gaps. For example, with only NroSocio and Nombre on,
            // they land in columns A and B.
            int i = 1;

            // The order of these flag checks defines the column order and must match the order of
            // checks in the data loop below.
            if (columnas.NroSocio)
            {
                worksheet.Cells[row, i].Value = "Nro de socio";
                worksheet.Cells[row, i].Style.Font.Bold = true;
                worksheet.Cells[row, i].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                i++;
                colCount++;
            }
            if (columnas.Activo)
            {
                worksheet.Cells[row, i].Value = "Activo";
                worksheet.Cells[row, i].Style.Font.Bold = true;
                worksheet.Cells[row, i].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                i++;
                colCount++;
            }
            if (columnas.Nombre)
            {
                worksheet.Cells[row, i].Value = "Nombre";
                worksheet.Cells[row, i].Style.Font.Bold = true;
                worksheet.Cells[row, i].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                i++;
                colCount++;
            }
            if (columnas.SegundoNombre)
            {
                worksheet.Cells[row, i].Value = "Segundo nombre";
                worksheet.Cells[row, i].Style.Font.Bold = true;
                worksheet.Cells[row, i].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                i++;
                colCount++;
            }
            if (columnas.Apellido)
            {
                worksheet.Cells[row, i].Value = "Apellido";
                worksheet.Cells[row, i].Style.Font.Bold = true;
                worksheet.Cells[row, i].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                i++;
                colCount++;
            }
            if (columnas.SegundoApellido)
            {
                worksheet.Cells[row, i].Value = "Segundo apellido";
                worksheet.Cells[row, i].Style.Font.Bold = true;
                worksheet.Cells[row, i].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                i++;
                colCount++;
            }
            if (columnas.TipoDocumento)
            {
                worksheet.Cells[row, i].Value = "Tipo documento";
                worksheet.Cells[row, i].Style.Font.Bold = true;
                worksheet.Cells[row, i].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                i++;
                colCount++;
            }
            if (columnas.Ci)
            {
                worksheet.Cells[row, i].Value = "Documento";
                worksheet.Cells[row, i].Style.Font.Bold = true;
                worksheet.Cells[row, i].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                i++;
                colCount++;
            }
            if (columnas.FechaNacimiento)
            {
                worksheet.Cells[row, i].Value = "Fecha de nacimiento";
                worksheet.Cells[row, i].Style.Font.Bold = true;
                worksheet.Cells[row, i].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                i++;
                colCount++;
            }
            if (columnas.Telefono)
            {
                worksheet.Cells[row, i].Value = "Teléfono";
                worksheet.Cells[row, i].Style.Font.Bold = true;
                worksheet.Cells[row, i].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                i++;
                colCount++;
            }
            if (columnas.Celular)
            {
                worksheet.Cells[row, i].Value = "Celular";
                worksheet.Cells[row, i].Style.Font.Bold = true;
                worksheet.Cells[row, i].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                i++;
                colCount++;
            }
            if (columnas.Email)
            {
                worksheet.Cells[row, i].Value = "Email";
                worksheet.Cells[row, i].Style.Font.Bold = true;
                worksheet.Cells[row, i].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                i++;
                colCount++;
            }
            if (columnas.EmailAlternativo)
            {
                worksheet.Cells[row, i].Value = "Email alternativo";
                worksheet.Cells[row, i].Style.Font.Bold = true;
                worksheet.Cells[row, i].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                i++;
                colCount++;
            }
            if (columnas.Pais)
            {
                worksheet.Cells[row, i].Value = "País";
                worksheet.Cells[row, i].Style.Font.Bold = true;
                worksheet.Cells[row, i].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                i++;
                colCount++;
            }
            if (columnas.Departamento)
            {
                worksheet.Cells[row, i].Value = "Departamento";
                worksheet.Cells[row, i].Style.Font.Bold = true;
                worksheet.Cells[row, i].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                i++;
                colCount++;
            }
            if (columnas.Direccion)
            {
                worksheet.Cells[row, i].Value = "Dirección";
                worksheet.Cells[row, i].Style.Font.Bold = true;
                worksheet.Cells[row, i].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                i++;
                colCount++;
            }
            if (columnas.FechaIngreso)
            {
                worksheet.Cells[row, i].Value = "Fecha de ingreso";
                worksheet.Cells[row, i].Style.Font.Bold = true;
                worksheet.Cells[row, i].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                i++;
                colCount++;
            }
            if (columnas.Categoria)
            {
                worksheet.Cells[row, i].Value = "Categoría";
                worksheet.Cells[row, i].Style.Font.Bold = true;
                worksheet.Cells[row, i].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                i++;
                colCount++;
            }
            if (columnas.CanalDeIngreso)
            {
                worksheet.Cells[row, i].Value = "Canal de ingreso";
                worksheet.Cells[row, i].Style.Font.Bold = true;
                worksheet.Cells[row, i].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                i++;
                colCount++;
            }
            if (columnas.CarnetImpreso)
            {
                worksheet.Cells[row, i].Value = "Carnet impreso";
                worksheet.Cells[row, i].Style.Font.Bold = true;
                i++;
                colCount++;
            }
            if (columnas.NroReferente)
            {
                worksheet.Cells[row, i].Value = "Documento del socio referente";
                worksheet.Cells[row, i].Style.Font.Bold = true;
                worksheet.Cells[row, i].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                i++;
                colCount++;
            }
            if (columnas.FormaDePago)
            {
                worksheet.Cells[row, i].Value = "Forma de pago";
                worksheet.Cells[row, i].Style.Font.Bold = true;
                i++;
                colCount++;
            }
            if (columnas.MedioDePago)
            {
                worksheet.Cells[row, i].Value = "Medio de pago";
                worksheet.Cells[row, i].Style.Font.Bold = true;
                worksheet.Cells[row, i].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                i++;
                colCount++;
            }
            if (columnas.Deuda)
            {
                worksheet.Cells[row, i].Value = "Deuda";
                worksheet.Cells[row, i].Style.Font.Bold = true;
                worksheet.Cells[row, i].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                i++;
                colCount++;
            }
            if (columnas.SaldoAFavor)
            {
                worksheet.Cells[row, i].Value = "Saldo a favor";
                worksheet.Cells[row, i].Style.Font.Bold = true;
                worksheet.Cells[row, i].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                i++;
                colCount++;
            }
            if (columnas.Interior)
            {
                worksheet.Cells[row, i].Value = "Socio interior";
                worksheet.Cells[row, i].Style.Font.Bold = true;
                worksheet.Cells[row, i].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                i++;
                colCount++;
            }
            if (columnas.FechaDeuda)
            {
                worksheet.Cells[row, i].Value = "Fecha deuda";
                worksheet.Cells[row, i].Style.Font.Bold = true;
                worksheet.Cells[row, i].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                i++;
                colCount++;
            }
            if (columnas.DiasDeuda)
            {
                worksheet.Cells[row, i].Value = "Días deuda";
                worksheet.Cells[row, i].Style.Font.Bold = true;
                worksheet.Cells[row, i].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                i++;
                colCount++;
            }
            // Moves past the header row so the first member is written on the next line.
            row++;
            foreach (var socio in socios)
            {
                // i restarts at 1 for each member. The flags are tested in the same order as in
                // the header pass, so each value falls under its header. Reordering one pass
                // without the other would shift values under the wrong headings.
                i = 1;
                if (columnas.NroSocio)
                {
                    worksheet.Cells[row, i].Value = socio.NroSocio;
                    i++;
                }
                if (columnas.Activo)
                {
                    // Bools are shown as "Sí" or "No" here too, as in the generic exporter.
                    worksheet.Cells[row, i].Value = socio.Activo ? "Sí" : "No";
                    i++;
                }
                if (columnas.Nombre)
                {
                    worksheet.Cells[row, i].Value = socio.Nombre;
                    i++;
                }
                if (columnas.SegundoNombre)
                {
                    worksheet.Cells[row, i].Value = socio.SegundoNombre;
                    i++;
                }
                if (columnas.Apellido)
                {
                    worksheet.Cells[row, i].Value = socio.Apellido;
                    i++;
                }
                if (columnas.SegundoApellido)
                {
                    worksheet.Cells[row, i].Value = socio.SegundoApellido;
                    i++;
                }
                if (columnas.TipoDocumento)
                {
                    worksheet.Cells[row, i].Value = socio.TipoDocumento.ToFriendlyString();
                    i++;
                }
                if (columnas.Ci)
                {
                    worksheet.Cells[row, i].Value = socio.Ci;
                    i++;
                }
                if (columnas.FechaNacimiento)
                {
                    // Dates are written as culture-dependent short-date text, not as Excel dates.
                    worksheet.Cells[row, i].Value = socio.FechaNacimiento.ToShortDateString();
                    i++;
                }
                if (columnas.Telefono)
                {
                    worksheet.Cells[row, i].Value = socio.telefono;
                    i++;
                }
                if (columnas.Celular)
                {
                    worksheet.Cells[row, i].Value = socio.celular;
                    i++;
                }
                if (columnas.Email)
                {
                    worksheet.Cells[row, i].Value = socio.Email;
                    i++;
                }
                if (columnas.EmailAlternativo)
                {
                    worksheet.Cells[row, i].Value = socio.Email2;
                    i++;
                }
                if (columnas.Pais)
                {
                    worksheet.Cells[row, i].Value = socio.Pais;
                    i++;
                }
                if (columnas.Departamento)
                {
                    // The department is filled only when the country, compared in lower case, is
                    // "uruguay". Any other country gets an empty string, so "Uruguay" and
                    // "URUGUAY" both qualify.
                    worksheet.Cells[row, i].Value = socio.Pais.ToLower() == "uruguay" ? socio.Departamento : "";
                    i++;
                }
                if (columnas.Direccion)
                {
                    worksheet.Cells[row, i].Value = socio.Direccion;
                    i++;
                }
                if (columnas.FechaIngreso)
                {
                    worksheet.Cells[row, i].Value = socio.FechaIngreso.ToShortDateString();
                    i++;
                }
                if (columnas.Categoria)
                {
                    // Reads the category's name directly, so each exported member needs its
                    // Categoria loaded.
                    worksheet.Cells[row, i].Value = socio.Categoria.Nombre;
                    i++;
                }
                if (columnas.CanalDeIngreso)
                {
                    worksheet.Cells[row, i].Value = socio.CanalDeIngreso.Nombre;
                    i++;
                }
                if (columnas.CarnetImpreso)
                {
                    worksheet.Cells[row, i].Value = socio.CarnetImpreso ? "Sí" : "No";
                    i++;
                }
                if (columnas.NroReferente)
                {
                    // The referent's document is shown only for referred members. Others get an
                    // empty cell.
                    worksheet.Cells[row, i].Value = socio.Referido ? socio.NroReferente : "";
                    i++;
                }
                if (columnas.FormaDePago)
                {
                    worksheet.Cells[row, i].Value = socio.FormaDePago.ToFriendlyString();
                    i++;
                }
                if (columnas.MedioDePago)
                {
                    worksheet.Cells[row, i].Value = socio.MedioDePago.ToFriendlyString();
                    i++;
                }
                if (columnas.Deuda)
                {
                    // N0 gives thousands separators and no decimals, rounding the value. In an
                    // en-US culture, 1234.5 becomes "1,235".
                    worksheet.Cells[row, i].Value = socio.Deuda().ToString("N0");
                    i++;
                }
                if (columnas.SaldoAFavor)
                {
                    worksheet.Cells[row, i].Value = socio.SaldoSocio.ToString("N0");
                    i++;
                }
                if (columnas.Interior)
                {
                    worksheet.Cells[row, i].Value = socio.Interior ? "Sí" : "No";
                    i++;
                }
                if (columnas.FechaDeuda)
                {
                    // Picks the oldest pending receipt by generation date. With no pending
                    // receipts the cell shows "N/A".
                    var recibo = socio.Recibos.Where(x => x.Estado == EstadoRecibo.Pendiente).OrderBy(y => y.FechaGenerado).FirstOrDefault();
                    worksheet.Cells[row, i].Value = recibo == null ? "N/A" : recibo.FechaGenerado.ToShortDateString();
                    i++;
                }
                if (columnas.DiasDeuda)
                {
                    // Runs the same query again, so a member's oldest pending receipt drives both
                    // debt columns.
                    var recibo = socio.Recibos.Where(x => x.Estado == EstadoRecibo.Pendiente).OrderBy(y => y.FechaGenerado).FirstOrDefault();
                    if (recibo == null)
                    {
                        worksheet.Cells[row, i].Value = "N/A";
                    }
                    else
                    {
                        // TimeSpan.Days keeps only whole days, so a receipt generated 40.5 days
                        // ago counts as 40. The result is stored as a number, while the other
                        // cells hold text.
                        var dias = (DateTime.Now - recibo.FechaGenerado).Days;
                        worksheet.Cells[row, i].Value = dias;
                    }
                    i++;
                }
                // Each member takes exactly one row, whichever columns are enabled.
                row++;
            }
            // Dimension covers every used cell, including the filter block, so all columns are
            // fitted to their widest content. It is never empty, because the filter labels are
            // always written.
            worksheet.Cells[worksheet.Dimension.Address].AutoFitColumns();
            // Serializes the workbook for the caller, who gets the bytes only.
            var ret = package.GetAsByteArray();
            return ret;
        }
    }
}
