/*
 * Hosts the onboarding flow as a modal window whose frame, NavigationContainer, shows one page at
 * a time, starting with a welcome page once the window has loaded. The view model drives backward
 * moves through its PreviousPageRequested event, and the window title follows whichever page is
 * showing. Closing the window resets the main window's view model, and Prompt reports whether
 * cloud accounts were migrated.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Evvefen.Strip.Core;
using Evvefen.Strip.Windows.Pages;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Sync;

namespace Evvefen.Strip.Windows
{
    public partial class OnboardingWindow: INavigationService, IWindowDialogPrompt
    {
        /// <summary>
        /// Static, so every instance shares it, and the newest window's constructor replaces it.
        /// </summary>
        private static NavigationService navigator;
        private MainWindowViewModel MainWindowViewModel;
        private OnboardingWindowViewModel Model;

        public OnboardingWindow(MainWindowViewModel model, Func<IWindowDialogPrompt> syncKeyCaptureWindowBuilder)
        {
            InitializeComponent();
            MainWindowViewModel = model;

            DataContext = Model = new OnboardingWindowViewModel((IApplicationContext)Application.Current, syncKeyCaptureWindowBuilder);
            Page = new WelcomePage(this);
            Model.Title = Page.Title;

            Loaded += (s, a) =>
            {
                DisplayPage(Page);
            };

            Model.PreviousPageRequested += MoveToPreviousPage;
            // Set here, before Loaded can fire, because DisplayPage and MoveToPreviousPage both
            // depend on it.
            navigator = NavigationContainer.NavigationService;

            Closing += (s, a) =>
            {
                MainWindowViewModel.Reset();
            };
        }

        public Page Page { get; set; }

        void MoveToPreviousPage(object sender, EventArgs e)
        {
            if (navigator.CanGoBack)
            {
                SetControlDefaults();
                navigator.GoBack();
            }
        }

        private void DisplayPage(Page page)
        {
            SetControlDefaults();
            navigator.Navigate(page);

            // Stays subscribed after the first load, so the title also updates after later
            // navigations, including back moves.
            navigator.LoadCompleted += (sender, args) =>
            {
                if(NavigationContainer.Content is Page pg)
                {
                    // Keeps this page instance in the journal, so going back returns the same page
                    // with its state.
                    pg.KeepAlive = true;
                    Model.Title = pg.Title;

                    if(pg.DataContext is ITitleHolder titleHolder)
                    {
                        titleHolder.TitleChanged += (s, a) => { Model.Title = a; };
                    }
                }
            };
        }

        public NavigationService GetNavigationService()
        {
            return navigator;
        }

        public bool Prompt()
        {
            // Invoke blocks until ShowDialog returns when the window closes, so the result below
            // is read only after the flow has ended.
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
                ShowDialog();
            }));

            return Model.OnboardingCloudAccountsMigrated;
        }

        public void SetControlDefaults()
        {
            WebCamComboBox.Visibility = Visibility.Collapsed;
        }
    }
}
