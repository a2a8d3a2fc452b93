/*
 * Reads and archives card print requests and fetches the photo attached to one. Active requests
 * are those with Activa set; archiving clears that flag so the request drops out of
 * GetSolicitudesActivas. DownloadPicture downloads the photo from the request's URL and reports a
 * file name and image format for it.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using Entidades;
using Servicios.Helpers;

namespace Servicios
{
    public class SolicitudesImpresionCarnetServices
    {
        private ApplicationDbContext db { get; set; }
        private LogServices LogServices { get; set; }

        public SolicitudesImpresionCarnetServices()
        {
            db = new ApplicationDbContext();
            LogServices = new LogServices();
        }

        public SolicitudImpresionCarnet GetSolicitud(Guid id)
        {
            // First throws when no request has this id.
            return db.SolicitudesImpresionCarnet.First(x => x.Id == id);
        }

        public List<SolicitudImpresionCarnet> GetSolicitudesActivas()
        {
            return db.SolicitudesImpresionCarnet.Where(x => x.Activa).ToList();
        }

        public void ArchivarSolicitud(Guid id)
        {
            var solicitud = db.SolicitudesImpresionCarnet.Find(id);
            solicitud.Activa = false;
            db.SaveChanges();
        }

        public byte[] DownloadPicture(Guid id, out string name, out ImageFormat contentType)
        {
            try
            {
                var solicitud =
                    db.SolicitudesImpresionCarnet.FirstOrDefault(
                        x => x.Id == id);
                // The name is the member's name plus the extension after the last dot of the URL's
                // last segment, e.g. ".../foto.jpg" gives "Nombre.jpg".
                name = $"{solicitud.Socio.Nombre}." +
                       $"{solicitud.UrlFoto.Split('/').Last().Split('.').Last()}";

                byte[] imageBytes;
                using (var wc = new System.Net.WebClient())
                    imageBytes = wc.DownloadData(solicitud.UrlFoto);
                contentType = ImageHelper.GetContentType(imageBytes);
                return imageBytes;
            }
            catch (Exception e)
            {
                LogServices.Log(e);
                name = "";
                contentType = null;
                return null;
            }
        }
    }
}
