/*
 * Flat set of socio fields, each held as a string, including the number, the debt and the dates;
 * any formatting or parsing happens wherever it is filled or read.
 */
namespace Servicios.ViewModels
{
    public class DataCobrador
    {
        public string NroSocio { get; set; }
        public string Nombre { get; set; }
        public string Apellido { get; set; }
        public string Documento { get; set; }
        public string Direccion { get; set; }
        public string FormaDePago { get; set; }
        public string Deuda { get; set; }
        public string FechaIngreso { get; set; }
        public string Nacimiento { get; set; }
        public string Telefono { get; set; }
        public string Celular { get; set; }
        public string Correo { get; set; }
    }
}
