namespace Servicios.ViewModels
{
    /// <summary>
    /// All fields are already-formatted text. Fecha is not a date type.
    /// </summary>
    public class SocioVMReporteVitalicios
    {
        public string NroSocio { get; set; }
        public string Nombre { get; set; }
        public string Documento { get; set; }
        public string Fecha { get; set; }
    }
}
