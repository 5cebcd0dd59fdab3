using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Sync.CodebookCloud
{
    /// <summary>
    /// A failure to obtain or refresh Codebook Cloud credentials, as opposed to an HTTP error.
    /// </summary>
    public class AuthenticationError : Error
    {
        public AuthenticationError(string message) : base(message)
        {
        }
    }
}
