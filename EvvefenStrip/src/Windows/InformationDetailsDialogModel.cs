/*
 * Holds the bindable state for an information dialog: a title, a message, a header above the
 * message content, optional custom message inlines with a flag to show them, a contact-support
 * flag, and a maximum height for a scroll viewer. Each setter stores the value and calls
 * OnPropertyChanged with the property name. The constructor sets the title, message and header and
 * turns the custom message off, and the caller sets the other properties.
 */
using System.Collections.Generic;
using System.Windows.Documents;
using Evvefen.StripLib;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Model;

namespace Evvefen.Strip.Windows
{
    public class InformationDetailsDialogModel : ViewModelBase
    {
        #region Private Properties
        /// <summary>
        /// The application context passed to the constructor, which the class keeps alongside the
        /// copy handed to the base class.
        /// </summary>
        private readonly IApplicationContext current;
        private IEnumerable<Inline> customMessageInlines;
        private bool showCustomMessage;
        private string message;
        private string title;
        private string messageContentHeader;
        private bool showContactSupport;
        private double scrollViewerMaxHeight;
        #endregion

        #region Constructor
        public InformationDetailsDialogModel(IApplicationContext current, string title, string message, string messageContentHeader) : base(current)
        {
            this.current = current;
            Title = title;
            Message = message;
            MessageContentHeader = messageContentHeader;
            // The custom inlines stay hidden until a caller sets this flag to true.
            ShowCustomMessage = false;
        }
        #endregion Constructor

        #region Public Properties
        public IEnumerable<Inline> CustomMessageInlines
        {
            get => customMessageInlines;
            set { customMessageInlines = value; OnPropertyChanged(this, "CustomMessageInlines"); }
        }

        public bool ShowCustomMessage
        {
            get => showCustomMessage;
            set { showCustomMessage = value; OnPropertyChanged(this, "ShowCustomMessage"); }
        }

        public string Message
        {
            get => message;
            set { message = value; OnPropertyChanged(this, "Message"); }
        }

        public string Title
        {
            get => title;
            set { title = value; OnPropertyChanged(this, "Title"); }
        }

        public string MessageContentHeader
        {
            get => messageContentHeader;
            set { messageContentHeader = value; OnPropertyChanged(this, "MessageContentHeader"); }
        }

        /// <summary>
        /// Starts as false because the constructor never assigns it.
        /// </summary>
        public bool ShowContactSupport
        {
            get => showContactSupport;
            set { showContactSupport = value; OnPropertyChanged(this, "ShowContactSupport"); }
        }

        /// <summary>
        /// Starts at 0 until a caller assigns it, because the constructor does not set it.
        /// </summary>
        public double ScrollViewerMaxHeight
        {
            get => scrollViewerMaxHeight;
            set { scrollViewerMaxHeight = value; OnPropertyChanged(this, "ScrollViewerMaxHeight"); }
        }
        #endregion Public Properties
    }
}
