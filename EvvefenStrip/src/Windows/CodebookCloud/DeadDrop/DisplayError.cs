using System;
using Evvefen.StripLib.Core;

namespace Evvefen.Strip.Windows.CodebookCloud.DeadDrop
{
    /// <summary>
    /// An error for the view to show in a dialog with the given title and header.
    /// </summary>
    public class DisplayError : EventArgs
    {
        public string Title { get; set; }
        public string Header { get; set; }
        public Error Error { get; set; }
    }
}
