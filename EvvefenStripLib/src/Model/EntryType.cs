/*
 * Distinguishes regular entries (0, the default) from notes (1).
 */
namespace Evvefen.StripLib.Model
{
    public enum EntryType
    {
        Entry,
        Note,
    }
}
