// Stand-in for Microsoft.Reporting.WebForms (Microsoft.ReportingServices.ReportViewerControl.WebForms), not served
// here: only the LocalReport members SociosServices.ImprimirCarnet and RecibosServices.ImprimirRecibo call. It does
// not read the .rdlc layout: Render("PDF", ...) writes a plain PDF 1.4 (Helvetica) whose title is the report file
// name and which lists, for each data source, one line per row with the row's public property values joined by " | "
// (about 50 lines per page).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Text;

namespace Microsoft.Reporting.WebForms
{
    /// <summary>A named data source of a report: an IEnumerable of objects (or a DataTable).</summary>
    public sealed class ReportDataSource
    {
        public ReportDataSource()
        {
        }

        public ReportDataSource(string name)
        {
            Name = name;
        }

        public ReportDataSource(string name, object dataSourceValue)
        {
            Name = name;
            Value = dataSourceValue;
        }

        public string Name { get; set; }

        public object Value { get; set; }
    }

    public sealed class ReportDataSourceCollection : Collection<ReportDataSource>
    {
        public ReportDataSource this[string name]
        {
            get { return this.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }
    }

    public enum Severity
    {
        Warning,
        Error
    }

    /// <summary>A rendering warning (this renderer produces none).</summary>
    public sealed class Warning
    {
        public Warning(string code, string message, string objectName, string objectType, Severity severity)
        {
            Code = code;
            Message = message;
            ObjectName = objectName;
            ObjectType = objectType;
            Severity = severity;
        }

        public string Code { get; private set; }
        public string Message { get; private set; }
        public string ObjectName { get; private set; }
        public string ObjectType { get; private set; }
        public Severity Severity { get; private set; }
    }

    public class LocalReport : IDisposable
    {
        private const int LinesPerPage = 50;
        private const int MaxLineLength = 100;

        public LocalReport()
        {
            DataSources = new ReportDataSourceCollection();
        }

        /// <summary>Path of the .rdlc file; only its file name is used (as the title).</summary>
        public string ReportPath { get; set; }

        public ReportDataSourceCollection DataSources { get; private set; }

        /// <summary>Accepted for compatibility; no effect.</summary>
        public bool EnableExternalImages { get; set; }

        /// <summary>Accepted for compatibility; nothing runs in a sandbox here.</summary>
        public void SetBasePermissionsForSandboxAppDomain(PermissionSet permissions)
        {
        }

