/*
 * Carries the inputs for one CreateAttachmentFrom call. These are the file, an invocable offer
 * consulted when large files can be compressed, the batch's count of such files, and the index
 * stored as the attachment's idx. The constructor takes compressibleFiles before requestedIndex.
 */
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Attachments
{
    public class AttachmentRequest
    {
        public IFileInfo File { get; }

        public CompressionOfferWhenTooLarge CompressionOfferWhenTooLarge { get; }

        public int RequestedIndex { get; }

        public int CompressibleFiles { get; }

        public AttachmentRequest(
            IFileInfo fileInfo,
            CompressionOfferWhenTooLarge compressionOfferWhenTooLarge,
            int compressibleFiles,
            int requestedIndex
        )
        {
            File = fileInfo;
            CompressionOfferWhenTooLarge = compressionOfferWhenTooLarge;
            CompressibleFiles = compressibleFiles;
            RequestedIndex = requestedIndex;
        }
    }
}
