namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;

/// <summary>
/// Account is the default value.
/// </summary>
public enum TrustType
{
    Account,
    Contact
}
