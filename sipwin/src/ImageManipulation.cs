/*
 * Recolors bitmaps pixel by pixel, returning new bitmaps and leaving the source unchanged.
 */
using System.Drawing;

namespace sipwin
{
	public static class ImageManipulation
	{
        /// <summary>
        /// Compares each RGB channel on its own and ignores alpha. Example: (10,20,30) against
        /// (12,20,29) with maxDiff 1 fails, because red differs by 2.
        /// </summary>
        public static bool CheckColorDiff(Color c1, Color c2, int maxDiff)
        {
            int diffR = c1.R - c2.R;
            int diffG = c1.G - c2.G;
            int diffB = c1.B - c2.B;
            if (diffR < 0)
                diffR = -diffR;
            if (diffG < 0)
                diffG = -diffG;
            if (diffB < 0)
                diffB = -diffB;
            return diffR <= maxDiff && diffG <= maxDiff && diffB <= maxDiff;
        }

        /// <summary>
        /// Replaces the RGB of every pixel close to oldColor but keeps that pixel's alpha, so
        /// antialiased edges keep their transparency.
        /// </summary>
        public static Bitmap ChangeColor(Bitmap bitmap, Color oldColor, Color newColor, int maxDiff)
        {
            var image = new Bitmap(bitmap.Width, bitmap.Height);
            for (int x = 0; x < bitmap.Width; x++)
                for (int y = 0; y < bitmap.Height; y++)
                {
                    var c = bitmap.GetPixel(x, y);
                    if (CheckColorDiff(c, oldColor, maxDiff))
                        image.SetPixel(x, y, Color.FromArgb(c.A, newColor.R, newColor.G, newColor.B));
                    else
                        image.SetPixel(x, y, c);
                }
            return image;
        }

        public static Bitmap SetColor(Bitmap bitmap, Color newColor)
        {
            var image = new Bitmap(bitmap);
            for (int x = 0; x < bitmap.Width; x++)
                for (int y = 0; y < bitmap.Height; y++)
                {
                    var c = bitmap.GetPixel(x, y);

                    // Scales the target color by alpha/256, so fainter pixels also come out
                    // darker. Example: white at alpha 128 gives 255*128/256 = 127 per channel.
                    image.SetPixel(x, y, Color.FromArgb(c.A, newColor.R * c.A / 256, newColor.G * c.A / 256, newColor.B * c.A / 256));
                }
            return image;
        }	
	}
}
