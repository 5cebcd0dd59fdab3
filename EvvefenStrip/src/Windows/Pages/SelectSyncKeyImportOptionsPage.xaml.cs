using System.Windows;
using Evvefen.Strip.Commands;

namespace Evvefen.Strip.Windows.Pages
{
    /// <summary>
    /// Lets a user who already has a Sync Key choose how to bring it in: scan its rescue code
    /// (SyncKeyCaptureWindow), load a Sync Key file, or type the rescue word list.
    /// </summary>
    public partial class SelectSyncKeyImportOptionsPage : OnboardingPageFunction<OnboardingPageViewModel, OnboardingWindowViewModel>
    {
        public SelectSyncKeyImportOptionsPage(Window host, OnboardingPageViewModel model) : base(host, model)
        {
            InitializeComponent();

            // The host's Next button is shared, so it is set up again whenever the page shows,
            // including after coming back to it.
            Loaded += (sender, args) =>
            {
                Model.Title = StripLib.Properties.Resources.SyncSetup;
                HostModel.NextButtonText = StripLib.Properties.Resources.Next;
                HostModel.NextButtonVisible = Visibility.Visible;
                HostModel.NextButtonEnabled = (ScanQRCode.IsChecked ?? false) || (ImportFile.IsChecked ?? false) || (EnterWordList.IsChecked ?? false);
                HostModel.NextButtonCommand = new RelayCommand(x => Next());
            };

            ScanQRCode.Checked += (s, a) => HostModel.NextButtonEnabled = true;
            ImportFile.Checked += (s, a) => HostModel.NextButtonEnabled = true;
            EnterWordList.Checked += (s, a) => HostModel.NextButtonEnabled = true;
        }

        private void Next()
        {
            if (ImportFile.IsChecked ?? false)
            {
                NavigateTo(new ImportSyncKeyFilePage(Host, Model));
            }
            else if (EnterWordList.IsChecked ?? false)
            {
                NavigateTo(new ImportWordList(Host, Model));
            }
            else if (new SyncKeyCaptureWindow(ApplicationContext) { Owner = Host }.Prompt())
            {
                // The capture window stores the scanned key itself before it reports success.
                NavigateTo(new SyncKeyAvailablePage(Host, Model, StripLib.Properties.Resources.SyncKeyImported, StripLib.Properties.Resources.SyncKeyImportedIsReady));
            }
        }
    }
}
