using System.Linq;
using System.Windows;
using Evvefen.Strip.Commands;
using Evvefen.Strip.Win32;
using Evvefen.StripLib.Settings;
using Evvefen.StripLib.Sync;

namespace Evvefen.Strip.Windows.Pages
{
    /// <summary>
    /// Confirms that a Sync Key was created or imported. Next moves the Dropbox and Google Drive
    /// accounts still linked to the new sync when there are any, otherwise offers a backup of a key
    /// created here, otherwise finishes.
    /// </summary>
    public partial class SyncKeyAvailablePage : OnboardingPageFunction<OnboardingPageViewModel, OnboardingWindowViewModel>
    {
        public SyncKeyAvailablePage(Window host, OnboardingPageViewModel model, string title, string message) : base(host, model)
        {
            InitializeComponent();
            Message.Text = message;

            Loaded += (sender, args) =>
            {
                Model.Title = title;
                HostModel.NextButtonText = StripLib.Properties.Resources.Next;
                HostModel.NextButtonVisible = Visibility.Visible;
                HostModel.NextButtonEnabled = true;
                HostModel.NextButtonCommand = new RelayCommand(x => NavigateTo(NextPage()));
            };
        }

        private object NextPage()
        {
            var factory = new SyncServiceFactory(ApplicationContext, new UserPreferences(ApplicationContext, new RegistryRepository()));
            if (factory.GetAvailableRemoteServicesInformation().Any())
            {
                return new MigrateCloudAccountsPage(Host, Model);
            }

            if (Model.CreatedSyncKeyLocally)
            {
                return new BackupSyncKeyPage(Host, new SyncKeyDisplayWindowViewModel(ApplicationContext), false);
            }

            return new OnboardingCompletePage(Host, Model);
        }
    }
}
