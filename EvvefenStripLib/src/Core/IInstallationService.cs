/*
 * Contract that reports installed features, whether a sync service type is supported, and whether
 * the WebView2 runtime is present.
 */
using System.Collections.Generic;
using Evvefen.StripLib.Sync;

namespace Evvefen.StripLib.Core
{
    public interface IInstallationService
    {
        bool SupportSyncServiceType(SyncServiceType syncServiceType);
        IList<InstallFeature> GetInstalledFeatures();
        bool IsWebView2RuntimeInstalled();
    }
}
