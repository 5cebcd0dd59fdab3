/*
 * Lets callers ask whether cloud storage credentials are available before using them.
 */
namespace Evvefen.StripLib.Sync.Cloud;

public interface ICloudStorageCredentials
{
    bool IsPresent();
}
