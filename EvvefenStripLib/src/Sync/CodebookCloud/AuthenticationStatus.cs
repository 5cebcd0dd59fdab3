namespace Evvefen.StripLib.Sync.CodebookCloud;

/// <summary>
/// Authenticated and UnAuthenticated are the settled states; the others tell a sign-in under
/// way or why one ended without a session.
/// </summary>
public enum AuthenticationStatus
{
    Authenticated,
    UnAuthenticated,
    Failed,
    InvalidToken,
    Revoked,
    TierChange,
    Timeout,
    InProgress,
    Canceled,
    ConfirmationRequired
}
