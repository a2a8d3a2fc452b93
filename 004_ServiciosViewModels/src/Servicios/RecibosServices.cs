/*
 * Manages membership fee receipts (Recibo) from start to finish. It covers manual create, edit and
 * delete, the monthly batch that bills active members, and state changes for condoned, manual and
 * web-service payments. It can also split a receipt into shorter payment periods or merge it into
 * a longer one. It builds the outgoing collection files for the three channels: fixed-width text
 * for Visa and OCA, and a spreadsheet for RedPagos. It then reads the channels' reply files back
 * to mark receipts paid or bounced. Database work goes through the instance's one
 * ApplicationDbContext, whose single Parametros row holds the last-run dates that gate the monthly
 * batch. Most changing methods save first, then write log lines, and for payments then call
 * RewardsServices, so logs and rewards follow only a successful save.
 */
using Entidades;
using Entidades.Dtos;
using Entidades.exceptions;
using Microsoft.Reporting.WebForms;
using NPOI.SS.UserModel;
using Servicios.ViewModels;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Permissions;

namespace Servicios
{
    public class RecibosServices
    {
        /// <summary>
        /// Every query and SaveChanges in this class uses this one context. Entities loaded by one
        /// call therefore stay tracked for later calls made on the same instance.
        /// </summary>
        private ApplicationDbContext db { get; set; }
        private CategoriasServices categoriasServices { get; set; }
        private LogServices LogServices { get; set; }
        private MailDeudoresServices MailDeudoresServices { get; set; }
        private SociosServices SociosServices { get; set; }
        /// <summary>
        /// Receives CrearPagoCuota for each receipt that becomes paid and AnularPagoCuota when a
        /// web-service payment is reversed. Each of these calls comes after the receipt's new state
        /// has been saved.
        /// </summary>
        private RewardsServices _rewardsServices { get; set; }

        /// <summary>
        /// Each instance builds its own context and its own helper services, so nothing is shared
        /// with other RecibosServices instances.
        /// </summary>
        public RecibosServices()
        {
            db = new ApplicationDbContext();
            categoriasServices = new CategoriasServices();
            LogServices = new LogServices();
            MailDeudoresServices = new MailDeudoresServices();
            SociosServices = new SociosServices();
            _rewardsServices = new RewardsServices();
        }

        public DescargarArchivosRecibosVM GetDescargaDeArchivoVM()
        {
            // Parametros is read as a single-row table. First throws InvalidOperationException
            // when the table is empty.
            Parametros parametros = db.Parametros.First();

            // The `is` test filters by the receipt's concrete subclass, which was fixed when it
            // was created. A Default receipt is counted in none of the three totals.
            int RecibosRedPagosPendientes = db.Reciboes.Count(x => x.Estado == EstadoRecibo.PENDIENTE && x is RedPagos);
            int RecibosOCAPendientes = db.Reciboes.Count(x => x.Estado == EstadoRecibo.PENDIENTE && x is OCA);
            int RecibosVisaPendientes = db.Reciboes.Count(x => x.Estado == EstadoRecibo.PENDIENTE && x is Visa);
            // Member totals group by each member's current MedioDePago, while the pending-receipt
            // totals group by receipt subtype. The two groupings come from different fields.
            return new DescargarArchivosRecibosVM()
            {
                UltimaFechaGeneracionArchivoRedPagos = parametros.UltimaFechaGeneracionArchivoRedPagos,
                UltimaFechaGeneracionArchivoVisa = parametros.UltimaFechaGeneracionArchivoVisa,
                UltimaFechaGeneracionArchivoOCA = parametros.UltimaFechaGeneracionArchivoOCA,
                SociosActivosRedPagos = db.Socios.Count(x => x.MedioDePago == MediosDePago.RED_PAGOS && x.Activo),
                SociosActivosOCA = db.Socios.Count(x => x.MedioDePago == MediosDePago.OCA && x.Activo),
                SociosActivosVisa = db.Socios.Count(x => x.MedioDePago == MediosDePago.VISA && x.Activo),
                RecibosRedPagosPendientes = RecibosRedPagosPendientes,
                RecibosOCAPendientes = RecibosOCAPendientes,
                RecibosVisaPendientes = RecibosVisaPendientes
            };
        }

        public Recibo GetRecibo(Guid id)
        {
            // Returns null for an unknown id, so callers have to check before using the result.
            Recibo recibo = db.Reciboes.FirstOrDefault(x => x.ReciboId == id);
            return recibo;
        }

        public ReciboDto GetReciboDto(Guid id)
        {
            // An unknown id leaves recibo null, and the FechaGenerado read on the next line then
            // throws NullReferenceException.
            Recibo recibo = GetRecibo(id);
            // Builds month/year without zero padding, so March 2024 gives "3/2024". This is the
            // string that ValidateRecibo later passes to
            // FechasHelpers.GetDateTimeFromMonthYearString. An absent payment date becomes "",
            // which ValidateRecibo reads as no date.
            string fechaGeneradoString = recibo.FechaGenerado.Month.ToString() + "/" + recibo.FechaGenerado.Year.ToString();
            string fechaEfectuadoString = recibo.FechaEfectuado == null ? "" : recibo.FechaEfectuado.Value.ToString("dd/MM/yyyy");
            ReciboDto dto = new ReciboDto
            {
                ReciboId = recibo.ReciboId,
                SocioId = recibo.SocioId,
                Estado = recibo.Estado,
                Monto = recibo.Monto,
                FechaGenerado = recibo.FechaGenerado,
                FechaEfectuado = recibo.FechaEfectuado,
                StrFechaGenerado = fechaGeneradoString,
                StrFechaEfectuado = fechaEfectuadoString,
                Ano = recibo.Ano,
                Mes = recibo.Mes,
                FormaDePago = recibo.FormaDePago,
                NroRecibo = recibo.NroRecibo,
                Reboto = recibo.Reboto,
                Medio = recibo.Medio
            };
            return dto;
        }


        /// <summary>
        /// Turns the DTO's two date strings into real dates and enforces the date-versus-state
        /// rules. Each broken rule is raised as a ReglaDeNegocioException with its own code. Both
        /// out values are only meaningful when the method returns normally. Create and Edit call it
        /// before touching the database.
        /// </summary>
        void ValidateRecibo(ReciboDto recibo, out DateTime fechaGenerado, out DateTime? fechaEfectuado)
        {
            try
            {
                // Any exception from the helper is mapped to FECHA_GENERADO_INVALIDA, so callers
                // see one business error instead of a parse error.
                fechaGenerado = FechasHelpers.GetDateTimeFromMonthYearString(recibo.StrFechaGenerado);
            }
            catch (Exception)
            {
                throw new ReglaDeNegocioException(CodeExceptions.FECHA_GENERADO_INVALIDA);
            }
            // A null, empty or whitespace payment date is accepted and means "not paid yet".
            if (String.IsNullOrWhiteSpace(recibo.StrFechaEfectuado))
            {
                fechaEfectuado = null;
            }
            else
            {
                DateTime temp;
                // TryParse uses the current culture. "05/03/2024" is therefore 5 March under a
                // day-first culture and 3 May under a month-first one.
                if (!DateTime.TryParse(recibo.StrFechaEfectuado, out temp))
                {
                    throw new ReglaDeNegocioException(CodeExceptions.FECHA_EFECTUADO_INVALIDA);
                }
                else
                {
                    fechaEfectuado = temp;
                }
            }
            // Lifted nullable comparison: this only fires when a payment date exists and falls
            // earlier than the generated date.
            if ((fechaEfectuado != null) && (fechaEfectuado < fechaGenerado))
            {
                throw new ReglaDeNegocioException(CodeExceptions.FECHA_EFECTUADO_MENOR_FECHA_GENERADO);
            }
            // Efectuado() on the DTO decides whether the chosen state counts as done. Such a state
            // with no payment date is rejected.
            if (recibo.Efectuado() && fechaEfectuado == null)
            {
                throw new ReglaDeNegocioException(CodeExceptions.ESTADO_EFECTUADO_SIN_FECHA_EFECTUADO);
            }
            //si tiene fecha efectuado pero esta pendiente borramos la fecha 
            if (!recibo.Efectuado() && (fechaEfectuado != null))
            {
                fechaEfectuado = null;
            }
        }

        /// <summary>
        /// Creates one receipt by hand. It validates the dates, checks that the state agrees with
        /// whether the member is active, and picks the subclass from the member's payment channel.
        /// It then numbers the receipt after all existing ones, saves, and logs who did it.
        /// </summary>
        public void Create(ReciboDto model, string userName)
        {
            DateTime fechaGenerado;
            DateTime? fechaEfectuado;

            ValidateRecibo(model, out fechaGenerado, out fechaEfectuado);

            // Find returns null for an unknown SocioId, and the Activo read below then throws
            // NullReferenceException.
            Socio socio = db.Socios.Find(model.SocioId);
            // PENDIENTE requires an active member and INACTIVO requires an inactive one. Other
            // states pass these checks whatever the member's status.
            if ((model.Estado == EstadoRecibo.PENDIENTE) && (!socio.Activo))
            {
                throw new ReglaDeNegocioException(CodeExceptions.ESTADO_PENDIENTE_SOCIO_INACTIVO);
            }
            if ((model.Estado == EstadoRecibo.INACTIVO) && (socio.Activo))
            {
                throw new ReglaDeNegocioException(CodeExceptions.ESTADO_INACTIVO_SOCIO_ACTIVO);
            }
            Recibo recibo;
            // The subclass comes from socio.MedioDePago, not model.Medio. Any other channel value
            // is rejected here, whereas GenerarRecibos falls back to Default in the same case.
            switch (socio.MedioDePago)
            {
                case MediosDePago.RED_PAGOS:
                    // Ano and Mes are taken from the parsed fechaGenerado rather than from
                    // model.Ano and model.Mes, so the stored period matches the generated date.
                    recibo = new RedPagos()
                    {
                        SocioId = model.SocioId,
                        Estado = model.Estado,
                        Monto = model.Monto,
                        FechaGenerado = fechaGenerado,
                        FechaEfectuado = fechaEfectuado,
                        Ano = fechaGenerado.Year,
                        Mes = fechaGenerado.Month,
                        FormaDePago = model.FormaDePago,
                        Reboto = model.Reboto
                    };
                    break;
                case MediosDePago.OCA:
                    recibo = new OCA()
                    {
                        SocioId = model.SocioId,
                        Estado = model.Estado,
                        Monto = model.Monto,
                        FechaGenerado = fechaGenerado,
                        FechaEfectuado = fechaEfectuado,
                        Ano = fechaGenerado.Year,
                        Mes = fechaGenerado.Month,
                        FormaDePago = model.FormaDePago,
                        Reboto = model.Reboto
                    };
                    break;
                case MediosDePago.VISA:
                    recibo = new Visa()
                    {
                        SocioId = model.SocioId,
                        Estado = model.Estado,
                        Monto = model.Monto,
                        FechaGenerado = fechaGenerado,
                        FechaEfectuado = fechaEfectuado,
                        Ano = fechaGenerado.Year,
                        Mes = fechaGenerado.Month,
                        FormaDePago = model.FormaDePago,
                        Reboto = model.Reboto
                    };
                    break;
                default:
                    throw new ReglaDeNegocioException(CodeExceptions.FORMA_DE_PAGO_INVALIDA);
            }
            // Numbered from the current maximum. For example, a highest NroRecibo of 100041 gives
            // 100042, and an empty table gives 100000.
            int newReciboNumber = GetNewReciboNumber();
            recibo.NroRecibo = newReciboNumber;
            db.Reciboes.Add(recibo);
            db.SaveChanges();

            //logguear
            string logMessage = recibo.ToOneLineString() + " - CREADO MASTER (" + userName + ")";
            // Logged only after SaveChanges succeeds, so a failed insert leaves no "CREADO MASTER"
            // line.
            LogServices.LogRecibos(NLog.LogLevel.Info, logMessage);
        }

