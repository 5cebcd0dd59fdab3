/*
 * Runs the onboarding step that moves existing cloud sync accounts over to the current remote
 * services. When the page loads it builds a SyncServiceFactory, shows the available account
 * information and turns the host's Next button into a Migrate command. That command backs up the
 * session state on a worker task. It then asks the factory to migrate, with this page reporting
 * progress as its IProgressReporter, and rolls back if an error is reported. A continuation
 * afterwards discards the backup and moves on to the completion page.
 */
using System.Windows;
using System.Windows.Controls;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Settings;
using Evvefen.StripLib.Sync;

namespace Evvefen.Strip.Windows.Pages
{

    public partial class MigrateCloudAccountsPage : OnboardingPageFunction<OnboardingPageViewModel, OnboardingWindowViewModel>, IProgressReporter
    {
        /// <summary>
        /// Assigned in the Loaded handler, like applicationContext, so both stay null until the
        /// page has loaded; the reporter methods below read applicationContext.
        /// </summary>
        private SyncServiceFactory syncServiceFactory;
        private IApplicationContext applicationContext;
        /// <summary>
        /// Assigned inside the migration task and read again by the error callback and the
        /// continuation, so all three work on the same backup.
        /// </summary>
        private ISessionSyncRollbackService rollbackService;

        public MigrateCloudAccountsPage(Window host, OnboardingPageViewModel model) : base(host, model)
        {
            InitializeComponent();
            // Setup runs on Loaded, and each Loaded event rebuilds the factory and replaces the
            // Next button command.
            Loaded += (sender, args) =>
            {
                // The running application object itself is cast to IApplicationContext; the cast
                // throws if it does not implement that interface.
                this.applicationContext = (IApplicationContext)Application.Current;

                this.syncServiceFactory = new SyncServiceFactory(
                    this.applicationContext,
                    new UserPreferences(this.applicationContext, new Win32.RegistryRepository())
                );

                Model.AccountInformation = syncServiceFactory.GetAvailableRemoteServicesInformation();

                this.ProgressBar.Visibility = Visibility.Hidden;

                Model.Title = StripLib.Properties.Resources.UpdateCloudSyncServices;
                HostModel.NextButtonEnabled = true;
                HostModel.NextButtonVisible = Visibility.Visible;
                HostModel.NextButtonText = StripLib.Properties.Resources.Migrate;
                // Clicking Migrate first updates the UI, then does the backup and migration on a
                // thread-pool task so the UI thread is not blocked.
                HostModel.NextButtonCommand = new Commands.RelayCommand((x) =>
                {
                    applicationContext.RunOnUiThread(() =>
                    {
                        // The progress bar becomes indeterminate and Next is disabled, so a second
                        // click cannot start another migration while this one runs.
                        ProgressBar.Visibility = Visibility.Visible;
                        ProgressBar.IsIndeterminate = true;
                        HostModel.NextButtonEnabled = false;
                        StripLib.Stats.StatsService.RecordEvent(StripLib.Stats.StatsEventPayloadAction.CloudAccountsMigrationAttempt);
                    });

                    System.Threading.Tasks.Task.Run(() =>
                    {
                        rollbackService = new DefaultSessionSyncRollbackService(
                            applicationContext,
                            applicationContext.FileSystem,
                            Model.Context
                        );

                        // The backup is taken before anything is migrated, so the error callback
                        // below has a prior state to restore.
                        var backupResult = rollbackService.CreateBackup();

                        if (backupResult.ErrorExists())
                        {
                            applicationContext.RunOnUiThread(() =>
                            {
                                ErrorDialog window = new ErrorDialog(
                                    StripLib.Properties.Resources.BackupFailed,
                                    StripLib.Properties.Resources.AnErrorOccurredCreatingTheBackupDatabaseState,
                                    backupResult.Error.Message
                                )
                                {
                                    Owner = host,
                                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                                };

                                window.ShowDialog();
                            });

                            // Returning skips the migration, but the continuation below still
                            // runs: it discards the backup, sets the migrated flag and navigates
                            // to the completion page.
                            return;
                        }

                        // Arguments in order are this page as progress reporter, a callback for
                        // each migrated account, a callback when finalizing starts, the host's key
                        // capture window builder, no dialog prompt factory and an error callback.
                        syncServiceFactory.MigrateRemoteServices(
                            this,
                            (info) =>
                            {
                                Model.MigratedAccounts.Add(info);
                            },
                            () =>
                            {
                                applicationContext.RunOnUiThread(() =>
                                {
                                    Model.MigrationStatus = StripLib.Properties.Resources.FinalizingMigrations;
                                });
                            },
                            HostModel.SyncKeyCaptureWindowBuilder,
                            Maybe<System.Func<IWindowDialogPrompt>>.Nothing(),
                            (error) =>
                            {
                                // On error the message becomes the status and the backup is
                                // restored; a dialog appears only if the restore itself fails.
                                Model.MigrationStatus = error;

                                var rollbackResult = rollbackService.Rollback();

                                if (rollbackResult.ErrorExists())
                                {
                                    applicationContext.RunOnUiThread(() =>
                                    {
                                        ErrorDialog window = new ErrorDialog(
                                            StripLib.Properties.Resources.RollbackFailed,
                                            StripLib.Properties.Resources.AnErrorOccurredRollingBackTheBackupDatabaseState,
                                            rollbackResult.Error.Message
                                        )
                                        {
                                            Owner = host,
                                            WindowStartupLocation = WindowStartupLocation.CenterOwner
                                        };

                                        window.ShowDialog();
                                    });
                                }
                            }
                        );
                    }).ContinueWith((t) =>
                    {
                        // With no continuation options this runs whenever the task ends, whether
                        // it succeeded, returned early after a failed backup or threw.
                        rollbackService.DiscardBackup();

                        applicationContext.RunOnUiThread(() =>
                        {
                            // The flag is set regardless of outcome, since nothing here inspects
                            // the finished task.
                            HostModel.OnboardingCloudAccountsMigrated = true;
                            this.ProgressBar.Visibility = Visibility.Hidden;
                            this.MigrationStatus.Visibility = Visibility.Hidden;

                            NavigateTo(new OnboardingCompletePage(Host, Model));
                        });
                    });
                });
            };
        }

        public void RaiseProgressUpdate(int percent, string message)
        {
            this.applicationContext.RunOnUiThread(() =>
            {
                // For example, percent 40 and message "Uploading" give the status "40% complete -
                // Uploading", applied on the UI thread.
                this.Model.MigrationStatus = $"{percent}% complete - {message}";
            });
        }

        public void RaiseComplete(SyncResult result, ISessionSyncInformation syncInformation)
        {
        }

        public void RaiseConnect()
        {
            this.applicationContext.RunOnUiThread(() =>
            {
                this.Model.MigrationStatus = "Migration initializing";
            });
        }

        public void RaiseBeginSync()
        {
            this.applicationContext.RunOnUiThread(() =>
            {
                this.Model.MigrationStatus = "Migration beginning";
            });
        }
    }
}
