using System.Collections.Generic;
using System.Windows;
using Evvefen.StripLib.Attachments;
using Evvefen.StripLib.Core;

namespace Evvefen.Strip.Windows.Attachments
{
    /// <summary>
    /// Lists the files an attachment import could not add, each with its reason.
    /// </summary>
    public partial class AttachmentImportErrorReportWindow : Window
    {
        public AttachmentImportErrorReportWindow(IApplicationContext applicationContext, IList<AttachmentResponse> responses)
        {
            InitializeComponent();
            DataContext = responses;
        }
    }
}
