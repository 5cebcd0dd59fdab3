/*
 * Code-behind for the error window. It binds to an ErrorDialogModel built from a title, a message
 * and optional details, and it closes on OK. It opens hyperlinks in the system's default handler.
 * Its height grows or shrinks as the details expander opens and closes.
 */
using System.Windows;
using Evvefen.StripLib.Core;

namespace Evvefen.Strip.Windows
{
    /// <summary>
    /// Interaction logic for ErrorDialog.xaml
    /// </summary>
    public partial class ErrorDialog : Window
    {
        private ErrorDialogModel Model { get; set; }
        private double InitialHeight { get; set; }

        public ErrorDialog(string title, string message)
            :this(title, message, string.Empty)
        {
        }

        public ErrorDialog(string title, string message, string details)
        {
            InitializeComponent();
            DataContext = Model = new ErrorDialogModel(Application.Current as IApplicationContext, title, message, details);
            // Once the details element loads, the window grows by that element's rendered height.
            Details.Loaded += (s, a) => { this.Height += Details.ActualHeight; };
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void DetailsExpander_Expanded(object sender, RoutedEventArgs e)
        {
            // Saves the height before growing so that collapsing can restore it exactly.
            InitialHeight = this.Height;
            this.Height += Details.ActualHeight;
        }

        private void DetailsExpander_Collapsed(object sender, RoutedEventArgs e)
        {
            this.Height = InitialHeight;
        }

        private void Hyperlink_OnRequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // UseShellExecute opens the URI in its registered default application, and marking the
            // event handled stops any further navigation handling.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
    }
}
