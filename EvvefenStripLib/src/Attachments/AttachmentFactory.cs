/*
 * Builds an Attachment from a file request. It rejects files with no extension or an unsupported
 * one, fills in the metadata, then either reads the raw bytes or compresses them, and finally adds
 * a thumbnail made from the stored bytes. Compression happens only for a file over MaxFileSize
 * whose compression the caller agreed to. Every outcome, including a caught exception, comes back
 * as an AttachmentResponse rather than being thrown. The answer to the compression offer is asked
 * once and kept in a field across calls. A batch therefore counts its large files with
 * CountCompressibleFiles, passes that count in each request, and calls Reset before the next
 * batch.
 */
using System;
using System.IO;
using Evvefen.StripLib.Properties;
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Attachments
{
    public class AttachmentFactory
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Byte thresholds: 10 × 1024² = 10,485,760 bytes, with 5 and 2 MiB below it. They are
        /// public, static and writable, so changing one affects every factory.
        /// </summary>
        public static double MaxFileSize = 10 * Math.Pow(Convert.ToDouble(1024), 2);
        public static double MediumFileSize = 5 * Math.Pow(Convert.ToDouble(1024), 2);
        public static double SmallFileSize = 2 * Math.Pow(Convert.ToDouble(1024), 2);

        private readonly IMimeTypeService mimeTypeService;
        private readonly ICompressionService compressionService;
        private readonly IThumbnailService thumbnailService;
        private readonly IKnownFileTypeService knownFileTypeService;
        private readonly IFileSystem fileSystem;

        /// <summary>
        /// Holds the caller's answer to the compression offer. It stays set across
        /// CreateAttachmentFrom calls until Reset, so one answer covers a whole batch.
        /// </summary>
        private Maybe<CompressionOption> compressionOption = Maybe<CompressionOption>.Nothing();

        /// <summary>
        /// Wires the concrete services; the second constructor accepts them from outside so they
        /// can be substituted.
        /// </summary>
        public AttachmentFactory()
        {
            this.knownFileTypeService = KnownFileTypeService.Instance;
            this.thumbnailService = new ThumbnailService(this.knownFileTypeService);
            this.compressionService = new CompressionService();
            this.mimeTypeService = new MimeTypeService();
            this.fileSystem = new FileSystem();
        }

        public AttachmentFactory(
            IKnownFileTypeService knownFileTypeService,
            IThumbnailService thumbnailService,
            ICompressionService compressionService,
            IMimeTypeService mimeTypeService,
            IFileSystem fileSystem
        )
        {
            this.knownFileTypeService = knownFileTypeService;
            this.thumbnailService = thumbnailService;
            this.compressionService = compressionService;
            this.mimeTypeService = mimeTypeService;
            this.fileSystem = fileSystem;
        }

        public AttachmentResponse CreateAttachmentFrom(AttachmentRequest request)
        {
            try
            {
                var attachment = new Attachment();

                // The extension is checked before support, so a file with no extension gets its
                // own failure message.
                if (string.IsNullOrEmpty(request.File.Extension))
                {
                    var message = string.Format(Resources.FileExtensionMissingFromFileTemplate, request.File.Name);
                    return new AttachmentResponse(AttachmentResponseStatus.Failure, message, request.File.Name);
                }

                if (!knownFileTypeService.IsSupported(request.File))
                {
                    var message = string.Format(Resources.FileExtensionNotSupportedTemplate, request.File.Name);
                    return new AttachmentResponse(AttachmentResponseStatus.Failure, message, request.File.Name);
                }

                attachment.name = request.File.Name;
                attachment.size = request.File.Length;
                attachment.idx = request.RequestedIndex;
                // Every attachment is typed as Image, whatever the file is.
                attachment.attachment_type = AttachmentType.Image;
                attachment.SetCreatedAtTimestamp(request.File.CreationTime);
                attachment.SetUpdatedAtTimestamp(request.File.LastWriteTime);
                attachment.mime_type = this.mimeTypeService.GetMimeType(request.File.Name);

                // The offer is invoked only when the batch has compressible files and no answer is
                // stored yet. For example, three calls each carrying CompressibleFiles = 2 invoke
                // it once, on the first call, even if that first file is small.
                if (request.CompressibleFiles > 0 && compressionOption.IsNothing())
                {
                    compressionOption = request.CompressionOfferWhenTooLarge(request.CompressibleFiles);
                }

                var tooLarge = request.File.Length > MaxFileSize;
                // An oversized file with no compressor for its extension fails here, before any
                // stored answer is consulted.
                if (tooLarge && !compressionService.SupportsCompression(request.File.FullName))
                {
                    var message = string.Format(Resources.FileTooLargeCanNotCompressTemplate, request.File.Name);
                    return new AttachmentResponse(AttachmentResponseStatus.Failure, message, request.File.Name);
                }

                // Once Cancel is chosen, every later file in the batch returns Cancel, including
                // small ones.
                if (compressionOption.HasValue() && compressionOption.Value == CompressionOption.Cancel)
                {
                    return new AttachmentResponse(AttachmentResponseStatus.Cancel);
                }

                // Exclude and Compress apply only to oversized files. Smaller files, and oversized
                // ones with no stored answer, take the plain read in the final else.
                if (tooLarge && compressionOption.HasValue() && compressionOption.Value == CompressionOption.Exclude)
                {
                    return new AttachmentResponse(AttachmentResponseStatus.Exclude);
                }
                else if (tooLarge && compressionOption.HasValue() && compressionOption.Value == CompressionOption.Compress)
                {
                    if (compressionService.SupportsCompression(request.File.Name))
                    {
                        // The target passed is MaxFileSize as a long, 10,485,760 bytes. Size is
                        // then reset to the compressed length so the stored size matches the
                        // stored data.
                        var compressedBytes = compressionService.Compress(request.File.FullName, (long)AttachmentFactory.MaxFileSize);
                        if (compressedBytes.ErrorExists())
                        {
                            return new AttachmentResponse(AttachmentResponseStatus.Failure, compressedBytes.Error.Message, request.File.Name);
                        }
                        attachment.size = compressedBytes.Value.Length;
                        attachment.Binary.data = compressedBytes.Value;
                    }
                    else
                    {
                        var message = string.Format(Resources.FileTooLargeCanNotCompressTemplate, request.File.Name);
                        return new AttachmentResponse(AttachmentResponseStatus.Failure, message, request.File.Name);
                    }
                }
                else
                {
                    // Size is replaced by the count of bytes actually read, overriding the
                    // FileInfo length set earlier.
                    var bytes = fileSystem.ReadAllBytes(request.File.FullName);
                    attachment.size = bytes.Length;
                    attachment.Binary.data = bytes;
                }

                // The thumbnail is made from the final bytes, which are the compressed ones when
                // compression ran.
                attachment.Thumbnail = thumbnailService.CreateThumbnail(request.File, attachment.Binary.data);

                return new AttachmentResponse(attachment);
            }
            catch(Exception ex)
            {
                // The exception is logged and returned with Exception status and the file name, so
                // callers never see it thrown.
                logger.Error(ex, "Failure to create attachment from file");
                return new AttachmentResponse(AttachmentResponseStatus.Exception, ex, request.File.Name);
            }
        }

        public void Reset()
        {
            // Clears the stored answer so the next batch is offered compression again.
            compressionOption = Maybe<CompressionOption>.Nothing();
        }

        public int CountCompressibleFiles(string[] files)
        {
            // Counts files over MaxFileSize that have a compressor for their extension, which is
            // the number a request carries as CompressibleFiles. Any exception, such as a missing
            // file, is logged and stops the loop, so the count reached so far is returned.
            var compressableFiles = 0;
            try
            {
                foreach (var file in files)
                {
                    var f = new FileInfo(file);
                    if (f.Length > MaxFileSize && compressionService.SupportsCompression(file)) compressableFiles++;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to determine if multiple files are compressable");
            }

            return compressableFiles;
        }
    }
}
