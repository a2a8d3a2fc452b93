using Entidades;
using Entidades.exceptions;
using NLog;
using Servicios.ViewModels;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Net.Mail;

namespace Servicios
{
    /// <summary>
    /// Defines debtor mails by a range of days of debt, queues one MailDeuda per matching socio and
    /// sends or bounces them.
    /// </summary>
    public class MailDeudoresServices
    {
        #region GET_SERVICES
        private ApplicationDbContext db { get; set; }
        private ParametrosServices ParametrosServices { get; set; }
        private CategoriasServices CategoriasServices { get; set; }
        private MailsServices MailsServices { get; set; }
        private LogServices LogServices { get; set; }
        #endregion GET_SERVICES


        public MailDeudoresServices()
        {
            db = new ApplicationDbContext();
            ParametrosServices = new ParametrosServices();
            CategoriasServices = new CategoriasServices();
            MailsServices = new MailsServices();
            LogServices = new LogServices();
        }

        /// <summary>
        /// Elimina una definición de Mail
        /// </summary>
        /// <param name="id">Id del a definición</param>
        public void DeleteDefinition(Guid id)
        {
            var definicionMail = db.DefinicionesMailDeudores.Find(id);
            // The definition's mails are deleted and saved before the definition is removed.
            DeleteMailsDeudaFromDefinition(id);
            db.DefinicionesMailDeudores.Remove(definicionMail);
            db.SaveChanges();
        }

        /// <summary>
        /// Crea una nueva definición de Mail
        /// </summary>
        /// <param name="viewmodel">Modelo</param>
        /// <returns>Código de resultado: 0 OK, 1 ya existe un mail para ese rango de días, 2 días mínimos mayores a días máximos</returns>
        public int CreateDefinition(DefinicionMailDeudoresVM viewmodel)
        {
            // int.Parse throws FormatException for non-numeric input.
            int min = int.Parse(viewmodel.DiasMinimo);
            int max = int.Parse(viewmodel.DiasMaximo);

            // The three tests cover the new min inside an existing range, the new max inside one,
            // and the new range enclosing one. Bounds are inclusive, so 60–90 clashes with an
            // existing 30–60. This check runs before the min/max check, so a reversed range that
            // overlaps returns 1.
            if(db.DefinicionesMailDeudores.Any(x => x.Id != viewmodel.Id && ((min >= x.DiasMinimo && min <= x.DiasMaximo) || (max >= x.DiasMinimo && max <= x.DiasMaximo) || (min <= x.DiasMinimo && max >= x.DiasMaximo))))
            {
                //Ya existe un mail deuda para ese rango de días
                return 1;
            }

            if (max < min)
            {
                //Días mínimos son mayores a días máximos
                return 2;
            }

            var model = new DefinicionMailDeudores
            {
                DiasMinimo = min,
                DiasMaximo = max,
                Asunto = viewmodel.Asunto,
                Cabezal = viewmodel.Cabezal,
                Cuerpo = viewmodel.Cuerpo,
                Firma = viewmodel.Firma
            };
            db.DefinicionesMailDeudores.Add(model);
            db.SaveChanges();
            return 0;
        }

        /// <summary>
        /// Edita una definición de mail
        /// </summary>
        /// <param name="viewmodel">Modelo</param>
        /// <returns>Código de resultado: 0 OK, 1 ya existe un mail para ese rango de días, 2 días mínimos mayores a días máximos</returns>
        public int EditDefinition(DefinicionMailDeudoresVM viewmodel)
        {
            int min = int.Parse(viewmodel.DiasMinimo);
            int max = int.Parse(viewmodel.DiasMaximo);

            // The definition being edited is excluded by Id so it doesn't clash with itself.
            if (db.DefinicionesMailDeudores.Any(x => x.Id != viewmodel.Id && ((min >= x.DiasMinimo && min <= x.DiasMaximo) || (max >= x.DiasMinimo && max <= x.DiasMaximo) || (min <= x.DiasMinimo && max >= x.DiasMaximo))))
            {
                //Ya existe un mail deuda para ese rango de días
                return 1;
            }

            if (max < min)
            {
                //Días mínimos son mayores a días máximos
                return 2;
            }

            var model = db.DefinicionesMailDeudores.Include(x => x.MailsDeuda).First(x => x.Id == viewmodel.Id);

            //Si los días cambiaron, los mails de deuda se eliminan
            if (model.DiasMaximo != max || model.DiasMinimo != min)
            {
                db.MailsDeuda.RemoveRange(model.MailsDeuda);
            }

            model.DiasMinimo = min;
            model.DiasMaximo = max;
            model.Asunto = viewmodel.Asunto;
            model.Cabezal = viewmodel.Cabezal;
            model.Cuerpo = viewmodel.Cuerpo;
            model.Firma = viewmodel.Firma;
            db.SaveChanges();
            return 0;

        }

