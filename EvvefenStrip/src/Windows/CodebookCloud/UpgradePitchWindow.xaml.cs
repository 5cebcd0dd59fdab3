/*
 * Shows the cloud upgrade pitch and turns each button into one action: open a page, defer the
 * pitch, start account creation, or sign in. On load it records in registry preferences that the
 * pitch was shown. If a remind-me-later date is why it appeared, it also clears that date.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Evvefen.Strip.Windows.Setup;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Sync.CodebookCloud;

namespace Evvefen.Strip.Windows.CodebookCloud
{
	public partial class UpgradePitchWindow : Window
	{
		private readonly IApplicationContext application;
		private readonly DisplayReason reason;
		
		public UpgradePitchWindowViewModel Model { get; set; }
		/// <summary>
		/// Days added to the current UTC time when the user defers, so the stored reminder time is
		/// now plus 7 days.
		/// </summary>
		private int REMIND_ME_IN_DAYS = 7;

		public UpgradePitchWindow(IApplicationContext application, DisplayReason reason)
		{
			this.application = application;
			this.reason = reason;

			InitializeComponent();
			this.DataContext = Model = new UpgradePitchWindowViewModel(application);
						
			// Once the native window exists, runs a redraw through the dispatcher at input
			// priority.
			SourceInitialized += (s, a) => Dispatcher.Invoke(InvalidateVisual, System.Windows.Threading.DispatcherPriority.Input);
			Loaded += (s, e) => 
			{
				this.application.RegistryPreferences.SetCodebookCloudUpgradePitchDisplayed(true);

				if(reason == DisplayReason.RemindMeLater)
				{
					this.application.RegistryPreferences.DeleteCodebookCloudRemindMeLater();
				}	
			};
		}
		
		/// <summary>
		/// Must be attached to a StackPanel's Loaded event. Each child starts hidden and fades in
		/// over 600 ms, 100 ms after the one before it. For example, child i = 2 starts at 200 ms
		/// and ends at 800 ms. Each child gets a frozen copy, so it keeps its own start time while
		/// the shared animation changes.
		/// </summary>
		void CodebookCloudFeatures_Loaded(object sender, RoutedEventArgs e)
		{
			var target = sender as StackPanel;
			var fadeInAnimation = new DoubleAnimation(1, new Duration(TimeSpan.FromMilliseconds(600)));

			for(int i = 0; i < target.Children.Count; i++)
			{
				fadeInAnimation.BeginTime = TimeSpan.FromMilliseconds(i * 100);
				target.Children[i].Opacity = 0;
				target.Children[i].BeginAnimation(UIElement.OpacityProperty, (AnimationTimeline)fadeInAnimation.GetAsFrozen());
			}
		}

		private void LearnMore_Click(object sender, RoutedEventArgs e)
		{
			var url = "https://notes-vault.example";
			Model.HyperlinkCommand.Execute(url);
		}

		private void RemindMeLater_Click(object sender, RoutedEventArgs e)
		{
			var deferUntil = application.Clock.GetCurrentUtcDateTime().AddDays(REMIND_ME_IN_DAYS);
			application.RegistryPreferences.SetCodebookCloudRemindMeLater(deferUntil);

			Close();
		}

		/// <summary>
		/// Closes the pitch first, then opens setup in the account-creation flow as a modal dialog
		/// centred on the main window.
		/// </summary>
		private void CreateAccount_Click(object sender, RoutedEventArgs e)
		{
			Close();

			new SetupWindow(application, DisplayFlow.CreateAccount) 
			{ 
				WindowStartupLocation = WindowStartupLocation.CenterOwner, 
				Owner = application.MainWindow 
			}
			.ShowDialog();
		}

		/// <summary>
		/// Closes first, then hands the cloud client to the inherited sign-in command.
		/// </summary>
		private void SignInToCodebookCloud_Click(object sender, RoutedEventArgs e)
		{
			Close();

			var client = application.GetApplicationService<ICodebookCloudClient>();
			Model.CodebookCloudSignInCommand.Execute(client);			
		}
	}
}
