namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;

/// <summary>
/// Values of the verified column as the key queries read it; they line up by number with
/// Verified (Pending, Trusted, Untrusted).
/// </summary>
public enum VerifiedStatus
{
    Unverified = 0,
    Verified = 1,
    UserApproved = 2
}