        /// <summary>
        /// Genera los mails de deuda correspondientes a la definición dada
        /// </summary>
        /// <param name="id">Id de la definición</param>
        /// <returns>Cantidad de mails generados</returns>
        public int GenerateMails(Guid id, string userName)
        {
            var definition = db.DefinicionesMailDeudores.First(x => x.Id == id);

            //Socios activos con recibos en estado activo
            var socios = db.Socios.Where(x => x.Activo && x.Recibos.Any(r => r.Estado == EstadoRecibo.ACTIVO)).Include(x => x.Recibos).ToList();

            int total = 0;

            //Se borran todos los mails deuda creados actualmente DE ESTA DEFINICIÓN
            DeleteMailsDeudaFromDefinition(id);

            //Se agregan los mails deuda correspondientes
            foreach (var socio in socios)
            {
                if (MustGenerateMailDeuda(socio, definition.DiasMaximo, definition.DiasMinimo))
                {
                    total++;
                    definition.MailsDeuda.Add(new MailDeuda { Estado = EstadoMailDeuda.PENDIENTE, SocioId = socio.SocioID });
                }
            }

            // Local server time.
            definition.UltimasFechaGeneracion = DateTime.Now;
            db.SaveChanges();

            string log = $"Se crearon {total} mails de deuda para el rango de {definition.DiasMinimo} a {definition.DiasMaximo} días ({userName})";
            this.LogServices.LogMailsDeudores(NLog.LogLevel.Info, log);
            return total;
        }

        /// <summary>
        /// Obtiene todas las definiciones de mail para deudores
        /// </summary>
        /// <returns>Lista de DefinicionMailDeudores</returns>
        public List<DefinicionMailDeudores> GetAllDefinitions()
        {
            return db.DefinicionesMailDeudores.ToList();
        }

        /// <summary>
        /// Obtiene los mails deuda de la definición
        /// </summary>
        /// <param name="id">Id de la definición</param>
        /// <returns>Lista de mails deuda</returns>
        public List<MailDeuda> GetAll(Guid id)
        {
            // An unknown id gives an empty list instead of throwing.
            var model = db.DefinicionesMailDeudores.FirstOrDefault(x => x.Id == id);
            if (model == null)
            {
                return new List<MailDeuda>();
            }
            return model.MailsDeuda.ToList();
        }

        /// <summary>
        /// Obtiene la definición de mail deudor
        /// </summary>
        /// <param name="id">Id de la definición</param>
        /// <returns>ViewModel correspondiente a la definición</returns>
        public DefinicionMailDeudoresVM GetDefinitionVm(Guid id)
        {
            var model = db.DefinicionesMailDeudores.First(x => x.Id == id);
            var viewmodel = new DefinicionMailDeudoresVM
            {
                Id = model.Id,
                DiasMinimo = model.DiasMinimo.ToString(),
                DiasMaximo = model.DiasMaximo.ToString(),
                Asunto = model.Asunto,
                Cabezal = model.Cabezal,
                Cuerpo = model.Cuerpo,
                Firma = model.Firma
            };

            return viewmodel;
        }

        /// <summary>
        /// Obtiene la definición de mail deudor
        /// </summary>
        /// <param name="id">Id de la definición</param>
        /// <returns>Definicion</returns>
        public DefinicionMailDeudores GetDefinition(Guid id)
        {
            var model = db.DefinicionesMailDeudores.First(x => x.Id == id);
            return model;
        }

