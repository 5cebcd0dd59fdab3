using System;
using Microsoft.Win32;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Sync;

namespace Evvefen.StripLib.Settings
{
    public interface IRegistryPreferences
    {
        /// <summary>
        /// True when a sync service type has already been stored in the registry.
        /// </summary>
        bool IsSyncServiceTypePresent();

        void SetSyncServiceType(SyncServiceType syncServiceType);
        SyncServiceType GetSyncServiceType();

        bool GetCodebookCloudAutoSyncEnabled();
        void SetCodebookCloudAutoSyncEnabled(bool value);

        /// <summary>
        /// A sync error message persists until it is deleted, so it can be shown again later.
        /// </summary>
        bool GetCodebookCloudSyncErrorPresent();
        void SetCodebookCloudSyncError(MessageDetails message);
        MessageDetails GetCodebookCloudSyncError();
        bool DeleteCodebookCloudSyncError();

        /// <summary>
        /// Date for the "remind me later" prompt; check the key exists before reading it.
        /// </summary>
        void SetCodebookCloudRemindMeLater(DateTime date);
        DateTime GetCodebookCloudRemindMeLater();
        bool GetCodebookCloudRemindMeLaterKeyExists();

        void SetCodebookCloudUpgradePitchDisplayed(bool value);
        bool GetCodebookCloudUpgradePitchDisplayed();

        void DeleteCodebookCloudRemindMeLater();

        /// <summary>
        /// Publish date of the remote message, stored as a long.
        /// </summary>
        long GetRemoteMessagePublishDate();
        void SetRemoteMessagePublishDate(long value);

        /// <summary>
        /// The entry and category last selected in the main window; null clears the value.
        /// </summary>
        void SetCurrentStateEntryId(string entryId);
        void SetCurrentStateCategoryId(string categoryId);

        /// <summary>
        /// Records that a sync changed the vault and the main window reloads its lists.
        /// </summary>
        void SetSyncModelUpdateNeeded(bool value);
    }
}
