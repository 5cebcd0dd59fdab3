using NLog;
using System.Diagnostics.Contracts;
using System.IO;
using System.Net;

namespace Evvefen.StripLib.Sync
{
    public class SyncNetworkUtils
    {
        static readonly Logger logger = LogManager.GetCurrentClassLogger();

        // 1KiB read buffer for stream operations
        static int _bufferSize = 1024;

        public static void WriteFile(Stream stream, string path)
        {
            byte[] buffer = new byte[_bufferSize];

            if (File.Exists(path)) {
                FileInfo info = new FileInfo(path);
                int count = (int)info.Length;

                logger.Info("preparing to send {0} bytes of data to client from file {1}", count, path);
                // write the total number of bytes in file to stream
                WriteInt32(stream, count);

                using (FileStream local = File.Open(path, FileMode.Open, FileAccess.Read)) {
                    while (count > 0) {
                        // Caps each read at the bytes still owed, e.g. 2500 bytes go as 1024,
                        // 1024, 452.
                        int limit = _bufferSize > count ? count : _bufferSize;
                        int read = local.Read(buffer, 0, limit);
                        count -= read;
                        Contract.Assume(limit <= read);
                        stream.Write(buffer, 0, read);
                    }
                }
            } else {
                // No length prefix is written in this branch, so the peer receives nothing for
                // this file.
                logger.Warn("skipped semding non-existant local file");
                // if the file doesn't exist we'll have to enhance the protocol to include some kind of error code
                // current behavior assumes file exists and can be read
            }
        }

        /// <summary>
        /// Counterpart of WriteFile: a 4-byte length, then exactly that many bytes.
        /// </summary>
        public static void ReadFile(Stream stream, string path)
        {
            byte[] buffer = new byte[_bufferSize];

            // Read the byte stream data length
            var remoteDataLength = ReadInt32(stream);

            if (remoteDataLength > 0) {
                logger.Info("preparing to read {0} bytes of data from client into file {1}", remoteDataLength, path);

                // FileMode.Create truncates an existing file, but it is opened only after a
                // positive length arrives, so a zero or negative length leaves it untouched.
                using (FileStream local = File.Open(path, FileMode.Create, FileAccess.Write)) {
                    // Read the remote data in buffer sized chunks
                    while (remoteDataLength > 0) {
                        int limit = _bufferSize > remoteDataLength ? remoteDataLength : _bufferSize;
                        int read = ReadOrThrow(stream, buffer, 0, limit);
                        remoteDataLength -= read;
                        Contract.Assume(limit <= read);
                        local.Write(buffer, 0, read);
                    }
                }
            } else {
                logger.Warn("skipped receipt of zero length remote file");
                // if the count is 0 then we won't swap anything
                // current behavior assumes remote file length is greater than 0
            }
        }

        public static void WriteInt32(Stream stream, int value)
        {
            // HostToNetworkOrder makes the value big-endian, so both ends agree regardless of host
            // byte order; ReadInt32 reverses it.
            byte[] buffer = System.BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value));
            stream.Write(buffer, 0, 4);
        }

        public static int ReadInt32(Stream stream)
        {
            byte[] buffer = new byte[4];
            int read = ReadOrThrow(stream, buffer, 0, 4);

            Contract.Assume(read == 4);

            return IPAddress.NetworkToHostOrder(System.BitConverter.ToInt32(buffer, 0));
        }

        // read from an input stream until the specified number of bytes is read
        // throws an IOException if client disconnects by closing stream
        public static int ReadOrThrow(Stream stream, byte[] buffer, int offset, int count)
        {
            int read = stream.Read(buffer, offset, count);

            // A first read of zero means the stream ended before any data arrived.
            if (read == 0) {
                throw new IOException("client disconnect");
            } else if (read < count) {
                // Stream.Read may return fewer bytes than asked, so keep reading into the
                // remaining space until count is filled.
                while (read < count && stream.CanRead) {
                    int chunk = stream.Read(buffer, offset + read, count - read);
                    if (chunk == 0) {
                        throw new IOException("client disconnect");
                    }
                    read += chunk;
                }
            }

            return read;
        }
    }
}