        /// <summary>
        /// Overwrites the stored receipt with the DTO values after validation. The log records both
        /// the old and the new state, and the subclass of the existing receipt is kept.
        /// </summary>
        public void Edit(ReciboDto model, string userName)
        {
            DateTime fechaGenerado;
            DateTime? fechaEfectuado;

            ValidateRecibo(model, out fechaGenerado, out fechaEfectuado);

            /* loguear */
            Recibo recibo = db.Reciboes.Find(model.ReciboId);
            // Snapshot taken before any field changes, so the ANTES part of the log shows what was
            // stored.
            string oldData = recibo.ToLogString();
            recibo.ReciboId = model.ReciboId;
            recibo.SocioId = model.SocioId;
            recibo.Estado = model.Estado;
            recibo.Monto = model.Monto;
            recibo.FechaGenerado = fechaGenerado;
            recibo.FechaEfectuado = fechaEfectuado;
            // Period fields are recomputed from the validated date instead of being copied from
            // the DTO.
            recibo.Ano = fechaGenerado.Year;
            recibo.Mes = fechaGenerado.Month;
            recibo.FormaDePago = model.FormaDePago;
            recibo.Reboto = model.Reboto;

            // The message is built before saving but written after, so a save that throws logs
            // nothing.
            string logMessage = recibo.ToOneLineString() + " - EDITADO MASTER (" + userName + ") - ANTES (" + oldData + ")- DESPUÉS (" + recibo.ToLogString() + ")";

            // Marking the entry Modified makes EF write every column, not only the ones it
            // detected as changed.
            db.Entry(recibo).State = System.Data.Entity.EntityState.Modified;
            db.SaveChanges();

            LogServices.LogRecibos(NLog.LogLevel.Info, logMessage);
        }

        public void Delete(Guid id, string userName)
        {
            // An unknown id makes recibo null, and the log line below then throws before anything
            // is removed.
            Recibo recibo = db.Reciboes.Find(id);

            // The full row is captured in the DATA part, so the log alone is enough to rebuild
            // what was deleted.
            string logMessage = recibo.ToOneLineString() + " - BORRADO MASTER (" + userName + ") - DATA (" + recibo.ToLogString() + ")";


            db.Reciboes.Remove(recibo);
            db.SaveChanges();

            LogServices.LogRecibos(NLog.LogLevel.Info, logMessage);
        }

        /// <summary>
        /// Returns a deferred query over the shared context. Nothing runs until the caller
        /// enumerates it, and filters added by the caller are translated to SQL.
        /// </summary>
        public IQueryable<Recibo> GetRecibos()
        {
            return db.Reciboes.AsQueryable();
        }

        public int Count()
        {
            return db.Reciboes.Count();
        }

        /// <summary>
        /// First throws InvalidOperationException for an unknown id. The payment date becomes the
        /// current local time.
        /// </summary>
        public void CondonarRecibo(Guid id, string userName)
        {
            Recibo recibo = db.Reciboes.First(x => x.ReciboId == id);
            recibo.Estado = EstadoRecibo.CONDONADO;
            recibo.FechaEfectuado = DateTime.Now;
            db.SaveChanges();

            string logMessage = recibo.ToOneLineString() + " - RECIBO CONDONADO (" + userName + ")";

            LogServices.LogRecibos(NLog.LogLevel.Info, logMessage);
        }

        /// <summary>
        /// Only clears the bounce flag and writes no log. ValidarDesmarcarRebote reports beforehand
        /// whether the flag is set.
        /// </summary>
        public void DesmarcarRebote(Guid id)
        {
            Recibo recibo = db.Reciboes.First(x => x.ReciboId == id);
            recibo.Reboto = false;
            db.SaveChanges();
        }

        /// <summary>
        /// Order is state and date, then save, then log, then rewards. The reward is recorded only
        /// for a receipt already saved as paid.
        /// </summary>
        public void EfectuarPagoManual(Guid id, string userName)
        {
            Recibo recibo = db.Reciboes.First(x => x.ReciboId == id);
            recibo.Estado = EstadoRecibo.PAGO_MANUAL;
            recibo.FechaEfectuado = DateTime.Now;
            db.SaveChanges();

            //logguear para saber quien lo hizo manualmente
            string logMessage = recibo.ToOneLineString() + " - RECIBO PAGADO MANUALMENTE (" + userName + ")";
            LogServices.LogRecibos(NLog.LogLevel.Info, logMessage);

            _rewardsServices.CrearPagoCuota(recibo, userName);
        }

        /// <summary>
        /// Same flow as EfectuarPagoManual, but with the web-service state, which
        /// AnularPagoWebService later requires.
        /// </summary>
        public void EfectuarPagoWebServiceRedPagos(Guid id, string userName)
        {
            Recibo recibo = db.Reciboes.First(x => x.ReciboId == id);
            recibo.Estado = EstadoRecibo.PAGO_A_TRAVES_DE_WEB_SERVICE;
            recibo.FechaEfectuado = DateTime.Now;
            db.SaveChanges();

            //logguear para saber quien lo hizo
            string logMessage = recibo.ToOneLineString() + " - RECIBO PAGADO A TRAVES DE WEB SERVICE (" + userName + ")";
            LogServices.LogRecibos(NLog.LogLevel.Info, logMessage);

            _rewardsServices.CrearPagoCuota(recibo, userName);
        }

        public void AnularPagoWebService(Guid id, string userName)
        {
            Recibo recibo = db.Reciboes.First(x => x.ReciboId == id);

            // Only a receipt paid through the web service can be reversed here. Any other state
            // raises FEE_HAS_NOT_BEEN_PAID_IN_WEB_SERVICE before any change is made.
            if (recibo.Estado != EstadoRecibo.PAGO_A_TRAVES_DE_WEB_SERVICE)
            {
                throw new ReglaDeNegocioException(CodeExceptions.FEE_HAS_NOT_BEEN_PAID_IN_WEB_SERVICE);
            }
            // Returns the receipt to pending with no payment date, then undoes the reward through
            // AnularPagoCuota once saved.
            recibo.Estado = EstadoRecibo.PENDIENTE;
            recibo.FechaEfectuado = null;
            db.SaveChanges();

            //logguear para saber quien lo hizo
            string logMessage = recibo.ToOneLineString() + " - RECIBO ANULADO A TRAVES DE WEB SERVICE (" + userName + ")";
            LogServices.LogRecibos(NLog.LogLevel.Info, logMessage);

            _rewardsServices.AnularPagoCuota(recibo, userName);
        }

        /// <summary>
        /// 0 si se puede activar
        /// 1 si se tiene que eliminar el estado!
        /// 2 si se tiene que eliminar la fecha!
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public int ValidarAnulado(Guid id)
        {
            int res = 0;

            Recibo recibo = db.Reciboes.First(x => x.ReciboId == id);

            // The checked states are distinct, so at most one assignment fires. MOROSO yields 3,
            // and any state not listed keeps 0.
            if (recibo.Estado == EstadoRecibo.CONDONADO) { res = 1; }
            if ((recibo.Estado == EstadoRecibo.PAGADO) || (recibo.Estado == EstadoRecibo.PAGO_MANUAL)) { res = 2; }
            if (recibo.Estado == EstadoRecibo.MOROSO) { res = 3; }

            return res;
        }

        /// <summary>
        /// 0 se puede, 1 no tiene tilde rebote
        /// </summary>
        /// <returns></returns>
        public int ValidarDesmarcarRebote(Guid id)
        {
            int res = 0;

            Recibo recibo = db.Reciboes.First(x => x.ReciboId == id);

            // Returns 1 whenever the bounce flag is already clear, so DesmarcarRebote would have
            // nothing to undo.
            if (!recibo.Reboto) { res = 1; }

            return res;
        }

        /// <summary>
        /// 0 se puede, 1 está moroso, 2 ya está marcado con pago
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public int ValidarPago(Guid id)
        {
            int res = 0;

            Recibo recibo = db.Reciboes.First(x => x.ReciboId == id);

            // MOROSO gives 1, PAGADO or PAGO_MANUAL give 2, and every other state, including
            // CONDONADO and web-service payments, gives 0.
            if (recibo.Estado == EstadoRecibo.MOROSO) { res = 1; }
            if ((recibo.Estado == EstadoRecibo.PAGADO) || (recibo.Estado == EstadoRecibo.PAGO_MANUAL)) { res = 2; }

            return res;
        }

