using System.IO;
using System.Windows;

namespace Evvefen.Strip.Core
{
    /// <summary>
    /// Copies secrets to the clipboard with the formats Windows checks before keeping a copy:
    /// the text is left out of the clipboard history, not synced to other devices and skipped by
    /// clipboard monitors that honour the exclusion format.
    /// </summary>
    public class SecureClipboard
    {
        public static SecureClipboard Instance { get; } = new SecureClipboard();

        public void SetValue(string value)
        {
            var data = new DataObject();
            data.SetText(value ?? string.Empty);
            data.SetData("ExcludeClipboardContentFromMonitorProcessing", new MemoryStream(new byte[] { 0 }));
            // A DWORD 0 in these formats means "do not keep".
            data.SetData("CanIncludeInClipboardHistory", new MemoryStream(new byte[4]));
            data.SetData("CanUploadToCloudClipboard", new MemoryStream(new byte[4]));
            Clipboard.SetDataObject(data, true);
        }
    }
}
