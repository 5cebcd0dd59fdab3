using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using NLog;

namespace Evvefen.Strip.Windows.Preferences
{
    /// <summary>
    /// Interaction logic for GeneralPreferences.xaml
    /// </summary>
    public partial class GeneralPreferences
    {
        public GeneralPreferences(PreferencesWindowViewModel model)
        {
            this.InitializeComponent();
            // Set after InitializeComponent; the page's child controls inherit this model as their
            // data context.
            this.DataContext = model;
        }

        private void HelloLearnMore_OnClick(object sender, RoutedEventArgs e)
        {
            // UseShellExecute hands the address to the shell, which opens the default browser.
            Process.Start(new ProcessStartInfo("http://docs.example/app/documentation/preferences/?platform=windows#general-win") { UseShellExecute = true });
        }
    }
}
