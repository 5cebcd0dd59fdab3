using System;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Properties;
using Evvefen.StripLib.Sync;
using Evvefen.StripLib.Sync.Cloud;

namespace StripLib.LocalSync
{
    /// <summary>
    /// Sync with a folder on this machine or a network share, through the cloud sync over a
    /// FileSessionSyncProvider rooted at that folder. SyncServiceFactory.CreateService builds it
    /// by name with these constructor arguments.
    /// </summary>
    public class LocalFolderSyncService : CloudSessionSyncService
    {
        public LocalFolderSyncService(IApplicationContext applicationContext, string directory, Func<IWindowDialogPrompt> syncKeyCaptureWindowBuilder, SyncConfiguration syncConfiguration)
            : base(applicationContext, new FileSessionSyncProvider(applicationContext, directory, Resources.LocalFolder, directory), syncKeyCaptureWindowBuilder, syncConfiguration, SyncServiceType.LocalFolder)
        {
        }
    }
}