        /// <summary>
        /// Builds the two Visa text files. The first holds one detail line per pending receipt plus
        /// the summary line. The second holds one header line with the count and total, plus the
        /// same summary line. Both are written to the given paths and returned as bytes. It returns
        /// false with both outputs null when nothing is pending.
        /// </summary>
        public bool GenerateArchivosVisa(out byte[] f1, out byte[] f2, string path1, string path2)
        {
            // Receipts flagged as bounced are left out until DesmarcarRebote clears the flag.
            List<Recibo> recibos = db.Reciboes.Where(x => x.Estado == EstadoRecibo.PENDIENTE && x is Visa && !x.Reboto).ToList();
            if (recibos.Any())
            {
                List<String> lineasVisa1 = new List<String>();
                List<String> lineasVisa2 = new List<String>();

                string tipoDeRegistro1 = "1";
                string nroCarga = "0000001";
                string entidad = "00000000";
                string nroComercio = "0001";
                string moneda = "001";

                // yyyyMMdd from local time; for example, 5 March 2024 gives "20240305". The same
                // date goes into every line of both files.
                string strFecha = DateTime.Now.Year.ToString() + AjustarIntToSting(DateTime.Now.Month, 2) + AjustarIntToSting(DateTime.Now.Day, 2);

                string tipoDeMoneda = "0858";
                string cantCuotas = "01";
                string plan = "0090";
                string cicloDeVencAloha = "05";
                string tasaInteresDebitoAlfabetico = "000000";
                string cierreAutorizacion = "0";
                string reservado = "  ";

                string campoSuiviImportanteParaDebito = "0000000";
                string campoSuiviNoImportante = "000000000000000";

                double total = 0;
                // The detail sequence starts at 1 and is incremented after each line. After n
                // receipts it holds n+1, which the decrement below turns back into the count n.
                int lineasArchivo = 1;
                foreach (var r in recibos)
                {
                    // Fixed widths: the prefix takes 46 characters, the card number 19, the expiry
                    // 4 and the date 8. The amount is 15 characters at offsets 77–91, the period
                    // "MMM/YY" 6 at 98–103, and the member number 10 at 104–113. These are exactly
                    // the offsets ListaVisa reads when it translates a generated file.
                    string line1 = (tipoDeRegistro1 + nroCarga + AjustarIntToSting(lineasArchivo, 7) +
                        entidad + moneda + strFecha + tipoDeMoneda + cantCuotas + plan + cicloDeVencAloha +
                        AjustarStringToSting(r.Socio.NroTarjeta, 19) + AjustarIntToSting(r.Socio.VtoTarjetaAno, 2) +
                        AjustarIntToSting(r.Socio.VtoTarjetaMes, 2) + strFecha + AjustarDoubleToSting(r.Monto) +
                        tasaInteresDebitoAlfabetico + this.GetPeriodo(r) + AjustarIntToSting(r.Socio.NroSocio, 10) +
                        cierreAutorizacion + reservado + campoSuiviImportanteParaDebito + campoSuiviNoImportante +
                        GenerateStringVacio(61));

                    // The total is summed as raw doubles and formatted once, in the header and
                    // summary lines, by the same 13+2 digit rule used for each amount.
                    total += r.Monto;
                    lineasArchivo++;
                    lineasVisa1.Add(line1);
                }

                /* Registro de detalle del archivo a enviar al emisor */
                /* El registro critico, no se guarda el archivo, pero hay que mandarlo igual */
                /* este archivo es a modo de control en sus DataBases*/
                lineasArchivo -= 1;
                // Header of the second file. It repeats the load fields and carries the record
                // count and total, padded with 66 spaces.
                string line2 = (tipoDeRegistro1 + nroCarga + entidad + nroComercio + strFecha + tipoDeMoneda +
                    cantCuotas + plan + cicloDeVencAloha + AjustarIntToSting(lineasArchivo, 7) +
                    AjustarDoubleToSting(total) + GenerateStringVacio(66));

                lineasVisa2.Add(line2);

                /* Summary */
                string linea3 = ("T" + entidad + moneda + strFecha + "00000001" +
                                 AjustarIntToSting(lineasArchivo, 7) + AjustarDoubleToSting(total) +
                                 "0000000000000000000000000000000000000000000000000000" + "AUTOMATICO" +
                                 GenerateStringVacio(16));

                // Both files end in the same line starting with "T". ListaVisa and
                // ProcesarArchivosVisa skip lines by that first character.
                lineasVisa1.Add(linea3);
                lineasVisa2.Add(linea3);

                /* se lo vuelvo a abrir para descargarlo ahora */
                File.WriteAllLines(path1, lineasVisa1);
                File.WriteAllLines(path2, lineasVisa2);

                // WriteAllLines replaces any file already at each path. Reading the files back
                // gives the caller exactly the bytes that were written.
                f1 = File.ReadAllBytes(path1);
                f2 = File.ReadAllBytes(path2);

                // The last generation date changes only when files were actually produced.
                Parametros parametros = db.Parametros.First();
                parametros.UltimaFechaGeneracionArchivoVisa = DateTime.Now;
                db.SaveChanges();
                return true;
            }
            else
            {
                f1 = null;
                f2 = null;
                return false;
            }


        }

        /// <summary>
        /// 0 si le anduvo bien, 1 si fallan los dos, 2 archivo recibos, 3 archivo socios
        /// </summary>
        /// <param name="f1"></param>
        /// <param name="f2"></param>
        /// <param name="pathRecibos"></param>
        /// <param name="pathSocios"></param>
        /// <returns></returns>
        public int GenerateArchivosOCA(out byte[] f1, out byte[] f2, string pathRecibos, string pathSocios)
        {
            // Result codes: 0 means both files were produced, 1 neither, 2 only the receipts file
            // (no active OCA members), and 3 only the members file (no pending receipts). Note
            // that f1 is the members file and f2 the receipts file, the reverse of the path
            // parameter order.
            int res = 0;
            f1 = null;
            f2 = null;
            // As with Visa, pending receipts with the bounce flag set are left out.
            List<Recibo> recibos = db.Reciboes.Where(x => x.Estado == EstadoRecibo.PENDIENTE && x is OCA && !x.Reboto).ToList();
            // Deferred query. Any() and the foreach below each run it against the database.
            IQueryable<Socio> sociosList = db.Socios.Where(x => x.Activo && x.MedioDePago == MediosDePago.OCA);

            /* para los recibos */
            if (recibos.Any())
            {
                List<String> lineasRecibos = new List<String>();

                foreach (Recibo r in recibos)
                {
                    // Drops the last character of the cardholder's CI. An empty CI makes the
                    // length -1, and Substring throws ArgumentOutOfRangeException.
                    string ciTitularSinDigito = r.Socio.CiTitularTarjeta.Substring(0, r.Socio.CiTitularTarjeta.Length - 1);
                    // Layout: the member number is zero-padded to 50, the CI to 10, then "0858",
                    // so the first amount starts at 64. That amount is 9 characters, 7 integer
                    // digits and 2 cents. Then come "0" at 73, the receipt number over 20
                    // characters at 74–93, and two more 9-character amounts, for 112 in total.
                    // CargarRebotesOCA, ProcesarArchivosOCA and ListaOca slice (0,50), (64,7) and
                    // (74,20), and ProcesarArchivosOCA checks the 112 length.
                    string line = (AjustarIntToSting(r.Socio.NroSocio, 50) + AjustarStringToSting(ciTitularSinDigito, 10) +
                        "0858" + AjustarDoubleToStingOCA(r.Monto) + "0" + AjustarIntToSting(r.NroRecibo, 20) +
                        AjustarDoubleToStingOCA(r.Monto) + AjustarDoubleToStingOCA(0));

                    lineasRecibos.Add(line);
                }

                // Written as UTF8 here, while the reply readers decode with ASCII. The digit-only
                // receipt lines read the same either way.
                File.WriteAllLines(pathRecibos, lineasRecibos, System.Text.Encoding.UTF8);

                f2 = File.ReadAllBytes(pathRecibos);
            }


            /* para los socios */
            if (sociosList.Any())
            {
                List<String> lineasSocios = new List<String>();

                foreach (Socio s in sociosList)
                {
                    // A null telephone is sent as "0", which is then zero-padded to 30 characters.
                    string telef = "0";
                    if (s.telefono != null)
                    { telef = s.telefono; }

                    string ciTitularSinDigito = s.CiTitularTarjeta.Substring(0, s.CiTitularTarjeta.Length - 1);
                    // The card number is space-padded on the left and cut to 18 characters. The
                    // other text fields go through AjustarStringToSting, which left-pads short
                    // values with '0' characters and leaves longer values whole.
                    string line = (AjustarIntToSting(s.NroSocio, 50) + AjustarStringToStingEspacios(s.NroTarjeta, 18) +
                        AjustarStringToSting(ciTitularSinDigito, 10) + AjustarStringToSting(s.Nombre, 50) +
                        AjustarStringToSting(s.Apellido, 50) + AjustarStringToSting(s.Direccion, 100) +
                        AjustarStringToSting(telef, 30) + AjustarStringToSting(s.Ci, 10));

                    lineasSocios.Add(line);
                }

                File.WriteAllLines(pathSocios, lineasSocios, System.Text.Encoding.UTF8);
                f1 = File.ReadAllBytes(pathSocios);
            }

            // f1 and f2 start as null and are set only when their file is written, so their
            // nullness alone gives the result code.
            if (f1 == null && f2 == null)
            {
                res = 1;
            }
            else if (f1 == null)
            {
                res = 2;
            }
            else if (f2 == null)
            {
                res = 3;
            }

            // The last OCA generation date is kept unchanged only when neither file was produced.
            if (res != 1)
            {
                Parametros parametros = db.Parametros.First();
                parametros.UltimaFechaGeneracionArchivoOCA = DateTime.Now;
                db.SaveChanges();
            }

            return res;
        }

        public Byte[] GenerateArchivoRedPagos()
        {
            // Ordered by year, then month, so each member's receipts reach the grouping below in
            // chronological order. Bounced receipts are not filtered out here.
            List<Recibo> recibos = db.Reciboes.Where(x => x.Estado == EstadoRecibo.PENDIENTE && x is RedPagos)
                .OrderBy(x => x.Ano).ThenBy(x => x.Mes).ToList();

            var redPagosList = TransformarRedPagosToExcel(recibos);

            // The nine header titles passed with the rows for sheet "Hoja1". The returned bytes
            // are whatever ExcelExporter produces.
            var res = ExcelExporter.ExcelExport("Hoja1", redPagosList, new string[] { "Año", "Mes", "Secuencial",
                "Referencia", "Nombre", "Moneda", "Importe", "FechaVto", "Fecha Inicio"});


            // Unlike Visa and OCA, the date is updated even when no receipt is pending.
            Parametros parametros = db.Parametros.First();
            parametros.UltimaFechaGeneracionArchivoRedPagos = DateTime.Now;
            db.SaveChanges();

            return res;
        }

