using System;
using System.Windows;
using System.Windows.Input;
using Evvefen.Strip.Services;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Services;

namespace Evvefen.Strip.Windows
{
    /// <summary>
    /// Offers the release the update client found. Update downloads, verifies and starts its
    /// installer through the client and shows the download progress; the window closes once the
    /// installer runs.
    /// </summary>
    public partial class UpdateWindow : Window
    {
        private readonly IApplicationContext applicationContext;
        private readonly IUpdateClient updateClient;

        public UpdateWindow(IApplicationContext applicationContext, IUpdateClient updateClient)
        {
            this.applicationContext = applicationContext;
            this.updateClient = updateClient;
            DataContext = this;
            InitializeComponent();

            // The client is shared by the application, so the handlers are removed with the
            // window. Closing the window also stops a download still running.
            updateClient.UpdateBegin += OnUpdateBegin;
            updateClient.ProgressUpdate += OnProgressUpdate;
            updateClient.UpdateComplete += OnUpdateComplete;
            updateClient.UpdateError += OnUpdateError;
            Closed += (s, a) =>
            {
                updateClient.UpdateBegin -= OnUpdateBegin;
                updateClient.ProgressUpdate -= OnProgressUpdate;
                updateClient.UpdateComplete -= OnUpdateComplete;
                updateClient.UpdateError -= OnUpdateError;
                updateClient.CancelCommand.Execute(null);
            };
        }

        public string UpdateMessage => $"Version {updateClient.Manifest?.Version} is available. You are running version {applicationContext.Version()}.";

        public string ReleaseNotesUrl => updateClient.Manifest?.ReleaseNotesUrl;

        /// <summary>
        /// IUpdateClient has no member that starts an update; the application's client offers it
        /// as a command.
        /// </summary>
        public ICommand UpdateCommand => (updateClient as UpdateClient)?.UpdateCommand;

        // The client raises its events from the download task, so each handler moves to the UI
        // thread.
        private void OnUpdateBegin(object sender, EventArgs e) => Dispatcher.Invoke(() =>
        {
            Status.Text = string.Empty;
            DownloadProgress.IsIndeterminate = true;
            DownloadProgress.Visibility = Visibility.Visible;
            CancelDownloadButton.Visibility = Visibility.Visible;
            CommandManager.InvalidateRequerySuggested();
        });

        /// <summary>
        /// A negative percent means the download size is unknown.
        /// </summary>
        private void OnProgressUpdate(int percent) => Dispatcher.Invoke(() =>
        {
            DownloadProgress.IsIndeterminate = percent < 0;
            DownloadProgress.Value = Math.Max(percent, 0);
        });

        private void OnUpdateComplete(object sender, EventArgs e) => Dispatcher.Invoke(Close);

        private void OnUpdateError(object sender, EventArgs e) => Dispatcher.Invoke(() =>
        {
            DownloadProgress.Visibility = Visibility.Collapsed;
            CancelDownloadButton.Visibility = Visibility.Collapsed;
            Status.Text = "The update could not be downloaded or verified. Please try again later.";
            CommandManager.InvalidateRequerySuggested();
        });

        /// <summary>
        /// A cancelled download raises no client event, so the progress is hidden here.
        /// </summary>
        private void CancelDownload_Click(object sender, RoutedEventArgs e)
        {
            updateClient.CancelCommand.Execute(null);
            DownloadProgress.Visibility = Visibility.Collapsed;
            CancelDownloadButton.Visibility = Visibility.Collapsed;
        }

        private void RemindMeLater_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
