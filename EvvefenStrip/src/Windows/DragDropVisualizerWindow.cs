/*
 * Builds a borderless, topmost, semi-transparent window that mouse input passes through, showing
 * snapshots of the selected items of a ListBox so they can be drawn next to the cursor. The
 * constructor finds the ListBox from the given containers, puts the selected items in list order,
 * records the cursor's distance from the first realized selected item in device-independent units,
 * and fills a WrapPanel with VisualBrush copies of the items. UpdateWindowLocation keeps the
 * window at that same distance from the current cursor. If the constructor returns early, the
 * window is left with default styling and no content.
 */
namespace Evvefen.Strip.Windows
{
    using System;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Interop;
    using System.Windows.Media;
    using System.Windows.Shapes;
    using NLog;
    using Win32;

    internal class DragDropVisualizerWindow : Window
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Cursor position minus the first item's screen position, in device-independent units;
        /// subtracting it from the cursor keeps the snapshot where the item sat relative to the
        /// pointer.
        /// </summary>
        private Point offset;
        /// <summary>
        /// Device pixels per device-independent unit, read from TransformToDevice; both stay 1.0
        /// when no composition target is found.
        /// </summary>
        private double xDisplayScale = 1.0;
        private double yDisplayScale = 1.0;
        private HwndSource hwndSource;

        public DragDropVisualizerWindow(ListBoxItem[] listBoxItems)
        {
            ListBox listBox = null;
            ListBoxItem firstListBoxItem = null;
            var transformOffset = new Point(0.0, 0.0);

            foreach (ListBoxItem lbi in listBoxItems)
            {
                listBox = (ListBox)ItemsControl.ItemsControlFromItemContainer(lbi);
                if (listBox != null)
                {
                    break;
                }
            }

            if (listBox == null)
            {
                logger.Info("Unable to retrieve ListBox control, exiting visualizer");
                return;
            }

            // Sorting by IndexOf puts the selection in list order, whatever order SelectedItems
            // returns it in.
            var data = listBox.SelectedItems.Cast<object>().OrderBy(selectedItem => listBox.Items.IndexOf(selectedItem)).ToArray();

            if (data.Length == 0)
            {
                logger.Info("Ordered data item collection has a length of 0, exiting visualizer");
                return;
            }

            // Only realized items have a container, so the first selected item that has one is
            // used as the anchor.
            foreach (var item in data)
            {
                firstListBoxItem = (ListBoxItem)listBox.ItemContainerGenerator.ContainerFromItem(item);
                if (firstListBoxItem != null)
                {
                    break;
                }
            }

            if (firstListBoxItem == null)
            {
                logger.Info("Unable to locate first ListBoxItem from data item, exiting visualizer");
                return;
            }

            // PointToScreen gives device pixels; TransformFromDevice converts them to
            // device-independent units so they match the scaled cursor below.
            var visualOffset = firstListBoxItem.PointToScreen(new Point());
            var source = PresentationSource.FromVisual(firstListBoxItem);

            if (source != null && source.CompositionTarget != null)
            {
                transformOffset = source.CompositionTarget.TransformFromDevice.Transform(visualOffset);
                this.xDisplayScale = source.CompositionTarget.TransformToDevice.M11;
                this.yDisplayScale = source.CompositionTarget.TransformToDevice.M22;
            }

            var lpoint = new Native.Win32Point();
            Native.GetCursorPos(ref lpoint);
            // Example at 1.5 scale: cursor at (300, 150) pixels becomes (200, 100); with the item
            // at (180, 90) the offset is (20, 10).
            this.offset.X = (lpoint.X / this.xDisplayScale) - transformOffset.X;
            this.offset.Y = (lpoint.Y / this.yDisplayScale) - transformOffset.Y;

            this.WindowStyle = WindowStyle.None;
            this.AllowsTransparency = true;
            this.AllowDrop = false;

            this.Background = null;
            this.IsHitTestVisible = false;
            this.SizeToContent = SizeToContent.WidthAndHeight;
            this.Topmost = true;
            this.ShowInTaskbar = false;

            // The native handle exists only once SourceInitialized fires; WS_EX_TRANSPARENT
            // together with WS_EX_LAYERED lets mouse input fall through to the windows beneath,
            // after which the window is placed at the cursor.
            this.SourceInitialized += (sender, args) =>
            {
                PresentationSource presentationSource = PresentationSource.FromVisual(this);
                this.hwndSource = (HwndSource)presentationSource;

                if (this.hwndSource != null)
                {
                    var windowHandle = this.hwndSource.Handle;

                    var extendedStyle = Native.GetWindowLong(windowHandle, Native.GWL_EXSTYLE);
                    Native.SetWindowLong(windowHandle, Native.GWL_EXSTYLE, extendedStyle | Native.WS_EX_TRANSPARENT | Native.WS_EX_LAYERED);
                    this.UpdateWindowLocation();
                }
            };

            var panel = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };

            var totalSelectionWidth = 0.0;

            foreach (var item in data)
            {
                var elem = (ListBoxItem)listBox.ItemContainerGenerator.ContainerFromItem(item);
                if (elem != null)
                {
                    var controlTransform = elem.TransformToVisual(listBox);
                    var offsetPoint = controlTransform.Transform(new Point());
                    var bounds = System.Windows.Media.VisualTreeHelper.GetDescendantBounds(elem);
                    bounds.Offset(offsetPoint.X, offsetPoint.Y);

                    // Items whose top edge lies about 1.0 below the list box's top count as the
                    // first row; their widths are summed to size a horizontal panel, and a zero
                    // sum stacks the snapshots vertically instead.
                    if (Math.Abs(bounds.Y - 1.0) < 0.1)
                    {
                        totalSelectionWidth += elem.ActualWidth;
                    }

                    // The VisualBrush paints the item's current appearance at its own size.
                    var rectangle = new Rectangle()
                    {
                        Width = elem.ActualWidth,
                        Height = elem.ActualHeight,
                        Fill = new VisualBrush(elem),
                    };

                    var container = new StackPanel { Orientation = Orientation.Vertical };
                    container.Children.Add(rectangle);

                    panel.Children.Add(container);
                }
            }

            if (totalSelectionWidth != 0.0)
            {
                panel.Width = totalSelectionWidth;
                panel.Orientation = Orientation.Horizontal;
            }
            else
            {
                panel.Orientation = Orientation.Vertical;
            }

            this.Content = panel;
            this.Opacity = 0.6;
        }

        // ReSharper disable once InconsistentNaming
        [DllImport("user32.dll", SetLastError = true)]
        private static extern int CloseWindow(IntPtr hWnd);

        public bool Displayed { get; set; }

        public void Display()
        {
            this.Show();
            this.Displayed = true;
        }

        public virtual void UpdateWindowLocation()
        {
            var cursorPos = new Native.Win32Point();
            // When the cursor position can't be read, the window keeps its last position.
            if (!Native.GetCursorPos(ref cursorPos))
            {
                return;
            }

            // Continuing the example, a cursor at (330, 165) pixels gives (220, 110) minus (20,
            // 10), placing the window at (200, 100).
            this.Left = (cursorPos.X / this.xDisplayScale) - this.offset.X;
            this.Top = (cursorPos.Y / this.yDisplayScale) - this.offset.Y;
        }
    }
}
