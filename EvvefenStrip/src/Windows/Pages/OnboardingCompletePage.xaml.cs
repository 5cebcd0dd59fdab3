/*
 * Shows the final onboarding page. Once it loads, it sets the page title and turns the host
 * window's shared next button into a visible, enabled "Done" button that closes the window.
 */
namespace Evvefen.Strip.Windows.Pages
{
    using Commands;
    using Core;
    using System.Windows;

    /// <summary>
    /// Interaction logic for OnboardingCompletePage.xaml
    /// </summary>
    public partial class OnboardingCompletePage : OnboardingPageFunction<OnboardingPageViewModel, OnboardingWindowViewModel>
    {
        public OnboardingCompletePage(Window host, OnboardingPageViewModel model) : base(host, model)
        {
            InitializeComponent();

            Loaded += (sender, args) =>
            {
                Model.Title = StripLib.Properties.Resources.SetupComplete;

                // The host model is shared between pages, and earlier pages such as the word-list
                // import may have left it disabled, so it is re-enabled here.
                HostModel.NextButtonEnabled = true;
                HostModel.NextButtonVisible = Visibility.Visible;

                HostModel.NextButtonText = StripLib.Properties.Resources.Done;
                HostModel.NextButtonCommand = new RelayCommand(x => Host.Close());
            };
        }
    }
}
