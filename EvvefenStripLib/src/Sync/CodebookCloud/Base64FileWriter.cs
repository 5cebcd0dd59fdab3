using System;
using System.IO;

namespace Evvefen.StripLib.Sync.CodebookCloud
{
    /// <summary>
    /// Streams a file into base64 text without loading it whole. Blocks are a multiple of three
    /// bytes, so the pieces join into one valid base64 string.
    /// </summary>
    public class Base64FileWriter
    {
        private const int BlockSize = 3 * 64 * 1024;

        private readonly Stream input;
        private readonly StreamWriter output;

        public Base64FileWriter(Stream input, StreamWriter output)
        {
            this.input = input ?? throw new ArgumentNullException(nameof(input));
            this.output = output ?? throw new ArgumentNullException(nameof(output));
        }

        /// <summary>
        /// Returns the number of base64 characters written.
        /// </summary>
        public long Write()
        {
            var buffer = new byte[BlockSize];
            long written = 0;
            int filled;

            while ((filled = Fill(buffer)) > 0)
            {
                var text = Convert.ToBase64String(buffer, 0, filled);
                output.Write(text);
                written += text.Length;
            }

            output.Flush();
            return written;
        }

        /// <summary>
        /// Reads until the buffer is full or the input ends, since a read may return less.
        /// </summary>
        private int Fill(byte[] buffer)
        {
            int total = 0, read;
            while (total < buffer.Length && (read = input.Read(buffer, total, buffer.Length - total)) > 0)
            {
                total += read;
            }
            return total;
        }
    }
}
