using Entidades;
using System;

namespace WebApplication1.Models.ViewModels
{
    /// <summary>Un pre-socio para su vista de detalle (la foto se escribe en ~/Fotos/{Id}.jpg).</summary>
    public class PreSocioModel
    {
        public PreSocioModel(PreSocio preSocio)
        {
            PreSocio = preSocio;
        }

        public PreSocio PreSocio { get; private set; }

        public string UrlFoto
        {
            // App-relative path with a leading ~; resolve it, e.g. with Url.Content, before
            // writing it into HTML.
            get { return "~/Fotos/" + PreSocio.Id + ".jpg"; }
        }
    }
}
