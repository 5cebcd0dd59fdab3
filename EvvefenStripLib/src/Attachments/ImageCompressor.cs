using System;
using System.IO;
using System.Windows.Media.Imaging;
using NLog;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Properties;

namespace Evvefen.StripLib.Attachments
{
    /// <summary>
    /// Shrinks a picture until its encoding fits compressionSize bytes. The picture keeps its own
    /// format, so the stored name and MIME type still match: JPEG is written at quality 85, the
    /// others as their format's encoder writes them. When the result is still too large, the
    /// picture is scaled down by the square root of the size ratio (encoded size follows the pixel
    /// count) and encoded again.
    /// </summary>
    public class ImageCompressor : IFileCompressor
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private const int JpegQuality = 85;
        private const int MaxAttempts = 8;

        public Either<Error, byte[]> Compress(string file, long compressionSize)
        {
            var name = Path.GetFileName(file);
            try
            {
                var data = File.ReadAllBytes(file);
                var extension = Path.GetExtension(file).ToLowerInvariant();
                var image = ImageThumbnailGenerator.LoadUpright(data, 0);
                var longerSide = Math.Max(image.PixelWidth, image.PixelHeight);

                for (var attempt = 0; attempt < MaxAttempts && longerSide > 0; attempt++)
                {
                    var bytes = ImageThumbnailGenerator.Encode(CreateEncoder(extension), image);
                    logger.Debug($"Compression attempt {attempt} of {name}: {longerSide}px, {bytes.Length} bytes");
                    if (bytes.Length <= compressionSize)
                    {
                        return new Either<Error, byte[]>(bytes);
                    }

                    // 0.95 leaves room for the encoder not scaling exactly with the pixel count.
                    longerSide = (int)(longerSide * Math.Sqrt((double)compressionSize / bytes.Length) * 0.95);
                    image = ImageThumbnailGenerator.LoadUpright(data, longerSide);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to compress " + file);
            }

            return new Either<Error, byte[]>(new Error(string.Format(Resources.FileTooLargeCanNotCompressTemplate, name)));
        }

        private static BitmapEncoder CreateEncoder(string extension)
        {
            switch (extension)
            {
                case ".png":
                    return new PngBitmapEncoder();
                case ".bmp":
                    return new BmpBitmapEncoder();
                case ".gif":
                    return new GifBitmapEncoder();
                case ".tif":
                case ".tiff":
                    return new TiffBitmapEncoder { Compression = TiffCompressOption.Zip };
                default:
                    return new JpegBitmapEncoder { QualityLevel = JpegQuality };
            }
        }
    }
}
