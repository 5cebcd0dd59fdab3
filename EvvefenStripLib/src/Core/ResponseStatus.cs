/*
 * Shared enums for success or failure, invocation style, lock state and edit state. The first
 * member of each is its default value, for example Success and Unlocked.
 */
namespace Evvefen.StripLib.Core
{
    public enum ResponseStatus
    {
        Success,
        Failure
    }

    public enum InvocationStyle
    {
        Synchronous,
        Asynchronous
    }

    public enum LockState
    {
        Unlocked,
        Locked
    }
    public enum EditState
    {
        Edit,
        ReadOnly,
        None
    }
    
}
