/*
 * Callback receiving an error message string during sync.
 */
namespace Evvefen.StripLib.Sync
{
    public delegate void ErrorOccurredHandler(string message);
}
