using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

namespace DllImageUtil
{
    /// <summary>
    /// Image helpers: rotate, crop, shrink, save as JPEG and find the brightest column.
    /// </summary>
    public static class ImageUtil
    {
        /// <summary>
        /// Turns the bitmap in place and returns it, so that no copy is left undisposed.
        /// </summary>
        public static Bitmap KiRotate(Bitmap bmp, RotateFlipType type)
        {
            bmp.RotateFlip(type);
            return bmp;
        }

        public static void zipBitmap(Bitmap bmp, string fileName, long quality)
        {
            ImageCodecInfo jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
            EncoderParameters parameters = new EncoderParameters(1);
            parameters.Param[0] = new EncoderParameter(Encoder.Quality, quality);
            bmp.Save(fileName, jpeg, parameters);
        }

        public static Bitmap copyImage(Bitmap bmp, Rectangle rect)
        {
            Bitmap ret = new Bitmap(rect.Width, rect.Height);
            using (Graphics g = Graphics.FromImage(ret))
            {
                g.DrawImage(bmp, new Rectangle(0, 0, rect.Width, rect.Height), rect, GraphicsUnit.Pixel);
            }
            return ret;
        }

        /// <summary>
        /// The thumbnail: every step-th pixel, Width/step by Height/step.
        /// </summary>
        public static Bitmap changeImageSize_fast(Bitmap bmp, int step)
        {
            Bitmap ret = new Bitmap(bmp.Width / step, bmp.Height / step);
            for (int y = 0; y < ret.Height; y++)
            {
                for (int x = 0; x < ret.Width; x++)
                {
                    ret.SetPixel(x, y, bmp.GetPixel(x * step, y * step));
                }
            }
            return ret;
        }

        /// <summary>
        /// The x of the brightest sampled column when it is brighter than the mean of all sampled
        /// columns by more than minRise, else -1.
        /// </summary>
        public static int getSunlight_RGB(Bitmap bmp, int step, int minRise)
        {
            double sum = 0, best = -1;
            int count = 0, bestX = -1;
            for (int x = 0; x < bmp.Width; x += step)
            {
                double column = 0;
                int rows = 0;
                for (int y = 0; y < bmp.Height; y += step, rows++)
                {
                    Color c = bmp.GetPixel(x, y);
                    column += (c.R + c.G + c.B) / 3.0;
                }
                column /= rows;
                sum += column;
                count++;
                if (column > best)
                {
                    best = column;
                    bestX = x;
                }
            }
            return best > sum / count + minRise ? bestX : -1;
        }

        public static int getSunLine(Bitmap bmp, int step)
        {
            return getSunlight_RGB(bmp, step, 0);
        }
    }
}
