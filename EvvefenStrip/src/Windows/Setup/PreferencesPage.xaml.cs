/*
 * Handles the last setup step. Finish builds the application configuration from the shared view
 * model and initializes the application with it on a worker task. It then closes the setup window
 * and shows the main window, with a welcome message in some cases. The available flag gates both
 * Previous and Finish while that work runs. If the work faults, the error is logged, the
 * visibilities captured before starting are restored, and the buttons are re-enabled.
 */
namespace Evvefen.Strip.Windows.Setup;

using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;

using StripLib.Core;
using Evvefen.Strip.Core;

public partial class PreferencesPage : System.Windows.Controls.Page, IComponentConnector
{
    private SetupWindowViewModel Model { get; set; }

    /// <summary>
    /// False only while Finish's configuration work runs; both Previous and Finish read it as their
    /// can-execute.
    /// </summary>
    private bool available = true;

    public PreferencesPage(IApplicationContext applicationContext, IPageHostWindow<Page> pageHostWindow)
    {
        this.InitializeComponent();

        this.DataContext = this.Model = pageHostWindow.Window.DataContext as SetupWindowViewModel;

        this.Loaded += (s, e) =>
        {
            // Reset on every load so returning to this page re-enables the buttons.
            this.available = true;
            this.Model.SetSkip(Visibility.Hidden, null, null, null);
            this.Model.SetPrevious(Visibility.Visible, StripLib.Properties.Resources.Previous, () => this.available, pageHostWindow.GoToPreviousPage);

            this.Model.SetNext(Visibility, StripLib.Properties.Resources.Finish, () => this.available, () =>
            {
                // Captured on the UI thread before the task starts so the fault handler can
                // restore exactly these states.
                var progressBarVisibility = this.ProgressBar.Visibility;
                var headerSeparatorVisibility = this.HeaderSeparator.Visibility;
                var mainPanelVisibility = this.MainPanel.Visibility;
                Task.Run(() =>
                {
                    // Send is the dispatcher's highest priority, so the busy state is applied
                    // ahead of other queued UI work.
                    applicationContext.RunOnUiThread(() =>
                    {
                        this.available = false;
                        this.ProgressBar.Visibility = Visibility.Visible;
                        this.HeaderSeparator.Visibility = Visibility.Hidden;
                        this.MainPanel.Visibility = Visibility.Hidden;
                    }, DispatcherPriority.Send);

                    // Runs on the worker thread; an exception here or in initialization faults the
                    // task and reaches the OnlyOnFaulted continuation.
                    var configuration = Model.CreateConfiguration();
                    applicationContext.InitializeApplicationWith(configuration);
                    applicationContext.RunOnUiThread(() =>
                    {
                        pageHostWindow.Window.Close();

                        // The welcome message is shown when there is no sync key or the key was
                        // generated: a null SyncKey gives true, while an existing, non-generated
                        // key gives false.
                        var shouldDisplayHello = configuration.SyncKey == null || configuration.GeneratedSyncKey;

                        var displayConfiguration = new StripLib.Startup.DisplayConfiguration { ShouldDisplayWelcomeMessage = shouldDisplayHello };
                        applicationContext.MainWindowBuilder.RegisterConfiguration(displayConfiguration);
                        applicationContext.DisplayCurrentWindow();
                    });
                }).ContinueWith(t =>
                {
                    // t.Exception is the AggregateException wrapping the failure, logged in full
                    // before the page is restored.
                    Trace.TraceError(t.Exception.ToString());
                    applicationContext.RunOnUiThread(() =>
                    {
                        this.ProgressBar.Visibility = progressBarVisibility;
                        this.HeaderSeparator.Visibility = headerSeparatorVisibility;
                        this.MainPanel.Visibility = mainPanelVisibility;
                        this.available = true;
                    });
                }, TaskContinuationOptions.OnlyOnFaulted);
            });

            this.Model.NextButtonFocus = true;
        };

    }

    /// <summary>
    /// Each of these link handlers opens its page in the default browser through shell execution.
    /// </summary>
    private void AnonymousStatsInformation_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo("https://www.vendor.example/codebook/statistics/") { UseShellExecute = true });
    }
    private void LabelSort_Click(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo("https://www.vendor.example/codebook/documentation/customize-labels/") { UseShellExecute = true });
    }
    private void HelloLearnMore_OnClick(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo("http://vendor.example/codebook/documentation/preferences/?platform=windows#general-win") { UseShellExecute = true });
    }
}
