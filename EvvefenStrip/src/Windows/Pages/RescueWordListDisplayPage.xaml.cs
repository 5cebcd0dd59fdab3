using System.Linq;
using System.Windows;
using Evvefen.Strip.Commands;

namespace Evvefen.Strip.Windows.Pages
{
    /// <summary>
    /// Shows the rescue word list of the Sync Key, numbered, for the user to write down. Next
    /// closes the window when it was opened only for the backup, otherwise finishes onboarding.
    /// </summary>
    public partial class RescueWordListDisplayPage : OnboardingPageFunction<OnboardingPageViewModel, OnboardingWindowViewModel>
    {
        public RescueWordListDisplayPage(Window host, OnboardingPageViewModel model, string[] words, bool closeAfterBackupComplete) : base(host, model)
        {
            InitializeComponent();
            Words.ItemsSource = (words ?? new string[0]).Select((word, index) => $"{index + 1}. {word}").ToList();

            Loaded += (sender, args) =>
            {
                Model.Title = StripLib.Properties.Resources.BackupSyncKey;
                HostModel.NextButtonText = StripLib.Properties.Resources.Done;
                HostModel.NextButtonVisible = Visibility.Visible;
                HostModel.NextButtonEnabled = true;
                HostModel.NextButtonCommand = new RelayCommand(x =>
                {
                    if (closeAfterBackupComplete)
                    {
                        Host.Close();
                    }
                    else
                    {
                        NavigateTo(new OnboardingCompletePage(Host, Model));
                    }
                });
            };
        }
    }
}
