/*
 * Carries a view type and a string value, which are handed together to the magnify window's view
 * model.
 */
namespace Evvefen.Strip.Windows
{
    public class MagnifyRequest
    {
        public string Value { get; set; }
        public MagnifyViewType ViewType { get; set; }

        public MagnifyRequest(MagnifyViewType viewType, string value)
        {
            ViewType = viewType;
            Value = value;
        }
    }
}
