namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;

/// <summary>
/// Account is the default value.
/// </summary>
public enum TrustType
{
    Account,
    Contact,
    /// <summary>
    /// A key the account already works with; it is trusted on insert.
    /// </summary>
    Worked
}
