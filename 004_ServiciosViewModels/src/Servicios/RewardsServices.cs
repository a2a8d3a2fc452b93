using System;
using System.Collections.Generic;
using System.Linq;
using Entidades;
using NLog;

namespace Servicios
{

    /// <summary>
    /// Manages member reward points stored as Premio rows. Crear is the single insert path: the
    /// credit and debit helpers build a template Premio and pass it in, and Crear copies its fields
    /// into a new row with its own id and timestamp, logs it with the user name, then saves. Point
    /// values come from the parameters row: quota payments divide the receipt amount by PagoCuota,
    /// match access multiplies AsistenciaPartido by the match date's multiplier, and inactivation
    /// debits the member's current total. Each helper does nothing when its amount is not positive.
    /// </summary>
    public class RewardsServices
    {
        private ApplicationDbContext db { get; set; }
        private ParametrosServices _parametrosServices { get; set; }
        private LogServices _logServices { get; set; }
        public RewardsServices()
        {
            db = new ApplicationDbContext();
            _parametrosServices = new ParametrosServices();
            _logServices = new LogServices();
        }

        public IQueryable<Socio> ObtenerListado()
        {
            // Returns an unexecuted query with each member's rewards eagerly loaded, so callers
            // can filter or page before it runs.
            return db.Socios.Include(nameof(Socio.Premios));
        }

        /// <summary>
        /// Only Descripcion, Rubro, SocioId and Valor are taken from the argument; its Id and
        /// FechaCreacion are replaced with a new Guid and the current time.
        /// </summary>
        public void Crear(Premio premio, string userName)
        {
            var premioNuevo = new Premio();
            // First throws when no member has the given id, before anything is added.
            var socio = db.Socios.First(s => s.SocioID == premio.SocioId);
            premioNuevo.FechaCreacion = DateTime.Now;
            premioNuevo.Id = Guid.NewGuid();
            premioNuevo.Descripcion = premio.Descripcion;
            premioNuevo.Rubro = premio.Rubro;
            premioNuevo.SocioId = premio.SocioId;
            premioNuevo.Socio = socio;
            premioNuevo.Valor = premio.Valor;
            db.Premios.Add(premioNuevo);
            // The log entry is written before SaveChanges, so it is recorded even if the save then
            // fails.
            string logInfo = premioNuevo.ToOneLineString() + " (" + userName + ")";
            _logServices.LogRewards(LogLevel.Info, logInfo);

            db.SaveChanges();
        }

        public void Editar(Premio premio, string userName)
        {
            // Id and creation date stay unchanged; only member, value, category and description
            // are overwritten.
            var premioEditar = db.Premios.Find(premio.Id);

            premioEditar.SocioId = premio.SocioId;
            premioEditar.Valor = premio.Valor;
            premioEditar.Rubro = premio.Rubro;
            premioEditar.Descripcion = premio.Descripcion;
            // ReSharper disable once LocalizableElement

            string logInfo = premioEditar.ToOneLineString() + " (" + userName + ")";
            _logServices.LogRewards(LogLevel.Info, logInfo);
            db.SaveChanges();
        }

        /// <summary>
        /// Removes the row without writing a rewards log entry.
        /// </summary>
        public void Borrar(Guid id)
        {
            var premioBorrar = db.Premios.Find(id);
            db.Premios.Remove(premioBorrar);
            db.SaveChanges();
        }

        public Premio Obtener(Guid id)
        {           
            return db.Premios.Find(id);
        }