        /// <summary>
        /// Turns receipts into spreadsheet rows numbered per member. Enumerable.GroupBy keeps the
        /// source order inside each group, so the year/month order from the caller carries through.
        /// </summary>
        private IEnumerable<RedPagos4Excel> TransformarRedPagosToExcel(IEnumerable<Recibo> recibos)
        {
            List<RedPagos4Excel> resList = new List<RedPagos4Excel>();
            var recibosBySocioList = recibos.GroupBy(x => x.SocioId);
            foreach (var recibosPorSocio in recibosBySocioList)
            {
                // Restarts at 1 for every member. A member owing November and December 2023 gets
                // Secuencial 1 and 2 in that order.
                int count = 1;
                foreach(var recibo in recibosPorSocio)
                {
                    // Referencia is the member's CI and Importe is the raw double's ToString,
                    // which follows the current culture. The start and due dates span the current
                    // calendar year, whatever year the receipt belongs to.
                    RedPagos4Excel fila = new RedPagos4Excel()
                    {
                        Ano = recibo.Ano.ToString(),
                        Mes = recibo.Mes.ToString(),
                        Secuencial = count.ToString(),
                        Referencia = recibo.Socio.Ci,
                        Nombre = recibo.Socio.Apellido + ", " + recibo.Socio.Nombre,
                        Moneda = "0",
                        Importe = recibo.Monto.ToString(),
                        FechaVto = "31/12/" + DateTime.Now.Year.ToString(),
                        FechaInicio = "01/01/" + DateTime.Now.Year.ToString()
                    };
                    count++;
                    resList.Add(fila);
                }
            }
            return resList;
        }


        //funcion importante para completar las entradas de los numeros en los archivos de visa y oca!
        public string GenerateStringVacio(int largo)
        {
            string temp = "";
            for (int i = 0; i < largo; i++) { temp += " "; }
            return temp;
        }

        /// <summary>
        /// Left-pads with '0' up to largo. Strings at or above largo come back unchanged, and a
        /// null s throws NullReferenceException at the Length read.
        /// </summary>
        public string AjustarStringToSting(string s, int largo)
        {
            string res = s;
            if (s.Length < largo)
            {
                string aAgregar = "";
                for (int i = 0; i < largo - s.Length; i++) { aAgregar += "0"; }
                res = aAgregar + s;
                return res;
            }
            return s;
        }

        /// <summary>
        /// Left-pads with spaces up to largo and keeps only the first largo characters of longer
        /// strings. For example, a 16-digit card number with largo 18 gets two leading spaces.
        /// </summary>
        public string AjustarStringToStingEspacios(string s, int largo)
        {
            string res = s;
            if (s.Length < largo)
            {
                string aAgregar = "";
                for (int i = 0; i < largo - s.Length; i++) { aAgregar += " "; }
                res = aAgregar + s;
                return res;
            }
            else if (s.Length > largo)
            {
                res = s.Substring(0, largo);
                return res;
            }
            return s;
        }

        /// <summary>
        /// Zero-pads the decimal form to largo. When the number has more digits than largo, only
        /// its last two digits are kept, whatever largo is. For example, the year 2024 with largo 2
        /// becomes "24", and 150050 with largo 2 becomes "50".
        /// </summary>
        public string AjustarIntToSting(int nro, int largo)
        {
            string numberString = nro.ToString();
            int newSize = numberString.Length;
            if (newSize < largo)
            {
                string aAgregar = "";
                for (int i = 0; i < largo - newSize; i++) { aAgregar += "0"; }
                numberString = aAgregar + numberString;
            }
            else if (numberString.Length > largo)
            {
                numberString = numberString.Substring(newSize - 2, 2);
            }

            return numberString;
        }

        /// <summary>
        /// Formats an amount as 15 digits, 13 integer and 2 cents. For example, 1500.5 gives an
        /// integer part of "0000000001500" and a cent total of round(150050) = 150050, whose last
        /// two digits "50" come from AjustarIntToSting. The result is "000000000150050". Rounding
        /// the cent total absorbs binary error, so 0.07*100 = 7.000000000000001 gives "07".
        /// </summary>
        public string AjustarDoubleToSting(double numero)
        {
            int primeraParte = (int)numero;
            string primeraParteString = AjustarIntToSting(primeraParte, 13);

            double d = numero * 100;
            int segundaParte = (int)Math.Round(d);
            string segundaParteString = AjustarIntToSting(segundaParte, 2);

            return primeraParteString + segundaParteString;
        }

        /// <summary>
        /// Same scheme with a 7-digit integer part, 9 characters in all. For example, 1500.5 gives
        /// "000150050", the width the OCA readers slice at (64,7).
        /// </summary>
        public string AjustarDoubleToStingOCA(double numero)
        {
            int primeraParte = (int)numero;
            string primeraParteString = AjustarIntToSting(primeraParte, 7);

            double d = numero * 100;
            int segundaParte = (int)Math.Round(d);
            string segundaParteString = AjustarIntToSting(segundaParte, 2);

            return primeraParteString + segundaParteString;
        }

        /// <summary>
        /// Strips leading '0' characters only. "0000123" gives "123", while an all-zero field gives
        /// "", which the int.Parse and double.Parse calls of its callers reject.
        /// </summary>
        public static string QuitarCerosPrincipio(string text)
        {
            int idx = 0;
            while (idx < text.Length && text[idx] == '0') idx++;
            if (idx != 0) text = text.Substring(idx, text.Length - idx);
            return text;
        }

        /// <summary>
        /// Builds the 6-character "MMM/YY" period used in Visa lines. For example, Mes 9 and Ano
        /// 2024 give "SET/24". A Mes outside 1–12 leaves the month empty, giving "/24".
        /// </summary>
        public string GetPeriodo(Recibo recibo)
        {
            string res = "";
            switch (recibo.Mes)
            {
                case 1:
                    res = "ENE";
                    break;
                case 2:
                    res = "FEB";
                    break;
                case 3:
                    res = "MAR";
                    break;
                case 4:
                    res = "ABR";
                    break;
                case 5:
                    res = "MAY";
                    break;
                case 6:
                    res = "JUN";
                    break;
                case 7:
                    res = "JUL";
                    break;
                case 8:
                    res = "AGO";
                    break;
                case 9:
                    res = "SET";
                    break;
                case 10:
                    res = "OCT";
                    break;
                case 11:
                    res = "NOV";
                    break;
                case 12:
                    res = "DIC";
                    break;
            }
            res = res + "/" + AjustarIntToSting(recibo.Ano, 2);

            return res;
        }

        /// <summary>
        /// Inverse of the month-abbreviation mapping above. Any other text, including lowercase,
        /// returns 0.
        /// </summary>
        public static int GetPeriodo(string mes)
        {
            int res = 0;
            switch (mes)
            {
                case "ENE":
                    res = 1;
                    break;
                case "FEB":
                    res = 2;
                    break;
                case "MAR":
                    res = 3;
                    break;
                case "ABR":
                    res = 4;
                    break;
                case "MAY":
                    res = 5;
                    break;
                case "JUN":
                    res = 6;
                    break;
                case "JUL":
                    res = 7;
                    break;
                case "AGO":
                    res = 8;
                    break;
                case "SET":
                    res = 9;
                    break;
                case "OCT":
                    res = 10;
                    break;
                case "NOV":
                    res = 11;
                    break;
                case "DIC":
                    res = 12;
                    break;
            }

            return res;
        }

        public bool YaSeCorrioGeneracionDeRecibos()
        {
            Parametros p = db.Parametros.First();
            // True when the stored run date falls in the current local year and month. The day and
            // time are ignored.
            return p.ultimaFechaGeneracionRecibos.Year == DateTime.Now.Year && p.ultimaFechaGeneracionRecibos.Month == DateTime.Now.Month;
        }

