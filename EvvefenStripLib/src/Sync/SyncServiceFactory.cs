/*
 * Builds sync services for each supported store and drives the migration of accounts found in user
 * preferences. GetAvailableRemoteServicesInformation decides which accounts exist from stored
 * tokens. MigrateRemoteServices turns each one into a service through CreateSyncService, wires its
 * events to the caller's reporters, starts it with Listen, and then asks the application context
 * to reset. CreateSyncService builds providers that write new account names and tokens back
 * through the shared UserPreferences, which the factory holds along with the application context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Properties;
using Evvefen.StripLib.Settings;
using Evvefen.StripLib.Sync.Cloud;
using Evvefen.StripLib.Sync.CodebookCloud;
using Evvefen.StripLib.Sync.Dropbox;
using Evvefen.StripLib.Sync.GoogleDrive;

namespace Evvefen.StripLib.Sync
{
    public class SyncServiceFactory : ISyncServiceFactory
    {
        private readonly UserPreferences userPreferences;
        private readonly IApplicationContext applicationContext;

        public SyncServiceFactory(IApplicationContext applicationContext, UserPreferences userPreferences)
        {
            this.applicationContext = applicationContext;
            this.userPreferences = userPreferences;
        }

        /// <summary>
        /// Only LocalFolder is handled. The service type is loaded by name from a separate assembly
        /// with a case-insensitive type lookup, args go to its constructor, and Unwrap takes the
        /// instance out of the returned handle. Every other type gives null.
        /// </summary>
        public static SyncService CreateService(SyncServiceType serviceType, params object[] args)
        {
            if (serviceType == SyncServiceType.LocalFolder)
            {
                return (SyncService)Activator.CreateInstance("StripLib.LocalSync", "StripLib.LocalSync.LocalFolderSyncService", true, System.Reflection.BindingFlags.Default, null, args, null, null).Unwrap();
            }

            return null;
        }

        /// <summary>
        /// An account is listed only when its stored token is non-empty, Dropbox before Google
        /// Drive, so the array holds zero to two entries; with only a Google Drive token it holds
        /// one.
        /// </summary>
        public virtual AccountInformation[] GetAvailableRemoteServicesInformation()
        {
            List<AccountInformation> accounts = new List<AccountInformation>();

            if (!string.IsNullOrEmpty(userPreferences.GetDropboxToken())) {
                accounts.Add(new AccountInformation { AccountType = SyncServiceType.Dropbox, AccountName = userPreferences.GetDropboxAccount(), IconPathData = "M12,14.56L16.35,18.16L18.2,16.95V18.3L12,22L5.82,18.3V16.95L7.68,18.16L12,14.56M7.68,2.5L12,6.09L16.32,2.5L22.5,6.5L18.23,9.94L22.5,13.36L16.32,17.39L12,13.78L7.68,17.39L1.5,13.36L5.77,9.94L1.5,6.5L7.68,2.5M12,13.68L18.13,9.94L12,6.19L5.87,9.94L12,13.68Z" });
            }

            if (!string.IsNullOrEmpty(userPreferences.GetGoogleDriveAccessToken())) {
                accounts.Add(new AccountInformation { AccountType = SyncServiceType.GoogleDrive, AccountName = userPreferences.GetGoogleDriveAccount(), IconPathData = "M7.71,3.5L1.15,15L4.58,21L11.13,9.5M9.73,15L6.3,21H19.42L22.85,15M22.28,14L15.42,2H8.58L8.57,2L15.43,14H22.28Z" });
            }

            // The Codebook Cloud does not need a migration

            return accounts.ToArray();
        }

        /// <summary>
        /// All services share one SyncConfiguration for a plain sync with no conflict authority.
        /// lastAccount is null when no account exists, and the final reset event passes true only
        /// if at least one account was found.
        /// </summary>
        public void MigrateRemoteServices(IProgressReporter progressReporter, Action<AccountInformation> accountMigrationComplete, Action finalizingMigrations, Func<IWindowDialogPrompt> syncKeyCaptureWindowBuilder, Maybe<Func<IWindowDialogPrompt>> confirmProceedWithSync, Action<string> errorReporter)
        {
            AccountInformation[] availableAccounts = GetAvailableRemoteServicesInformation();
            bool hasMultipleAccounts = availableAccounts.Length > 1;
            AccountInformation lastAccount = availableAccounts.LastOrDefault();

            var syncConfiguration = new SyncConfiguration(SyncOperation.Sync, Maybe<ConflictAuthority>.Nothing());

            foreach (var account in availableAccounts)
            {
                ISyncService syncService = CreateSyncService(account.AccountType, syncConfiguration, syncKeyCaptureWindowBuilder);
                syncService.BeginSync += progressReporter.RaiseBeginSync;
                syncService.ProgressUpdate += progressReporter.RaiseProgressUpdate;
                syncService.Complete += progressReporter.RaiseComplete;
                syncService.Error += errorReporter.Invoke;
                // Added after progressReporter.RaiseComplete, so as a multicast delegate it runs
                // after that handler; it stores the result on the shared AccountInformation before
                // handing it to the caller.
                syncService.Complete += (result, syncInformation) => {
                    account.SyncResult = result;
                    accountMigrationComplete?.Invoke(account);
                };

                syncService.Listen();
            }

            // With several accounts, every one except the last gets a fresh service with no event
            // handlers, and Listen is called again; with two accounts only the first is started a
            // second time. The break relies on reference equality with an entry from the same
            // array.
            if (hasMultipleAccounts) {

                finalizingMigrations?.Invoke();

                foreach (var account in availableAccounts) {
                    if (account == lastAccount) {
                        break;
                    }

                    ISyncService syncService = CreateSyncService(account.AccountType, syncConfiguration, syncKeyCaptureWindowBuilder);
                    syncService.Listen();
                }
            }

            // The migrated accounts' entries are now in the vault, so the views reload.
            applicationContext.RaiseMigrationResetRequested(this, availableAccounts.Length > 0);
        }

        /// <summary>
        /// Any type not matched below gives null, and the last branch returns a service taken from
        /// the application context instead of building one.
        /// </summary>
        public ISyncService CreateSyncService(SyncServiceType syncServiceType, SyncConfiguration syncConfiguration, Func<IWindowDialogPrompt> syncKeyCaptureWindowBuilder)
        {
            if (syncServiceType == SyncServiceType.Dropbox)
            {
                LocalServerCodeReceiver codeReceiver = new LocalServerCodeReceiver(syncServiceType);
                // The handlers save into the preferences whenever the provider reports a new
                // account name or authentication, and the provider starts from the authentication
                // already stored.
                RemoteServiceAccountHandler accountHandler = new RemoteServiceAccountHandler(account => userPreferences.Save(t => { userPreferences.SetDropboxAccount(account); }));
                RemoteAuthenticationTokenHandler tokenHandler = new RemoteAuthenticationTokenHandler(tokenAuthentication => userPreferences.Save(t => { userPreferences.SaveDropboxCloudAuthentication(tokenAuthentication); }));

                var tokenAuthentication = userPreferences.GetDropboxCloudAuthentication();
                DropboxSessionSyncProvider dropboxProvider = new DropboxSessionSyncProvider(codeReceiver, tokenAuthentication, tokenHandler, accountHandler);

                return new CloudSessionSyncService(applicationContext, dropboxProvider, syncKeyCaptureWindowBuilder, syncConfiguration, syncServiceType);
            }

            if (syncServiceType == SyncServiceType.GoogleDrive)
            {
                RemoteServiceAccountHandler accountHandler = new RemoteServiceAccountHandler(account => userPreferences.Save(t => { userPreferences.SetGoogleDriveAccount(account); }));
                DriveGateway driveGateway = new DriveGateway(accountHandler, userPreferences);
                GoogleDriveSessionSyncProvider googleDriveProvider = new GoogleDriveSessionSyncProvider(driveGateway);

                return new CloudSessionSyncService(applicationContext, googleDriveProvider, syncKeyCaptureWindowBuilder, syncConfiguration, syncServiceType);
            }

            if (syncServiceType == SyncServiceType.LocalFolder)
            {
                // The configured sync directory is read twice and passed in two positions, with
                // the LocalFolder resource as the remaining argument.
                FileSessionSyncProvider localFolderProvider = new FileSessionSyncProvider(applicationContext, userPreferences.GetLocalFolderSyncDirectory(), Resources.LocalFolder, userPreferences.GetLocalFolderSyncDirectory());

                return new CloudSessionSyncService(applicationContext, localFolderProvider, syncKeyCaptureWindowBuilder, syncConfiguration, syncServiceType);
            }

            if (syncServiceType == SyncServiceType.CodebookCloud)
            {
                return (SyncService)applicationContext.GetApplicationService<ICodebookCloudSyncService>();
            }

            return null;
        }
    }
}
