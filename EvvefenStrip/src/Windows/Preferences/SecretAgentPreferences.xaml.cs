/*
 * Shows the secret agent preferences bound to the shared preferences view model and loads its
 * three hotkeys into the shortcut recorder. While the recorder has focus, the app stops monitoring
 * global hotkeys, so pressing the current shortcut is recorded instead of triggering it.
 * Monitoring resumes when focus leaves.
 */
using Evvefen.Strip.Commands;
using Evvefen.Strip.Windows;
using Evvefen.Strip.Windows.Preferences;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Evvefen.Strip.Controls;

namespace Evvefen.Strip.Windows.Preferences
{
    /// <summary>
    /// Interaction logic for SecretAgentPreferences.xaml
    /// </summary>
    public partial class SecretAgentPreferences {
        public SecretAgentPreferences(PreferencesWindowViewModel model) {
            InitializeComponent();
            DataContext = model;

            ShortcutRecorder.Key1 = model.HotKey1;
            ShortcutRecorder.Key2 = model.HotKey2;
            ShortcutRecorder.Key3 = model.HotKey3;

            ShortcutRecorder.GotFocus += (s,a) => {
                App app = (App) Application.Current;
                app.MonitorHotkeys = false;
            };
            
            ShortcutRecorder.LostFocus += (s, a) => {
                App app = (App) Application.Current;
                app.MonitorHotkeys = true;
            };
        }
        
        void Hyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e) {
            // Only marks the navigation as handled; this handler opens nothing itself.
            e.Handled = true;
        }
    }
}
