using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Evvefen.Strip.Windows
{
    /// <summary>
    /// A modal message with an optional bold header, an icon and up to three buttons. Yes closes
    /// the dialog with true and No with false; Details closes it with no result. A button the
    /// caller gives its own Click handler or Command does only that and leaves the dialog open,
    /// so the caller closes it when it wants to.
    /// </summary>
    public partial class MessageBoxDialog : Window
    {
        public MessageBoxDialog(string title, string message, MessageBoxIcon icon)
            : this(title, message, string.Empty, icon)
        {
        }

        public MessageBoxDialog(string title, string message, string header, MessageBoxIcon icon)
        {
            InitializeComponent();
            Title = title;
            Header.Text = header;
            Header.Visibility = string.IsNullOrEmpty(header) ? Visibility.Collapsed : Visibility.Visible;
            MessageContent.Text = message;
            DialogIcon = icon;
        }

        /// <summary>
        /// Shows a link that starts an email to support.
        /// </summary>
        public bool ShowContactSupport
        {
            set => ContactSupport.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        public MessageBoxIcon DialogIcon
        {
            set
            {
                var icon = value == MessageBoxIcon.Error ? SystemIcons.Error
                    : value == MessageBoxIcon.Question ? SystemIcons.Question
                    : SystemIcons.Information;
                IconImage.Source = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
        }

        /// <summary>
        /// A dialog without header whose message is the given runs, for mixed formatting and
        /// links.
        /// </summary>
        public static MessageBoxDialog BuildCustomMessageContent(string title, MessageBoxIcon icon, List<Inline> messages)
        {
            var dialog = new MessageBoxDialog(title, string.Empty, icon);
            dialog.MessageContent.Inlines.AddRange(messages);
            return dialog;
        }
    }

    /// <summary>
    /// A MessageBoxDialog button. Clicked with neither a Click handler added by the caller nor a
    /// Command, it closes its modal dialog with Result (null: closed without an answer).
    /// </summary>
    public class MessageBoxDialogButton : System.Windows.Controls.Button
    {
        private bool clickHandled;

        public bool? Result { get; set; }

        public new event RoutedEventHandler Click
        {
            add
            {
                clickHandled = true;
                base.Click += value;
            }
            remove => base.Click -= value;
        }

        protected override void OnClick()
        {
            base.OnClick();
            if (clickHandled || Command != null)
            {
                return;
            }

            var dialog = Window.GetWindow(this);
            if (Result.HasValue)
            {
                dialog.DialogResult = Result;
            }
            else
            {
                dialog.Close();
            }
        }
    }
}