        /// <summary>
        /// Elimina los mails deuda correspondientes a la definición
        /// </summary>
        /// <param name="id">Id de la definición</param>
        public void DeleteMailsDeudaFromDefinition(Guid id)
        {
            var model = db.DefinicionesMailDeudores.Find(id);
            db.MailsDeuda.RemoveRange(model.MailsDeuda);
            db.SaveChanges();
        }

        /// <summary>
        /// Obtiene el contenido HTML necesario para completar el modal de la vista
        /// </summary>
        /// <param name="id">Id del mail deuda</param>
        /// <returns>ModalMailVM</returns>
        public ModalMailVM GetModal(Guid id)
        {
            var model = db.MailsDeuda.FirstOrDefault(x => x.Id == id);
            var result = new ModalMailVM();

            if (model != null)
            {
                string masInformacion = (model.Estado == EstadoMailDeuda.REBOTADO) ? "&nbsp;<span style='color:red;'>(" + model.MotivoRebote + ")</span>" : "";
                result.Title = $"Mail para: <a href=/socios/details/{model.SocioId} target='_blank'>{WebUtility.HtmlEncode(model.Socio.Nombre)} {WebUtility.HtmlEncode(model.Socio.Apellido)}</a>" + masInformacion;
                result.Content = GenerateMailContent(model.Socio, model.DefinicionMailDeudores);
            }

            return result;
        }

        /// <summary>
        /// Obtiene el contenido HTML necesario para completar el modal de la vista de ejemplo
        /// </summary>
        /// <param name="id">Id de la definición</param>
        /// <returns>ModalMailVM</returns>
        public ModalMailVM GetModalDummy(Guid id)
        {
            var socio = GetSocioDummy();
            var definition = db.DefinicionesMailDeudores.First(x => x.Id == id);

            return new ModalMailVM
            {
                Title = $"Mail para: <a href='#'>{socio.Nombre} {socio.Apellido}</a>",
                Content = GenerateMailContent(socio, definition)
            };
        }

        /// <summary>
        /// Cancela el envio de un mail y lo elimina de la base
        /// </summary>
        /// <param name="id">Id del mail deuda</param>
        public void Cancel(Guid id)
        {
            // Cancelling deletes the mail. It is not marked as bounced.
            var model = db.MailsDeuda.FirstOrDefault(x => x.Id == id);
            db.MailsDeuda.Remove(model);
            db.SaveChanges();
        }

        /// <summary>
        /// Envia el mail deuda, elimina el mail de la base de datos
        /// </summary>
        /// <param name="id">Id del mail deuda</param>
        /// <returns>0 OK, 1 Email vacío o null, 2 Email incorrecto, 3 Socio sin deudas, 4 Deuda fuera del rango de días, 5 Exception</returns>
        public int Enviar(Guid id)
        {
            try
            {
                var model = db.MailsDeuda.First(x => x.Id == id);
                var definition = model.DefinicionMailDeudores;
                var socio = db.Socios.First(x => x.SocioID == model.SocioId);

                //Se chequea que el socio tenga deudas, sino se rebota el mail
                if (socio.Recibos.All(r => r.Estado != EstadoRecibo.ACTIVO))
                {
                    model.Estado = EstadoMailDeuda.REBOTADO;
                    model.MotivoRebote = "El socio ya no mantiene deuda con el club";
                    db.SaveChanges();
                    return 3;
                }

                if (!MustGenerateMailDeuda(socio, definition.DiasMaximo, definition.DiasMinimo))
                {
                    model.Estado = EstadoMailDeuda.REBOTADO;
                    model.MotivoRebote = "La deuda del socio ya no cae dentro de los parámetros definidos";
                    db.SaveChanges();
                    return 4;
                }

                var subject = definition.Asunto;

                if (String.IsNullOrEmpty(model.Socio.Email) || String.IsNullOrWhiteSpace(model.Socio.Email))
                {
                    model.Estado = EstadoMailDeuda.REBOTADO;
                    model.MotivoRebote = "El socio no tiene dirección de email asociada";
                    db.SaveChanges();
                    return 1;
                }

                if (!IsValidEmail(model.Socio.Email))
                {
                    model.Estado = EstadoMailDeuda.REBOTADO;
                    model.MotivoRebote = "La dirección de email asociada al socio es incorrecta";
                    db.SaveChanges();
                    return 2;
                }

                var body = GenerateMailContent(model.Socio, definition);
                MailsServices.EnviarCorreoDeuda(body, subject, model.Socio.Email);

                // The mail is removed only after EnviarCorreoDeuda returns without throwing.
                db.MailsDeuda.Remove(model);
                db.SaveChanges();
                return 0;
            }
            catch (Exception e)
            {
                LogServices.Log(e);
                var model = db.MailsDeuda.First(x => x.Id == id);

                model.Estado = EstadoMailDeuda.REBOTADO;
                model.MotivoRebote = "Ha ocurrido un error";
                db.SaveChanges();
                return 5;
            }

        }

