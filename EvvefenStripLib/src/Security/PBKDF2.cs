namespace Evvefen.StripLib.Security
{
    using System;
    using System.Security.Cryptography;

    /// <summary>
    /// Describes RFC2898 creation of key material
    /// </summary>
    public class PBKDF2 : DeriveBytes
    {
        /// <summary>
        /// Salt to use when deriving key material
        /// </summary>
        private readonly byte[] salt;

        /// <summary>
        /// Number of iterations to apply
        /// </summary>
        private readonly int iterations;

        /// <summary>
        /// HMAC to use when calculating hash
        /// </summary>
        private readonly HMAC hmac;

        /// <summary>
        /// Buffer for hash
        /// </summary>
        private byte[] buffer;

        /// <summary>
        /// Block index
        /// </summary>
        private uint block;

        /// <summary>
        /// Hash size
        /// </summary>
        private readonly int blockSize;

        /// <summary>
        /// Start index
        /// </summary>
        private int startIndex;

        /// <summary>
        /// End index
        /// </summary>
        private int endIndex;

        /// <summary>
        /// Initializes a new instance of the <see cref="PBKDF2" /> class.
        /// </summary>
        /// <param name="hmacBuilder">
        /// <see cref="HMAC" />
        /// builder
        /// </param>
        /// <param name="salt">Salt to use when deriving key material</param>
        /// <param name="iterations">Number of iterations</param>
        public PBKDF2(Func<HMAC> hmacBuilder, byte[] salt, int iterations)
        {
            this.hmac = hmacBuilder.Invoke();
            this.salt = salt;
            this.iterations = iterations;
            // HashSize is in bits; HMAC-SHA256, for example, gives 32-byte blocks.
            this.blockSize = this.hmac.HashSize / 8;
            this.Initialize();
        }

        /// <summary>
        /// Returns the pseudo-random key
        /// </summary>
        /// <param name="requestedSize">The number of requested bytes</param>
        /// <returns>returns The requested pseudo-random key</returns>
        public override byte[] GetBytes(int requestedSize)
        {
            byte[] result = new byte[requestedSize];
            int resultOffset = 0;

            // Bytes left over from an earlier call are served first, so consecutive calls continue
            // one output stream.
            int bufferCount = endIndex - startIndex;

            if (bufferCount > 0)
            {
                if (requestedSize == bufferCount)
                {
                    // If the buffer is exactly the size needed, copy it to the 
                    // output buffer and then quickly return it.
                    Buffer.BlockCopy(buffer, startIndex, result, 0, bufferCount);
                    // Emptying the buffer resets both indexes so the next leftover is written from
                    // offset 0.
                    startIndex = endIndex = 0;
                    return result;
                }

                if (requestedSize < bufferCount)
                {
                    // If the buffer has too many bytes, give the caller just what they
                    // need, keeping the rest for subsequent usage.
                    Buffer.BlockCopy(buffer, startIndex, result, 0, requestedSize);
                    startIndex += requestedSize;
                    return result;
                }

                // Otherwise they need more than we have, so give the caller 
                // everything we have and we'll do some more processing below
                Buffer.BlockCopy(buffer, startIndex, result, 0, bufferCount);
                startIndex = endIndex = 0;
                resultOffset += bufferCount;
            }

            // Each pass produces one block T_i, numbered by this.block starting at 1.
            while (resultOffset < requestedSize)
            {
                byte[] hash = PerformHash();
                int remainingBytes = requestedSize - resultOffset;
                if (remainingBytes > blockSize)
                {
                    // If we need more than the block size, just dump them
                    // directly to the return and get on with it.
                    Buffer.BlockCopy(hash, 0, result, resultOffset, blockSize);
                    resultOffset += blockSize;
                }
                else
                {
                    // If we need no more than the block size, copy them over and retain 
                    // the rest for subsequent usage.
                    Buffer.BlockCopy(hash, 0, result, resultOffset, remainingBytes);
                    resultOffset += remainingBytes;
                    // The unused tail of the block is kept for the next call; e.g. with 32-byte
                    // blocks and 40 requested, the second block gives 8 bytes and keeps 24.
                    Buffer.BlockCopy(hash, remainingBytes, buffer, startIndex, blockSize - remainingBytes);
                    // startIndex is always 0 here, so endIndex becomes the count of retained
                    // bytes.
                    endIndex += blockSize - remainingBytes;
                    return result;
                }
            }

            return result;
        }

        /// <summary>
        /// Resets the state of the operation
        /// </summary>
        public override void Reset()
        {
            this.Initialize();
        }

        /// <summary>
        /// Executes hash operation
        /// </summary>
        /// <returns>Returns the hash</returns>
        private byte[] PerformHash()
        {
            // The block index is appended to the salt as a 4-byte big-endian integer, as PBKDF2
            // defines U1 = HMAC(P, S || INT(i)).
            byte[] bigEndianBytes = this.GetBigEndianBytes(this.block);
            this.hmac.TransformBlock(this.salt, 0, this.salt.Length, this.salt, 0);
            this.hmac.TransformFinalBlock(bigEndianBytes, 0, bigEndianBytes.Length);
            byte[] ret = this.hmac.Hash;
            // Resets the HMAC after reading Hash so the following ComputeHash calls start from a
            // fresh state.
            hmac.Initialize();
            byte[] buffer = ret;
            // Each U_c = HMAC(U_{c-1}) is XORed into the running result; with iterations of 1 the
            // result is U1 alone.
            for (int cnt = 2; cnt <= iterations; cnt++)
            {
                ret = this.hmac.ComputeHash(ret);
                for (int j = 0; j < blockSize; j++)
                {
                    buffer[j] = (byte)(buffer[j] ^ ret[j]);
                }
            }

            // Advanced after each block so the next call produces T_{i+1}.
            this.block++;
            return buffer;
        }

        /// <summary>
        /// Resets values
        /// </summary>
        private void Initialize()
        {
            if (this.buffer != null)
            {
                // Wipes the old leftover bytes before the array is replaced, so derived key
                // material does not linger.
                Array.Clear(this.buffer, 0, this.buffer.Length);
            }

            this.buffer = new byte[this.blockSize];
            this.block = 1;
            this.startIndex = this.endIndex = 0;
        }

        /// <summary>
        /// Returns a big endian array for an integer
        /// </summary>
        /// <param name="value">Value to convert</param>
        /// <returns>Returns a big endian array</returns>
        private byte[] GetBigEndianBytes(uint value)
        {
            byte[] buff = BitConverter.GetBytes(value);
            byte[] buff2 = new byte[]
            {
                buff[3],
                buff[2],
                buff[1],
                buff[0]
            };

            // On a big-endian machine GetBytes is already in network order; otherwise the reversed
            // copy is used.
            if (!BitConverter.IsLittleEndian)
            {
                return buff;
            }

            return buff2;
        }
    }
}
