/*
 * Shows the update preferences and asks for confirmation when the user switches the release
 * channel to Beta. If the dialog is declined, the combo box goes back to the previous channel. A
 * flag makes the selection change caused by that revert pass through without prompting again.
 */
using System;
using Evvefen.Strip.Commands;
using Evvefen.Strip.Windows;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Evvefen.Strip.Controls;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Properties;

namespace Evvefen.Strip.Windows.Preferences
{
    public partial class UpdatePreferences
    {
        public UpdatePreferences(PreferencesWindowViewModel model)
        {
            InitializeComponent();
            DataContext = model;
        }

        /// <summary>
        /// Cleared just before a programmatic revert so the SelectionChanged event it raises is
        /// ignored once, then set back to true by that event.
        /// </summary>
        bool handleBetaChannelSelection = true;
            
        void ReleaseChannelsComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {            
            if (handleBetaChannelSelection) {
                // RemovedItems is empty on the first selection, such as the initial binding, so
                // that case never prompts.
                if (e.RemovedItems != null && e.RemovedItems.Count > 0) {
                    ReleaseChannel channel = e.AddedItems[0] as ReleaseChannel;
                    // Ordinal comparison is exact and case-sensitive, so only an identifier of
                    // exactly "Beta" triggers the prompt.
                    if (string.CompareOrdinal(channel.Identifier, "Beta") == 0) {
                        
                        string title =
                            string.Format(StripLib.Properties.Resources.SwitchToChannelUpdatesTemplate, channel.Name);
                        
                        string message =
                            string.Format(StripLib.Properties.Resources.SwitchToChannelNameMessageTemplate, channel.Name,
                                Environment.NewLine);
                        
                        // The dialog's Yes button confirms the switch, No cancels it, and Details
                        // invites the user to join the beta mailing list.
                        var messageBox = new MessageBoxDialog(title, message, title, MessageBoxIcon.Question) {
                            Owner = Application.Current.MainWindow,
                            WindowStartupLocation = WindowStartupLocation.CenterOwner,
                            Yes = {
                                Content = string.Format(StripLib.Properties.Resources.SwitchToChannelTemplate, channel.Name)
                            },
                            No = {
                                Content = StripLib.Properties.Resources.ButtonCancel
                            },
                            Details = {
                                Content = StripLib.Properties.Resources.JoinBetaMailingList
                            }
                        };

                        messageBox.Details.Click += (s, a) => {
                            DefaultCommands.HyperlinkCommand.Execute("https://www.codebook-vendor.example/codebook/beta-signup/");
                        };

                        // Only an explicit false reverts; a true or null result keeps the new
                        // selection. Example: Stable to Beta, then Cancel, clears the flag and
                        // sets Stable back. That raises this event again, and the else branch
                        // restores the flag without prompting.
                        if (messageBox.ShowDialog() == false) {
                            ComboBox cbx = (ComboBox) sender;
                            handleBetaChannelSelection = false;
                            cbx.SelectedItem = e.RemovedItems[0];                            
                        }
                    }
                } 
            } else {
                handleBetaChannelSelection = true;
            }
        }
        
        void Hyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e) {
            // Only marks the navigation as handled; this handler opens nothing itself.
            e.Handled = true;
        }
    }
}
