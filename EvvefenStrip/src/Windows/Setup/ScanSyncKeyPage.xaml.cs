/*
 * Runs the sync-key import step of setup: it reads two QR codes from a webcam, asks for the
 * password, decodes the key off the UI thread, and then picks the next setup page. The constructor
 * wires WebcamSource events to visibility and view-model changes. On QRCodesCaptured it swaps the
 * webcam row for the password row and installs the Next action that does the decoding. Loaded
 * resets the grid rows to the webcam view, starts the camera, and sets up Previous or Skip plus
 * Enter-to-submit. The captured codes and the processing flag are shared between the capture
 * handler, the Next action and its continuation.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Evvefen.Strip.Controls;
using Evvefen.Strip.Core;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Properties;
using Evvefen.StripLib.Stats;
using Evvefen.StripLib.Sync;
using StatsService = Evvefen.StripLib.Stats.StatsService;
using AuthenticationStatus = Evvefen.StripLib.Sync.CodebookCloud.AuthenticationStatus;

namespace Evvefen.Strip.Windows.Setup {
    public partial class ScanSyncKeyPage : System.Windows.Controls.Page
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly IApplicationContext applicationContext;

        /// <summary>
        /// Shared with the host window: it is the host's DataContext cast with as, so it is null if
        /// that context is not a SetupWindowViewModel.
        /// </summary>
        private SetupWindowViewModel Model { get; set; }
        public WebcamSource WebcamSource { get; set; }
        /// <summary>
        /// Set when the codes are captured and passed to every decoding attempt. A failed attempt
        /// therefore retries with the same codes and needs no rescan.
        /// </summary>
        private HashSet<string> qrCodesUris;
        /// <summary>
        /// True from the start of a decode until its continuation finishes on the UI thread. The
        /// Next predicate reads it to block a second submission.
        /// </summary>
        private bool processing;

        public ScanSyncKeyPage(IApplicationContext applicationContext, IPageHostWindow<Page> pageHostWindow)
        {
            this.applicationContext = applicationContext;

            InitializeComponent();
            DataContext = Model = pageHostWindow.Window.DataContext as SetupWindowViewModel;

            WebcamSource = new WebcamSource(applicationContext, CameraCaptureElement);

            // With no webcam, the camera panel and selector are hidden, and the QR code button and
            // a help message take their place.
            WebcamSource.WebCamUnavailable += (s, e) =>
            {
                Model.ComboBoxVisibility = Visibility.Hidden;
                QRCodeButton.Visibility = Visibility.Visible;
                InitializingWebCam.Visibility = Visibility.Visible;
                WebcamPanel.Visibility = Visibility.Collapsed;
                Model.WebCamStatusMessage = Evvefen.StripLib.Properties.Resources.WebcamUnavailableHelpText;
            };

            // Each status names the code still missing, so the user knows which one to present
            // next.
            WebcamSource.QRCode1Identified += (s, e) =>
            {
                Model.QRCodeScanStatus = Evvefen.StripLib.Properties.Resources.QRCode1ScannedPleaseScanQRCode2;
            };

            WebcamSource.QRCode2Identified += (s, e) =>
            {
                Model.QRCodeScanStatus = Evvefen.StripLib.Properties.Resources.QRCode2ScannedPleaseScanQRCode1;
            };

            WebcamSource.WebCamNamesIdentified += (s, cams) =>
            {
                Model.WebCamNames = cams;
            };

            // Once a camera attaches, the view reverses the unavailable-camera layout, showing the
            // panel and selector again.
            WebcamSource.WebCamAttached += (s, cam) =>
            {
                Model.ComboBoxVisibility = Visibility.Visible;
                WebcamPanel.Visibility = Visibility.Visible;
                InitializingWebCam.Visibility = Visibility.Collapsed;
                QRCodeButton.Visibility = Visibility.Collapsed;
            };

            // Picking a camera in the view model's list switches WebcamSource to that device.
            Model.SelectedWebCamNameChanged += (s, cam) =>
            {
                WebcamSource.SelectedWebCamName = cam;
            };

            WebcamSource.QRCodesCaptured += (sender, qrCodes) =>
            {
                // Stops the camera and gives the whole body to the password row. The -60 top
                // margin pulls the password panel upward into the freed space.
                applicationContext.RunOnUiThread(() =>
                {
                    qrCodesUris = new HashSet<string>(qrCodes);
                    WebcamSource.Stop();
                    WebCamView.Height = new GridLength(0);
                    PasswordView.Height = new GridLength(1, GridUnitType.Star);
                    PasswordViewStackPanel.Margin = new Thickness(0, -60, 0, 0);

                    Password.Focus();
                });

                // WPF re-evaluates this predicate whenever commands are requeried. That is why the
                // continuation calls InvalidateRequerySuggested after clearing processing.
                Func<bool> enabledIfNotProcessingAndHasContent = () => !processing && !string.IsNullOrEmpty(Password.Password);

                // Note that this Next action is installed outside RunOnUiThread, unlike the layout
                // changes above.
                Model.SetNext(Visibility.Visible, Evvefen.StripLib.Properties.Resources.Process, enabledIfNotProcessingAndHasContent, () =>
                {
                    // Set before decoding starts, so Enter presses or clicks during the decode
                    // find Next disabled.
                    processing = true;

                    SyncKeyDecodingRequest request = new SyncKeyDecodingRequest(Password.Password, qrCodesUris);
                    SyncKeyURLEncoder encoder = new SyncKeyURLEncoder();

                    // When decoding actually begins, the password row collapses and the progress
                    // row takes the space, with its panel raised by a -120 margin.
                    encoder.DecodingBeginning += (s, e) =>
                    {
                        applicationContext.RunOnUiThread(() =>
                        {
                            PasswordView.Height = new GridLength(0);
                            PasswordViewStackPanel.Margin = new Thickness(0, 0, 0, 0);
                            ProgressView.Height = new GridLength(1, GridUnitType.Star);
                            ProgressBarStackPanel.Margin = new Thickness(0, -120, 0, 0);
                            ProgressBarStackPanel.Visibility = Visibility.Visible;
                        });
                    };

                    // Decode runs on the thread pool, and the continuation also runs off the UI
                    // thread. For that reason every view and model update below is marshalled
                    // through RunOnUiThread.
                    Task.Run(() => encoder.Decode(request)).ContinueWith(t =>
                    {
                        var response = t.Result;

                        applicationContext.RunOnUiThread(() =>
                        {
                            this.processing = false;
                            System.Windows.Input.CommandManager.InvalidateRequerySuggested();

                            // On success, the decoded key is recorded as imported rather than
                            // generated, and the password just typed becomes the master password.
                            if (response.HasValue())
                            {
                                var decodingResponse = response.Value;
                                Model.SyncKey = decodingResponse.SyncKey;
                                Model.GeneratedSyncKey = false;
                                Model.ImportedSyncKey = true;
                                Model.MasterPassword = Password.Password;

                                // The cloud login is attempted only when the key carries cloud
                                // material and the model is not already authenticated. Either
                                // other case falls to the else branch.
                                if (decodingResponse.ContainsCodebookCloudMaterial && !Model.GetCodebookCloudAuthenticationStatus())
                                {
                                    Model.CodebookCloudAuthorizationId = decodingResponse.CodebookCloudAuthorizationId;

                                    var authenticationResult = Model.CodebookCloudAuthenticateWithAuthenticationId(Model.CodebookCloudAuthorizationId);

                                    // Records whether the authorization id alone restored the
                                    // cloud credentials. For example, an Authenticated status sets
                                    // this to true and leads to ApplicationReady; any other status
                                    // sets false and leads to SetupMasterPassword.
                                    Model.CredentialsRestoredFromAuthorizationId = authenticationResult.Status == AuthenticationStatus.Authenticated;

                                    logger.Info($"Sync Key contained Codebook Cloud material, authentication result:{authenticationResult.Status}");

                                    var nextPage = authenticationResult.Status == AuthenticationStatus.Authenticated ?
                                        Page.ApplicationReady : Page.SetupMasterPassword;

                                    if(authenticationResult.Status == AuthenticationStatus.Authenticated)
                                    {
                                        // The subscription status is fetched only after a
                                        // successful authentication.
                                        Model.GetSubscriptionStatus();
                                    }

                                    pageHostWindow.NavigateToPage(nextPage);
                                }
                                else
                                {

                                    logger.Info($"Sync Key did not contained Codebook Cloud material");

                                    pageHostWindow.NavigateToPage(Page.CodebookCloudActivated);
                                }
                            }
                            else
                            {
                                // On failure the layout returns to the password row alone, with
                                // the progress bar hidden. The error is shown through the model
                                // and focus goes back to the password for another try.
                                WebCamView.Height = new GridLength(0);
                                ProgressView.Height = new GridLength(0);
                                PasswordView.Height = new GridLength(1, GridUnitType.Star);
                                PasswordViewStackPanel.Margin = new Thickness(0, -60, 0, 0);
                                ProgressBarStackPanel.Visibility = Visibility.Hidden;

                                Model.DecodeSyncKeyError = response.Error.Message;
                                Password.Focus();
                            }
                        });
                    });
                });
            };
                        
            // Loaded resets the whole layout and restarts the camera each time it fires, so
            // returning to this page starts again from scanning.
            Loaded += (sender, args) =>
            {
                InitializingWebCam.Visibility = Visibility.Visible;
                WebcamSource.Start();
                HeaderView.Height = new GridLength(1, GridUnitType.Auto);
                WebCamView.Height = new GridLength(1, GridUnitType.Star);
                PasswordView.Height = new GridLength(0);
                ProgressView.Height = new GridLength(0);
                ProgressBarStackPanel.Visibility = Visibility.Hidden;
                PasswordViewStackPanel.Margin = new Thickness(0, 0, 0, 0);

                Model.QRCodeScanStatus = string.Empty;
                Model.WebCamStatusMessage = Evvefen.StripLib.Properties.Resources.InitializingWebCams;
                // Skip is hidden by default and becomes visible below only when there is no
                // previous page.
                Model.SetSkip(Visibility.Hidden, string.Empty);

                // With a previous page, Previous stops the webcam before leaving. Without one,
                // this is the first page, so Skip offers setting up sync later instead, and
                // stops the webcam the same way.
                if (pageHostWindow.CanGoToPreviousPage())
                {
                    Model.SetPrevious(Visibility.Visible, Evvefen.StripLib.Properties.Resources.Previous, () => true, () =>
                    {
                        this.WebcamSource.Stop();
                        pageHostWindow.GoToPreviousPage();
                    });
                }
                else
                {
                    Model.SetPrevious(Visibility.Collapsed);

                    Model.SetSkip(Visibility.Visible, Evvefen.StripLib.Properties.Resources.SetupSyncLater, () => true, () => 
                    {
                        // Records an aborted sync setup tagged with step "intro" before stopping
                        // the camera and moving to master-password setup.
                        var payloads = new List<PayloadExtra>
                        {
                            new PayloadExtra { Key = "step", Value = "intro" }
                        };

                        StatsService.RecordEvent(StatsEventPayloadAction.AbortSyncSetup, payloads);

                        this.WebcamSource.Stop();
                        pageHostWindow.NavigateToPage(Page.SetupMasterPassword);
                    });
                }

                // Next stays hidden until QRCodesCaptured installs its action.
                Model.SetNext(Visibility.Hidden, string.Empty);

                // Enter in the password box runs Next only when its CanExecute allows it. That
                // respects both the processing flag and the non-empty password check.
                this.Password.KeyUp += (s, e) =>
                {
                    if (e.Key == System.Windows.Input.Key.Enter)
                    {
                        if (Model.NextCommand.CanExecute(null)) {
                            Model.NextCommand.Execute(null);
                        }
                    }
                };
            };
        }
    }
}
