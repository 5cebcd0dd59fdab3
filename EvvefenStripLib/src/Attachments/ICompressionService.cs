/*
 * Contract to test whether a file supports compression and to compress it into either an Error or
 * the resulting bytes.
 */
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Attachments
{
    public interface ICompressionService
    {
        bool SupportsCompression(string file);

        Either<Error, byte[]> Compress(string file, long compressionSize);
    }
}
