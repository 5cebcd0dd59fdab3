/*
 * Lifecycle of a public key; Active is the default zero value.
 */
namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;

public enum Status
{
    Active,
    Replaced,
    Deleted
}
