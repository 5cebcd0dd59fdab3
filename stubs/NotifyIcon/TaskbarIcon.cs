// Stands in for Hardcodet.Wpf.TaskbarNotification.TaskbarIcon, BalloonIcon and PopupActivationMode
// (Hardcodet.NotifyIcon.Wpf package): a notification-area icon built on System.Windows.Forms.NotifyIcon
// with a WPF context menu, click commands and balloon tips.
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon
    {
        Info,
        Error
    }

    /// <summary>
    /// The mouse action on the icon that opens its context menu.
    /// </summary>
    public enum PopupActivationMode
    {
        RightClick,
        DoubleClick
    }

    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        private const int BalloonTimeoutMs = 10000;
        private readonly Forms.NotifyIcon notifyIcon = new Forms.NotifyIcon();
        private readonly DispatcherTimer singleClickTimer;
        private ImageSource iconSource;

        public TaskbarIcon()
        {
            // A single click runs only once the double-click time has passed without a second click.
            singleClickTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Forms.SystemInformation.DoubleClickTime) };
            singleClickTimer.Tick += (s, e) =>
            {
                singleClickTimer.Stop();
                Run(LeftClickCommand);
            };
            notifyIcon.MouseClick += OnMouseClick;
            notifyIcon.MouseDoubleClick += OnMouseDoubleClick;
            notifyIcon.Visible = Visibility == Visibility.Visible;
        }

        public ImageSource IconSource
        {
            get => iconSource;
            set
            {
                iconSource = value;
                notifyIcon.Icon = value == null ? null : ToIcon(value);
            }
        }

        public string ToolTipText
        {
            get => notifyIcon.Text;
            // The notification area shows at most 127 characters.
            set => notifyIcon.Text = value != null && value.Length > 127 ? value.Substring(0, 127) : value;
        }

        public PopupActivationMode MenuActivation { get; set; } = PopupActivationMode.RightClick;

        public ICommand LeftClickCommand { get; set; }

        public ICommand DoubleClickCommand { get; set; }

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            notifyIcon.ShowBalloonTip(BalloonTimeoutMs, title, message, (Forms.ToolTipIcon) Enum.Parse(typeof(Forms.ToolTipIcon), symbol.ToString()));
        }

        /// <summary>
        /// NotifyIcon has no call to withdraw a balloon; taking the icon out of the tray and back closes it.
        /// </summary>
        public void HideBalloonTip()
        {
            if (notifyIcon.Visible)
            {
                notifyIcon.Visible = false;
                notifyIcon.Visible = true;
            }
        }

        public void Dispose()
        {
            singleClickTimer.Stop();
            notifyIcon.Visible = false;
            notifyIcon.Dispose();
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == VisibilityProperty)
            {
                notifyIcon.Visible = (Visibility) e.NewValue == Visibility.Visible;
            }
        }

        private void OnMouseClick(object sender, Forms.MouseEventArgs e)
        {
            if (e.Button == Forms.MouseButtons.Left)
            {
                singleClickTimer.Start();
            }
            else if (e.Button == Forms.MouseButtons.Right && MenuActivation == PopupActivationMode.RightClick)
            {
                ShowContextMenu();
            }
        }

        private void OnMouseDoubleClick(object sender, Forms.MouseEventArgs e)
        {
            if (e.Button != Forms.MouseButtons.Left)
            {
                return;
            }
            singleClickTimer.Stop();
            Run(DoubleClickCommand);
            if (MenuActivation == PopupActivationMode.DoubleClick)
            {
                ShowContextMenu();
            }
        }

        private void ShowContextMenu()
        {
            if (ContextMenu == null)
            {
                return;
            }
            // The menu is not in any visual tree, so it gets the icon's DataContext for its bindings.
            ContextMenu.DataContext ??= DataContext;
            ContextMenu.Placement = PlacementMode.MousePoint;
            ContextMenu.IsOpen = true;
            // Without the foreground the menu would not close when the user clicks elsewhere.
            if (PresentationSource.FromVisual(ContextMenu) is HwndSource source)
            {
                SetForegroundWindow(source.Handle);
            }
        }

        private static void Run(ICommand command)
        {
            if (command != null && command.CanExecute(null))
            {
                command.Execute(null);
            }
        }

        private static Icon ToIcon(ImageSource source)
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create((BitmapSource) source));
            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                using (var bitmap = new Bitmap(stream))
                {
                    // FromHandle does not own the handle, so the icon is copied and the handle freed.
                    IntPtr handle = bitmap.GetHicon();
                    try
                    {
                        return (Icon) Icon.FromHandle(handle).Clone();
                    }
                    finally
                    {
                        DestroyIcon(handle);
                    }
                }
            }
        }

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr handle);
    }
}