        /// <summary>
        /// Monthly batch. It returns -1 when the batch already ran this month; otherwise it returns
        /// how many receipts it created. For each active member in a paying category who has no
        /// receipt for this month, it bills the member if CorrespondePagar agrees. It may also
        /// queue the member for deactivation. Everything is saved once, and only then are logs
        /// written, members deactivated, rewards created and categories recalculated.
        /// </summary>
        public int GenerarRecibos(string userName)
        {
            // Loaded before the check and kept, because its fields are changed and saved later in
            // this same method.
            Parametros parametros = db.Parametros.First();
            int cantRecibosGenerados = 0;
            if (YaSeCorrioGeneracionDeRecibos())
            {
                //the recibos have already been generated this month
                cantRecibosGenerados = -1;
            }
            else
            {
                // Computed once. Each new receipt adds the running count, so starting at 100042
                // the third receipt gets 100044.
                int newReciboNumber = GetNewReciboNumber();

                // Include loads each member's receipts in one query, so the current-month check
                // and the Add below need no further queries.
                List<Socio> socios = db.Socios.Where(x => x.Activo).Include(x => x.Recibos).ToList();

                int mes = DateTime.Now.Month;
                int ano = DateTime.Now.Year;


                Recibo recibo = null;

                List<string> logMessages = new List<string>();
                List<Guid> sociosInactivar = new List<Guid>();
                List<Recibo> recibosAMarcarCobrados = new List<Recibo>();

                foreach (var socio in socios)
                {
                    bool marcarCobradoPorSaldoAFavor = false;
                    // Skipping members who already have a receipt for this month and year stops a
                    // second run from billing twice.
                    if (socio.Categoria.Paga && (!socio.Recibos.Any(x => x.Mes == mes && x.Ano == ano)))
                    {
                        if (this.CorrespondePagar(socio))
                        {
                            double cuota;
                            // The fee follows the member's payment period, and FechaProximoPago
                            // moves forward by the same number of months. For example, SEMESTRAL
                            // takes Categoria.Semestral and adds 6 months. Any other value is
                            // billed monthly.
                            switch (socio.FormaDePago)
                            {
                                case FormaDePago.ANUAL:
                                    cuota = socio.Categoria.Anual;
                                    socio.FechaProximoPago = socio.FechaProximoPago.AddMonths(12);
                                    break;
                                case FormaDePago.SEMESTRAL:
                                    cuota = socio.Categoria.Semestral;
                                    socio.FechaProximoPago = socio.FechaProximoPago.AddMonths(6);
                                    break;
                                case FormaDePago.TRIMESTRAL:
                                    cuota = socio.Categoria.Trimestral;
                                    socio.FechaProximoPago = socio.FechaProximoPago.AddMonths(3);
                                    break;
                                default:
                                    cuota = socio.Categoria.Mensual;
                                    socio.FechaProximoPago = socio.FechaProximoPago.AddMonths(1);
                                    break;
                            }
                            if (socio.Interior)
                            {
                                // Interior members pay a percentage of the fee. For example, a fee
                                // of 1000 with PorcentajeCuotaSocioInterior 60 becomes 600.
                                cuota *= (parametros.PorcentajeCuotaSocioInterior / 100.0);
                            }
                            EstadoRecibo estado;
                            // When the member's credit covers the whole fee, the receipt is born
                            // paid and the credit is reduced. For example, a credit of 1200 and a
                            // fee of 600 leave 600 of credit. Otherwise the receipt stays pending
                            // and the credit is untouched.
                            if (socio.SaldoSocio >= cuota)
                            {
                                estado = EstadoRecibo.PAGO_CON_SALDO_A_FAVOR;
                                socio.SaldoSocio = socio.SaldoSocio - cuota;
                                marcarCobradoPorSaldoAFavor = true;
                            }
                            else
                            {
                                estado = EstadoRecibo.PENDIENTE;
                            }

                            // The subclass follows the member's channel. An unlisted channel
                            // produces a Default receipt forced to MENSUAL, unlike the other
                            // branches, which copy the member's FormaDePago. Only Visa sets Reboto
                            // explicitly.
                            switch (socio.MedioDePago)
                            {
                                case MediosDePago.RED_PAGOS:
                                    recibo = new RedPagos()
                                    {
                                        NroRecibo = cantRecibosGenerados + newReciboNumber,
                                        Estado = estado,
                                        Monto = cuota,
                                        FechaGenerado = DateTime.Now,
                                        Ano = ano,
                                        Mes = mes,
                                        SocioId = socio.SocioID,
                                        FormaDePago = socio.FormaDePago
                                    };
                                    break;
                                case MediosDePago.OCA:
                                    recibo = new OCA()
                                    {
                                        NroRecibo = cantRecibosGenerados + newReciboNumber,
                                        Estado = estado,
                                        Monto = cuota,
                                        FechaGenerado = DateTime.Now,
                                        Ano = ano,
                                        Mes = mes,
                                        SocioId = socio.SocioID,
                                        FormaDePago = socio.FormaDePago
                                    };
                                    break;
                                case MediosDePago.VISA:
                                    recibo = new Visa()
                                    {
                                        Reboto = false,
                                        NroRecibo = cantRecibosGenerados + newReciboNumber,
                                        Estado = estado,
                                        Monto = cuota,
                                        FechaGenerado = DateTime.Now,
                                        Ano = ano,
                                        Mes = mes,
                                        SocioId = socio.SocioID,
                                        FormaDePago = socio.FormaDePago
                                    };
                                    break;
                                default:
                                    recibo = new Default()
                                    {
                                        NroRecibo = cantRecibosGenerados + newReciboNumber,
                                        Estado = estado,
                                        Monto = cuota,
                                        FechaGenerado = DateTime.Now,
                                        Ano = ano,
                                        Mes = mes,
                                        SocioId = socio.SocioID,
                                        FormaDePago = FormaDePago.MENSUAL
                                    };
                                    break;
                            }
                            // Receipts paid from credit get today's date as their payment date.
                            if (recibo.Estado != EstadoRecibo.PENDIENTE)
                            {
                                recibo.FechaEfectuado = DateTime.Now;
                            }

                            cantRecibosGenerados++;
                            // Linking through both navigation ends lets EF insert the receipt with
                            // the member on the single SaveChanges below.
                            socio.Recibos.Add(recibo);
                            recibo.Socio = socio;

                            string logMessage = recibo.ToOneLineString() + " - RECIBO CREADO (" + userName + ")";
                            logMessages.Add(logMessage);

                            if (marcarCobradoPorSaldoAFavor)
                            {
                                string logMessage2 = recibo.ToOneLineString() + " - RECIBO PAGADO CON SALDO A FAVOR (" + userName + ")";
                                logMessages.Add(logMessage2);
                                recibosAMarcarCobrados.Add(recibo);
                            }
                        }

                        // Evaluated for every member in the outer condition, even when
                        // CorrespondePagar returned false. Honorary categories are excluded. The
                        // members are only collected here and deactivated after the save.
                        if (parametros.InactivarSocios && (!categoriasServices.EsCategoriaHonoraria(socio.CategoriaId)))
                        {
                            if (socio.SeDebeInactivarDebidoADeuda(parametros))
                            {
                                sociosInactivar.Add(socio.SocioID);
                            }
                        }
                    }
                }
                // Stamped before the save, so the new receipts and the run date are committed
                // together.
                parametros.ultimaFechaGeneracionRecibos = DateTime.Now;
                db.SaveChanges();

                foreach (var logMessage in logMessages)
                {
                    LogServices.LogRecibos(NLog.LogLevel.Info, logMessage);
                }


                // Each deactivation goes through SociosServices with TipoInactividad.DEUDA and a
                // fixed process name instead of the calling user.
                foreach (var id in sociosInactivar)
                {
                    BajaSocioVM bsVM = new BajaSocioVM()
                    {
                        Id = id,
                        motivo = TipoInactividad.DEUDA
                    };
                    SociosServices.DarDeBajaSocio(bsVM, "Proceso de inactivación mensual");
                }
                foreach (var reciboCobrado in recibosAMarcarCobrados)
                {
                    _rewardsServices.CrearPagoCuota(reciboCobrado, userName);
                }

                // Second save, for the deactivation count. It runs after the DarDeBajaSocio calls.
                parametros.SociosInactivadosEsteMes = sociosInactivar.Count();
                db.SaveChanges();
                categoriasServices.CalcularCambiosAutomaticosDeCategoria(userName);
            }
            return (cantRecibosGenerados);
        }

        /// <summary>
        /// Returns the highest stored NroRecibo plus one, with 100000 as the floor. For example, a
        /// highest number of 100041 gives 100042, while an empty table or a highest number of 500
        /// gives 100000.
        /// </summary>
        private int GetNewReciboNumber()
        {
            int startingReciboNumber = 100000;
            int max = 0;
            if (db.Reciboes.Any())
            {
                max = db.Reciboes.Max(x => x.NroRecibo);
            }
            if (max >= startingReciboNumber)
            {
                return max + 1;
            }
            else
            {
                return startingReciboNumber;
            }
        }

        private bool CorrespondePagar(Socio socio)
        {
            // The category named "Activo" is matched ignoring case, and First throws when it does
            // not exist. Both lookups run on every call, which means once per member billed in
            // GenerarRecibos.
            Guid idCategoriaVariable = db.Categorias.First(x => x.Nombre.ToLower() == "Activo".ToLower()).CategoriaId;
            int tiempoMinimoParaVitalicio = db.Parametros.First().TiempoMinActivoParaSerVitalicio;
            if (socio.CategoriaId == idCategoriaVariable)
            {
                // A member in that category long enough stops paying. For example,
                // TiempoMinActivoParaSerVitalicio 30 means a DuracionCategoria of 360 or more.
                if (socio.DuracionCategoria >= (tiempoMinimoParaVitalicio * 12))
                {
                    //ya es vitalicio
                    return false;
                }
            }
            // Otherwise the member is billed only when FechaProximoPago falls in the current month
            // and year. GenerarRecibos then advances that date by the billed period.
            return (socio.FechaProximoPago.Month == DateTime.Now.Month) && (socio.FechaProximoPago.Year == DateTime.Now.Year);
        }



        /// <summary>
        /// Reads an OCA file of rejected charges and flags each matching receipt as bounced. It
        /// returns the flagged ids, or null on any unknown member, unmatched receipt or exception.
        /// A null result comes before SaveChanges is reached.
        /// </summary>
        public List<Guid> CargarRebotesOCA(string path, string userName)
        {
            try
            {
                List<Guid> idsRebotados = new List<Guid>();

                // File.ReadLines is lazy, and ToList forces the whole file to be read before any
                // lookup.
                List<String> lines = File.ReadLines(path, System.Text.Encoding.ASCII).ToList();
                var logMessages = new List<string>();
                foreach (string l in lines)
                {
                    // These slices follow the 112-character receipt line written by
                    // GenerateArchivosOCA.
                    string nroSocio = l.Substring(0, 50);
                    nroSocio = RecibosServices.QuitarCerosPrincipio(nroSocio);
                    int tempSocio = int.Parse(nroSocio);
                    var socio = db.Socios.FirstOrDefault(x => x.NroSocio == tempSocio);
                    if (socio == null)
                    {
                        return null;
                    }

                    // Only the 7 integer digits of the first amount are read. With a stored Monto
                    // of 1500.5 the parsed value is 1500, and the tolerance below accepts the 0.5
                    // difference.
                    double importe = double.Parse(RecibosServices.QuitarCerosPrincipio(l.Substring(64, 7)));
                    string nroRecibo = RecibosServices.QuitarCerosPrincipio(l.Substring(74, 20));
                    int tempRecibo = int.Parse(nroRecibo);
                    var recibo = socio.Recibos.FirstOrDefault(x => x.NroRecibo == tempRecibo);
                    // A receipt is matched by number among that member's receipts. Its amount must
                    // then be within 1 of the file's integer amount.
                    if ((recibo == null) || (Math.Abs(recibo.Monto - importe) > 1))
                    {
                        return null;
                    }
                    recibo.Reboto = true;
                    string logMessage = recibo.ToOneLineString() + " - REBOTO RECIBO (" + userName + ")";
                    logMessages.Add(logMessage);
                    idsRebotados.Add(recibo.ReciboId);
                }
                db.SaveChanges();

                foreach (var logMessage in logMessages)
                {
                    LogServices.LogRecibos(NLog.LogLevel.Info, logMessage);
                }

                return idsRebotados;
            }
            catch (Exception e)
            {
                // Any exception, such as a short line or a non-numeric field, is logged and turned
                // into null.
                LogServices.Log(e);
                return null;
            }
        }

