/*
 * Reads and writes per-user preferences through an IRegistryRepository, one stored value per
 * UserPreferenceKey name, and converts between stored primitives and typed values: the sync
 * service type as an int, the cloud sync error as MessageDetails JSON, and the remind-me-later
 * date as a DateTime binary long. Most getters catch failures and return a fixed default, so a
 * missing or unreadable value looks the same as a default one to callers. The sync service type is
 * checked against what the installation supports, and storing it notifies the application context.
 * Several setters and the remind-me-later delete have no try block, so repository exceptions reach
 * the caller.
 */
using System;
using NLog;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Sync;
using Newtonsoft.Json;

namespace Evvefen.StripLib.Settings
{
    public class RegistryPreferences: IRegistryPreferences
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Supplies the installation's supported sync services, the clock used for the
        /// remind-me-later default, and the sync-service-changed notification.
        /// </summary>
        private readonly IApplicationContext applicationContext;
        private readonly IRegistryRepository registry;

        public RegistryPreferences(IApplicationContext applicationContext, IRegistryRepository registry)
        {
            this.applicationContext = applicationContext;
            this.registry = registry;
        }

        /// <summary>
        /// Tells whether a sync service type was ever stored, which GetSyncServiceType cannot show
        /// because it substitutes a default; a failed lookup counts as not stored.
        /// </summary>
        public bool IsSyncServiceTypePresent()
        {
            try
            {
                return registry.KeyExists(UserPreferenceKey.SYNC_SERVICE_TYPE);
            }
            catch(Exception e)
            {
                logger.Info(e, "Failed to determine if sync service type is stored in registry");
                return false;
            }
        }

        public void SetSyncServiceType(SyncServiceType syncServiceType)
        {
            try
            {
                // Stored as its integer value; GetSyncServiceType casts it back to the enum.
                var specifier = (int)syncServiceType;
                registry.SetValue(UserPreferenceKey.SYNC_SERVICE_TYPE, specifier);
                // Raised only after the write succeeds, because a throwing SetValue jumps straight
                // to the catch; with a null context the value is still stored but no notification
                // is sent.
                applicationContext?.RaiseSyncServiceChanged(this, syncServiceType);
            }
            catch(Exception e)
            {
                logger.Info(e, "Failed to store sync service type in registry");
            }
        }

        public SyncServiceType GetSyncServiceType()
        {
            // Stays None if the support checks themselves throw, since the catch returns whatever
            // default had been reached.
            var defaultValue = SyncServiceType.None;

            try
            {
                // if the user is a cloud user, then the default should be cloud
                // if the user is a dropbox user, then the default should be dropbox
                // this only affects new users
                if(applicationContext.Installation.SupportSyncServiceType(SyncServiceType.CodebookCloud))
                {
                    // The checks run in preference order CodebookCloud, Dropbox, GoogleDrive,
                    // WiFi, LocalFolder, so the first supported one becomes the default.
                    defaultValue = SyncServiceType.CodebookCloud;
                }
                else if(applicationContext.Installation.SupportSyncServiceType(SyncServiceType.Dropbox))
                {
                    defaultValue = SyncServiceType.Dropbox;
                }
                else if(applicationContext.Installation.SupportSyncServiceType(SyncServiceType.GoogleDrive))
                {
                    defaultValue = SyncServiceType.GoogleDrive;
                }
                else if(applicationContext.Installation.SupportSyncServiceType(SyncServiceType.WiFi))
                {
                    defaultValue = SyncServiceType.WiFi;
                }
                else if(applicationContext.Installation.SupportSyncServiceType(SyncServiceType.LocalFolder))
                {
                    defaultValue = SyncServiceType.LocalFolder;
                }
                else
                {
                    defaultValue = SyncServiceType.None;
                }

                // The computed default also serves as the registry default, so a user with no
                // stored value gets the preferred supported type.
                var syncServiceValue = registry.GetValue(UserPreferenceKey.SYNC_SERVICE_TYPE, (int)defaultValue);
                var syncServiceType = (SyncServiceType)syncServiceValue;
                // A stored type the installation no longer supports is replaced by the default;
                // e.g. a stored Dropbox on an installation supporting only CodebookCloud returns
                // CodebookCloud, while the registry still holds Dropbox.
                return applicationContext.Installation.SupportSyncServiceType(syncServiceType) ? syncServiceType : defaultValue;
            }
            catch(Exception e)
            {
                logger.Info(e, "Failed to retrieve sync service type from registry");
                return defaultValue;
            }
        }

        public bool GetCodebookCloudAutoSyncEnabled()
        {
            try
            {
                // Auto sync counts as enabled both when the value was never stored and when
                // reading it fails.
                return registry.GetValue(UserPreferenceKey.CodebookCloudAutoSyncEnabled, true);
            }
            catch(Exception e)
            {
                logger.Info(e, "Failed to retrieve Codebook Cloud auto sync enabled flag in registry");
                return true;
            }
        }

        public void SetCodebookCloudAutoSyncEnabled(bool value)
        {
            try
            {
                registry.SetValue(UserPreferenceKey.CodebookCloudAutoSyncEnabled, value);
            }
            catch(Exception e)
            {
                logger.Info(e, "Failed to store Codebook Cloud auto sync enabled flag in registry");
            }
        }

