// Stands in for ZXing.BarcodeWriter and ZXing.BarcodeReader, the System.Drawing.Bitmap bindings of ZXing.Net
// (in the .NET Framework builds of the ZXing.Net package; not served for .NET): encoding and decoding are done
// by the served ZXing.Net core, these classes only turn its bit matrix into a Bitmap and a Bitmap into luminance.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using ZXing.Common;
using ZXing.Rendering;

namespace ZXing
{
    /// <summary>
    /// Writes a barcode as a black-on-white Bitmap, one pixel per module of the encoded matrix.
    /// </summary>
    public class BarcodeWriter : BarcodeWriter<Bitmap>
    {
        public BarcodeWriter()
        {
            Renderer = new BitmapRenderer();
        }

        private class BitmapRenderer : IBarcodeRenderer<Bitmap>
        {
            public Bitmap Render(BitMatrix matrix, BarcodeFormat format, string content)
            {
                return Render(matrix, format, content, null);
            }

            public Bitmap Render(BitMatrix matrix, BarcodeFormat format, string content, EncodingOptions options)
            {
                var pixels = new int[matrix.Width * matrix.Height];
                for (int y = 0; y < matrix.Height; y++)
                {
                    for (int x = 0; x < matrix.Width; x++)
                    {
                        pixels[y * matrix.Width + x] = matrix[x, y] ? Color.Black.ToArgb() : Color.White.ToArgb();
                    }
                }
                var bitmap = new Bitmap(matrix.Width, matrix.Height, PixelFormat.Format32bppArgb);
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, matrix.Width, matrix.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                try
                {
                    // Rows are copied one by one, as the stride may be wider than a row of pixels.
                    for (int y = 0; y < matrix.Height; y++)
                    {
                        Marshal.Copy(pixels, y * matrix.Width, data.Scan0 + y * data.Stride, matrix.Width);
                    }
                }
                finally
                {
                    bitmap.UnlockBits(data);
                }
                return bitmap;
            }
        }
    }

    /// <summary>
    /// Reads barcodes from a Bitmap.
    /// </summary>
    public class BarcodeReader : BarcodeReader<Bitmap>
    {
        public BarcodeReader() : base(ToLuminanceSource)
        {
        }

        private static LuminanceSource ToLuminanceSource(Bitmap bitmap)
        {
            var rectangle = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            BitmapData data = bitmap.LockBits(rectangle, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                var bytes = new byte[bitmap.Width * bitmap.Height * 4];
                for (int y = 0; y < bitmap.Height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, bytes, y * bitmap.Width * 4, bitmap.Width * 4);
                }
                return new RGBLuminanceSource(bytes, bitmap.Width, bitmap.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }
    }
}
