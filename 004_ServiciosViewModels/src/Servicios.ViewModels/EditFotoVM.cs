/*
 * Crop-editor settings for a socio photo: the target result size, plus an initial selection
 * derived from the original width.
 */
using System;

namespace Servicios.ViewModels
{
    public class EditFotoVM
    {
        public EditFotoVM(string urlFoto, Guid socioId, int resultHeightPx, int resultWidthPx, int originalXWidthPx)
        {
            // The selection starts at half the original width, rounded down, so 801 gives 400.
            this.SelectXInitPx = (int)Math.Floor(((double)originalXWidthPx / 2));
            this.ResultWidthPx = resultWidthPx;
            this.ResultHeightPx = resultHeightPx;
            this.SocioId = socioId;
            this.UrlFoto = urlFoto;
        }

        public string UrlFoto { get; private set; }
        public Guid SocioId { get; private set; }
        public int ResultHeightPx { get; private set; }
        public int ResultWidthPx { get; private set; }
        public int SelectXInitPx { get; private set; }

        public int SelectHeightInitPx()
        {
            // Gives the height for that width at the result ratio. A result of 300 by 400 gives a
            // ratio of 0.75, and 400 / 0.75 floors to 533. ResultHeightPx must be nonzero for the
            // ratio to be finite.
            return (int)Math.Floor(((double)this.SelectXInitPx / this.AspectRatio()));
        }

        public double AspectRatio()
        {
            return ((double)this.ResultWidthPx / (double)this.ResultHeightPx);
        }
    }
}
