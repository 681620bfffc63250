using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace DllNikonImageUtil
{
    /// <summary>
    /// Finds the book lying on the scanner's background.
    /// </summary>
    public static class ImageUtil
    {
        /// <summary>
        /// The background colour is the mean of the outer border; a pixel whose colour differs from
        /// it by more than colorDistance belongs to the book. Returns the book's bounding box grown
        /// by edgeWidth and clipped to the image, or the whole image when no pixel belongs to it.
        /// </summary>
        public static Rectangle getBookRange(Bitmap bmp, bool drawTestImage, int step, int edgeWidth, int colorDistance)
        {
            long r = 0, g = 0, b = 0, n = 0;
            for (int x = 0; x < bmp.Width; x += step)
            {
                foreach (int y in new int[] { 0, bmp.Height - 1 })
                {
                    Color c = bmp.GetPixel(x, y);
                    r += c.R; g += c.G; b += c.B; n++;
                }
            }
            for (int y = 0; y < bmp.Height; y += step)
            {
                foreach (int x in new int[] { 0, bmp.Width - 1 })
                {
                    Color c = bmp.GetPixel(x, y);
                    r += c.R; g += c.G; b += c.B; n++;
                }
            }

            int left = int.MaxValue, top = int.MaxValue, right = -1, bottom = -1;
            for (int y = 0; y < bmp.Height; y += step)
            {
                for (int x = 0; x < bmp.Width; x += step)
                {
                    Color c = bmp.GetPixel(x, y);
                    if (Math.Abs(c.R - r / n) + Math.Abs(c.G - g / n) + Math.Abs(c.B - b / n) > colorDistance)
                    {
                        left = Math.Min(left, x); top = Math.Min(top, y);
                        right = Math.Max(right, x); bottom = Math.Max(bottom, y);
                    }
                }
            }

            Rectangle whole = new Rectangle(0, 0, bmp.Width, bmp.Height);
            Rectangle ret = whole;
            if (right >= 0)
            {
                ret = Rectangle.Intersect(whole, Rectangle.FromLTRB(left - edgeWidth, top - edgeWidth,
                    right + 1 + edgeWidth, bottom + 1 + edgeWidth));
            }
            Console.WriteLine("book range:" + ret);

            if (drawTestImage)
            {
                using (Bitmap test = new Bitmap(bmp))
                using (Graphics gr = Graphics.FromImage(test))
                {
                    gr.DrawRectangle(Pens.Red, ret);
                    test.Save(Application.StartupPath + "/testImage.jpg", ImageFormat.Jpeg);
                }
            }
            return ret;
        }
    }
}
