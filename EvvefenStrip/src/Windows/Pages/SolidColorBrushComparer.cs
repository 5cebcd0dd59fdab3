using System.Collections.Generic;
using System.Windows.Media;

namespace Evvefen.Strip.Windows.Pages
{
    /// <summary>
    /// Compares brushes by color and opacity, so two brushes made for the same color are equal.
    /// </summary>
    public class SolidColorBrushComparer : IEqualityComparer<SolidColorBrush>
    {
        public bool Equals(SolidColorBrush x, SolidColorBrush y)
        {
            if (x == null || y == null)
            {
                return x == y;
            }

            return x.Color == y.Color && x.Opacity.Equals(y.Opacity);
        }

        public int GetHashCode(SolidColorBrush brush)
        {
            return brush.Color.GetHashCode();
        }
    }
}
