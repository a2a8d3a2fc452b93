/*
 * Reads and changes club member records (Socio) through one Entity Framework context created per
 * service instance, and returns view models, select lists, status codes or message strings to
 * callers. Editing, inactivating and reactivating a member all move a member's receipts between
 * the EMITIDA and INACTIVO states, and save a backup of DuracionCategoria, so the three operations
 * must stay consistent with each other. Category age and seniority rules live in ValidarCategoria,
 * which EditAdmin calls before it applies any change. Changes are saved with SaveChanges before
 * the NLog entries are written and the rewards service is called.
 */
using Entidades;
using Entidades.exceptions;
using Microsoft.Reporting.WebForms;
using Servicios.ViewModels;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Data.Entity;

namespace Servicios
{
    public class SociosServices
    {
        /// <summary>
        /// Single context shared by every method of this instance, so tracked entities and pending
        /// changes persist between calls on the same SociosServices object.
        /// </summary>
        private ApplicationDbContext db { get; set; }
        private CategoriasServices CategoriasServices { get; set; }
        private LogServices LogServices { get; set; }
        private RewardsServices _rewardsServices { get; set; }

        /// <summary>
        /// Each collaborating service is built here with its own instance, so their contexts are
        /// separate from db.
        /// </summary>
        public SociosServices()
        {
            db = new ApplicationDbContext();
            CategoriasServices = new CategoriasServices();
            LogServices = new LogServices();
            _rewardsServices = new RewardsServices();
        }

        /// <summary>
        /// Returns a deferred query bound to db; it runs only when enumerated and needs this
        /// instance to still be alive.
        /// </summary>
        public IQueryable<Socio> GetSocios()
        {
            return db.Socios.AsQueryable();
        }

        public int Count()
        {
            return db.Socios.Count();
        }

        public IEnumerable<SelectListItem> GetCanalesAsSelectListItemList()
        {
            // ToList loads all channels first, so the SelectListItem projection and Id.ToString
            // run in memory rather than in the database query.
            return db.CanalDeIngresoes.ToList().Select(x => new SelectListItem
            {
                Selected = false,
                Text = x.Nombre,
                Value = x.Id.ToString()
            }).ToList();
        }

        public IEnumerable<SelectListItem> GetCategoriasAsSelectListItemList()
        {
            // Same in-memory projection as the channel list, using CategoriaId as the option
            // value.
            return db.Categorias.ToList().Select(x => new SelectListItem
            {
                Selected = false,
                Text = x.Nombre,
                Value = x.CategoriaId.ToString()
            }).ToList();
        }

        /// <summary>
        /// True only for a string of at least 16 characters that parses as a long and starts with
        /// one of two fixed seven-character prefixes; for example "5898920123456789" passes.
        /// </summary>
        public bool ValidarTarjetaOca(string nro)
        {
            // Checking the length first also guarantees that Substring(0, 7) below cannot run past
            // the end.
            if (nro.Length < 16)
            {
                return false;
            }
            long number = 0;
            if (long.TryParse(nro, out number))
            {
                string prefijo = nro.Substring(0, 7);
                return prefijo == "5898920" || prefijo == "5429910";
            }
            return false;
        }

