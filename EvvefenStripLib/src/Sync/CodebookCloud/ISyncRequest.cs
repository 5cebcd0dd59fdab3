/*
 * Single entry point for asking that a sync start.
 */
namespace Evvefen.StripLib.Sync.CodebookCloud;

public interface ISyncRequest
{
    void InitiateSync();
}
