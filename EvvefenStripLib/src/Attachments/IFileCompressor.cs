/*
 * Contract that compresses a file, given a size argument, into either an Error or bytes.
 */
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Attachments
{
    public interface IFileCompressor
    {
        Either<Error, byte[]> Compress(string file, long compressionSize);
    }
}
