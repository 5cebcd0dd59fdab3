/*
 * Picks which half of a key pair; Public (0) is the default.
 */
namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;

public enum KeyType
{
    Public = 0,
    Private = 1
}
