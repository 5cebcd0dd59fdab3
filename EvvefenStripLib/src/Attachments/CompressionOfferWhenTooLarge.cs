/*
 * Defines a callback that takes how many compressible files there are and may return a choice to
 * cancel, exclude or compress.
 */
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Attachments
{
    public delegate Maybe<CompressionOption> CompressionOfferWhenTooLarge(int CompressibleFilesAvailable);

    public enum CompressionOption
    {
        Cancel,
        Exclude,
        Compress
    }
}
