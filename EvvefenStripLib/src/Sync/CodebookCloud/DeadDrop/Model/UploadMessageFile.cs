/*
 * Message file path to upload, with its encrypted session key and signature.
 */
namespace Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model
{
    public class UploadMessageFile
    {
        public string MessageFilePath { get; set; }
        public byte[] EncryptedSessionKey { get; set; }
        public byte[] Signature { get; set; }
    }
}
