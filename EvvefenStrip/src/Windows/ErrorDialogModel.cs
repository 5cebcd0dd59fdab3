/*
 * View model for the error dialog that holds a title, a message and details. It shows the details
 * expander only when there is details text. It also provides a command that copies the message and
 * the details to the clipboard.
 */
using System.Windows;
using System.Windows.Input;
using Evvefen.Strip.Commands;
using Evvefen.Strip.Core;
using Evvefen.StripLib.Core;

namespace Evvefen.Strip.Windows
{
    class ErrorDialogModel : ViewModelBase
    {
        private string title;
        private string message;
        private string details;
        private Visibility detailExpanderVisibility;
        private ICommand copyCommand;

        public ErrorDialogModel(IApplicationContext application, string title, string message, string details) : base(application)
        {
            Title = title;
            Message = message;
            Details = details;
        }

        public string Title
        {
            get { return title; }
            set { title = value; OnPropertyChanged(this, "Title"); }
        }
        public string Message
        {
            get { return message; }
            set { message = value; OnPropertyChanged(this, "Message"); }
        }
        public string Details
        {
            get { return details; }
            set { details = value; OnPropertyChanged(this, "Details");
                // Null or empty details collapse the expander, and any other text shows it; this
                // is recomputed on every assignment.
                DetailExpanderVisibility = string.IsNullOrEmpty(details)? Visibility.Collapsed : Visibility.Visible;
            }
        }
        public Visibility DetailExpanderVisibility
        {
            get { return detailExpanderVisibility; }
            set { detailExpanderVisibility = value;  OnPropertyChanged(this, "DetailExpanderVisibility"); }
        }

        public ICommand CopyCommand
        {
            get
            {
                // Created on first access and reused after that.
                return copyCommand ?? (copyCommand = new RelayCommand(x =>
                {
                    // With Message "Disk full" and empty Details, the copied text is "Message:Disk
                    // full"; with Details "x", it becomes "Message:Disk full\n Details:x".
                    var detailsData = string.IsNullOrEmpty(Details) ? "Message:" + Message : "Message:" + Message + "\n Details:" + Details;
                    var clipBoard = new SystemClipboard();
                    clipBoard.SetData(detailsData);
                }));
            }
        }
    }
}
