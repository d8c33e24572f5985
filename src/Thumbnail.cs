using System;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace MarkerDetection
{
    public class Thumbnail
    {
        // This function returns a size if you need to downscale the image
        public static Size AdaptProportionalSize(Size szMax, Size szReal)
        {
            if ((szMax.Width < 1) || (szMax.Height < 1) || (szReal.Width < 1) || (szReal.Height < 1))
                return Size.Empty;
            int nNewWidth;
            int nNewHeight;
            double dMaxRatio = (double)szMax.Width / szMax.Height;
            double dRealRatio = (double)szReal.Width / szReal.Height;

            // A wider image is limited by width, otherwise by height. For example, with max
            // 512x512 and real 4000x3000 the ratio is 1.333, giving 512x384.
            if (dMaxRatio < dRealRatio)
            {
                nNewWidth = Math.Min(szMax.Width, szReal.Width);
                nNewHeight = (int)Math.Round(nNewWidth / dRealRatio);
            }
            else
            {
                nNewHeight = Math.Min(szMax.Height, szReal.Height);
                nNewWidth = (int)Math.Round(nNewHeight * dRealRatio);
            }
            return new Size(nNewWidth, nNewHeight);
        }

        public static Bitmap GetThumbnailImage(string filename, Size szMax)
        {
            using (var fs = new FileStream(filename, FileMode.Open, FileAccess.Read)) {
                // The stream must stay open for the Image's lifetime, so the thumbnail is created
                // before either is disposed.
                using (var img = Image.FromStream(fs, true, false)) {
                    // adapt size to max. possible size
                    Size sz = AdaptProportionalSize(szMax, img.Size);
                    // scale the full image, not an embedded preview that may be smaller
                    return new Bitmap(img, sz);
                }
            }
        }
    }
}