        /// <summary>Renders the data sources; only format "PDF" is supported. deviceInfo is ignored.</summary>
        public byte[] Render(string format, string deviceInfo, out string mimeType, out string encoding,
            out string fileNameExtension, out string[] streams, out Warning[] warnings)
        {
            // Unlike the real LocalReport, which also renders formats such as Excel, Word and
            // Image, this stub throws for anything but PDF, whatever the case of the format name.
            if (!string.Equals(format, "PDF", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("This LocalReport stand-in renders only PDF, not '" + format + "'.");
            mimeType = "application/pdf";
            encoding = null;
            fileNameExtension = "pdf";
            streams = new string[0];
            warnings = new Warning[0];

            var title = string.IsNullOrEmpty(ReportPath) ? "Report" : Path.GetFileName(ReportPath);
            var lines = new List<string>();
            // The real renderer matches data sources by name to the datasets in the .rdlc and
            // fails when one it needs is missing. This stub checks nothing: it prints every source
            // in collection order, each under its bracketed name, whether or not the report uses
            // it, so an unused or misnamed source still appears and a missing one goes unnoticed.
            foreach (var dataSource in DataSources)
            {
                if (lines.Count > 0)
                    lines.Add(string.Empty);
                lines.Add("[" + dataSource.Name + "]");
                foreach (var row in Rows(dataSource.Value))
                    lines.AddRange(Wrap(row));
            }
            return SimplePdf.Write(title, lines, LinesPerPage);
        }

        /// <summary>
        /// The stub holds no resources, so disposing does nothing here, whereas the real
        /// LocalReport releases its processing resources.
        /// </summary>
        public void Dispose()
        {
        }

        private static IEnumerable<string> Rows(object value)
        {
            if (value == null)
                yield break;
            var table = value as DataTable;
            if (table != null)
            {
                foreach (DataRow row in table.Rows)
                    yield return string.Join(" | ", row.ItemArray.Select(Format));
                yield break;
            }
            var view = value as DataView;
            if (view != null)
            {
                foreach (DataRowView row in view)
                    yield return string.Join(" | ", row.Row.ItemArray.Select(Format));
                yield break;
            }
            var items = value as IEnumerable;
            if (items == null || value is string)
                items = new[] { value };
            foreach (var item in items)
                yield return RowText(item);
        }

        private static string RowText(object item)
        {
            if (item == null)
                return string.Empty;
            var type = item.GetType();
            if (IsScalar(type))
                return Format(item);
            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .OrderBy(p => p.MetadataToken);
            return string.Join(" | ", properties.Select(p =>
            {
                try
                {
                    return Format(p.GetValue(item, null));
                }
                catch (Exception)
                {
                    return string.Empty;
                }
            }));
        }

        private static bool IsScalar(Type type)
        {
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
                || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan)
                || type == typeof(Guid);
        }

        private static string Format(object value)
        {
            if (value == null || value == DBNull.Value)
                return string.Empty;
            var bytes = value as byte[];
            if (bytes != null)
                return "(" + bytes.Length + " bytes)";
            if (!IsScalar(value.GetType()))
            {
                var sequence = value as IEnumerable;
                if (sequence != null)
                    return "(" + sequence.Cast<object>().Count() + " items)";
            }
            return Convert.ToString(value, CultureInfo.CurrentCulture) ?? string.Empty;
        }

        private static IEnumerable<string> Wrap(string line)
        {
            line = (line ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");
            if (line.Length <= MaxLineLength)
            {
                yield return line;
                yield break;
            }
            yield return line.Substring(0, MaxLineLength);
            for (int i = MaxLineLength; i < line.Length; i += MaxLineLength - 4)
                yield return "    " + line.Substring(i, Math.Min(MaxLineLength - 4, line.Length - i));
        }
    }

    /// <summary>Minimal PDF 1.4 writer: A4 pages of Helvetica text (WinAnsiEncoding), with a correct xref table.</summary>
    internal static class SimplePdf
    {
        private static readonly Dictionary<char, byte> WinAnsiExtras = new Dictionary<char, byte>
        {
            { '\u20AC', 0x80 }, { '\u201A', 0x82 }, { '\u0192', 0x83 }, { '\u201E', 0x84 }, { '\u2026', 0x85 },
            { '\u2020', 0x86 }, { '\u2021', 0x87 }, { '\u02C6', 0x88 }, { '\u2030', 0x89 }, { '\u0160', 0x8A },
            { '\u2039', 0x8B }, { '\u0152', 0x8C }, { '\u017D', 0x8E }, { '\u2018', 0x91 }, { '\u2019', 0x92 },
            { '\u201C', 0x93 }, { '\u201D', 0x94 }, { '\u2022', 0x95 }, { '\u2013', 0x96 }, { '\u2014', 0x97 },
            { '\u02DC', 0x98 }, { '\u2122', 0x99 }, { '\u0161', 0x9A }, { '\u203A', 0x9B }, { '\u0153', 0x9C },
            { '\u017E', 0x9E }, { '\u0178', 0x9F }
        };

        public static byte[] Write(string title, IList<string> lines, int linesPerPage)
        {
            var pages = new List<IList<string>>();
            for (int i = 0; i < lines.Count; i += linesPerPage)
                pages.Add(lines.Skip(i).Take(linesPerPage).ToList());
            if (pages.Count == 0)
                pages.Add(new List<string>());

            // Objects: 1 catalog, 2 page tree, 3 font, 4 info, then page i: 5 + 2i, its content: 6 + 2i.
            var objects = new List<string>();
            var kids = string.Join(" ", Enumerable.Range(0, pages.Count).Select(i => (5 + 2 * i) + " 0 R"));
            objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
            objects.Add("<< /Type /Pages /Kids [" + kids + "] /Count " + pages.Count + " >>");
            objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>");
            objects.Add("<< /Title (" + Escape(title) + ") /Producer (Microsoft.Reporting.WebForms stand-in) >>");
            for (int p = 0; p < pages.Count; p++)
            {
                var content = new StringBuilder();
                content.Append("BT\n/F1 14 Tf\n40 800 Td\n(")
                    .Append(Escape(pages.Count > 1 ? title + " (" + (p + 1) + "/" + pages.Count + ")" : title))
                    .Append(") Tj\n/F1 9 Tf\n14 TL\n0 -26 Td\n");
                foreach (var line in pages[p])
                    content.Append("(").Append(Escape(line)).Append(") Tj\nT*\n");
                content.Append("ET\n");
                var stream = content.ToString();
                objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents "
                    + (6 + 2 * p) + " 0 R >>");
                objects.Add("<< /Length " + stream.Length + " >>\nstream\n" + stream + "endstream");
            }

            // Every character written is ASCII (Escape turns the rest into octal escapes), so chars == bytes.
            var pdf = new StringBuilder();
            pdf.Append("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            var xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (var offset in offsets)
                pdf.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R /Info 4 0 R >>\nstartxref\n")
                .Append(xref).Append("\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        private static string Escape(string text)
        {
            var sb = new StringBuilder();
            foreach (var c in text ?? string.Empty)
            {
                int code;
                byte extra;
                if (c == '\\' || c == '(' || c == ')')
                    code = -1;
                else if (c >= 0x20 && c < 0x7F)
                    code = c;
                else if (c >= 0xA0 && c <= 0xFF)
                    code = c;
                else if (WinAnsiExtras.TryGetValue(c, out extra))
                    code = extra;
                else if (c < 0x20)
                    code = ' ';
                else
                    code = '?';

                if (code == -1)
                    sb.Append('\\').Append(c);
                else if (code < 0x7F)
                    sb.Append((char)code);
                else
                    sb.Append('\\').Append(Convert.ToString(code, 8).PadLeft(3, '0'));
            }
            return sb.ToString();
        }
    }
}
