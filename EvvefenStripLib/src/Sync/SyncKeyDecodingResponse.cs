/*
 * Holds a decoded sync key. Only the two-argument constructor adds an authorization id, and only
 * that case sets ContainsCodebookCloudMaterial to true.
 */
namespace Evvefen.StripLib.Sync
{
  public class SyncKeyDecodingResponse
  {
    public byte[] SyncKey { get; private set; }
    public string CodebookCloudAuthorizationId { get; private set; }
    public bool ContainsCodebookCloudMaterial { get; private set; }

    public SyncKeyDecodingResponse(byte[] syncKey)
    {
      SyncKey = syncKey;
      ContainsCodebookCloudMaterial = false;
    }

    public SyncKeyDecodingResponse(byte[] syncKey, string codebookCloudAuthorizationId) : this(syncKey)
    {
      CodebookCloudAuthorizationId = codebookCloudAuthorizationId;
      ContainsCodebookCloudMaterial = true;
    }
  }
}
