/*
 * First onboarding page: asks whether the user already has a sync key and routes on the answer. On
 * Loaded it sets up the host's Next button, which stays disabled until Yes or No is checked. The
 * button's command disables it and calls Next. Next either goes to the import options page or
 * generates a new key and goes to SyncKeyAvailablePage. Either way, this page's model is passed
 * on.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Evvefen.Strip.Commands;
using Evvefen.StripLib.Properties;
using Evvefen.StripLib.Sync;
using Evvefen.StripLib;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Stats;

namespace Evvefen.Strip.Windows.Pages
{
	/// <summary>
	/// Interaction logic for WelcomePage.xaml
	/// </summary>
	public partial class WelcomePage : OnboardingPageFunction<OnboardingPageViewModel, OnboardingWindowViewModel>
	{
		public WelcomePage(Window host) : base(host,
			new OnboardingPageViewModel())
		{
			InitializeComponent();
			
			this.Loaded += (sender, args) =>
			{
				Model.Title = Evvefen.StripLib.Properties.Resources.SyncSetup;
				
				HostModel.NextButtonText = Evvefen.StripLib.Properties.Resources.Next;
				HostModel.NextButtonEnabled = false;
				HostModel.NextButtonVisible = Visibility.Visible;
				// Enables Next at once if either choice is already checked when the page loads.
				HostModel.NextButtonEnabled = (Yes.IsChecked ?? false) || (No.IsChecked ?? false);
				Yes.Checked += (s, a) => HostModel.NextButtonEnabled = true;
				No.Checked += (s, a) => HostModel.NextButtonEnabled = true;
				
				HostModel.NextButtonCommand = new RelayCommand(x =>
				{
					// Disabled first so further clicks cannot run Next again.
					HostModel.NextButtonEnabled = false;
					Next(this.Yes.IsChecked ?? false);
				});
			};
		}

		private void Next(Boolean userAlreadyHasSyncKey)
		{
			// Yes means an existing key will be imported, so the key is marked as not created
			// here.
			if (userAlreadyHasSyncKey)
			{
				Model.CreatedSyncKeyLocally = false;
				this.NavigationService.Navigate(new SelectSyncKeyImportOptionsPage(Host, this.Model));
			}
			else if (Model.GenerateNewSyncKeyCommand.CanExecute(null))
			{
				StatsService.RecordEvent(StatsEventPayloadAction.CreateNote);
			
				Model.GenerateNewSyncKeyCommand.Execute(null);
				// Set after generation; the same model instance goes on to SyncKeyAvailablePage.
				Model.CreatedSyncKeyLocally = true;
				this.NavigateTo(new SyncKeyAvailablePage(Host, this.Model, Evvefen.StripLib.Properties.Resources.SyncKeyCreated, Evvefen.StripLib.Properties.Resources.SyncKeyIsReady));
			}
		}
	}
}
