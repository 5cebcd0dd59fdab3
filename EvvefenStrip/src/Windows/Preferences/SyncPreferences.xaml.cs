/*
 * Shows the sync preferences bound to the shared preferences view model and keeps a reference to
 * it for its button handlers. One button opens the setup window straight at subscription selection
 * as a modal dialog over the main window. Another asks the model to refresh the cloud subscription
 * status.
 */
using Evvefen.Strip.Commands;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Evvefen.Strip.Windows.Setup;

namespace Evvefen.Strip.Windows.Preferences
{
    public partial class SyncPreferences
    {
        PreferencesWindowViewModel Model { get; set; }

        public SyncPreferences(PreferencesWindowViewModel model)
        {
            InitializeComponent();
            DataContext = Model = model;
        }
        
        void Hyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e) {
            e.Handled = true;
        }
        
        private void ChooseSubscription_Click(object sender, RoutedEventArgs e) {
            SetupWindow setupWindow = new SetupWindow(Model.ApplicationContext, DisplayFlow.SelectSubscriptionDirect) {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Application.Current.MainWindow
            };
            // ShowDialog blocks this handler until the setup window closes.
            setupWindow.ShowDialog();
        }
        
        private void RefreshSubscription_Click(object sender, RoutedEventArgs e) {
            // The refresh is done by the view model; this page only triggers it.
            Model.RefreshCodebookCloudSubscriptionStatus();
        }
    }
}
