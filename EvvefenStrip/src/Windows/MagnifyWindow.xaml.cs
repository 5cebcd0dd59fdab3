/*
 * Shows a magnify window with a border in the system accent color. The window binds to a view
 * model built from the request and closes whenever that view model raises Close. After the first
 * render, its width is capped to the working area of the screen it is on.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Input;
using Evvefen.StripLib.Core;

namespace Evvefen.Strip.Windows
{
    public partial class MagnifyWindow : Window
    {
        private readonly MagnifyWindowViewModel model;

        public MagnifyWindow(IApplicationContext context, MagnifyRequest request)
        {
            InitializeComponent();
            Border.BorderBrush = new SolidColorBrush(context.ThemeService.SystemAccentColor);

            DataContext = this.model = new MagnifyWindowViewModel(context, request);

            // set window max width to screen width
            ContentRendered += (s, a) =>
            {
                System.Windows.Forms.Screen screen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(this).Handle);
                var source = PresentationSource.FromVisual(this);

                // TransformFromDevice.M11 converts device pixels to device-independent units; at
                // 150% scaling it is about 0.667, so a 1920-pixel working area caps the width at
                // 1280.
                var dpiScale = source?.CompositionTarget != null ? source.CompositionTarget.TransformFromDevice.M11 : 1;

                Rectangle wa = screen.WorkingArea;
                var maxWidthForScreen = (int)Math.Floor(wa.Width * dpiScale);
                if (Width > maxWidthForScreen)
                {
                    // Switching to manual sizing stops the assigned width from being recomputed
                    // from the content.
                    SizeToContent = SizeToContent.Manual;
                    this.Width = maxWidthForScreen;
                }
            };

            model.Close += (s, a) => Close();
        }

        private void Close_Click(object sender, MouseButtonEventArgs e)
        {
            // Closing goes through the view model's command, and the window itself closes when the
            // model raises Close.
            model.CloseCommand.Execute(null);
        }
    }
}
