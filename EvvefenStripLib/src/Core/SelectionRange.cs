namespace Evvefen.StripLib.Core
{
    /// <summary>
    /// A text selection as character offsets: Start is inclusive, End exclusive.
    /// </summary>
    public class SelectionRange
    {
        public int Start { get; set; }
        public int End { get; set; }

        public bool ContainsTextSelection()
        {
            return End > Start;
        }
    }
}
