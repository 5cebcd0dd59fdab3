/*
 * Lets the user pick a sync key file, enter its password and import it, then moves on to the next
 * onboarding page or shows the error in place. The constructor replaces the host's Next command.
 * When run, that command swaps the form for a processing view and disables the button. It then
 * reads the password on the UI thread and hands the rest to a thread-pool task. The task reads the
 * file, splits it into unique non-empty lines and decodes them with the password. If that works,
 * it stores the key and may authenticate the cloud client and log its subscription status. Every
 * result goes back to the UI thread, either to navigate away or to restore the form with an error
 * message.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using NLog;
using Evvefen.Strip.Commands;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Evvefen.StripLib;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Properties;
using Evvefen.StripLib.Sync.CodebookCloud;
using Evvefen.StripLib.Sync;
using ResponseStatus = Evvefen.StripLib.Sync.CodebookCloud.ResponseStatus;

namespace Evvefen.Strip.Windows.Pages
{
    /// <summary>
    /// Interaction logic for ImportSyncKeyFilePage.xaml
    /// </summary>
    public partial class ImportSyncKeyFilePage
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// File path chosen in the file dialog; it stays null until a file is picked, and while it
        /// is null or empty the Next command cannot execute.
        /// </summary>
        string SyncKeyFile { get; set; }
        
        public ImportSyncKeyFilePage(Window host, OnboardingPageViewModel model) : base(host, model)
        {
            InitializeComponent();
            HostModel.NextButtonText = StripLib.Properties.Resources.Import;
            Model.QRCodeProcessingVisibility = Visibility.Collapsed;

            Panel.SetZIndex(ContainerGrid, 0);

            //Handle return while in the text box
            SyncKeyPassword.KeyUp += (s,a) => {
              if (a.Key == Key.Return) {
                  // Return goes through the host's current Next command, which is the one assigned
                  // below, and the CanExecute check means Return does nothing until a file is
                  // chosen and a password typed.
                  if (HostModel.NextButtonCommand.CanExecute(null)) {
                      HostModel.NextButtonCommand.Execute(null);
                  }
              }  
            };
            
            // The CanExecute predicate at the end of this call is what gates both the Next button
            // and the Return key.
            HostModel.NextButtonCommand = new RelayCommand((x) => {
                //Show processing
                MainGrid.Visibility = Visibility.Collapsed;
                ProcessingGrid.Visibility = Visibility.Visible;
                
                HostModel.NextButtonEnabled = false;

                // The password is read here, before Task.Run, because WPF controls may only be
                // accessed on the thread that owns them.
                string password = SyncKeyPassword.Password;
                Task.Run(() => {
                    try {
                    byte[] fileBytes = ApplicationContext.FileSystem.ReadAllBytes(SyncKeyFile);
                    // Both Environment.NewLine and "\n" are separators, so Windows and Unix line
                    // endings both work, and RemoveEmptyEntries drops blank lines; for example
                    // "a\r\nb\n\n" gives ["a", "b"].
                    string[] lines = Encoding.UTF8.GetString(fileBytes).Split(new []{Environment.NewLine, "\n"}, StringSplitOptions.RemoveEmptyEntries);

                    // A HashSet collapses repeated lines, so the decoder sees each distinct line
                    // once and line order is not preserved.
                    HashSet<string> linesSet = new HashSet<string>();
                    foreach (var line in lines) {
                        linesSet.Add(line);
                    }

                    
                    SyncKeyDecodingRequest request = new SyncKeyDecodingRequest(password, linesSet);

                    var s = new SyncKeyURLEncoder();
                    var response = s.Decode(request);

                    if (response.HasValue()) {
                        // The key is stored before any authentication, so it is kept even if the
                        // cloud sign-in below fails or throws.
                        Model.StoreSyncKeyCommand.Execute(response.Value);

                        if (response.Value.ContainsCodebookCloudMaterial &&
                            !Model.CodebookCloudClient.Authenticated()) {
                            OAuthAuthenticationResult result =
                                Model.CodebookCloudClient.AuthenticateWithAuthorizationId(response.Value
                                    .CodebookCloudAuthorizationId);

                            logger.Info($"Sync Key contained Codebook Cloud material, authentication result:{result.Status}");

                            // The subscription status is only fetched and logged after a
                            // successful sign-in; neither a failed sign-in nor a failed status
                            // request stops the import.
                            if (result.Status == AuthenticationStatus.Authenticated) {
                                var status = Model.CodebookCloudClient?.GetSubscriptionStatus();
                                if (status.Status == ResponseStatus.Success) {
                                    logger.Info($"Retrieved subscription status:{status.Value}");
                                }
                                else {
                                    logger.Info($"Failed to retrieve subscription status:{status.Error}");
                                }
                            }
                        }
                        else {
                            logger.Info("Sync Key did not contained Codebook Cloud material");
                        }

                        // The task runs on a thread-pool thread, so all control and view-model
                        // updates are marshalled back to the UI thread.
                        ApplicationContext.RunOnUiThread(() => {
                            HostModel.NextButtonEnabled = true;
                            NavigateTo(new SyncKeyAvailablePage(Host, Model, StripLib.Properties.Resources.SyncKeyImported, StripLib.Properties.Resources.SyncKeyImportedIsReady));
                        });
                    }
                    else {
                        // A decoding failure restores the form and shows the decoder's error
                        // message. The chosen file is kept and focus returns to the password box
                        // so the user can retry.
                        ApplicationContext.RunOnUiThread(() => {
                            HostModel.NextButtonEnabled = true;
                            MainGrid.Visibility = Visibility.Visible;
                            ProcessingGrid.Visibility = Visibility.Collapsed;
                            ErrorMessage.Text = response.Error.Message;
                            SyncKeyPassword.Focus();
                        });
                    }
                    } catch (Exception ex) {
                        // Any exception from reading, decoding, storing or authenticating ends
                        // here and restores the form with the exception message; unlike the
                        // decode-failure path, focus is not moved.
                        logger.Error(ex, "Sync Key import failed");
                        ApplicationContext.RunOnUiThread(() => {
                            HostModel.NextButtonEnabled = true;
                            MainGrid.Visibility = Visibility.Visible;
                            ProcessingGrid.Visibility = Visibility.Collapsed;
                            ErrorMessage.Text = ex.Message;
                        });
                    }
                });
            }, (x) => {
                // Both a chosen file and a non-empty password are required before the import can
                // run.
                return !string.IsNullOrEmpty(SyncKeyFile) && !string.IsNullOrEmpty(SyncKeyPassword.Password);
            });
        }

        private void SyncKeyFileSelector_OnClick(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.Title = StripLib.Properties.Resources.SelectSyncKeyFile;
            fileDialog.DefaultExt = ".synckey";
            fileDialog.Filter = "Codebook Sync Key (.synckey)|*.synckey";
            // ShowDialog returns bool?, and GetValueOrDefault treats null like a cancel; after a
            // cancel the previously chosen path is kept.
            if (fileDialog.ShowDialog().GetValueOrDefault()) {
                SyncKeyFile = fileDialog.FileName;
                SyncKeyPassword.Focus();
            }
        }
    }
}
