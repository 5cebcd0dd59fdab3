// Stands in for Telerik.Windows.Documents.UI.ThumbnailFactory (Telerik UI for WPF). No PDF renderer is
// rebuilt: the thumbnail is a blank white page image of the requested size.
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Telerik.Windows.Documents.Fixed.Model;

namespace Telerik.Windows.Documents.UI
{
    public class ThumbnailFactory
    {
        public ImageSource CreateThumbnail(RadFixedPage page, Size size)
        {
            var width = (int)Math.Round(size.Width);
            var height = (int)Math.Round(size.Height);
            var pixels = new byte[width * height * 4];
            Array.Fill(pixels, (byte)0xFF);
            var image = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr32, null, pixels, width * 4);
            image.Freeze();
            return image;
        }
    }
}
