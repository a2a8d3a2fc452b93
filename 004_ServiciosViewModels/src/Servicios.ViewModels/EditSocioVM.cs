/*
 * Holds the data for editing one member (socio) and its validation rules. The second constructor
 * copies the fields of a Socio entity into it, together with two values the caller computes
 * separately: the category type and whether the member pays. The Display and Required attributes
 * supply the field labels and the error messages used by DataAnnotations validation. CalcularEdad
 * derives the current age from FechaNacimiento.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Entidades;

namespace Servicios.ViewModels
{
    public class EditSocioVM
    {
        /// <summary>
        /// Leaves every property at its default (null strings, Guid.Empty, zero, false,
        /// DateTime.MinValue), so the object must be filled by setting its properties one by one.
        /// </summary>
        public EditSocioVM()
        {

        }
        /// <summary>
        /// Requires a non-null socio whose Foto is also non-null, or the copy throws
        /// NullReferenceException. Only tipoCategoria and paga come from outside the entity.
        /// </summary>
        public EditSocioVM(Socio socio,int tipoCategoria,bool paga)
        {
            this.SocioID = socio.SocioID;
            Activo = socio.Activo;
            NroSocio = socio.NroSocio;
            CarnetImpreso = socio.CarnetImpreso;
            Nombre = socio.Nombre;
            SegundoNombre = socio.SegundoNombre;
            Apellido = socio.Apellido;
            SegundoApellido = socio.SegundoApellido;
            Ci = socio.Ci;
            FechaNacimiento = socio.FechaNacimiento;
            telefono = socio.telefono;
            celular = socio.celular;
            Email = socio.Email;
            Email2 = socio.Email2;
            Pais = socio.Pais;
            Departamento = socio.Departamento;
            Direccion = socio.Direccion;
            FechaIngreso = socio.FechaIngreso;
            CategoriaId = socio.CategoriaId;
            CanalDeIngresoId = socio.CanalDeIngresoId;
            Referido = socio.Referido;
            NroReferente = socio.NroReferente;
            FormaDePago = socio.FormaDePago;   
            // Only the photo's name is carried over, not the Foto object itself.
            NombreFoto = socio.Foto.Nombre;
            
            MedioDePago = socio.MedioDePago;
            NroTarjeta = socio.NroTarjeta;
            VtoTarjetaMes = socio.VtoTarjetaMes;
            VtoTarjetaAno = socio.VtoTarjetaAno;
            CiTitularTarjeta = socio.CiTitularTarjeta;
            TipoDocumentoTitular = socio.TipoDocumentoTitular;
            // These two values are not read from Socio, so an instance built with the empty
            // constructor has them at 0 and false until they are set.
            TipoCategoria = tipoCategoria;
            Paga = paga;
            Comentarios = socio.Comentarios;
            Interior = socio.Interior;
        }

        public Guid SocioID { get; set; }

        [Display(Name = "Nro de Socio")]
        public int NroSocio { get; set; }

        [Display(Name = "Carnet Impreso")]
        public bool CarnetImpreso { get; set; }

        [Required(ErrorMessage="El nombre es requerido"),Display(Name="Nombre")]
        public string Nombre { get; set; }

        [Display(Name="Segundo Nombre")]
        public string SegundoNombre { get; set; }

        [Required(ErrorMessage="El apellido es requerido"),Display(Name="Apellido")]
        public string Apellido { get; set; }

        [Display(Name="Segundo Apellido")]
        public string SegundoApellido { get; set; }

        [Required(ErrorMessage="El documento es requerido"),Display(Name="Documento")]
        public string Ci { get; set; }

        [Required(ErrorMessage = "La fecha de nacimiento es requerida"), Display(Name = "Fecha de nacimiento")]
        public DateTime FechaNacimiento { get; set; }
        [Display(Name = "Teléfono")]
        public string telefono { get; set; }
        [Display(Name = "Celular")]
        public string celular { get; set; }
        [Display(Name = "Email")]
        public string Email { get; set; }
        [Display(Name = "Email Alternativo")]
        public string Email2 { get; set; }

        [Display(Name = "País")]
        public string Pais { get; set; }
        [Display(Name = "Departamento")]
        public string Departamento { get; set; }
        [Required(ErrorMessage="La dirección es requerida"),Display(Name="Dirección")]
        public string Direccion { get; set; }
        [Display(Name = "Fecha de ingreso")]
        public DateTime FechaIngreso { get; set; }

        [Display(Name = "Categoría")]
        public Guid CategoriaId { get; set; }

        [Display(Name = "Canal de ingreso")]
        public Guid CanalDeIngresoId { get; set; }

        [Display(Name = "Socio Referido")]
        public bool Referido { get; set; }

        [Display(Name = "Documento del socio del referente")]
        public string NroReferente { get; set; }

        [Display(Name = "Forma de Pago")]
        public FormaDePago FormaDePago { get; set; }

        public string NombreFoto { get; set; }

        [Display(Name="Medio de Pago")]
        public MediosDePago MedioDePago { get; set; }

        [Display(Name = "Nro de tarjeta")]
        public string NroTarjeta { get; set; }

        /// <summary>
        /// Card expiry is kept as two separate integers, month and year, as copied from the entity.
        /// </summary>
        [Display(Name = "Mes")]
        public int VtoTarjetaMes { get; set; }

        [Display(Name = "Año")]
        public int VtoTarjetaAno { get; set; }

        [Display(Name = "Documento titular")]
        public string CiTitularTarjeta { get; set; }

        [Display(Name = "Tipo documento titular")]
        public TipoDocumento TipoDocumentoTitular { get; set; }

        /// <summary>
        /// Has no Display attribute and is filled only from the constructor argument or by direct
        /// assignment.
        /// </summary>
        public int TipoCategoria { get; set; }

        public bool Paga { get; set; }

        public bool Activo { get; set; }


        [Display(Name = "Socio interior")]
        public bool Interior { get; set; }
        public string Comentarios { get; set; }

        /// <summary>
        /// Calcula la edad teniendo en cuenta la fecha de nacimiento
        /// </summary>
        public int CalcularEdad()
        {
            // Uses the local clock, so the result depends on the machine's time zone and on the
            // day the method is called.
            DateTime dt = DateTime.Now;
            // Starts from the plain difference in years and corrects it below. For example, a year
            // difference of 24 with a birthday on month 6 day 15, checked on month 3 day 10,
            // becomes 23.
            int edadCalculada = dt.Year - FechaNacimiento.Year;

            // se le resta uno en caso de que aun no haya cumplido los años
            if (dt.Month < FechaNacimiento.Month || (dt.Month == FechaNacimiento.Month && dt.Day < FechaNacimiento.Day)) edadCalculada--;

          
            // Can be negative if FechaNacimiento is later than the current date.
            return edadCalculada;
        }

    }
}
