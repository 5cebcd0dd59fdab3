using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ModernWpf.Controls.Primitives;
using Newtonsoft.Json;
using Evvefen.Strip.Core;
using Evvefen.Strip.Windows.CodebookCloud;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;
using static Evvefen.StripLib.Core.CrashLogCleanup;

namespace Evvefen.Strip.Windows {
	/// <summary>
	/// Interaction logic for the MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window {

		/// <summary>
		/// Adjust the margin and corner radius of the command bar's overflow button.
		/// </summary>
		/// <param name="sender">Command bar</param>
		/// <param name="e">Routed event args</param>
		private void CommandBar_OnLoaded (object sender, RoutedEventArgs e) {
			// The overflow button and its inner border are template parts found by name; each
			// lookup is null-checked so a template without them is left unchanged.
			ToggleButton toggle = VisualTree.FindChildOfTypeByName<ToggleButton> (this.CommandBar, "MoreButton");
			if (toggle != null) {
				toggle.Margin = new Thickness (2.0);
				Border border = VisualTree.FindChildOfTypeByName<Border> (toggle, "Border");
				if (border != null) {
					border.CornerRadius = new CornerRadius (2.0);
				}
			}
		}

		private void ViewCrashLogCleanupReport_OnClick (object sender, RoutedEventArgs e) {
			try {
				// Any exception from parsing the stored report or showing the window is logged at
				// Info level and swallowed, so nothing is shown.
				var results = JsonConvert.DeserializeObject<List<CrashLogEvaluation>> (_userPreferences.CrashLogCleanupReport);
				DisplayCrashLogCleanupReport (results);
			} catch (Exception ex) {
				logger.Info (ex, "Failed to display crash log cleanup report");
			}
		}

		private void DisplayCrashLogCleanupReport (List<CrashLogEvaluation> results) {
			var window =
				new CrashLogCleanupWindow (applicationContext, _userPreferences, results) {
					WindowStartupLocation = WindowStartupLocation.CenterOwner,
					Owner = this
				};

			window.ShowDialog ();
			// This runs only after the modal cleanup window closes, so the model reloads after any
			// changes made there.
			Model.Reset ();
		}

		private void StartSyncAnimation () {
			// This guard stops a running storyboard from being begun again.
			if (syncInProgress == true) {
				return;
			}

			syncInProgress = true;
			// Begin must be controllable, or the later Stop and Seek calls on the same element
			// would have no effect.
			syncProgressStoryboard.Begin (StatusIconPath, isControllable: true);
		}

		private void StopSyncAnimation () {
			syncProgressStoryboard.Stop (StatusIconPath);
			syncProgressStoryboard.Seek (TimeSpan.Zero);

			// The flag is cleared last so a later StartSyncAnimation can begin the storyboard
			// again.
			syncInProgress = false;
		}

		private void DismissHeaderErrorPanel_Click (object sender, RoutedEventArgs e) {
			Model.CodebookCloudServerAuthenticationRequired = false;
		}

		private void SignIntoCodebookCloud_Click (object sender, RoutedEventArgs e) {
			Model.CodebookCloudSignInSignOutCommand.Execute (null);
		}

		#region ListBox Event Handlers, both event-only and MVVM Command invoking.

		/// <summary>
		/// Toggle the entry list selector when only Control + Shift are pressed.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void EntryListBox_OnPreviewKeyDown (object sender, KeyEventArgs e) {
			bool ctrlHeld = (Keyboard.GetKeyStates (Key.LeftCtrl) & KeyStates.Down) > 0;
			bool shiftHeld = (Keyboard.GetKeyStates (Key.LeftShift) & KeyStates.Down) > 0;

