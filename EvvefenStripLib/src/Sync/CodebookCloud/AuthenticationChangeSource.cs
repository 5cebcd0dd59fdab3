namespace Evvefen.StripLib.Sync.CodebookCloud;

/// <summary>
/// Tells whether an authentication change came from this app, from the server, or from an
/// automatic or startup sign-in.
/// </summary>
public enum AuthenticationChangeSource
{
    Client,
    Server,
    AutoAuthentication,
    FailedAutoAuthentication,
    AbandonedAuthenticationAttempt,
    ApplicationStartup,
    OAuthAuthentication
}
