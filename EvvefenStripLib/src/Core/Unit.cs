namespace Evvefen.StripLib.Core
{
    /// <summary>
    /// The value of a result that carries no data, such as Either&lt;Error, Unit&gt; for an
    /// operation that only succeeds or fails.
    /// </summary>
    public sealed class Unit
    {
        public static readonly Unit Default = new Unit();

        private Unit()
        {
        }
    }
}
