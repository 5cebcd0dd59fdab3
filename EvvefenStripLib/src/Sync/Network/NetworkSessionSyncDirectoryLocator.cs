/*
 * Maps one root directory, given at construction, to the fixed paths a network sync uses: the root
 * itself, a changesets output database, and a codebook metadata database placed either directly
 * under the root or under an Evvefen\Shards subfolder. Every path is built from the stored root
 * with Path.Combine, so nothing is checked or created on disk.
 */
using System.IO;

namespace Evvefen.StripLib.Sync.Network
{
    public class NetworkSessionSyncDirectoryLocator : ISessionSyncDirectoryLocator
    {
        private readonly string rootDirectoryPath;

        private const string CodebookMetadataFile = "codebook-metadata.db";

        /// <summary>
        /// The root is stored as given; a null root makes each Path.Combine call throw.
        /// </summary>
        public NetworkSessionSyncDirectoryLocator(string rootDirectoryPath)
        {
            this.rootDirectoryPath = rootDirectoryPath;
        }

        public string GetChangesetsOutputFilenamePath()
        {
            return Path.Combine(this.rootDirectoryPath, "changesets-output.db");
        }

        public string GetSynchronizationRootDirectoryPath()
        {
            return this.rootDirectoryPath;
        }

        public string GetCodebookMetadataCreationPath()
        {
            return Path.Combine(this.rootDirectoryPath, CodebookMetadataFile);
        }

        public string GetCodebookMetadataRemoteStoragePath()
        {
            // The literal backslash makes this a Windows-style path, so the result is e.g.
            // root\Evvefen\Shards\codebook-metadata.db.
            return Path.Combine(this.rootDirectoryPath, "Evvefen\\Shards", CodebookMetadataFile);
        }       
    }
}
