namespace Evvefen.StripLib.Sync.CodebookCloud;

/// <summary>
/// Tells whether an authentication change came from this app or from the server.
/// </summary>
public enum AuthenticationChangeSource
{
    Client,
    Server
}
