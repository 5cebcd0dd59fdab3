/*
 * Changes the master password of two SQLCipher stores from a window with three password boxes.
 * Save_Click, run by the Save button or by Enter in any box, checks the inputs in a fixed order
 * and shows a status message for the first one that fails. When all pass, it shows the activity
 * indicator, asks for the sync lock, and starts a BackgroundWorker that rekeys both stores and
 * renews a stored Windows Hello credential, then releases the lock. The completion handler runs on
 * the UI thread, since the worker was started there; it shows the outcome and closes the window
 * only on success.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using Evvefen.Strip.Extensions;
using Evvefen.Strip.Win32;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using LibResources = Evvefen.StripLib.Properties.Resources;
using Evvefen.StripLib.Settings;

namespace Evvefen.Strip.Windows
{
    /// <summary>
    /// Interaction logic for PasswordChangeWindow.xaml
    /// </summary>
    public partial class PasswordChangeWindow
    {
        private readonly IApplicationContext applicationContext;
        /// <summary>
        /// Main store; its Password is the value the current-password box must match, and it is
        /// rekeyed first.
        /// </summary>
        private ISQLCipherContext Context;
        /// <summary>
        /// Second store, rekeyed with the same new password right after the main one.
        /// </summary>
        private readonly ISQLCipherContext _userSettingsContext;
        /// <summary>
        /// A new worker is created on each save that passes every check.
        /// </summary>
        private System.ComponentModel.BackgroundWorker worker;
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        public PasswordChangeWindow(IApplicationContext applicationContext, ISQLCipherContext context, ISQLCipherContext userSettingsContext)
        {
            InitializeComponent();
            this.applicationContext = applicationContext;
            Context = context;
            _userSettingsContext = userSettingsContext;

            TextboxCurrentPassword.GotFocus += (s, e) => TextboxCurrentPassword.ApplyPasswordBoxRevealModeFix();
            TextboxPassword.GotFocus += (s, e) => TextboxPassword.ApplyPasswordBoxRevealModeFix();
            TextboxPasswordConfirm.GotFocus += (s, e) => TextboxPasswordConfirm.ApplyPasswordBoxRevealModeFix();

            // Enter in any of the three boxes runs the same checks as the Save button.
            TextboxCurrentPassword.KeyUp += (s, a) => HandleEnterKey(a);
            TextboxPassword.KeyUp += (s, a) => HandleEnterKey(a);
            TextboxPasswordConfirm.KeyUp += (s, a) => HandleEnterKey(a);

            // Once the window handle exists, a redraw is invoked at Send priority, which runs
            // ahead of queued dispatcher work.
            SourceInitialized += (s, a) => Dispatcher.Invoke(new Action(this.InvalidateVisual), System.Windows.Threading.DispatcherPriority.Send);
        }
        private void HandleEnterKey(KeyEventArgs a)
        {
            if (a.Key == Key.Return)
            {
                Save_Click(this, new System.Windows.RoutedEventArgs());
            }
        }
        #region Events
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // An empty or null password in any box stops here with PopulateAllFields.
            if (!(String.IsNullOrEmpty(TextboxCurrentPassword.Password) || String.IsNullOrEmpty(TextboxPassword.Password) || String.IsNullOrEmpty(TextboxPasswordConfirm.Password)))
            {
                // A Compare result of 0 means the typed current password equals the main store's
                // password under current-culture rules.
                if (String.Compare(TextboxCurrentPassword.Password, Context.Password, StringComparison.CurrentCulture) == 0)
                {
                    // Preferences are built anew on each save, so a changed policy applies at
                    // once.
                    var userPrefs = new UserPreferences((App)Application.Current, new RegistryRepository());
                    // An empty or null pattern means no policy. Otherwise IsMatch looks for a
                    // match anywhere unless the pattern is anchored, so the pattern \d accepts
                    // "abc1". A failure shows the preference's own message.
                    if (string.IsNullOrEmpty(userPrefs.MasterPasswordValidationRegex) || Regex.IsMatch(TextboxPassword.Password, userPrefs.MasterPasswordValidationRegex))
                    {
                        if (String.Compare(TextboxPassword.Password, TextboxPasswordConfirm.Password, StringComparison.CurrentCulture) == 0)
                        {
                            // Records whether the lock was obtained here, so the worker asks only
                            // when it wasn't.
                            bool acquired = false;

                            ActivityIndicator.Visibility = Visibility.Visible;

                            // When this request returns false, the user is told a background sync
                            // is still running, and the worker asks for the lock again.
                            if(!((ICodebookCloud)this.applicationContext).RequestSyncLock(0))
                            {
                                this.applicationContext.RunOnUiThread(() =>
                                {
                                    Status.Text = LibResources.AwaitingBackgroundSyncCompletionElipsis;
                                }, System.Windows.Threading.DispatcherPriority.Input);
                            }
                            else
                            {
                                acquired = true;
                            }

                            // Read here, on the UI thread: the worker must not touch the box.
                            string newPassword = TextboxPassword.Password;
                            worker = new System.ComponentModel.BackgroundWorker();

                            worker.DoWork += (object o, System.ComponentModel.DoWorkEventArgs args) =>
                            {
                                // The second request is made on the worker thread, so any wait for
                                // the lock does not hold up the window.
                                if(!acquired)
                                {
                                    ((ICodebookCloud)this.applicationContext).RequestSyncLock();
                                }
                                // The lock is released whether the rekeys succeed or throw,
                                // however it was obtained.
                                try
                                {
                                    // Controls belong to the UI thread, so the status change is
                                    // sent there from the worker.
                                    this.applicationContext.RunOnUiThread(() =>
                                    {
                                        Status.Text = LibResources.ChangingMasterPassword;
                                    });
                                    Context.Rekey(newPassword);
                                    // If this rekey throws, the main store already has the new
                                    // key, and the error reaches the completion handler.
                                    _userSettingsContext.Rekey(newPassword);
                                    var app = (App)Application.Current;
                                    // The credential is replaced only when one is stored, so the
                                    // stored credential then matches the new password.
                                    if (app.WindowsHelloService.IsCredentialStored)
                                    {
                                        app.WindowsHelloService.DeleteStoredCredential();
                                        app.WindowsHelloService.StoreCredential(newPassword);
                                    }
                                }
                                finally
                                {
                                    ((ICodebookCloud)this.applicationContext).ReleaseSyncLock();
                                }
                            };

                            // This runs after the worker ends. A failed step is shown and the window
                            // stays open; otherwise all three boxes are cleared, so no password
                            // stays in the closed window.
                            worker.RunWorkerCompleted += (object o, System.ComponentModel.RunWorkerCompletedEventArgs args) =>
                            {
                                // An exception from the worker shows its message; otherwise the
                                // success text is shown.
                                Status.Text = args.Error?.Message ?? LibResources.MasterPasswordChanged;
                                ActivityIndicator.Visibility = Visibility.Collapsed;
                                if (args.Error != null) return;
                                TextboxCurrentPassword.Password = TextboxPassword.Password = TextboxPasswordConfirm.Password = null;
                                Close();
                            };

                            worker.RunWorkerAsync();
                        }
                        else
                        {
                            Status.Text = LibResources.NewMasterPasswordsDoNotMatch;
                        }
                    }
                    else
                    {
                        Status.Text = userPrefs.MasterPasswordValidationMessage;
                    }
                }
                else
                {
                    Status.Text = LibResources.InvalidCurrentMasterPassword;
                }
            }
            else
            {
                Status.Text = LibResources.PopulateAllFields;
            }
        }
        /// <summary>
        /// Closes without checking or saving anything.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        #endregion Events
    }
}
