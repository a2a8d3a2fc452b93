/*
 * Image helpers on System.Drawing: cutting a rectangle out of an image, scaling to exact
 * dimensions, and finding the format of encoded bytes. Both drawing methods return a new Bitmap
 * that the caller must dispose, and they leave the input image untouched.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Servicios
{
    public static class ImageHelper
    {
        public static Image CropImage(Image original, Rectangle area)
        {
            // Any part of area lying outside original stays transparent in the new 32-bit ARGB
            // bitmap.
            var recorte = new Bitmap(area.Width, area.Height);
            using (var g = Graphics.FromImage(recorte))
            {
                g.DrawImage(original, new Rectangle(0, 0, area.Width, area.Height), area, GraphicsUnit.Pixel);
            }
            return recorte;
        }

        public static Image ResizeImage(Image imagen, int ancho, int alto)
        {
            var resultado = new Bitmap(ancho, alto);
            using (var g = Graphics.FromImage(resultado))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // Stretches to the exact size without keeping the aspect ratio: 400×200 into
                // 100×100 shrinks the width by 4 but the height by 2.
                g.DrawImage(imagen, 0, 0, ancho, alto);
            }
            return resultado;
        }

        public static ImageFormat GetContentType(byte[] imagen)
        {
            using (var img = Image.FromStream(new MemoryStream(imagen)))
            {
                var formatos = new[] { ImageFormat.Jpeg, ImageFormat.Png, ImageFormat.Gif, ImageFormat.Bmp, ImageFormat.Tiff, ImageFormat.Icon };
                // Bytes that are not an image make Image.FromStream throw ArgumentException. A
                // Guid match returns the shared static ImageFormat, which callers can compare by
                // reference; other formats fall back to RawFormat.
                return formatos.FirstOrDefault(f => f.Guid == img.RawFormat.Guid) ?? img.RawFormat;
            }
        }
    }
}
