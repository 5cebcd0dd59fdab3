/*
 * Code-behind for an about dialog that uses a view model as its data context. Clicking the version
 * copies it to the clipboard, and repeated clicks on an image flip the application's debug mode.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Evvefen.Strip.Commands;
using Evvefen.StripLib.Core;

namespace Evvefen.Strip.Windows
{
    public partial class AboutWindow : Window
    {
        private readonly IApplicationContext applicationContext;
        public AboutWindowViewModel Model;
        private int clickCount = 0;
        private int displayLogThreashold = 4;

        public AboutWindow(IApplicationContext applicationContext)
        {
            this.applicationContext = applicationContext;
            InitializeComponent();
            DataContext = Model = new AboutWindowViewModel();
            SourceInitialized += (s, a) =>
            {
                // Once the native window exists, a repaint is invoked synchronously at the
                // dispatcher's highest priority.
                Dispatcher.Invoke(InvalidateVisual, System.Windows.Threading.DispatcherPriority.Send);
            };
        }

        private void Image_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The count lasts for the window's lifetime and resets only when it reaches the
            // threshold. With a threshold of 4, clicks 4, 8, 12 and so on each toggle DebugMode:
            // on, then off, then on.
            clickCount++;

            // Non-obvious debug mode toggle.
            if (clickCount == displayLogThreashold)
            {
                clickCount = 0;
                applicationContext.DebugMode = !applicationContext.DebugMode;
            }
        }

        private void Version_OnClick(object sender, RoutedEventArgs e)
        {
            DefaultCommands.UnsecureCopyToClipboardCommand.Execute(Model.Version);
            // Marks the click handled so it does not route further.
            e.Handled = true;
        }
    }
}
