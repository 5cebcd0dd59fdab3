namespace Evvefen.StripLib.Sync.CodebookCloud;

/// <summary>
/// Only two values exist, with no pending or unknown state.
/// </summary>
public enum AuthenticationStatus
{
    Authenticated,
    UnAuthenticated
}
