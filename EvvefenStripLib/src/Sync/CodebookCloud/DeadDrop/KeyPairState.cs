/*
 * States of the account key pair; NotInitialized is the default zero value.
 */
namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;

public enum KeyPairState
{
    NotInitialized,
    Invalid,
    Valid,
    AwaitingSync
}
