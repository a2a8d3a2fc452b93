/*
 * Reads and updates the application's parameters, which live in the first row of the Parametros
 * table. Every method loads that row with First, which throws when the table is empty. The read
 * methods wrap it in view models, either all sections together or the passenger-category section
 * alone. Each save method copies only its own section's fields from the view model onto the row
 * and saves, leaving the other fields as they were.
 */
using System.Linq;
using Entidades;
using Servicios.ViewModels;

namespace Servicios
{
    public class ParametrosServices
    {
        private ApplicationDbContext db { get; set; }

        public ParametrosServices()
        {
            db = new ApplicationDbContext();
        }

        /// <summary>
        /// Every section view model is built from the same loaded entity, so all sections reflect
        /// one read.
        /// </summary>
        public ParametrosVM getParametrosModel()
        {
            var parametrosEntity = db.Parametros.First();
            var parametrosModel = new ParametrosVM
            {
                ParametrosPasajeCategoriaVm = new ParametrosPasajeCategoriaVm(parametrosEntity),
                ParametrosSocioInteriorVm = new ParametrosSocioInteriorVm(parametrosEntity),
                ParametrosControlDeAcceso = new ParametrosSemaforoVm(parametrosEntity),
                ParametrosInactividadVm = new ParametrosInactividadVm(parametrosEntity),
                ParametrosAcreditacionPuntosVm = new ParametrosAcreditacionPuntosVm(parametrosEntity)
            };

            return parametrosModel;
        }

        public ParametrosPasajeCategoriaVm getParametrosPasajeCategoriaVM()
        {
            return new ParametrosPasajeCategoriaVm(db.Parametros.First());
        }

        /// <summary>
        /// Returns the tracked entity itself, so callers read current values such as the points
        /// settings used for rewards.
        /// </summary>
        public Parametros Get()
        {
            return db.Parametros.First();
        }

        public void SaveParametrosCategoria(ParametrosPasajeCategoriaVm model)
        {
            var parametrosEntity = db.Parametros.First();
            // Only these four fields change; the other parameters keep their stored values.
            parametrosEntity.EdadFinCadete = model.EdadFinCadete;
            parametrosEntity.EdadMinActivo = model.EdadMinActivo;
            parametrosEntity.TiempoMinActivoParaSerVitalicio = model.TiempoMinActivoParaSerVitalicio;
            parametrosEntity.TiempoMinSuscriptorParaSerActivo = model.TiempoMinSuscriptorParaSerActivo;
            db.SaveChanges();
        }

        public void SaveParametrosSocioInterior(ParametrosSocioInteriorVm model)
        {
            var parametrosEntity = db.Parametros.First();
            parametrosEntity.PorcentajeCuotaSocioInterior = model.PorcentajeCuotaSocioInterior;
            parametrosEntity.CantidadMaximaAccesosSocioInterior = model.CantidadMaximaAccesosSocioInterior;
            db.SaveChanges();
        }

        public void SaveParametrosSInactividadVm(ParametrosInactividadVm model)
        {
            var parametrosEntity = db.Parametros.First();
            // Stores whether members are inactivated and the debt days and amount used for it.
            parametrosEntity.DiasDeudaInactivar = model.DiasDeudaInactivar;
            parametrosEntity.InactivarSocios = model.InactivarSocios;
            parametrosEntity.MontoDeudaInactivar = model.MontoDeudaInactivar;

            db.SaveChanges();
        }

        public void SaveParametrosControlDeAcceso(ParametrosSemaforoVm model)
        {
            var parametrosEntity = db.Parametros.First();
            // Thresholds for the yellow and red access-control indicators.
            parametrosEntity.SemaforoAmarillo = model.SemaforoAmarillo;
            parametrosEntity.SemaforoRojo = model.SemaforoRojo;
            db.SaveChanges();

        }

        public void SaveParametrosAcreditacionPuntos(ParametrosAcreditacionPuntosVm model)
        {
            var parametrosEntity = db.Parametros.First();
            // Points settings read by the rewards service when crediting quota payments and match
            // attendance.
            parametrosEntity.PagoCuota = model.PagoCuota;
            parametrosEntity.AsistenciaPartido = model.AsistenciaPartido;
            parametrosEntity.ResultadoPencaExacto = model.ResultadoPencaExacto;
            parametrosEntity.ResultadoPenca = model.ResultadoPenca;
            db.SaveChanges();
        }
        
    }
}
