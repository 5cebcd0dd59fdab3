/*
 * Outcome of registering a key; zero, the default, is Failure, not Success.
 */
namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;

public enum RegisterResultState
{
    Failure = 0,
    PublicKeyAlreadyRegistered = 1,
    Success = 2
}
