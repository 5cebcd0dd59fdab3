/*
 * Kind of change a public key refresh brings; New is the default.
 */
namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;

public enum RefreshType
{
    New,
    Update,
    Replace
}
