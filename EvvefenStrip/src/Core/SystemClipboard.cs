using System.Windows;
using Evvefen.StripLib.Core;

namespace Evvefen.Strip.Core
{
    /// <summary>
    /// Plain text on the Windows clipboard, for values that are not secret.
    /// </summary>
    public class SystemClipboard : IClipboard
    {
        public void SetData(string data)
        {
            Clipboard.SetText(data ?? string.Empty);
        }

        public string GetData()
        {
            return Clipboard.ContainsText() ? Clipboard.GetText() : string.Empty;
        }
    }
}