			//Make sure that they ONLY pushed those two keys at the same time.
			if (ctrlHeld && shiftHeld && !entryListBoxSelectorKeyToggled && KeysDown ().Count () == 2) {
				Model.EntryListSelectorVisibility = Model.EntryListSelectorVisibility == Visibility.Visible
					                                    ? Visibility.Collapsed
					                                    : Visibility.Visible;
				// The margin follows the new visibility: -90 on the left when the selector is
				// shown, zero when it is collapsed.
				Model.EntryListSelectorStackPanelMargin = Model.EntryListSelectorVisibility == Visibility.Visible
					                                          ? new Thickness (-90.0, 0.0, 0.0, 0.0)
					                                          : new Thickness (0.0, 0.0, 0.0, 0.0);

				entryListBoxSelectorKeyToggled = true;
			}
		}

		private void EntryListBox_OnPreviewKeyUp (object sender, KeyEventArgs e) {
			// These values are true when each key is up; the toggle flag clears only once both
			// left Ctrl and left Shift are released.
			bool ctrlHeld = (Keyboard.GetKeyStates (Key.LeftCtrl) & KeyStates.Down) <= 0;
			bool shiftHeld = (Keyboard.GetKeyStates (Key.LeftShift) & KeyStates.Down) <= 0;
			if (ctrlHeld && shiftHeld) {
				entryListBoxSelectorKeyToggled = false;
			}
		}

		private void ClearInNoteSearchForNonFocus () {
			InNoteSearch.Text = string.Empty;
			InNoteSearchBorder.BorderBrush = (Brush) System.Windows.Application.Current.Resources ["SearchBoxBorderNonFocusedBrush"];

		}

		/// <summary>
		/// Keep previously selected entries selected while the ctrl+shift selector is active.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void EntryListBox_OnSelectionChanged (object sender, SelectionChangedEventArgs e) {
			//lets zap this here, not sure why its not present when we clicked into it.
			ClearInNoteSearchForNonFocus ();

			// In selector mode after a selector click, deselected items are added back so a click
			// extends the selection rather than replacing it; the item matching SelectedValue is
			// not re-added.
			if (Model.EntryListSelectorVisibility == Visibility.Visible && entryListBoxSelectorClicked) {
				if (e.RemovedItems.Count > 0) {
					foreach (object o in e.RemovedItems) {
						if (o != EntryListBox.SelectedValue)
							EntryListBox.SelectedItems.Add (o);
					}
				}

				e.Handled = true;
			}

			//manually scroll the object into view.
			if (sender is ListBox lb) {
				lb.ScrollIntoView (lb.SelectedItem);
			}
		}


		private static IEnumerable<Key> KeysDown () {
			return from Key testKey in Enum.GetValues (typeof (Key)) where testKey != Key.None && Keyboard.IsKeyDown (testKey) select testKey;
		}

		/// <summary>
		/// When user starts clicking in the empty space of the EntryListBoxSelector, disable the EntryListBox during the click and drag if in selection mode.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void EntryListBoxSelector_PreviewMouseLeftButtonDown (object sender, MouseButtonEventArgs e) {
			// A null argument gives the position relative to the window's root element.
			originalDragPosition = e.GetPosition (null);

			//prevent the from interferring with our click+drag of the toggles
			EntryListBox.IsHitTestVisible = false;

			// This flag makes EntryListBox_OnSelectionChanged keep earlier selections.
			entryListBoxSelectorClicked = true;
		}
		#endregion


		#region External links and windows

		private void TryCodebookCloud_Click (object sender, RoutedEventArgs e) {
			ShowUpgradePitchWindow (DisplayReason.UserRequested);
		}

		private void ShowUpgradePitchWindow (DisplayReason reason) {
			var window = new UpgradePitchWindow (applicationContext, reason) {
				WindowStartupLocation = WindowStartupLocation.CenterOwner,
				Owner = applicationContext.MainWindow
			};
			window.ShowDialog ();
		}

		private void Hyperlink_OnClick (object sender, RoutedEventArgs e) {
			if (sender is Hyperlink hyperlink) {
				var uri = hyperlink.NavigateUri;
				Evvefen.Strip.Commands.DefaultCommands.HyperlinkCommand.Execute (uri);
				e.Handled = true;
			}
		}
		#endregion

		private void CategoryListBox_OnSelectionChanged (object sender, SelectionChangedEventArgs e) {
			var categoryListBox = sender as ListBox;
			// Changes made during a model reset, and changes that leave nothing selected, do not
			// alter the entry sort.
			if (Model.InsideReset || categoryListBox.SelectedItems.Count == 0) {
				return;
			}

			Model.EntrySort = EntrySortType.Name;
			categoryListBox?.ScrollIntoView (categoryListBox.SelectedItem);
		}

		private void CloseWelcomeStatus_OnClick (object sender, RoutedEventArgs e) {
			Model.ShouldDisplayWelcomeMessage = false;
		}

		private void CloseContactsUpdatedStatus_OnClick (object sender, RoutedEventArgs e) {
			Model.ContactsReviewRequested = false;
		}

		private void SharedEntriesLogButton_OnClick (object sender, RoutedEventArgs e) {
			FlyoutBase.ShowAttachedFlyout ((FrameworkElement) sender);
		}

		private void ReviewPendingChangesToContacts_Click (object sender, RoutedEventArgs e) {
			e.Handled = true;
			((ICodebookCloud) applicationContext).DisplayContactWindow (null, null, null);
		}

		private void CloseSharedEntryReceivedStatus_OnClick (object sender, RoutedEventArgs e) {
			Model.SharedEntryReceived = false;
		}

		private void ViewSharedEntry_Click (object sender, RoutedEventArgs e) {
			((ICodebookCloud) applicationContext).RaiseSharedEntryDisplayRequested (Model.SharedEntryIdToDisplay);
		}

		/// <summary>
		/// Creates the signed-in account's messaging (sharing) key pair and registers it with
		/// Codebook Cloud, which has none for the account yet; a failure is logged.
		/// </summary>
		public void PerformMessagingKeyCreationProcess () {
			var messageCoordinator = applicationContext.GetApplicationService<IMessageCoordinator> ();
			messageCoordinator?.InitializeKeyPairAsync (new SessionTrackingOptions { RequestSyncLock = true, DisableSyncTriggerMonitor = true })
				.ContinueWith (t => {
					if (t.IsFaulted || t.Result.Status != StripLib.Sync.CodebookCloud.ResponseStatus.Success)
						logger.Error (t.Exception, "Failed to create the messaging key: " + (t.IsFaulted ? null : t.Result.Error?.Message));
				});
		}
	}
}