        public void CrearPagoCuota(Recibo recibo, string username)
        {
            var paramCuotaMes = _parametrosServices.Get().PagoCuota;
            // The positive check skips crediting when points per quota are disabled and avoids
            // dividing by zero.
            if (paramCuotaMes > 0)
            {
                double puntos = recibo.Monto/ paramCuotaMes;
                // Midpoints round away from zero, so 2.5 becomes 3 rather than the default 2.
                int rounded = (int) Math.Round(puntos, 0, MidpointRounding.AwayFromZero);

                var agregarRewards = new Premio
                {
                    Descripcion = "Pago cuota " + GetPeriodo(recibo),
                    FechaCreacion = DateTime.Now,
                    Rubro = Rubro.Accreditation,
                    SocioId = recibo.SocioId,
                    Valor = rounded
                };
                Crear(agregarRewards, username);
            }

        }

        /// <summary>
        /// Computes the same points as CrearPagoCuota for the receipt but records them as a Debit.
        /// </summary>
        public void AnularPagoCuota(Recibo recibo, string username)
        {
            var paramCuotaMes = _parametrosServices.Get().PagoCuota;
            if (paramCuotaMes > 0)
            {
                double puntos = recibo.Monto/ paramCuotaMes;
                int rounded = (int) Math.Round(puntos, 0, MidpointRounding.AwayFromZero);

                var agregarRewards = new Premio
                {
                    Descripcion = "Anulación pago cuota (Web service)",
                    FechaCreacion = DateTime.Now,
                    Rubro = Rubro.Debit,
                    SocioId = recibo.SocioId,
                    Valor = rounded
                };
                Crear(agregarRewards, username);
            }
        }


        public void CrearAccesoPartido(Acceso acceso, string username)
        {
            var paramAsistenciaPartido = _parametrosServices.Get().AsistenciaPartido;
            if (paramAsistenciaPartido > 0)
            { 
                // For example, a parameter of 10 and a multiplier of 2 give 20 points.
                double puntos = paramAsistenciaPartido * acceso.Fecha.MultiplicadorPuntos;
                int rounded = (int) Math.Round(puntos, 0, MidpointRounding.AwayFromZero);

                var agregarRewards = new Premio
                {
                    Descripcion = "Acceso partido - " +acceso.Fecha.Nombre,
                    FechaCreacion = DateTime.Now,
                    Rubro = Rubro.Accreditation,
                    SocioId = acceso.SocioId,
                    Valor = rounded
                };
                Crear(agregarRewards,username);
            }
        }

        /// <summary>
        /// Debits the member's whole current total, so a positive balance is offset by one entry.
        /// </summary>
        public void InactivarSocio(Socio socio, string userName)
        {
            var totalASumar = socio.TotalPremios();
            if (totalASumar>0)
            {
                var agregarRewards = new Premio
                {
                    Descripcion = "Inactivación socio",
                    FechaCreacion = DateTime.Now,
                    Rubro = Rubro.Debit,
                    SocioId = socio.SocioID,
                    Valor = totalASumar
                };
                Crear(agregarRewards, userName);
            }
        }

        /// <summary>
        /// Turns the receipt's month into a three-letter Spanish abbreviation followed by "/" and
        /// the year, e.g. month 9 gives "SET/" plus the year; a month outside 1 to 12 leaves only
        /// "/" and the year.
        /// </summary>
        private string GetPeriodo(Recibo recibo)
        {
            var periodo = "";
            switch (recibo.Mes)
            {
                case 1:
                    periodo = "ENE";
                    break;
                case 2:
                    periodo = "FEB";
                    break;
                case 3:
                    periodo = "MAR";
                    break;
                case 4:
                    periodo = "ABR";
                    break;
                case 5:
                    periodo = "MAY";
                    break;
                case 6:
                    periodo = "JUN";
                    break;
                case 7:
                    periodo = "JUL";
                    break;
                case 8:
                    periodo = "AGO";
                    break;
                case 9:
                    periodo = "SET";
                    break;
                case 10:
                    periodo = "OCT";
                    break;
                case 11:
                    periodo = "NOV";
                    break;
                case 12:
                    periodo = "DIC";
                    break;
            }
            periodo = periodo +"/"+ recibo.Ano;
            return periodo;
        }
    }
}