        /// <summary>
        /// Accepts only strings whose every character is a digit; an empty string passes because
        /// the loop never runs, and there is no length or prefix check.
        /// </summary>
        public bool ValidarTarjetaVisa(string nro)
        {
            foreach (char ch in nro)
            {
                if (!Char.IsDigit(ch))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Saves the upload as socioId plus the original extension, creating the folder when
        /// needed, and returns the stored name, extension and content type to the caller.
        /// </summary>
        private void GuardarFoto(HttpPostedFile archivo, string folderPath, string socioId, out string nombreFisico, out string extension, out string contentType)
        {
            contentType = archivo.ContentType;
            extension = System.IO.Path.GetExtension(archivo.FileName);
            nombreFisico = socioId + extension;

            if (!Directory.Exists(folderPath))
                Directory.CreateDirectory(folderPath);

            // Path.GetFileName keeps only the final name segment, so the file lands directly
            // inside folderPath.
            string path = Path.Combine(folderPath, Path.GetFileName(nombreFisico));
            archivo.SaveAs(path);
        }

        /// <summary>
        /// Deletes the file when it exists; a failure is logged and not rethrown, so callers
        /// continue.
        /// </summary>
        private void BorrarArchivo(string fullPath)
        {
            if (System.IO.File.Exists(fullPath))
            {
                try
                {
                    System.IO.File.Delete(fullPath);
                }
                catch (Exception e)
                {
                    LogServices.Log(e);
                }
            }
        }

        public void ArchivarNotificacionVitalicio(Guid id)
        {
            // Find returns null for an unknown id, in which case the next line throws.
            NotificacionVitalicioNuevo notificacion = db.NotificacionesVitalicioNuevo.Find(id);
            notificacion.Archivada = true;
            db.SaveChanges();
        }

        /// <summary>
        /// Returns an empty string on success, or a user-facing message on a failed check or an
        /// exception; nothing is saved unless every check passes.
        /// </summary>
        public string EditAdmin(EditAdminVM model, string userName)
        {
            try
            {
                if (!FechasHelpers.ValidarFecha(model.FechaNacimiento))
                {
                    return "Fecha de nacimiento inválida";
                }

                if (!FechasHelpers.ValidarFecha(model.FechaIngreso))
                {
                    return "Fecha de ingreso inválida";
                }

                // First throws when no member matches; the outer catch turns that into "Ha
                // ocurrido un error".
                Socio socio = db.Socios.First(x => x.SocioID == model.SocioId);
                // Snapshot taken before any field changes so the log can show the before and after
                // states.
                string socioEditAntesLog = socio.ToEditAdminLog();
                int validarCategoria = ValidarCategoria(model.CategoriaId, model.FechaNacimiento, model.FechaIngreso);
                // Maps the codes of ValidarCategoria to messages; code 3 falls to the default
                // case.
                if (validarCategoria != 0)
                {
                    switch (validarCategoria)
                    {
                        case 1: { return "El socio no tiene la edad necesaria para esa categoría"; }
                        case 2: { return "El socio no ha estado el tiempo suficiente en la institución para esa categoría"; }
                        default: { return "Categoría inválida"; }
                    }
                }
                // Uniqueness is checked only when the document actually changes, comparing
                // case-insensitively; the document is stored in upper case below.
                if (socio.Ci.ToLower() != model.Documento.ToLower())
                {
                    if (db.Socios.Any(x => x.Ci.ToLower() == model.Documento.ToLower()))
                    {
                        return "El documento ingresado ya se encuentra en el sistema";
                    }
                }
                DateTime fechaProximoPago;
                try
                {
                    fechaProximoPago = FechasHelpers.GetDateTimeFromMonthYearString(model.StrFechaProximoPago);
                }
                catch (Exception)
                {
                    return Entidades.exceptions.ExceptionMessages.ResourceManager.GetString("FECHA_PROXIMO_PAGO_INVALIDA");
                }

                socio.FechaProximoPago = fechaProximoPago;
                socio.Ci = model.Documento.ToUpper();
                socio.FechaNacimiento = model.FechaNacimiento;
                socio.FechaIngreso = model.FechaIngreso;
                socio.Interior = model.Interior;
                socio.TipoDocumento = model.TipoDocumento;
                // Evaluated before CategoriaId is overwritten, so it compares the old category
                // with the requested one.
                bool EsCambioDeCategoria = CategoriasServices.CambioDeCategoria(socio.CategoriaId, model.CategoriaId);
                Categoria categoria = db.Categorias.Find(model.CategoriaId);
                // socio.Categoria still points to the old category here. Moving from a free
                // category to a paid one restarts the payment date one month from now, unless the
                // last receipt is still current.
                if (socio.Categoria.Paga == false && categoria.Paga == true)
                {
                    if (!socio.UltimoReciboEstaVigente())
                    {
                        socio.FechaProximoPago = DateTime.Now.AddMonths(1);
                    }
                }

                socio.CategoriaId = model.CategoriaId;

                // An explicit duration change wins; otherwise a category change resets the
                // duration to 0. In both cases the previous duration goes to
                // DuracionCategoriaBackup.
                if (socio.DuracionCategoria != model.DuracionCategoria)
                {
                    //la duracion de la categoria se está cambiando
                    socio.DuracionCategoriaBackup = socio.DuracionCategoria;
                    socio.DuracionCategoria = model.DuracionCategoria;
                }
                else if (EsCambioDeCategoria == true)
                {
                    //la duracion de la categoria no se está cambiando
                    //la categoria del socio cambia a otra categoria distinta a la que ya estaba
                    socio.DuracionCategoriaBackup = socio.DuracionCategoria;
                    socio.DuracionCategoria = 0;
                }

                List<Guid> categoriasValidas = CategoriasServices.GetCategoriasParaSociosInterior().ToList();
                // Runs after the new CategoriaId is set, so the allowed list is checked against
                // the requested category.
                if (model.Interior == true && !categoriasValidas.Contains(socio.CategoriaId))
                {
                    return "Solo los socio con categoría suscriptor, activo o vitalicio pueden ser socios interior";
                }

                string socioEditDespuesLog = socio.ToEditAdminLog();

                // Saved before logging, so the log entry is written only after the changes have
                // been saved.
                db.SaveChanges();

                string logMsg = "(" + userName + ") EditAdmin:" + Environment.NewLine;
                logMsg += "----------Antes----------" + Environment.NewLine + socioEditAntesLog;
                logMsg += "----------Despues----------" + Environment.NewLine + socioEditDespuesLog;
                logMsg += "---------------------------";
                LogServices.LogEditSocios(NLog.LogLevel.Info, logMsg);
                return "";
            }
            catch (Exception e)
            {
                LogServices.Log(e);
                return "Ha ocurrido un error";
            }
        }

        public SocioRecibosMasterVM GetSocioRecibosMaster(Guid id)
        {
            // The view model is built from whatever Find returns, including null for an unknown
            // id.
            var socio = db.Socios.Find(id);
            return new SocioRecibosMasterVM(socio);
        }

        /// <summary>
        /// Looks up the six special category ids and passes them to the overload below, which holds
        /// the rules.
        /// </summary>
        public int ValidarCategoria(Guid categoriaId, DateTime fechaNacimiento, DateTime fechaIngreso)
        {
            Guid cadeteId = CategoriasServices.GetCadeteId();
            Guid cadetePagoId = CategoriasServices.GetCadetePagoId();
            Guid suscriptorId = CategoriasServices.GetSuscriptorId();
            Guid activoId = CategoriasServices.GetActivoId();
            Guid vitalicioId = CategoriasServices.GetVitalicioId();
            Guid vitalicioPagoId = CategoriasServices.GetVitalicioPagoId();
            return ValidarCategoria(categoriaId, fechaNacimiento, fechaIngreso, cadeteId, cadetePagoId, suscriptorId, activoId, vitalicioId, vitalicioPagoId);
        }

        //retorna
        //0: Todo se valida
        //1: El socio no tiene la edad necesaria para esa categoria
        //2: El socio no ha estado el tiempo suficiente en la institución para esa categoria
        //3: La categoría enviada es inexistente
        public int ValidarCategoria(Guid categoriaId, DateTime fechaNacimiento, DateTime fechaIngreso,
            Guid cadeteId, Guid cadetePagoId, Guid suscriptorId, Guid activoId, Guid vitalicioId, Guid vitalicioPagoId)
        {
            // Any existing category other than the six special ones falls through every branch and
            // returns 0.
            if (!CategoriasServices.ExisteCategoria(categoriaId))
            {
                return 3;
            }
            // The age and time limits come from the first Parametros row; First throws when the
            // table is empty.
            Parametros parametros = db.Parametros.First();

            int edadCalculada = SociosHelpers.Edad(fechaNacimiento);
            // Cadete categories require an age strictly below EdadFinCadete; for example, with a
            // limit of 18 an age of 17 passes and an age of 18 returns 1.
            if (categoriaId == cadeteId || categoriaId == cadetePagoId)
            {
                if (!(edadCalculada < parametros.EdadFinCadete))
                {
                    return 1;
                }
            }
            else if (categoriaId == suscriptorId)
            {
                if (edadCalculada < parametros.EdadFinCadete)
                {
                    return 1;
                }
            }
            else if (categoriaId == activoId)
            {
                // Activo needs a minimum age, then enough months as a suscriptor.
                if (edadCalculada < parametros.EdadMinActivo)
                {
                    return 1;
                }

                DateTime cuentaAtras = fechaIngreso;
                // When CompararMesesFechas reports 1 for the date the member reached EdadFinCadete
                // against the join date, counting starts from that birthday instead of from the
                // join date.
                if (FechasHelpers.CompararMesesFechas((fechaNacimiento.AddYears(parametros.EdadFinCadete)), fechaIngreso) == 1)
                {
                    cuentaAtras = fechaNacimiento.AddYears(parametros.EdadFinCadete);
                }

                int totalMeses = FechasHelpers.MesesEntreDosFechas(cuentaAtras, DateTime.Now);
                // TiempoMinSuscriptorParaSerActivo is compared directly with a month count, so it
                // is in months.
                if (totalMeses < (parametros.TiempoMinSuscriptorParaSerActivo))
                {
                    return 2;
                }
            }
            else if (categoriaId == vitalicioId || categoriaId == vitalicioPagoId)
            {
                // Adding 1 to the age lets a member who is one year short still pass; for example,
                // with EdadMinActivo 18 and TiempoMinActivoParaSerVitalicio 10, age 26 gives 27 <
                // 28 and returns 1, while age 27 passes.
                if ((edadCalculada + 1) < parametros.EdadMinActivo + parametros.TiempoMinActivoParaSerVitalicio)
                {
                    return 1;
                }

                // The default start of active time is the join date plus the months needed to
                // become activo.
                DateTime cuentaAtras = fechaIngreso.AddMonths(parametros.TiempoMinSuscriptorParaSerActivo);

                // As in the activo branch, the start moves to the date the member reached
                // EdadMinActivo when CompararMesesFechas returns 1 for that date against the
                // default start.
                if (FechasHelpers.CompararMesesFechas((fechaNacimiento.AddYears(parametros.EdadMinActivo)),
                                                                    fechaIngreso.AddMonths(
                                                                            parametros.TiempoMinSuscriptorParaSerActivo))
                                                        == 1)
                {
                    cuentaAtras = fechaNacimiento.AddYears(parametros.EdadMinActivo);
                }
                int meses = FechasHelpers.MesesEntreDosFechas(cuentaAtras, DateTime.Now);
                // TiempoMinActivoParaSerVitalicio is in years and is converted to months here.
                if (meses < (parametros.TiempoMinActivoParaSerVitalicio * 12))
                {
                    return 2;
                }
            }
            return 0;
        }

        /// <summary>
        /// Looks up the member by document, case-insensitively, and reactivates them. Throws
        /// ReglaDeNegocioException for an unknown document, an already active member or an unknown
        /// option, and returns the member id on success.
        /// </summary>
        public Guid ReactivarSocio(string ci, int OpcionReactivacion, string userName)
        {
            Socio socio = db.Socios.FirstOrDefault(s => s.Ci.ToLower() == ci.ToLower());
            if (socio == null)
            {
                throw new ReglaDeNegocioException(CodeExceptions.NO_EXISTE_SOCIO_DOCUMENTO);
            }
            if (socio.Activo == true)
            {
                throw new ReglaDeNegocioException(CodeExceptions.SOCIO_YA_ACTIVO);
            }

            socio.Activo = true;
            if (socio.Inactividad != null)
            {
                // The Inactividad row written by DarDeBajaSocio is deleted rather than just
                // detached from the member.
                db.Entry(socio.Inactividad).State = System.Data.Entity.EntityState.Deleted;
            }

            if (OpcionReactivacion == 0) //1: MANTENIENDO ANTIGÜEDAD
            {
                //en la inactivacion no se borraron los recibos entonces ya estan generados
                socio.DuracionCategoria = socio.DuracionCategoriaBackup;
                Guid cadeteId = CategoriasServices.GetCadeteId();
                Guid cadetePagoId = CategoriasServices.GetCadetePagoId();
                // A cadete who reached EdadFinCadete while inactive comes back as suscriptor.
                if (socio.CategoriaId == cadeteId || socio.CategoriaId == cadetePagoId)
                {
                    if (SociosHelpers.Edad(socio.FechaNacimiento) >= db.Parametros.First().EdadFinCadete)
                    {
                        Guid suscriptorId = CategoriasServices.GetSuscriptorId();
                        socio.CategoriaId = suscriptorId;
                    }
                }

                // Undoes DarDeBajaSocio, which turned EMITIDA receipts into INACTIVO.
                IEnumerable<Recibo> recibos = socio.Recibos.Where(x => x.Estado == EstadoRecibo.INACTIVO);

                foreach (Recibo recibo in recibos)
                {
                    recibo.Estado = EstadoRecibo.EMITIDA;
                }

                // Receipts that are out of date move the next payment date to one month from now.
                if (!socio.UltimoReciboEstaVigente())
                {
                    socio.FechaProximoPago = DateTime.Now.AddMonths(1);
                }

                db.SaveChanges();

                string logMsg = socio.ToOneLineString() + " - REACTIVADO MANTENIENDO ANTIGUEDAD (" + userName + ")";
                LogServices.LogReactivacionSocios(NLog.LogLevel.Info, logMsg);
            }
            else if (OpcionReactivacion == 1) //2: PERDIENDO ANTIGÜEDAD, REINSCRIPCION
            {
                //borrar recibos generados
                db.Reciboes.RemoveRange(db.Reciboes.Where(c => c.SocioId == socio.SocioID));
                socio.FechaIngreso = DateTime.Now;
                // The replacement category comes from CategoriasServices, based on the current
                // category.
                Guid categoriaId = CategoriasServices.GetCategoriaReinscripcion(socio.CategoriaId);
                socio.CategoriaId = categoriaId;
                socio.FechaProximoPago = DateTime.Now.AddMonths(1);
                // The current duration is kept as a backup, matching what EditAdmin and
                // DarDeBajaSocio do.
                socio.DuracionCategoriaBackup = socio.DuracionCategoria;
                socio.DuracionCategoria = 0;
                db.SaveChanges();

                string logMsg = socio.ToOneLineString() + " - REACTIVADO PERDIENDO ANTIGUEDAD (" + userName + ")";
                LogServices.LogReactivacionSocios(NLog.LogLevel.Info, logMsg);
            }
            else
            {
                throw new ReglaDeNegocioException(CodeExceptions.OPCION_INVALIDA);
            }
            return socio.SocioID;
        }

        /// <summary>
        /// Returns 0 on success and 1 when the member is missing or any step throws.
        /// </summary>
        public int DarDeBajaSocio(BajaSocioVM entity, string userName)
        {
            try
            {
                var socio = db.Socios.Find(entity.Id);
                if (socio == null)
                {
                    return 1;
                }
                socio.Activo = false;
                Inactividad nuevaInactividad = new Inactividad()
                {
                    Motivo = entity.motivo,
                    FechaInactivado = DateTime.Now
                };
                socio.Inactividad = nuevaInactividad;
                // Marks the whole member as modified so the new Inactividad and the state change
                // are saved together.
                db.Entry(socio).State = System.Data.Entity.EntityState.Modified;

                // Only receipts that are EMITIDA are parked as INACTIVO; ReactivarSocio with
                // option 0 turns them back.
                IEnumerable<Recibo> recibos = socio.Recibos.Where(x => x.Estado == EstadoRecibo.EMITIDA);
                foreach (Recibo recibo in recibos)
                {
                    recibo.Estado = EstadoRecibo.INACTIVO;
                }
                // Duration goes to the backup and is zeroed, mirroring the restore in
                // ReactivarSocio.
                socio.DuracionCategoriaBackup = socio.DuracionCategoria;
                socio.DuracionCategoria = 0;
                db.SaveChanges();

                string logMsg = socio.ToOneLineString() + " - INACTIVADO (" + userName + ")";
                LogServices.LogReactivacionSocios(NLog.LogLevel.Info, logMsg);

                // Runs after SaveChanges, so an exception here is logged and returns 1 while the
                // inactivation stays saved.
                _rewardsServices.InactivarSocio(socio, userName);
                return 0;
            }
            catch (Exception e)
            {
                LogServices.Log(e);
                return 1;
            }
        }

        public Guid GetSocioId(string ci)
        {
            // Case-insensitive match; First throws when no member has that document.
            return db.Socios.First(s => s.Ci.ToLower() == ci.ToLower()).SocioID;
        }

        public EditSocioVM GetSocioEdit(Guid id)
        {
            var socio = db.Socios.Find(id);
            // Category type and the paid flag of the current category are passed to the view model
            // together with the member.
            var tipoCategoria = CategoriasServices.TipoCategoria(socio.CategoriaId);
            return new EditSocioVM(socio, tipoCategoria, socio.Categoria.Paga);
        }

        public Socio Find(Guid id)
        {
            return db.Socios.Find(id);
        }

        public bool ExisteCiEnSistema(string ci)
        {
            // Matches either the document as typed or the same document without leading zeros; for
            // example, "01234567" checks both "01234567" and "1234567".
            string ciNormalizado = ci.TrimStart('0');
            return db.Socios.Any(x => x.Ci.ToLower() == ciNormalizado.ToLower() || x.Ci.ToLower() == ci.ToLower());
        }

        /// <summary>
        /// Returns -1 for an unknown member, otherwise the number of receipts that the new balance
        /// paid.
        /// </summary>
        public int EditarSaldoSocio(SaldoSocioVM model, string userName)
        {
            Socio socio = db.Socios.FirstOrDefault(x => x.SocioID == model.SocioId);
            if (socio != null)
            {
                // The message is built before the assignment so it records the old balance next to
                // the new one.
                string logMsgPlain = socio.ToOneLineString() + " - EDITADO DE SALDO: " + socio.SaldoSocio.ToString() + " -> " + model.Saldo.ToString() + " (" + userName + ")";
                socio.SaldoSocio = model.Saldo;
                List<Recibo> pagados;
                // The member entity settles outstanding receipts from the balance and returns the
                // list it paid, which drives the logging below.
                int cantRecibosPagados = socio.PagarFacturasConSaldoAFavor(userName, out pagados);
                db.SaveChanges();
                LogServices.LogEditSocios(NLog.LogLevel.Info, logMsgPlain);
                // Each paid receipt is logged and sent to the rewards service only after the save
                // succeeded.
                foreach (var pagado in pagados)
                {
                    string logMsgReciboPlain = pagado.ToOneLineString() + " - RECIBO PAGADO CON SALDO A FAVOR (" + userName + ")";
                    LogServices.LogRecibos(NLog.LogLevel.Info, logMsgReciboPlain);
                    _rewardsServices.CrearPagoCuota(pagado, userName);
                }
                return cantRecibosPagados;
            }
            return -1;
        }

        /// <summary>
        /// Replaces any existing comment text; Find returns null for an unknown id, in which case
        /// the assignment throws.
        /// </summary>
        public void GuardarComentario(Guid socioId, string comentario)
        {
            Socio socio = db.Socios.Find(socioId);
            socio.Comentarios = comentario;
            db.SaveChanges();
        }

        /// <summary>
        /// Rebuilds every EMITIDA or INACTIVO receipt as the receipt subtype that matches the
        /// member's current payment method, copying its data, and removes the originals. Paid
        /// receipts stay as they are.
        /// </summary>
        public void ActualizarRecibos(Guid id)
        {
            List<Recibo> recibosParaBorrar = new List<Recibo>();
            // Include loads the receipts together with the member, so the filter below works on
            // loaded data.
            Socio socio = db.Socios.Include(x => x.Recibos).First(x => x.SocioID == id);
            IEnumerable<Recibo> recibosEmitidos = socio.Recibos.Where(x => ((x.Estado == EstadoRecibo.EMITIDA) || (x.Estado == EstadoRecibo.INACTIVO)));
            // ToList takes a copy because the loop adds to socio.Recibos, and enumerating a
            // collection while it changes would throw.
            foreach (Recibo recibo in recibosEmitidos.ToList())
            {
                Recibo nuevoRecibo = null;
                switch (socio.MedioDePago)
                {
                    case MediosDePago.RedPagos:
                        {
                            // All four branches copy the same fields and clear Reboto; only the
                            // concrete receipt type differs.
                            nuevoRecibo = new RedPagos()
                            {
                                Reboto = false,
                                NroRecibo = recibo.NroRecibo,
                                Estado = recibo.Estado,
                                Monto = recibo.Monto,
                                FechaGenerado = recibo.FechaGenerado,
                                Ano = recibo.Ano,
                                Mes = recibo.Mes,
                                SocioId = socio.SocioID,
                                FormaDePago = recibo.FormaDePago
                            }; break;
                        };
                    case MediosDePago.OCA:
                        {
                            nuevoRecibo = new OCA()
                            {
                                Reboto = false,
                                NroRecibo = recibo.NroRecibo,
                                Estado = recibo.Estado,
                                Monto = recibo.Monto,
                                FechaGenerado = recibo.FechaGenerado,
                                Ano = recibo.Ano,
                                Mes = recibo.Mes,
                                SocioId = socio.SocioID,
                                FormaDePago = recibo.FormaDePago
                            }; break;
                        };
                    case MediosDePago.Visa:
                        {
                            nuevoRecibo = new Visa()
                            {
                                Reboto = false,
                                NroRecibo = recibo.NroRecibo,
                                Estado = recibo.Estado,
                                Monto = recibo.Monto,
                                FechaGenerado = recibo.FechaGenerado,
                                Ano = recibo.Ano,
                                Mes = recibo.Mes,
                                SocioId = socio.SocioID,
                                FormaDePago = recibo.FormaDePago
                            }; break;
                        };
                    default:
                        {
                            nuevoRecibo = new Default()
                            {
                                Reboto = false,
                                NroRecibo = recibo.NroRecibo,
                                Estado = recibo.Estado,
                                Monto = recibo.Monto,
                                FechaGenerado = recibo.FechaGenerado,
                                Ano = recibo.Ano,
                                Mes = recibo.Mes,
                                SocioId = socio.SocioID,
                                FormaDePago = recibo.FormaDePago
                            }; break;
                        }
                }
                socio.Recibos.Add(nuevoRecibo);
                recibosParaBorrar.Add(recibo);
            }
            // Originals are removed in the same SaveChanges that inserts their copies, so both
            // happen in one save.
            db.Reciboes.RemoveRange(recibosParaBorrar);
            db.SaveChanges();
        }

        public string CalcularFechaProximoPago(Guid socioId)
        {
            Socio socio = db.Socios.Find(socioId);
            var fecha = socio.CalcularFechaProximoPago();
            // Month without zero padding, a slash, then the year; for example, March becomes "3/"
            // followed by the year.
            return fecha.Month.ToString() + "/" + fecha.Year.ToString();
        }

        /// <summary>
        /// Renders the member card from the RDLC file at rdlcPath as PDF bytes, returning the MIME
        /// type and a download name based on the document.
        /// </summary>
        public void ImprimirCarnet(Guid socioId, string rdlcPath, out byte[] renderedBytes, out string mimeType, out string name)
        {
            LocalReport report = new LocalReport();
            report.ReportPath = rdlcPath;

            IQueryable<Socio> socios = db.Socios.Where(x => x.SocioID == socioId);
            // First throws when the id matches no member.
            Socio socio = socios.First();

            name = string.Format("Carnet - {0}", socio.Ci);

            // The report receives a list of one row built from the member.
            List<CarnetPdf> carnet = new List<CarnetPdf>()
                {
                    new CarnetPdf(socio)
                };

            System.Security.PermissionSet ps = new System.Security.PermissionSet(System.Security.Permissions.PermissionState.Unrestricted);
            report.SetBasePermissionsForSandboxAppDomain(ps);
            // The name "CarnetDataSet" has to match the dataset name defined in the RDLC file, or
            // rendering fails.
            report.DataSources.Add(new ReportDataSource("CarnetDataSet", carnet));
            // Lets the report load images referenced by path or URL, such as a member photo.
            report.EnableExternalImages = true;

            string encoding;
            string extension;
            string[] streams;
            Warning[] warnings;
            string reportType = "PDF";
            string deviceInfo =
    "<DeviceInfo>" +
    "<OutputFormat>PDF</OutputFormat>" +
    "</DeviceInfo>";
            // The using block disposes the report once Render has produced the bytes.
            using (report)
                renderedBytes = report.Render(
                    reportType,
                    deviceInfo,
                    out mimeType,
                    out encoding,
                    out extension,
                    out streams,
                    out warnings);
        }
    }
}
