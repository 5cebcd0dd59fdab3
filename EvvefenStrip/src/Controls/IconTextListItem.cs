using System.Windows.Media;

namespace Evvefen.Strip.Controls
{
    /// <summary>
    /// A list entry shown as an icon followed by text.
    /// </summary>
    public class IconTextListItem
    {
        public Geometry Icon { get; set; }
        public string Text { get; set; }
    }
}
