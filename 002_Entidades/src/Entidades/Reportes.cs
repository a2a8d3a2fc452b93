/*
 * Define flat, text-only rows and option holders used by the socio reports. CarnetPdf turns a
 * Socio into the strings a membership-card PDF prints. ColumnasReporteSociosDinamico marks with
 * one flag per field which columns the dynamic socio report includes. FiltrosReporteSociosDinamico
 * holds the human-readable description of each filter shown above that report.
 */
using System;

namespace Entidades
{
    /// <summary>Fila del carné PDF de un socio (data source "CarnetDataSet").</summary>
    public class CarnetPdf
    {
        /// <summary>
        /// Expects a non-null socio, because NroSocio is read without a check. Only Categoria and
        /// Foto are guarded and fall back to "".
        /// </summary>
        public CarnetPdf(Socio socio)
        {
            NroSocio = socio.NroSocio.ToString();
            // The name comes from Socio.GetNombreCompleto, so its format follows that method.
            Nombre = socio.GetNombreCompleto();
            Documento = socio.Ci;
            Categoria = socio.Categoria != null ? socio.Categoria.Nombre : "";
            // The date is formatted in the current culture's short form, so the same date can
            // print differently on another server culture.
            FechaIngreso = socio.FechaIngreso.ToShortDateString();
            // The photo is referenced by file name only. An empty string means the socio has no
            // photo.
            Foto = socio.Foto != null ? socio.Foto.Nombre : "";
        }

        public String NroSocio { get; set; }

        public String Nombre { get; set; }

        public String Documento { get; set; }

        public String Categoria { get; set; }

        public String FechaIngreso { get; set; }

        /// <summary>Nombre del archivo de la foto del socio (en la carpeta Fotos).</summary>
        public String Foto { get; set; }
    }

    /// <summary>Columnas elegidas para el reporte dinámico de socios.</summary>
    public class ColumnasReporteSociosDinamico
    {
        /// <summary>
        /// A true flag adds the column to the dynamic report; a false flag, the default, omits it.
        /// </summary>
        public Boolean NroSocio { get; set; }
        public Boolean Activo { get; set; }
        public Boolean Nombre { get; set; }
        public Boolean SegundoNombre { get; set; }
        public Boolean Apellido { get; set; }
        public Boolean SegundoApellido { get; set; }
        public Boolean TipoDocumento { get; set; }
        public Boolean Ci { get; set; }
        public Boolean FechaNacimiento { get; set; }
        public Boolean Telefono { get; set; }
        public Boolean Celular { get; set; }
        public Boolean Email { get; set; }
        public Boolean EmailAlternativo { get; set; }
        public Boolean Pais { get; set; }
        public Boolean Departamento { get; set; }
        public Boolean Direccion { get; set; }
        public Boolean FechaIngreso { get; set; }
        public Boolean Categoria { get; set; }
        public Boolean CanalDeIngreso { get; set; }
        public Boolean CarnetImpreso { get; set; }
        public Boolean NroReferente { get; set; }
        public Boolean FormaDePago { get; set; }
        public Boolean MedioDePago { get; set; }
        /// <summary>
        /// Deuda, FechaDeuda and DiasDeuda are independent flags, so debt amount, date and age can
        /// be chosen separately.
        /// </summary>
        public Boolean Deuda { get; set; }
        public Boolean SaldoAFavor { get; set; }
        public Boolean Interior { get; set; }
        public Boolean FechaDeuda { get; set; }
        public Boolean DiasDeuda { get; set; }
    }

    /// <summary>Descripción (texto) de los filtros aplicados, que encabeza el reporte dinámico de socios.</summary>
    public class FiltrosReporteSociosDinamico
    {
        /// <summary>
        /// Each property is free text describing one applied filter. A null value simply leaves
        /// that filter's description blank.
        /// </summary>
        public String EstadoSocio { get; set; }
        public String Categoria { get; set; }
        public String Canal { get; set; }
        public String FormaDePago { get; set; }
        public String MediosDePago { get; set; }
        public String CarnetImpreso { get; set; }
        public String AntiguedadDeuda { get; set; }
        public String MontoDeuda { get; set; }
        public String Interior { get; set; }
    }
}
