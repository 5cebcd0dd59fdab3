/*
 * Holds one downloaded message file path with its highest CSN, encrypted session key, signature,
 * sender id and sender's public key.
 */
namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model
{
    public class DownloadMessageFile
    {
        public string FilenamePath { get; set; }
        public long MaxCSN { get; set; }
        public byte[] EncryptedSessionKey { get; set; }
        public byte[] Signature { get; set; }
        public string FromId { get; set; }
        public PublicKey PublicKey { get; set; }
    }
}