        /// <summary>
        /// Envia todos los mails deudas
        /// </summary>
        /// <param name="id">Id de la definición</param>
        /// <param name="enviados">Out parámetro. Mails enviados</param>
        /// <param name="rebotes">Out parámetro. Mails rebotados </param>
        public void EnviarTodos(Guid id, out int enviados, out int rebotes)
        {
            enviados = 0;
            rebotes = 0;
            var model = db.DefinicionesMailDeudores.First(x => x.Id == id);

            // The ids are copied first because Enviar removes mails from this collection while the
            // loop runs. Mails already marked REBOTADO are included and sent again.
            var existingMails = model.MailsDeuda.Select(item => item.Id).ToList();

            foreach (var mailId in existingMails)
            {
                var result = Enviar(mailId);
                // Every nonzero code, including 5 for an exception, counts as a bounce.
                if (result == 0)
                {
                    enviados++;
                }
                else
                {
                    rebotes++;
                }
            }
        }

        /// <summary>
        /// Cancela todos los mails deuda de la definición
        /// </summary>
        /// <param name="id">Id de la definición</param>
        public void CancelarTodos(Guid id)
        {
            var definition = db.DefinicionesMailDeudores.First(x => x.Id == id);
            db.MailsDeuda.RemoveRange(definition.MailsDeuda);
            db.SaveChanges();
        }

        /// <summary>
        /// Envía un mail de ejemplo
        /// </summary>
        /// <param name="definitioId">Id de la definición</param>
        /// <param name="email">Email de recepción</param>
        /// <returns>0 OK, 1 Email inválido, 2 exception</returns>
        public int EnviarDummy(Guid definitioId, string email)
        {
            try
            {
                var definition = db.DefinicionesMailDeudores.First(x => x.Id == definitioId);
                var socio = GetSocioDummy();
                var subject = definition.Asunto;

                if (!IsValidEmail(email))
                {
                    return 1;
                }
                    string body = GenerateMailContent(socio, definition);

                MailsServices.EnviarCorreoDeuda(body, subject, email);

                return 0;
            }
            catch (Exception)
            {
                return 2;
            }


        }


        #region Private methods

        /// <summary>
        /// Verifica que se debe generar un mail deudor
        /// </summary>
        /// <param name="socio">Socio</param>
        /// <param name="max">Días máximos</param>
        /// <param name="min">Días mínimos</param>
        /// <returns>True o False</returns>
        private bool MustGenerateMailDeuda(Socio socio, int max, int min)
        {
            //La idea es obtener el recibo más antiguo que se pueda tomar como referencia para generar el rango de días
            var reciboMasAntiguo = socio.Recibos.Where(x => x.Estado == EstadoRecibo.ACTIVO).OrderBy(x => x.FechaGenerado).FirstOrDefault();

            if (reciboMasAntiguo == null)
            {
                return false;
            }

            // Whole days, truncated. A recibo generated 45 days and 20 hours ago gives 45, which
            // falls inside a 30–60 range.
            int dias = (DateTime.Now - reciboMasAntiguo.FechaGenerado).Days;
            return (dias >= min && dias <= max);
        }

