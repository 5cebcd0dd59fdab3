/*
 * Trust decision for a key; explicit values make Pending the default zero.
 */
namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;

public enum Verified
{
    Pending = 0,
    Trusted = 1,
    Untrusted = 2
}
