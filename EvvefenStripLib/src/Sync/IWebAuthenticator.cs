/*
 * Authenticates against a URL and returns a string result.
 */
namespace Evvefen.StripLib.Sync
{
    public interface IWebAuthenticator
    {
        string Authenticate(string url);
    }
}