        /// <summary>
        /// Genera el contenido en HTML del mail
        /// </summary>
        /// <param name="model">Socio</param>
        /// <param name="definition">Definición</param>
        /// <returns>HTML string</returns>
        private string GenerateMailContent(Socio model, DefinicionMailDeudores definition)
        {
            var cabezal = GenerateCabezalMail(model, definition.Cabezal);
            var cuerpo = GenerateCuerpoMail(model, definition.Cuerpo);
            var firma = GenerateFirmaMail(definition.Firma);

            // Cabezal and cuerpo are separated by a <br/>. The firma follows the cuerpo directly.
            return $"<div>{cabezal}</div><br/><div>{cuerpo}</div><div>{firma}</div>";
        }

        /// <summary>
        /// Genera el contenido HTML de la firma
        /// </summary>
        /// <param name="firma">String de la firma</param>
        /// <returns>HTML string</returns>
        private object GenerateFirmaMail(string firma)
        {
            var content = "";
            if (!String.IsNullOrEmpty(firma))
            {
                // Each line becomes its own zero-margin paragraph. With CRLF input the '\r' stays
                // at the end of each line.
                var texts = firma.Split('\n');
                foreach (var item in texts)
                {
                    content += $"<p style='margin: 0'>{item}</p>";
                }
            }
            return content;
        }

        /// <summary>
        /// Genera el contenido HTML del cabezal del mail
        /// </summary>
        /// <param name="model">Socio</param>
        /// <param name="header">Definición del cabezal</param>
        /// <returns>HTML string</returns>
        private string GenerateCabezalMail(Socio model, Header header)
        {
            var content = "";
            // Prefix and Subfix go in as they are, so they can carry markup. Socio names are
            // HTML-encoded. Every part ends with a space.
            if (!String.IsNullOrEmpty(header.Prefix))
            {
                content += header.Prefix + " ";
            }
            if (header.IncluirNombre != MailDeudoresIncluirNombre.NO_INCLUIR)
            {
                if (header.IncluirNombre == MailDeudoresIncluirNombre.NOMBRE)
                {
                    content += WebUtility.HtmlEncode(model.Nombre) + " ";
                }
                else if (header.IncluirNombre == MailDeudoresIncluirNombre.APELLIDO)
                {
                    content += WebUtility.HtmlEncode(model.Apellido) + " ";

                }
                else if (header.IncluirNombre == MailDeudoresIncluirNombre.NOMBRE_Y_APELLIDO)
                {
                    content += WebUtility.HtmlEncode(model.Nombre) + " " + WebUtility.HtmlEncode(model.Apellido) + " ";
                }
            }
            if (!String.IsNullOrEmpty(header.Subfix))
            {
                content += header.Subfix + " ";
            }

            return content;
        }

