// Stands in for Telerik.Windows.Documents.Fixed.Utilities.Rendering.PageLayoutHelper (RadPdfProcessing):
// the size a page shows at, its MediaBox turned by its rotation.
using Telerik.Windows.Documents.Fixed.Model;

namespace Telerik.Windows.Documents.Fixed.Utilities.Rendering
{
    public static class PageLayoutHelper
    {
        public static double GetActualWidth(RadFixedPage page)
        {
            return page.Rotation % 180 == 0 ? page.Size.Width : page.Size.Height;
        }

        public static double GetActualHeight(RadFixedPage page)
        {
            return page.Rotation % 180 == 0 ? page.Size.Height : page.Size.Width;
        }
    }
}
