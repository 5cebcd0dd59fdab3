namespace Evvefen.StripLib.Core
{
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
        ReadOnly
    }
    
}