        /// <summary>
        /// Genera el contenido HTML del cuerpo del mail
        /// </summary>
        /// <param name="model">Socio</param>
        /// <param name="body">Definición del cuerpo</param>
        /// <returns>HTML String</returns>
        private string GenerateCuerpoMail(Socio model, Body body)
        {
            string content = "";
            if (!String.IsNullOrEmpty(body.Begin))
            {
                content += "<div>";
                // Each line of Begin and End becomes a <p>.
                var beginList = body.Begin.Split('\n');
                content = beginList.Aggregate(content, (current, item) => current + ("<p>" + item + "</p>"));
                content += "</div>";
            }

            string list;
            if (body.IncluirRecibos != MailDeudoresIncluirRecibos.NO_INCLUIR)
            {
                list = "<table style='border:1px solid black;border-collapse: collapse;'>" +
                               "<tr>" +
                               "<th style='padding: 5px;border:1px solid black;border-collapse: collapse;'>Fecha</th>" +
                               "<th  style='padding: 5px;border:1px solid black;border-collapse: collapse;'>Monto</th>" +
                               "<th style='padding: 5px;border:1px solid black;border-collapse: collapse;'>Estado</th>" +
                               "</tr>";

                if (body.IncluirRecibos == MailDeudoresIncluirRecibos.PENDIENTES)
                {
                    foreach (var item in model.Recibos.Where(x => x.Estado == EstadoRecibo.ACTIVO).OrderByDescending(x => x.FechaGenerado))
                    {
                        list +=
                                $"<tr><td style='padding: 5px;border:1px solid black;border-collapse: collapse;' >{item.FechaGenerado.ToShortDateString()}</td>" +
                                $"<td style='padding: 5px;border:1px solid black;border-collapse: collapse;' >{item.Monto.ToString("N0")}</td>" +
                                $"<td style='padding: 5px;border:1px solid black;border-collapse: collapse;' >{item.Estado.ToFriendlyString()}</td></tr>";
                    }
                }
                else if (body.IncluirRecibos == MailDeudoresIncluirRecibos.TODOS)
                {
                    foreach (var item in model.Recibos.OrderByDescending(x => x.FechaGenerado))
                    {
                        list +=
                                $"<tr><td style='padding: 5px;border:1px solid black;border-collapse: collapse;' >{item.FechaGenerado.ToShortDateString()}</td>" +
                                $"<td style='padding: 5px;border:1px solid black;border-collapse: collapse;' >{item.Monto.ToString("N0")}</td>" +
                                $"<td style='padding: 5px;border:1px solid black;border-collapse: collapse;' >{item.Estado.ToFriendlyString()}</td></tr>";
                    }
                }
                list += "</table><p></p>";
                content += $"<div>{list}</div>";
            }




            if (!String.IsNullOrEmpty(body.End))
            {
                content += "<div>";
                var endList = body.End.Split('\n');
                content = endList.Aggregate(content, (current, item) => current + ("<p>" + item + "</p>"));
                content += "</div>";
            }

            return content;
        }

        /// <summary>
        /// Verifica que el email sea correcto
        /// </summary>
        /// <param name="email">Email</param>
        /// <returns>True o False</returns>
        private bool IsValidEmail(string email)
        {
            try
            {
                var addr = new MailAddress(email);
                return addr.Address == email;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Genera un socio de ejemplo
        /// </summary>
        /// <returns>Socio</returns>
        private Socio GetSocioDummy()
        {
            var socio = new Socio
            {
                Nombre = "Carlos",
                Apellido = "Ejemplo"
            };

            // The amount comes from the current subscriber category.
            var cuotaMensual = CategoriasServices.GetSuscriptor().Mensual;

            var esteMes = DateTime.Now;
            var haceUnMes = esteMes.AddMonths(-1);
            var haceDosMeses = esteMes.AddMonths(-2);
            var haceTresMeses = esteMes.AddMonths(-3);

            // Two ACTIVO recibos (this month and last month) and two PAGO recibos. The sample
            // therefore shows pending and paid rows, and its debt is about one month old.
            var recibos = new List<Recibo>
                {
                    new Recibo { Ano = esteMes.Year, Estado = EstadoRecibo.ACTIVO, FechaGenerado = esteMes, FormaDePago = FormaDePago.SuscripcionPorCobrador, Mes = esteMes.Month, Monto = cuotaMensual },
                    new Recibo { Ano = haceUnMes.Year, Estado = EstadoRecibo.ACTIVO, FechaGenerado = haceUnMes, FormaDePago = FormaDePago.SuscripcionPorCobrador, Mes = haceUnMes.Month, Monto = cuotaMensual },
                    new Recibo { Ano = haceDosMeses.Year, Estado = EstadoRecibo.PAGO, FechaGenerado = haceDosMeses, FormaDePago = FormaDePago.SuscripcionPorCobrador, Mes = haceDosMeses.Month, Monto = cuotaMensual },
                    new Recibo { Ano = haceTresMeses.Year, Estado = EstadoRecibo.PAGO, FechaGenerado = haceTresMeses, FormaDePago = FormaDePago.SuscripcionPorCobrador, Mes = haceTresMeses.Month, Monto = cuotaMensual },
                };
            socio.Recibos = recibos;
            return socio;
        }
        #endregion


    }
}
