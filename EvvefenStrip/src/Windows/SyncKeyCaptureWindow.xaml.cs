/*
 * Shows a modal window in which the user obtains a sync key, either by generating a new one or by
 * scanning a QR code with a webcam. The window relays its view model's events: cancel closes it,
 * webcam start and stop attach or detach the camera preview, and an acquired key closes the dialog
 * and is raised again as SyncKeyAcquired. While a scan runs, a timer callback asks the view model
 * to capture from the camera element, and a password-protected code opens a credential dialog
 * first. Prompt shows the window and reports whether a key was acquired.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Sync;

namespace Evvefen.Strip.Windows
{

    public partial class SyncKeyCaptureWindow : Window, IWindowDialogPrompt
    {
        private readonly IApplicationContext applicationContext;
        /// <summary>
        /// Set only while a scan is active; StopWebcamScan and OnClosing dispose it and reset it to
        /// null, so StartWebcamScan can create a new one.
        /// </summary>
        private ITimer timer;

        public SyncKeyCaptureWindowViewModel Model { get; set; }

        public event EventHandler SyncKeyAcquired;

        #region NLog
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        #endregion

        public SyncKeyCaptureWindow(IApplicationContext applicationContext)
        {
            InitializeComponent();
            DataContext = Model = new SyncKeyCaptureWindowViewModel(applicationContext);
            Model.Cancel += (s, a) => Close();
            Model.WebcamStart += (s, a) => StartWebcamScan();
            Model.WebcamStop += (s, a) => StopWebcamScan();
            Model.WebcamUnavailable += (s, a) => StopWebcamScan();
            // Setting DialogResult closes the modal dialog with a true result. This handler is
            // attached before the one forwarding SyncKeyAcquired, so it runs first. A scanned key is
            // stored on a worker thread, so the result is set on the window's own thread.
            Model.SyncKeyAcquired += (s, a) => Dispatcher.Invoke(() => DialogResult = true);

            this.applicationContext = applicationContext;

            WebcamViewbox.Visibility = Visibility.Collapsed;
            // The webcam watch selects an attached webcam, which starts the scan, or reports that
            // none is attached.
            Loaded += (s, a) => Model.StartScanForWebcam();
            Closed += (s, a) =>
            {
                StopWebcamScan();
                Model.StopScanForWebcam();
            };
            Model.SyncKeyAcquired += (s, a) => this.SyncKeyAcquired?.Invoke(s, a);
            Model.RequestQRCodePassword += (s, a) =>
            {
                CredentialInputWindow window = new CredentialInputWindow(
                    applicationContext,
                    StripLib.Properties.Resources.PleaseEnterPasswordAssociatedWithQRCode,
                    StripLib.Properties.Resources.EnterQRCodePasswordToProceedMessage,
                    (p) =>
                    {
                        this.Model.QRCodePassword = p;
                        return !string.IsNullOrEmpty(p);
                    })
                {
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                };
                window.ShowDialog();
                if (Model.ProcessQRCodeCommand.CanExecute(null))
                {
                    Model.ProcessQRCodeCommand.Execute(null);
                }
            };
        }

        public void SetProviderName(string name)
        {
            SyncKeySetupText.Text = String.Format(StripLib.Properties.Resources.SyncKeySetupTextTemplate, name);
        }

        public bool Prompt()
        {
            // Dispatcher.Invoke runs the call on the window's thread and blocks the caller until
            // the modal dialog closes, so a caller on another thread still gets the final result.
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(() =>
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
                ShowDialog();
            }));
            // A null result counts as false, meaning no key was acquired.
            return DialogResult.GetValueOrDefault();
        }

        private void CreateNew_Click(object sender, RoutedEventArgs e)
        {
            if (Model.GenerateNewSyncKeyCommand.CanExecute(null))
            {
                Model.GenerateNewSyncKeyCommand.Execute(null);
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Turns an unset result into false before closing, so closing through Cancel or the
            // title bar still yields a definite false.
            DialogResult = DialogResult.GetValueOrDefault();
            base.OnClosing(e);
            // The timer is kept if a handler cancelled the close, so a scan in progress continues.
            if (!e.Cancel)
            {
                timer?.Dispose();
                timer = null;
            }
        }

        private void QRCodeLaunch_OnClick(object sender, RoutedEventArgs e)
        {
            Model.ToggleWebcamCommand.Execute(null);
        }

        private void ReadCameraSourceCallback(object state)
        {
            applicationContext.RunOnUiThread(() =>
            {
                // The capture runs on the UI thread and receives the camera element itself as its
                // parameter.
                if (Model.CaptureQRCodeCommand.CanExecute(null))
                {
                    Model.CaptureQRCodeCommand.Execute(CameraCaptureElement);
                }
            });
        }

        private void StartWebcamScan()
        {
            CameraCaptureElement.VideoCaptureSource = Model.WebcamName;
            Model.WebcamAvailable = true;
            WebcamViewbox.Visibility = Visibility.Visible;
            // Each call adds another MediaOpened handler; the null check stops repeated handlers
            // from creating a second timer while one exists.
            CameraCaptureElement.MediaOpened += (s, a) =>
            {
                logger.Info("Webcam MediaOpened");

                if (timer == null)
                {
                    // ReadCameraSourceCallback is the timer's callback, and creating the timer
                    // waits for MediaOpened so capture begins only once the camera stream is open.
                    timer = new SystemTimer(ReadCameraSourceCallback, 2000, 1000);
                }
            };
        }

        private void StopWebcamScan()
        {
            // The timer is disposed and cleared before the source is removed, which stops capture
            // attempts and lets the next MediaOpened create a fresh timer.
            timer?.Dispose();
            timer = null;
            Model.WebcamAvailable = false;
            CameraCaptureElement.VideoCaptureSource = null;
            WebcamViewbox.Visibility = Visibility.Collapsed;
        }
    }
}