        /// <summary>
        /// 0 todos salieron bien
        /// 1 hubo un error
        /// </summary>
        /// <param name="rebotesList"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        public int ProcesarArchivosOCA(IEnumerable<Guid> rebotesList, string path, string userName)
        {
            try
            {
                List<String> lines = File.ReadLines(path, System.Text.Encoding.ASCII).ToList();
                // Every line must be exactly 112 characters, the width of the receipt line
                // GenerateArchivosOCA writes. A single wrong line rejects the whole file.
                if (lines.Any(x => x.Length != 112))
                {
                    //error del formato
                    throw new Exception("El formato del archvio no es válido");
                }

                var logMessages = new List<string>();
                var marcarCobrado = new List<Recibo>();

                foreach (string l in lines)
                {
                    string nroSocio = l.Substring(0, 50);
                    nroSocio = RecibosServices.QuitarCerosPrincipio(nroSocio);
                    int tempSocio = int.Parse(nroSocio);
                    var socio = db.Socios.FirstOrDefault(x => x.NroSocio == tempSocio);
                    if (socio == null)
                    {
                        //error del socio
                        throw new Exception("Ha ocurrido un error");
                    }

                    double importe = double.Parse(RecibosServices.QuitarCerosPrincipio(l.Substring(64, 7)));
                    string nroRecibo = RecibosServices.QuitarCerosPrincipio(l.Substring(74, 20));
                    int tempRecibo = int.Parse(nroRecibo);
                    var recibo = socio.Recibos.FirstOrDefault(x => x.NroRecibo == tempRecibo);
                    if ((recibo == null) || (Math.Abs(recibo.Monto - importe) > 1))
                    {
                        //error del recibo
                        throw new Exception("Ha ocurrido un error");
                    }
                    // Already-paid receipts are skipped, so processing the same file again changes
                    // nothing and logs nothing.
                    if (!recibo.Efectuado() && !rebotesList.Contains(recibo.ReciboId))
                    {
                        recibo.Estado = EstadoRecibo.PAGADO;
                        recibo.FechaEfectuado = DateTime.Now;
                        string logMessage = recibo.ToOneLineString() + " - RECIBO PAGADO AUTOMATICAMENTE (" + userName + ")";
                        logMessages.Add(logMessage);
                        marcarCobrado.Add(recibo);
                    }
                }
                // One save for the whole file. Logs and rewards follow, so they cover only
                // committed payments.
                db.SaveChanges();


                foreach (var logMessage in logMessages)
                {
                    LogServices.LogRecibos(NLog.LogLevel.Info, logMessage);
                }

                foreach (var recibo in marcarCobrado)
                {
                    _rewardsServices.CrearPagoCuota(recibo, userName);
                }

                return 0;
            }
            catch (Exception e)
            {
                LogServices.Log(e);
                return 1;
            }
        }

        /// <summary>
        /// 0 all ok, 1 hubo un error
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public int ProcesarArchivosVisa(string path, string userName)
        {
            try
            {
                List<String> lines = File.ReadLines(path, System.Text.Encoding.ASCII).ToList();
                var logMessages = new List<string>();
                var marcarCobrado = new List<Recibo>();

                foreach (string l in lines)
                {
                    // Summary lines start with "T" and carry no receipt. An empty line makes l[0]
                    // throw, which ends up as result 1.
                    if (l[0] != 'T')
                    {
                        // The reply offsets differ from those GenerateArchivosVisa writes. Member
                        // number, amount, period and response code are read here at 97, 71, 91 and
                        // 139.
                        string tempString = l.Substring(97, 10);
                        tempString = RecibosServices.QuitarCerosPrincipio(tempString);
                        int tempSocio = int.Parse(tempString);
                        var socio = db.Socios.FirstOrDefault(x => x.NroSocio == tempSocio);
                        if (socio == null)
                        {
                            //error del socio
                            throw new Exception("Ha ocurrido un error");
                        }
                        // Only "A" and "R" are accepted. Any other code aborts the whole file.
                        var codigoRespuesta = l.Substring(139, 1);

                        if ((codigoRespuesta != "A") && (codigoRespuesta != "R"))
                        {
                            //error del codigo
                            throw new Exception("Ha ocurrido un error");
                        }
                        var rebotado = codigoRespuesta != "A"; //va a tener que ser true si no es A

                        string temp = l.Substring(71, 12);
                        temp = RecibosServices.QuitarCerosPrincipio(temp);
                        double importe = double.Parse(temp);

                        // "SET/24" splits into "SET" and "24", which gives mes 9 and ano "2024".
                        // An unknown month gives 0, which matches no receipt, so the file is
                        // rejected.
                        string[] periodo = l.Substring(91, 6).Split('/');
                        int mes = RecibosServices.GetPeriodo(periodo[0]);
                        string ano = "20" + periodo[1];

                        // Matched by period, not by receipt number, by comparing the year as text.
                        // A member with two receipts for the same month gets the first one found.
                        var recibo = socio.Recibos.FirstOrDefault(x => x.Mes == mes && x.Ano.ToString() == ano);
                        if ((recibo == null) || (Math.Abs(recibo.Monto - importe) > 1))
                        {
                            //error del recibo
                            throw new Exception("Ha ocurrido un error");
                        }
                        // Already-paid receipts are left alone. A rejected charge only sets the
                        // bounce flag, so the receipt stays pending and is left out of the next
                        // Visa file.
                        if (!recibo.Efectuado())
                        {
                            if (rebotado)
                            {
                                recibo.Reboto = true;
                                string logMessage = recibo.ToOneLineString() + " - REBOTO RECIBO (" + userName + ")";
                                logMessages.Add(logMessage);
                            }
                            else
                            {
                                recibo.Estado = EstadoRecibo.PAGADO;
                                recibo.FechaEfectuado = DateTime.Now;
                                string logMessage = recibo.ToOneLineString() + " - RECIBO PAGADO AUTOMATICAMENTE (" + userName + ")";
                                logMessages.Add(logMessage);
                                marcarCobrado.Add(recibo);
                            }
                            
                            
                        }
                    }
                }
                db.SaveChanges();


                foreach (var logMessage in logMessages)
                {
                    LogServices.LogRecibos(NLog.LogLevel.Info, logMessage);
                }

                foreach (var recibo in marcarCobrado)
                {
                    _rewardsServices.CrearPagoCuota(recibo, userName);
                }

                return 0;
            }
            catch (Exception e)
            {
                LogServices.Log(e);
                return 1;
            }
        }

        /// <summary>
        /// Reads a RedPagos spreadsheet and marks each listed receipt as paid. It returns 0, or 1
        /// after logging any error, and saves only when every row matched.
        /// </summary>
        public int ProcesarArchivosRedPagos(string path, string userName)
        {
            try
            {
                var logMessages = new List<string>();
                var marcarCobrado = new List<Recibo>();

                IWorkbook wb;
                // FileShare.ReadWrite lets the workbook be read while another process still holds
                // the file open. The stream is closed once NPOI has loaded it.
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    wb = WorkbookFactory.Create(stream);
                var sheet = wb.GetSheetAt(0);
                // Row 0 is treated as the header. Reading stops at the first row NPOI returns as
                // null, so a blank gap ends the import.
                var row = 1;
                var fila = sheet.GetRow(row);
                while (fila != null)
                {
                    // Columns 0, 1, 3 and 5 must be numeric cells. A text cell makes
                    // NumericCellValue throw, and the import returns 1.
                    int ano = (int)sheet.GetRow(row).GetCell(0).NumericCellValue;
                    int mes = (int)sheet.GetRow(row).GetCell(1).NumericCellValue;
                    string documento = sheet.GetRow(row).GetCell(3).NumericCellValue.ToString();
                    double importe = sheet.GetRow(row).GetCell(5).NumericCellValue;

                    // The document number is read as a number and turned back into text, so a cell
                    // holding 12345678 is looked up as CI "12345678".
                    var socio = db.Socios.FirstOrDefault(x => x.Ci.ToLower() == documento.ToLower());

                    if (socio == null)
                    {
                        //error del socio
                        throw new Exception("Ha ocurrido un error");
                    }

                    // Matched by year and month among the member's receipts, with the same
                    // tolerance of 1 on the amount.
                    var recibo = socio.Recibos.FirstOrDefault(x => x.Ano == ano && x.Mes == mes);
                    if ((recibo == null) || (Math.Abs(recibo.Monto - importe) > 1))
                    {
                        //error del recibo
                        throw new Exception("Ha ocurrido un error");
                    }
                    if (!recibo.Efectuado())
                    {
                        recibo.Estado = EstadoRecibo.PAGADO;
                        recibo.FechaEfectuado = DateTime.Now;
                        string logMessage = recibo.ToOneLineString() + " - RECIBO PAGADO AUTOMATICAMENTE (" + userName + ")";
                        logMessages.Add(logMessage);
                        marcarCobrado.Add(recibo);
                    }
                    row++;
                    fila = sheet.GetRow(row);
                }
                db.SaveChanges();

                foreach (var logMessage in logMessages)
                {
                    LogServices.LogRecibos(NLog.LogLevel.Info, logMessage);
                }

                foreach (var recibo in marcarCobrado)
                {
                    _rewardsServices.CrearPagoCuota(recibo, userName);
                }

                return 0;
            }
            catch (Exception e)
            {
                LogServices.Log(e);
                return 1;
            }
        }

        /// <summary>
        /// Turns a generated Visa file into a spreadsheet. Any error is logged and returns null
        /// instead of bytes.
        /// </summary>
        public Byte[] TraducirArchivoVisa(string path)
        {
            try
            {
                var visaList = ListaVisa(path);
                var res = ExcelExporter.ExcelExport("Hoja1", visaList, new string[] { "Nro Socio", "Nombre",
                "Documento", "Mes", "Ano", "Monto"});

                return res;
            }
            catch (Exception e)
            {
                LogServices.Log(e);
                return null;
            }
        }

        /// <summary>
        /// Same as the Visa translation, but for an OCA receipts file, with null on any error.
        /// </summary>
        public Byte[] TraducirArchivoOCA(string path)
        {
            try
            {
                var ocaList = ListaOca(path);
                var res = ExcelExporter.ExcelExport("Hoja1", ocaList, new string[] { "Nro Socio", "Nombre",
                "Documento", "Mes", "Ano", "Monto"});

                return res;
            }
            catch (Exception e)
            {
                LogServices.Log(e);
                return null;
            }
        }

