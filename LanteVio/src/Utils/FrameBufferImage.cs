/*
 * Holds an image as a 16-bit RGB565 frame buffer, two bytes per pixel with the low byte first and
 * rows stored one after another. It converts to and from System.Drawing bitmaps. Each conversion
 * drops the low bits of each channel, so a round trip does not give back the exact colours.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace LanteVio.Utils
{
    public class FrameBufferImage
    {
        /// <summary>
        /// Copies exactly width*height*2 bytes, so the given buffer must be at least that long;
        /// extra bytes are ignored.
        /// </summary>
        public FrameBufferImage(int widht, int height, byte[] buffer)
        {
            _Width = widht;
            _Height = height;
            this.Buffer = new byte[widht * height * 2];
            System.Buffer.BlockCopy(buffer, 0, this.Buffer, 0, this.Buffer.Length);
        }

        public FrameBufferImage(int widht, int height)
        {
            _Width = widht;
            _Height = height;
            this.Buffer = new byte[widht * height * 2];
        }

        public byte[] Buffer { get; set; }

        private int _Width { get; set; }
        private int _Height { get; set; }

        public void Clear()
        {
            for (int i = 0; i < this.Buffer.Length; ++i)
            {
                Buffer[i] = 0;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            ushort value = ToBinary(color);
            // Pixel (x, y) starts at byte (y*width + x)*2. For example, on a 4-pixel-wide image,
            // pixel (1, 2) uses bytes 18 and 19.
            Buffer[(y * _Width + x) * 2] = (byte)(value & 0xFF);
            Buffer[(y * _Width + x) * 2 + 1] = (byte)((value >> 8) & 0xFF);
        }

        public Color GetPixel(int x, int y)
        {
            return FromBinary((ushort)((Buffer[(y * _Width + x) * 2 + 1] << 8) | Buffer[(y * _Width + x) * 2]));
        }

        /// <summary>
        /// Fills the bitmap one pixel at a time with Bitmap.SetPixel.
        /// </summary>
        public Bitmap ToBitmap()
        {
            Bitmap bitmap = new Bitmap(_Width, _Height);
            for (int x = 0; x < _Width; ++x)
            {
                for (int y = 0; y < _Height; ++y)
                {
                    bitmap.SetPixel(x, y, GetPixel(x, y));
                }
            }
            return bitmap;
        }

        public static FrameBufferImage FromBitmap(Bitmap bitmap)
        {
            FrameBufferImage image = new FrameBufferImage(bitmap.Width, bitmap.Height);
            byte[] data = image.Buffer;
            int im = 0;

            BitmapData bmpData = bitmap.LockBits(
                new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                ImageLockMode.ReadOnly,
                PixelFormat.Format32bppArgb);

            // The copy is taken row by row using Stride, which may be larger than width*4; each
            // row's offset is recomputed from it in the loop below.
            byte[] bitmapData = new byte[bmpData.Stride * bmpData.Height];
            Marshal.Copy(bmpData.Scan0, bitmapData, 0, bitmapData.Length);
            bitmap.UnlockBits(bmpData);

            for (int y = 0; y < bitmap.Height; ++y)
            {
                int bm = y * bmpData.Stride;
                for (int x = 0; x < bitmap.Width; ++x)
                {
                    // Format32bppArgb stores each pixel in memory as blue, green, red, alpha, so
                    // the offsets 0 to 2 read B, G and R, and alpha is skipped.
                    byte b = bitmapData[bm + 0];
                    byte g = bitmapData[bm + 1];
                    byte r = bitmapData[bm + 2];

                    ushort v = ToBinary(r, g, b);

                    data[im] = (byte)(v & 0xFF);
                    data[im + 1] = (byte)((v >> 8) & 0xFF);
                    im += 2;
                    bm += 4;
                }
            }
            return image;
        }

        /// <summary>
        /// Keeps the top 5 bits of red and blue and the top 6 bits of green. For example, white
        /// (255,255,255) becomes 0xFFFF and (8,4,8) becomes 0x0821.
        /// </summary>
        private static ushort ToBinary(byte r, byte g, byte b)
        {
            return (ushort)(
                ((b & 0xF8) >> 3) |
                ((g & 0xFC) >> 2) << 5 |
                ((r & 0xF8) >> 3) << 11);
        }

        private static ushort ToBinary(Color color)
        {
            return (ushort)(
                ((color.B & 0xF8) >> 3) |
                ((color.G & 0xFC) >> 2) << 5 |
                ((color.R & 0xF8) >> 3) << 11);
        }

        /// <summary>
        /// Scales each channel back by 8 or 4 without filling the low bits, so 0xFFFF becomes
        /// (248,252,248) rather than white.
        /// </summary>
        private static Color FromBinary(ushort color)
        {
            byte b = (byte)((color & 0x1F) * 8);
            byte g = (byte)(((color >> 5) & 0x3F) * 4);
            byte r = (byte)(((color >> 11) & 0x1F) * 8);

            return Color.FromArgb(r, g, b);
        }
    }
}
