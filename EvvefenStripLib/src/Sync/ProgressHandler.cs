/*
 * Callback for progress, as a percentage and a message.
 */
namespace Evvefen.StripLib.Sync
{
    public delegate void ProgressHandler(int percent, string message);
}