        /// <summary>
        /// Reads the file exactly as GenerateArchivosVisa writes it: the amount at 77, the period
        /// month at 98 and year at 102, and the member number at 104.
        /// </summary>
        private IEnumerable<TraduccionRecibo4Excel> ListaVisa(string path)
        {
            List<TraduccionRecibo4Excel> list = new List<TraduccionRecibo4Excel>();
            var lines = File.ReadAllLines(path);
            foreach (var l in lines)
            {
                if (l[0] != 'T')
                {
                    string temp = l.Substring(104, 10);
                    temp = RecibosServices.QuitarCerosPrincipio(temp);
                    int nroSocio = int.Parse(temp);
                    // A member number with no member leaves socio null, and the Nombre read below
                    // throws. The caller turns this into null.
                    var socio = db.Socios.FirstOrDefault(x => x.NroSocio == nroSocio);
                    var mes = RecibosServices.GetPeriodo(l.Substring(98, 3));
                    var ano = "20" + l.Substring(102, 2);
                    // Only the 13 integer digits of the amount are shown. "0000000001500" becomes
                    // "1500", and the cents are dropped.
                    var monto = RecibosServices.QuitarCerosPrincipio(l.Substring(77, 13));

                    var t = new TraduccionRecibo4Excel
                    {
                        NroSocio = temp,
                        Nombre = socio.Nombre + " " + socio.Apellido,
                        Documento = socio.Ci,
                        Ano = ano,
                        Mes = mes.ToString(),
                        Monto = monto
                    };

                    list.Add(t);
                }
            }
            return list;
        }

        /// <summary>
        /// OCA receipt lines carry no period, so Ano and Mes are left empty in the output.
        /// </summary>
        private IEnumerable<TraduccionRecibo4Excel> ListaOca(string path)
        {
            List<TraduccionRecibo4Excel> list = new List<TraduccionRecibo4Excel>();
            var lines = File.ReadAllLines(path);
            foreach (var l in lines)
            {

                string nroSocio = l.Substring(0, 50);
                nroSocio = RecibosServices.QuitarCerosPrincipio(nroSocio);
                int nroSocioTemp = int.Parse(nroSocio);
                var socio = db.Socios.FirstOrDefault(x => x.NroSocio == nroSocioTemp);
                var nombre = socio.Nombre + " " + socio.Apellido;
                var importe = RecibosServices.QuitarCerosPrincipio(l.Substring(64, 7));

                var t = new TraduccionRecibo4Excel
                {
                    NroSocio = nroSocio,
                    Nombre = nombre,
                    Documento = socio.Ci,
                    Ano = "",
                    Mes = "",
                    Monto = importe
                };

                list.Add(t);
            }
            return list;
        }

        /// <summary>
        /// Replaces one receipt with several for a shorter payment period. It creates the missing
        /// past receipts, possibly one for the current month, then moves FechaProximoPago. It then
        /// deletes the original and pays what the member's credit covers. It returns 0 on success
        /// and throws on an unsupported period change.
        /// </summary>
        public int PartirRecibo(Guid reciboId, FormaDePago formaDePago, string userName, out int cantRecibosPagados)
        {
            cantRecibosPagados = 0;
            Recibo reciboOriginal = db.Reciboes.Find(reciboId);
            Socio socio = reciboOriginal.Socio;
            int cantRecibosAGenerar = 0;
            int gap = 0;
            // The new receipts take consecutive numbers from this value. The original's number is
            // not reused.
            int newReciboNumber = GetNewReciboNumber();
            ParametrosServices parametrosService = new ParametrosServices();
            Parametros parametros = parametrosService.Get();

            // Number of pieces and months between them for each allowed change. ANUAL becomes 2, 4
            // or 12, SEMESTRAL becomes 2 or 6, and TRIMESTRAL becomes 3. Anything else throws a
            // bare Exception.
            switch (reciboOriginal.FormaDePago)
            {
                case FormaDePago.ANUAL:
                    switch (formaDePago)
                    {
                        case FormaDePago.SEMESTRAL:
                            cantRecibosAGenerar = 2;
                            gap = 6;
                            break;
                        case FormaDePago.TRIMESTRAL:
                            cantRecibosAGenerar = 4;
                            gap = 3;
                            break;
                        case FormaDePago.MENSUAL:
                            cantRecibosAGenerar = 12;
                            gap = 1;
                            break;
                        default:
                            throw new Exception();
                    }
                    break;
                case FormaDePago.SEMESTRAL:
                    switch (formaDePago)
                    {
                        case FormaDePago.TRIMESTRAL:
                            cantRecibosAGenerar = 2;
                            gap = 3;
                            break;
                        case FormaDePago.MENSUAL:
                            cantRecibosAGenerar = 6;
                            gap = 1;
                            break;
                        default:
                            throw new Exception();
                    }
                    break;
                case FormaDePago.TRIMESTRAL:
                    switch (formaDePago)
                    {
                        case FormaDePago.MENSUAL:
                            cantRecibosAGenerar = 3;
                            gap = 1;
                            break;
                        default:
                            throw new Exception();
                    }
                    break;
                default:
                    throw new Exception();
            }


            DateTime fecha = reciboOriginal.FechaGenerado;

            int i = 0;
            // Receipts are dated FechaGenerado, plus gap, plus twice gap, and so on. They are
            // created while fewer than cantRecibosAGenerar exist and fecha compares as -1 with the
            // current date.
            while (i < cantRecibosAGenerar && (fecha.CompararMesesFechas(DateTime.Now) == -1))
            {
                // The fee uses the new, shorter period and the member's category, with the same
                // interior-member percentage as GenerarRecibos.
                double cuota;

                switch (formaDePago)
                {
                    case FormaDePago.ANUAL:
                        cuota = socio.Categoria.Anual;
                        break;
                    case FormaDePago.SEMESTRAL:
                        cuota = socio.Categoria.Semestral;
                        break;
                    case FormaDePago.TRIMESTRAL:
                        cuota = socio.Categoria.Trimestral;
                        break;
                    default:
                        cuota = socio.Categoria.Mensual;
                        break;
                }
                if (socio.Interior)
                {
                    cuota *= (parametros.PorcentajeCuotaSocioInterior / 100.0);
                }

                Recibo recibo;
                switch (socio.MedioDePago)
                {
                    case MediosDePago.RED_PAGOS:
                        recibo = new RedPagos()
                        {
                            NroRecibo = newReciboNumber,
                            Estado = EstadoRecibo.PENDIENTE,
                            Monto = cuota,
                            FechaGenerado = fecha,
                            Ano = fecha.Year,
                            Mes = fecha.Month,
                            SocioId = socio.SocioID,
                            FormaDePago = formaDePago
                        };
                        break;
                    case MediosDePago.OCA:
                        recibo = new OCA()
                        {
                            NroRecibo = newReciboNumber,
                            Estado = EstadoRecibo.PENDIENTE,
                            Monto = cuota,
                            FechaGenerado = fecha,
                            Ano = fecha.Year,
                            Mes = fecha.Month,
                            SocioId = socio.SocioID,
                            FormaDePago = formaDePago
                        };

                        break;
                    case MediosDePago.VISA:
                        recibo = new Visa()
                        {
                            Reboto = false,
                            NroRecibo = newReciboNumber,
                            Estado = EstadoRecibo.PENDIENTE,
                            Monto = cuota,
                            FechaGenerado = fecha,
                            Ano = fecha.Year,
                            Mes = fecha.Month,
                            SocioId = socio.SocioID,
                            FormaDePago = formaDePago
                        };
                        break;
                    default:
                        recibo = new Default()
                        {
                            NroRecibo = newReciboNumber,
                            Estado = EstadoRecibo.PENDIENTE,
                            Monto = cuota,
                            FechaGenerado = fecha,
                            Ano = fecha.Year,
                            Mes = fecha.Month,
                            SocioId = socio.SocioID,
                            FormaDePago = formaDePago
                        };
                        break;
                }
                // Added only through the member's collection. The first SaveChanges below inserts
                // it.
                socio.Recibos.Add(recibo);

                newReciboNumber++;
                fecha = fecha.AddMonths(gap);
                i++;
            }

            DateTime fechaGeneracionRecibos = db.Parametros.First().ultimaFechaGeneracionRecibos;
            // Same test as YaSeCorrioGeneracionDeRecibos, which tells whether this month's batch
            // has already run.
            bool YaSeCorrioGeneracionDeRecibosEsteMes = (fechaGeneracionRecibos.Year == DateTime.Now.Year) && (fechaGeneracionRecibos.Month == DateTime.Now.Month);

            // When the loop stopped at a fecha comparing as 0 and the batch already ran this
            // month, GenerarRecibos will not bill this month again. That month's piece is created
            // here instead, and fecha moves forward by another gap.
            if ((fecha.CompararMesesFechas(DateTime.Now) == 0) && (YaSeCorrioGeneracionDeRecibosEsteMes) && (i < cantRecibosAGenerar))
            {
                double cuota;

                switch (formaDePago)
                {
                    case FormaDePago.ANUAL:
                        cuota = socio.Categoria.Anual;
                        break;
                    case FormaDePago.SEMESTRAL:
                        cuota = socio.Categoria.Semestral;
                        break;
                    case FormaDePago.TRIMESTRAL:
                        cuota = socio.Categoria.Trimestral;
                        break;
                    default:
                        cuota = socio.Categoria.Mensual;
                        break;
                }
                if (socio.Interior)
                {
                    cuota *= (parametros.PorcentajeCuotaSocioInterior / 100.0);
                }

                Recibo recibo;
                switch (socio.MedioDePago)
                {
                    case MediosDePago.RED_PAGOS:
                        recibo = new RedPagos()
                        {
                            NroRecibo = newReciboNumber,
                            Estado = EstadoRecibo.PENDIENTE,
                            Monto = cuota,
                            FechaGenerado = fecha,
                            Ano = fecha.Year,
                            Mes = fecha.Month,
                            SocioId = socio.SocioID,
                            FormaDePago = formaDePago
                        };
                        break;
                    case MediosDePago.OCA:
                        recibo = new OCA()
                        {
                            NroRecibo = newReciboNumber,
                            Estado = EstadoRecibo.PENDIENTE,
                            Monto = cuota,
                            FechaGenerado = fecha,
                            Ano = fecha.Year,
                            Mes = fecha.Month,
                            SocioId = socio.SocioID,
                            FormaDePago = formaDePago
                        };

                        break;
                    case MediosDePago.VISA:
                        recibo = new Visa()
                        {
                            Reboto = false,
                            NroRecibo = newReciboNumber,
                            Estado = EstadoRecibo.PENDIENTE,
                            Monto = cuota,
                            FechaGenerado = fecha,
                            Ano = fecha.Year,
                            Mes = fecha.Month,
                            SocioId = socio.SocioID,
                            FormaDePago = formaDePago
                        };
                        break;
                    default:
                        recibo = new Default()
                        {
                            NroRecibo = newReciboNumber,
                            Estado = EstadoRecibo.PENDIENTE,
                            Monto = cuota,
                            FechaGenerado = fecha,
                            Ano = fecha.Year,
                            Mes = fecha.Month,
                            SocioId = socio.SocioID,
                            FormaDePago = formaDePago
                        };
                        break;
                }
                socio.Recibos.Add(recibo);

                fecha = fecha.AddMonths(gap);
            }
            // FechaProximoPago moves to fecha when fecha compares as 1. It also moves when pieces
            // remain and this month's batch has not yet run, so the next GenerarRecibos picks up
            // from fecha through CorrespondePagar. Otherwise it stays unchanged.
            if (fecha.CompararMesesFechas(DateTime.Now) == 1 || (i < cantRecibosAGenerar && !YaSeCorrioGeneracionDeRecibosEsteMes))
            {
                socio.FechaProximoPago = fecha;
            }


            // The original is removed in the same save that inserts its replacements.
            db.Reciboes.Remove(reciboOriginal);

            db.SaveChanges();

            List<Recibo> recibosAMarcarPagados;

            // PagarFacturasConSaldoAFavor settles receipts from the member's credit and lists
            // them. The second save stores that, and only then are logs and rewards produced for
            // each settled receipt.
            cantRecibosPagados = socio.PagarFacturasConSaldoAFavor(userName, out recibosAMarcarPagados);
            db.SaveChanges();

            foreach (var r in recibosAMarcarPagados)
            {
                string logMessage = r.ToOneLineString() + " - RECIBO PAGADO CON SALDO A FAVOR (" + userName + ")";
                LogServices.LogRecibos(NLog.LogLevel.Info, logMessage);
                _rewardsServices.CrearPagoCuota(r, userName);
            }

            return 0;
        }


