/*
 * Drives the onboarding page where the user picks how to back up the sync key when Next is
 * pressed. The options are printing two QR codes, showing a word list, saving the QR payloads to a
 * file after re-entering the master password, or postponing with a reminder. When the page loads,
 * it hooks the host's Closing event so that closing the window schedules a reminder, and it
 * unhooks that handler once Next or Previous is used. The print and file paths run
 * EncodeSyncKeyCommand and finish inside a SyncKeyRendered handler. The page then either closes
 * the host or moves to the completion page, depending on closeAfterBackupComplete.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZXing;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Properties;
using Evvefen.StripLib.Settings;
using Evvefen.StripLib.Sync;
using Evvefen.Strip.Commands;
using Evvefen.Strip.Templates;
using Evvefen.Strip.Win32;
using ZXing.Common;
using Evvefen.StripLib.Stats;

namespace Evvefen.Strip.Windows.Pages
{
    public partial class BackupSyncKeyPage : OnboardingPageFunction<SyncKeyDisplayWindowViewModel, OnboardingWindowViewModel>
    {
        /// <summary>
        /// Assigned in the Loaded handler and used by the reminder methods.
        /// </summary>
        private UserPreferences userPreferences;
        /// <summary>
        /// Offset added to the clock's current time when a reminder is scheduled, e.g. now plus 14
        /// days.
        /// </summary>
        private int RemindMeLaterInDays = 14;
        /// <summary>
        /// Chooses whether finishing closes the host or navigates on, and is passed to the word
        /// list page so it can make the same choice.
        /// </summary>
        private bool closeAfterBackupComplete;

        /// <summary>
        /// The constructor only stores the flag and builds the XAML; the host wiring waits for
        /// Loaded.
        /// </summary>
        public BackupSyncKeyPage(Window window, SyncKeyDisplayWindowViewModel model, bool closeAfterBackupComplete)
            : base(window, model)
        {
            this.closeAfterBackupComplete = closeAfterBackupComplete;

            InitializeComponent();
            Loaded += (sender, args) =>
            {
                // Closing the window without choosing a backup stores a reminder, and the close is
                // not cancelled.
                Host.Closing += HandleUserClosing;
                // Going back removes both handlers, so a later close from another page does not
                // set this page's reminder.
                HostModel.PreviousPageRequesting += UnregisterUserClosingEventHandler;

                userPreferences = new UserPreferences(ApplicationContext, new RegistryRepository());
                Model.QRCodePreparingVisibility = Visibility.Collapsed;
                Model.Title = StripLib.Properties.Resources.BackupSyncKey;
                HostModel.NextButtonVisible = Visibility.Visible;
                HostModel.NextButtonEnabled = true;
                HostModel.NextButtonText = StripLib.Properties.Resources.Next;
                HostModel.NextButtonCommand = new RelayCommand(x =>
                {
                    // Unhooked before any option runs, because DisplayNextPage may call
                    // Host.Close, which would otherwise record a reminder right after a backup.
                    UnregisterUserClosingEventHandler(this, EventArgs.Empty);
                    // The options are tested in this order and the first checked one wins; if none
                    // is checked, Next only removes the closing handler.
                    if (PrintRescueCode.IsChecked ?? false)
                    {
                        StatsService.RecordEvent(StatsEventPayloadAction.BackupSyncKeyPrinted);
                        // Next stays hidden and disabled while the key is encoded, and a preparing
                        // indicator is shown instead.
                        HostModel.NextButtonEnabled = false;
                        HostModel.NextButtonVisible = Visibility.Hidden;
                        Model.QRCodePreparingVisibility = Visibility.Visible;
                        Model.EncodeSyncKeyCommand.Execute(null);
                        // The event arguments carry the two QR payloads; each becomes a 300 by 300
                        // image bound into the print template.
                        Model.SyncKeyRendered += (s, a) =>
                        {
                            var data = new RescueCodePrintTemplateViewModel(ApplicationContext)
                            {
                                QRCode1 = GenerateQRCodeImage(a.QRCode1, 300, 300),
                                QRCode2 = GenerateQRCodeImage(a.QRCode2, 300, 300),
                                RescueCodeTitle = StripLib.Properties.Resources.RescueCodePrintPreviewTitle,
                                RescueCodeInstructions = StripLib.Properties.Resources.RescueCodePrintPreviewDescription,
                            };
                            var document = BuildPrintPreviewTemplate();
                            document.DataContext = data;

                            // If the host has already closed, the handler stops without showing a
                            // preview or navigating.
                            if (!Host.IsLoaded)
                            {
                                return;
                            }

                            PrintPreviewWindow previewWindow = new PrintPreviewWindow();
                            previewWindow.Owner = Host;
                            previewWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                            previewWindow.PreviewDocument = document;
                            previewWindow.ZoomLevel = 55;

                            HostModel.NextButtonVisible = Visibility.Visible;
                            // ShowDialog blocks until the preview closes; after that the reminder
                            // is cleared and the page moves on whatever happened in the preview.
                            previewWindow.ShowDialog();
                            RemoveSyncKeyBackupReminder();
                            DisplayNextPage();
                        };
                    }
                    else if (WriteDownRescueWordList.IsChecked ?? false)
                    {
                        StatsService.RecordEvent(StatsEventPayloadAction.BackupSyncKeyWordList);
                        RemoveSyncKeyBackupReminder();
                        // The words are derived from the current sync key value, and only the
                        // Value side of the result is passed on.
                        Either<WordListError, string[]> wordResult = new WordList().GetWords(ApplicationContext.SyncKeyValue);
                        RescueWordListDisplayPage page = new RescueWordListDisplayPage(Host, new OnboardingPageViewModel(), wordResult.Value, closeAfterBackupComplete);
                        this.NavigateTo(page);
                    }
                    else if (ExportQRCodeToFile.IsChecked ?? false)
                    {
                        // Next stays disabled through both dialogs and is re-enabled if either
                        // dialog is cancelled.
                        HostModel.NextButtonEnabled = false;

                        //get master password before writing to file!
                        var credentialInputWindow = new CredentialInputWindow(ApplicationContext, StripLib.Properties.Resources.EnterYourMasterPassword, StripLib.Properties.Resources.MasterPasswordRequiredToExportSyncKeyToFile, sourceInput =>
                        {
                            // An exact, case-sensitive ordinal match against the stored password
                            // is what accepts the input.
                            return String.CompareOrdinal(sourceInput, ApplicationContext.Password) == 0;
                        }) { Owner = Host, WindowStartupLocation = WindowStartupLocation.CenterOwner, };

                        if (credentialInputWindow.ShowDialog() ?? false)
                        {
                            // The dialog defaults to the user's Personal folder, with a .synckey
                            // extension and the file name Codebook.
                            var exportToFileDialog = new Microsoft.Win32.SaveFileDialog
                            {
                                Title = "Save Sync Key to file",
                                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                                DefaultExt = ".synckey",
                                Filter = "Codebook Sync Key (.synckey)|*.synckey",
                                FileName = "Codebook"
                            };
                            if (exportToFileDialog.ShowDialog() ?? false)
                            {
                                HostModel.NextButtonVisible = Visibility.Hidden;
                                Model.QRCodePreparingVisibility = Visibility.Visible;
                                PreparingLabel.Text = "Preparing Sync Key file";
                                // This handler is attached before the encode command is executed.
                                Model.SyncKeyRendered += (s, a) =>
                                {

                                    // The file holds QRCode1, a newline, then QRCode2, written as
                                    // UTF-8 to the path chosen in the dialog.
                                    var content = a.QRCode1 + Environment.NewLine + a.QRCode2;
                                    var bytes = System.Text.Encoding.UTF8.GetBytes(content);
                                    ApplicationContext.FileSystem.WriteAllBytes(exportToFileDialog.FileName, bytes);
                                    HostModel.NextButtonVisible = Visibility.Visible;
                                    DisplayNextPage();
                                };
                                Model.EncodeSyncKeyCommand.Execute(null);
                            }
                            else
                            {
                                HostModel.NextButtonEnabled = true;
                            }
                        }
                        else
                        {
                            HostModel.NextButtonEnabled = true;
                        }
                    }
                    else if (RemindMeLater.IsChecked ?? false)
                    {
                        // Stores a reminder and moves on without backing anything up.
                        StatsService.RecordEvent(StatsEventPayloadAction.BackupSyncKeyRemindLater);
                        ScheduleRemindMeLater();
                        DisplayNextPage();
                    }
                });

            };
        }

        /// <summary>
        /// Serves both as the PreviousPageRequesting handler and as a direct call from Next, and
        /// removes itself along with the Closing handler.
        /// </summary>
        private void UnregisterUserClosingEventHandler(object sender, EventArgs e)
        {
            HostModel.PreviousPageRequesting -= UnregisterUserClosingEventHandler;
            Host.Closing -= HandleUserClosing;
        }

        private void HandleUserClosing(object sender, CancelEventArgs e)
        {
            ScheduleRemindMeLater();
        }

        private void ScheduleRemindMeLater()
        {
            // With RemindMeLaterInDays at 14, a clock reading of the 1st sets the reminder to the
            // 15th at the same time of day.
            DateTime reminder = ApplicationContext.Clock.GetCurrentDateTime().AddDays(RemindMeLaterInDays);
            userPreferences.SetSyncKeyBackupReminder(reminder);
        }

        private void RemoveSyncKeyBackupReminder()
        {
            // Deletes only when a reminder exists, so choosing a backup without any earlier
            // postponement is harmless.
            if (userPreferences.SyncKeyBackupReminderExists())
            {
                userPreferences.DeleteSyncKeyBackupReminder();
            }
        }

        private void DisplayNextPage()
        {
            // When the page was opened only to back up, finishing closes the host window;
            // otherwise the onboarding completion page follows.
            if (closeAfterBackupComplete)
            {
                Host.Close();
            }
            else
            {
                var model = new OnboardingPageViewModel();
                OnboardingCompletePage page = new OnboardingCompletePage(Host, model);
                this.NavigateTo(page);
            }
        }


        /// <summary>
        /// Parses the print template embedded as a manifest resource into a FixedDocument; the
        /// stream is disposed once parsing returns.
        /// </summary>
        private FixedDocument BuildPrintPreviewTemplate()
        {
            var asm = Assembly.GetExecutingAssembly();
            var resourceName = "Evvefen.Strip.Templates.RescueCodePrintTemplate.xaml";
            using (Stream stream = asm.GetManifestResourceStream(resourceName))
            {
                var document = (FixedDocument)XamlReader.Load(stream);
                return document;
            }
        }

        /// <summary>
        /// ZXing renders a System.Drawing bitmap with a 10-pixel margin, which is converted through
        /// a GDI HBITMAP into a WPF BitmapSource. Height comes before width in the parameters.
        /// </summary>
        BitmapSource GenerateQRCodeImage(string content, int height, int width)
        {
            // - encode options
            BarcodeWriter barcodeWriter = new BarcodeWriter
            {
                Format = ZXing.BarcodeFormat.QR_CODE,
                Options = new EncodingOptions
                {
                    Height = height,
                    Width = width,
                    Margin = 10,
                    NoPadding = true,
                }
            };
            // - image
            using (System.Drawing.Bitmap barcodeBitmap = barcodeWriter.Write(content))
            {
                // GetHbitmap creates a new GDI object that the caller owns, so it is deleted in
                // the finally block even if the conversion throws.
                IntPtr barcodeHBitmap = barcodeBitmap.GetHbitmap();
                try
                {
                    BitmapSource bitmapSource = Imaging.CreateBitmapSourceFromHBitmap(
                        barcodeHBitmap,
                        IntPtr.Zero,
                        Int32Rect.Empty,
                        BitmapSizeOptions.FromEmptyOptions());
                    return bitmapSource;
                }
                finally
                {
                    Native.DeleteObject(barcodeHBitmap);
                }
            }
        }
    }
}
