namespace Evvefen.StripLib.Core
{
    /// <summary>
    /// Holds either an error of type TL or a value of type TR, never both. The constructor that is
    /// called decides which side is set; the other side keeps its default.
    /// </summary>
    public class Either<TL, TR>
    {
        private readonly bool errorExists;

        public Either(TL error)
        {
            Error = error;
            errorExists = true;
        }

        public Either(TR value)
        {
            Value = value;
        }

        public TL Error { get; }

        public TR Value { get; }

        public bool ErrorExists()
        {
            return errorExists;
        }

        public bool HasValue()
        {
            return !errorExists;
        }
    }
}