        /*
        * res = 0, sale bien 
        * res = 1, ya está pagado
        * res = 2, el socio esta inactivo
        * res = 3, el socio es cadete 
        */
        public int ConvertirRecibo(Guid reciboId, FormaDePago formaDePago, EsUsuarioExterno externo, out Guid socioId, string userName, out int cantRecibosPagados)
        {
            cantRecibosPagados = 0;
            // These reads sit outside the try. An unknown id makes recibo null, and the Socio
            // access throws to the caller instead of returning -1.
            Recibo recibo = db.Reciboes.Find(reciboId);
            Socio socio = recibo.Socio;
            socioId = socio.SocioID;
            ParametrosServices parametrosService = new ParametrosServices();
            Parametros parametros = parametrosService.Get();

            try
            {
                if (recibo.Estado != EstadoRecibo.PENDIENTE)
                {
                    //el recibo no está pendiente
                    return 1;
                }
                if (!socio.Activo)
                {
                    //el socio está inactivo 
                    return 2;
                }
                if (socio.CategoriaId == categoriasServices.GetCadetePagoId())
                {
                    //el socio es cadete y paga
                    return 3;
                }

                // A greater FormaDePago value is sent to PartirRecibo, whose own table accepts
                // only changes to a shorter period.
                if (formaDePago > recibo.FormaDePago)
                {
                    int res = PartirRecibo(reciboId, formaDePago, userName, out cantRecibosPagados);
                    return res;

                }
                else if (externo == EsUsuarioExterno.NO_ES)
                {
                    // Internal users can only split. Every other change returns -1 for them.
                    return -1;

                }
                else if (formaDePago < recibo.FormaDePago)
                {
                    // ver que no haya menos de estas facturas pendientes
                    if (socio.Recibos.OrderByDescending(x => x.FechaGenerado).First().ReciboId != reciboId)
                    {
                        //no pudo crear recibo porque ya tiene mejor forma de pago registrada!
                        return 4;
                    }

                    // The fee follows the new, longer period, and FechaProximoPago is counted from
                    // the receipt's generated date. For example, an ANUAL receipt generated in
                    // March 2024 sets the next payment to March 2025.
                    double cuota;
                    //actualizar proximo pago
                    switch (formaDePago)
                    {
                        case FormaDePago.ANUAL:
                            cuota = socio.Categoria.Anual;
                            socio.FechaProximoPago = recibo.FechaGenerado.AddMonths(12);
                            break;
                        case FormaDePago.SEMESTRAL:
                            cuota = socio.Categoria.Semestral;
                            socio.FechaProximoPago = recibo.FechaGenerado.AddMonths(6);
                            break;
                        case FormaDePago.TRIMESTRAL:
                            cuota = socio.Categoria.Trimestral;
                            socio.FechaProximoPago = recibo.FechaGenerado.AddMonths(3);
                            break;
                        default:
                            cuota = socio.Categoria.Mensual;
                            socio.FechaProximoPago = recibo.FechaGenerado.AddMonths(1);
                            break;
                    }
                    if (socio.Interior)
                    {
                        cuota *= (parametros.PorcentajeCuotaSocioInterior / 100.0);
                    }

                    Recibo reciboNuevo;
                    switch (socio.MedioDePago)
                    {
                        case MediosDePago.RED_PAGOS:
                            // The replacement keeps the original's number, date and period, and
                            // only the period type and amount change.
                            reciboNuevo = new RedPagos()
                            {
                                NroRecibo = recibo.NroRecibo,
                                Estado = EstadoRecibo.PENDIENTE,
                                Monto = cuota,
                                FechaGenerado = recibo.FechaGenerado,
                                Ano = recibo.Ano,
                                Mes = recibo.Mes,
                                SocioId = socio.SocioID,
                                FormaDePago = formaDePago
                            };
                            break;
                        case MediosDePago.OCA:
                            reciboNuevo = new OCA()
                            {
                                NroRecibo = recibo.NroRecibo,
                                Estado = EstadoRecibo.PENDIENTE,
                                Monto = cuota,
                                FechaGenerado = recibo.FechaGenerado,
                                Ano = recibo.Ano,
                                Mes = recibo.Mes,
                                SocioId = socio.SocioID,
                                FormaDePago = formaDePago
                            };

                            break;
                        case MediosDePago.VISA:
                            reciboNuevo = new Visa()
                            {
                                Reboto = false,
                                NroRecibo = recibo.NroRecibo,
                                Estado = EstadoRecibo.PENDIENTE,
                                Monto = cuota,
                                FechaGenerado = recibo.FechaGenerado,
                                Ano = recibo.Ano,
                                Mes = recibo.Mes,
                                SocioId = socio.SocioID,
                                FormaDePago = formaDePago
                            };
                            break;
                        default:
                            reciboNuevo = new Default()
                            {
                                NroRecibo = recibo.NroRecibo,
                                Estado = EstadoRecibo.PENDIENTE,
                                Monto = cuota,
                                FechaGenerado = recibo.FechaGenerado,
                                Ano = recibo.Ano,
                                Mes = recibo.Mes,
                                SocioId = socio.SocioID,
                                FormaDePago = formaDePago
                            };
                            break;
                    }
                    socio.Recibos.Add(reciboNuevo);

                    // Removal and insertion share one SaveChanges, so the receipt number stays
                    // held by a single row after the save.
                    db.Reciboes.Remove(recibo);

                    db.SaveChanges();
                    List<Recibo> recibosAMarcarPagados;
                    cantRecibosPagados = socio.PagarFacturasConSaldoAFavor(userName, out recibosAMarcarPagados);
                    db.SaveChanges();

                    foreach (var r in recibosAMarcarPagados)
                    {
                        string logMessage = r.ToOneLineString() + " - RECIBO PAGADO CON SALDO A FAVOR (" + userName + ")";
                        LogServices.LogRecibos(NLog.LogLevel.Info, logMessage);
                        _rewardsServices.CrearPagoCuota(r, userName);
                    }

                    return 0;
                }
                return -1;
            }
            catch (Exception e)
            {
                LogServices.Log(e);
                // Any exception in the checks or the conversion, including one from PartirRecibo,
                // is logged and returned as -1.
                return -1;
            }
        }

        /// <summary>
        /// Renders one receipt as a PDF through the RDLC report at rdlcPath. The bytes, MIME type
        /// and a download name are returned through out parameters.
        /// </summary>
        public void ImprimirRecibo(Guid reciboId, string rdlcPath, out Byte[] renderedBytes, out string mimeType, out string name)
        {
            LocalReport lr = new LocalReport();
            lr.ReportPath = rdlcPath;

            var recibos = db.Reciboes.Where(x => x.ReciboId == reciboId);

            // First throws InvalidOperationException when the id does not exist, before any
            // rendering starts.
            var re = recibos.First();

            // The download name includes the member's CI, so receipts of the same member share a
            // name.
            name = string.Format("Recibo - {0}", re.Socio.Ci);

            // ToList runs the query first, because LINQ to Entities cannot translate a constructor
            // call with arguments. The ReciboPdf objects are then built in memory.
            IEnumerable<ReciboPdf> pdfList = db.Reciboes.Where(x => x.ReciboId == reciboId).ToList().Select(x => new ReciboPdf(x));

            PermissionSet ps = new PermissionSet(PermissionState.Unrestricted);
            lr.SetBasePermissionsForSandboxAppDomain(ps);

            // "ReciboPdf" must match the dataset name declared in the RDLC file, or rendering
            // fails.
            lr.DataSources.Add(new ReportDataSource("ReciboPdf", pdfList));

            string reportType = "PDF";
            string encoding;
            string fileNameExtension;
            string deviceInfo = "<DeviceInfo>" + "<OutputFormat>PDF</OutputFormat>" + "</DeviceInfo>";
            Warning[] warnings;
            string[] streams;
            // Disposing the report right after Render frees its resources once the bytes are
            // produced.
            using (lr)
                renderedBytes = lr.Render(reportType, deviceInfo, out mimeType, out encoding, out fileNameExtension, out streams, out warnings);
        }
    }
}
