namespace Evvefen.StripLib.Core
{
    /// <summary>
    /// A failure described by its message. Subclasses such as HttpError and MessageDetails add
    /// their own data.
    /// </summary>
    public class Error
    {
        public Error(string message)
        {
            Message = message;
        }

        public string Message { get; set; }

        public override string ToString()
        {
            return Message;
        }
    }
}
