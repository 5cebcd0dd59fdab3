namespace Evvefen.StripLib.Core
{
    /// <summary>
    /// An optional value. Nothing() always returns the same instance for a given T, so a result can
    /// be compared with Maybe&lt;T&gt;.Nothing() using == or !=. Value is default(T) on Nothing.
    /// </summary>
    public class Maybe<T>
    {
        private static readonly Maybe<T> nothing = new Maybe<T>(default(T), false);

        private readonly bool hasValue;

        private Maybe(T value, bool hasValue)
        {
            Value = value;
            this.hasValue = hasValue;
        }

        public static Maybe<T> Just(T value)
        {
            return new Maybe<T>(value, true);
        }

        public static Maybe<T> Nothing()
        {
            return nothing;
        }

        public T Value { get; }

        public bool HasValue()
        {
            return hasValue;
        }

        public bool IsNothing()
        {
            return !hasValue;
        }
    }
}
