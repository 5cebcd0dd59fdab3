/*
 * Shows a prompt and returns a bool result.
 */
namespace Evvefen.StripLib.Sync
{
    public interface IWindowDialogPrompt
    {
        bool Prompt();
    }
}