        public bool GetCodebookCloudSyncErrorPresent()
        {
            try
            {
                // Presence is judged on the raw stored text being non-empty, without parsing it,
                // so text that is not valid JSON still counts as an error present.
                return !string.IsNullOrEmpty(registry.GetValue(UserPreferenceKey.CodebookCloudSyncError, string.Empty));
            }
            catch(Exception e)
            {
                logger.Info(e, "Failed to retrieve Codebook Cloud sync error");
                return false;
            }
        }

        public void SetCodebookCloudSyncError(MessageDetails message)
        {
            try
            {
                // Persisted as JSON text so GetCodebookCloudSyncError can rebuild the
                // MessageDetails.
                var json = JsonConvert.SerializeObject(message);
                registry.SetValue(UserPreferenceKey.CodebookCloudSyncError, json);
            }
            catch(Exception e)
            {
                logger.Info(e, "Failed to store Codebook Cloud sync error in registry");
            }
        }

        public MessageDetails GetCodebookCloudSyncError()
        {
            try
            {
                var json = registry.GetValue(UserPreferenceKey.CodebookCloudSyncError, string.Empty);
                // An absent key yields the empty default, which deserializes to null; malformed
                // JSON throws and also ends in null through the catch.
                return JsonConvert.DeserializeObject<MessageDetails>(json);
            }
            catch(Exception e)
            {
                logger.Info(e, "Failed to store Codebook Cloud sync error in registry");
                return null;
            }
        }

        public bool DeleteCodebookCloudSyncError()
        {
            try
            {
                // True means DeleteKey returned without throwing; false means the repository
                // raised an exception.
                registry.DeleteKey(UserPreferenceKey.CodebookCloudSyncError);
                return true;
            }
            catch(Exception e)
            {
                logger.Info(e, "Failed to delete Codebook Cloud sync error");
                return false;
            }
        }

        public void SetCodebookCloudRemindMeLater(DateTime date)
        {
            // ToBinary keeps the DateTimeKind together with the ticks, so FromBinary restores the
            // same kind of time; this write has no try block, so repository errors propagate.
            registry.SetValue(UserPreferenceKey.CodebookCloudRemindMeLater, date.ToBinary());
        }

        public void DeleteCodebookCloudRemindMeLater()
        {
            registry.DeleteKey(UserPreferenceKey.CodebookCloudRemindMeLater);
        }

        public DateTime GetCodebookCloudRemindMeLater()
        {
            // Read before the try so one instant serves as both the stored-value default and the
            // error fallback; an absent key therefore reads as the current UTC time.
            var currentTime = applicationContext.Clock.GetCurrentUtcDateTime();
            try
            {
                return DateTime.FromBinary(registry.GetValue(UserPreferenceKey.CodebookCloudRemindMeLater, currentTime.ToBinary()));
            }
            catch(Exception e)
            {
                logger.Error(e, "Error retrieving Codebook Cloud remind me later date");
                return currentTime;
            }
        }

        /// <summary>
        /// Lets callers tell a stored date from the current-time default that
        /// GetCodebookCloudRemindMeLater returns when nothing is stored.
        /// </summary>
        public bool GetCodebookCloudRemindMeLaterKeyExists()
        {
            var defaultValue = false;

            try
            {
                return registry.KeyExists(UserPreferenceKey.CodebookCloudRemindMeLater);
            }
            catch(Exception e)
            {
                logger.Error(e, "Failed to determine if Codebook Cloud remind me later key exists");
                return defaultValue;
            }
        }

        public void SetCodebookCloudUpgradePitchDisplayed(bool value)
        {
            // GetCodebookCloudUpgradePitchDisplayed reads false when nothing has been stored here.
            registry.SetValue(UserPreferenceKey.CodebookCloudUpgradePitchDisplayed, value);
        }

        public bool GetCodebookCloudUpgradePitchDisplayed()
        {
            var defaultValue = false;

            try
            {
                return registry.GetValue(UserPreferenceKey.CodebookCloudUpgradePitchDisplayed, defaultValue);
            }
            catch(Exception e)
            {
                logger.Error(e, "Failed to retrieve Codebook Cloud upgrade pitch displayed value");
                return defaultValue;
            }
        }

        public long GetRemoteMessagePublishDate()
        {
            var defaultResult = 0L;
            try
            {
                return registry.GetValue(UserPreferenceKey.CodebookRemoteMessagePublishDate, defaultResult);
            }
            catch(Exception)
            {
                // Failures return 0 without being logged.
                return defaultResult;
            }
        }

        public void SetRemoteMessagePublishDate(long value)
        {
            registry.SetValue(UserPreferenceKey.CodebookRemoteMessagePublishDate, value);
        }

        public void SetCurrentStateEntryId(string entryId)
        {
            // A null id is stored as an empty string rather than passed to the repository.
            registry.SetValue(UserPreferenceKey.CurrentStateEntryId, entryId ?? string.Empty);
        }

        public void SetCurrentStateCategoryId(string categoryId)
        {
            registry.SetValue(UserPreferenceKey.CurrentStateCategoryId, categoryId ?? string.Empty);
        }

        public void SetSyncModelUpdateNeeded(bool value)
        {
            registry.SetValue(UserPreferenceKey.SyncModelUpdateNeeded, value);
        }
    }
}
