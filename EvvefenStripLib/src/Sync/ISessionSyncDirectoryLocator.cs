/*
 * Supplies paths for the changeset output file, sync root directory, and codebook metadata
 * creation and remote storage locations.
 */
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Sync
{
    public interface ISessionSyncDirectoryLocator
    {
        string GetChangesetsOutputFilenamePath();
        string GetSynchronizationRootDirectoryPath();
        string GetCodebookMetadataCreationPath();
        string GetCodebookMetadataRemoteStoragePath();
    }
}
