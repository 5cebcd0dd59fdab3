/*
 * Holds a cloud access and refresh token pair and works out where sync data lives. Local database
 * paths are built from the application context's sync and cloud folders, while the remote codebook
 * metadata path is a fixed relative path.
 */
using System.IO;
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Sync.Cloud
{
    public class CloudTokenAuthentication
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }

        /// <summary>
        /// Both tokens must be non-null and non-empty, so a missing or empty value in either one
        /// makes this false.
        /// </summary>
        public bool Available()
        {
            return !string.IsNullOrEmpty(AccessToken) && !string.IsNullOrEmpty(RefreshToken);
        }
    }

    public class CloudSessionSyncDirectoryLocator : ISessionSyncDirectoryLocator
    {
        private readonly IApplicationContext applicationContext;

        private const string RemoteShardsDirectory = "Evvefen/Shards";
        private const string CodebookMetadataFile = "codebook-metadata.db";

        public CloudSessionSyncDirectoryLocator(IApplicationContext applicationContext)
        {
            this.applicationContext = applicationContext;
        }

        public string GetChangesetsOutputFilenamePath()
        {
            return Path.Combine(applicationContext.ApplicationSyncFolder, "changesets-output.db");
        }

        public string GetSynchronizationRootDirectoryPath()
        {
            return applicationContext.ApplicationCloudFolder;
        }

        public string GetCodebookMetadataCreationPath()
        {
            return Path.Combine(applicationContext.ApplicationCloudFolder, CodebookMetadataFile);
        }

        public string GetCodebookMetadataRemoteStoragePath()
        {
            // Joined with a forward slash instead of Path.Combine, so the remote path is
            // "Evvefen/Shards/codebook-metadata.db" on every platform.
            return $"{RemoteShardsDirectory}/{CodebookMetadataFile}";
        }
    }
}
