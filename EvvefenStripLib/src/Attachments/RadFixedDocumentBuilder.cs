/*
 * Loads a PDF stream into a Telerik RadFixedDocument with on-demand reading and falls back in
 * stages when import fails. The first attempt uses default rendering. Any exception leads to a
 * second attempt with UseOldRendering set. If that also throws, CrossReferencesValidator checks
 * the raw bytes for one cross-reference table defect, patches a single byte in a copy and imports
 * the copy. The validator's helpers share the stream position, so each step depends on where the
 * previous one stopped.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Telerik.Windows.Documents.Fixed.FormatProviders;
using Telerik.Windows.Documents.Fixed.FormatProviders.Pdf;
using Telerik.Windows.Documents.Fixed.Model;
using NLog;

namespace Evvefen.StripLib.Attachments
{
    public static class RadFixedDocumentBuilder
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public static RadFixedDocument LoadPdfAsDocument(Stream stream)
        {
            try
            {
                var documentFormatProvider = new PdfFormatProvider 
                { 
                    ImportSettings = { ReadingMode = ReadingMode.OnDemand }
                };
                // Handlers go on both the import settings and the returned document, so problems
                // reported during import and during later access are only logged.
                documentFormatProvider.ImportSettings.DocumentUnhandledException += (s, e) => 
                {
                    logger.Error(e.Exception, "Failure during PDF document processing");
                };
                RadFixedDocument document = documentFormatProvider.Import(stream);
                if(document != default)
                {
                    document.DocumentUnhandledException += (s, e) => 
                    {
                        logger.Error(e.Exception, "Failure during PDF document processing");
                    };
                }

                return document;
            }
            catch(Exception e)
            {
                logger.Error(e, "Error occurred importing PDF using default approach");
                // The exception is logged and not rethrown. The old-rendering result, possibly
                // null, becomes the return value.
                return LoadPdfAsDocumentUsingOldRendering(stream);
            }
        }
        
        /// <summary>
        /// The provider is created outside the try so that the catch block can reuse it on the
        /// patched stream. An exception from that last Import is not caught here.
        /// </summary>
        private static RadFixedDocument LoadPdfAsDocumentUsingOldRendering(Stream stream)
        {
            RadFixedDocument document = null;
            var documentFormatProvider = new PdfFormatProvider();
            try
            {
                documentFormatProvider.ImportSettings.ReadingMode = ReadingMode.OnDemand;
                documentFormatProvider.ImportSettings.UseOldRendering = true;
                documentFormatProvider.ImportSettings.DocumentUnhandledException += (s, e) => 
                {
                    logger.Error(e.Exception, "Failure during PDF document processing");
                };
                document = documentFormatProvider.Import(stream);
                if(document != default)
                {
                    document.DocumentUnhandledException += (s, e) => 
                    {
                        logger.Error(e.Exception, "Failure during PDF document processing");
                    };
                }
            }
            catch(Exception e)
            {
                logger.Error(e, "Error occurred importing PDF");
                // A third import happens only when the validator recognises the defect and returns
                // a patched copy. Otherwise document stays null.
                if(CrossReferencesValidator.TryHandleInvalidCrossReferenceStartIndex(stream, out var validatedStream))
                {
                    document = documentFormatProvider.Import(validatedStream);
                }
            }

            return document;
        }

        /// <summary>
        /// Repairs one defect: a table whose first subsection is declared to start at object 1
        /// while its first entry is the free entry for object 0.
        /// </summary>
        public class CrossReferencesValidator
        {
            private const string StartXRefKeyword = "startxref";
            private const string XRefKeyword = "xref";
            private const int BufferSize = 1024;

            /// <summary>
            /// Finds startxref near the end, reads the offset after it, jumps there and expects the
            /// xref keyword, then reads the subsection header and the first entry. A table of xref,
            /// 1 6 and 0000000000 65535 f passes. A header of 0 6 returns false and leaves
            /// validatedStream null.
            /// </summary>
            public static bool TryHandleInvalidCrossReferenceStartIndex(Stream stream, out Stream validatedStream)
            {
                validatedStream = null;
                if (!TrySeekToStartXRefKeyword(stream))
                {
                    return false;
                }

                // A missing or non-numeric offset makes int.Parse throw a FormatException, and
                // this class does not catch it.
                int realStartXRefOffset = ReadStartXRefOffset(stream);

                stream.Seek(realStartXRefOffset, SeekOrigin.Begin);
                string xrefKeyword = ReadLine(stream).Trim();
                if (xrefKeyword != XRefKeyword)
                {
                    return false;
                }

                // Position is now at the first byte of the subsection header line. When the header
                // has no leading spaces, that byte is the 1 that ChangeByteToZero overwrites.
                long startXRefPosition = stream.Position;
                var subsectionHeader = ReadLine(stream).Split(new[] {' ', '\r', '\n'}, StringSplitOptions.RemoveEmptyEntries);

                string objectEntry = ReadLine(stream).Trim();

                // If start index for first section in cross reference subsection is 1 and object zero is free then zero byte is met where it should't be 
                if (subsectionHeader[0] == "1" && objectEntry == "0000000000 65535 f")
                {
                    validatedStream = ChangeByteToZero(stream, startXRefPosition);
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Copies the whole stream from its start and overwrites one byte of the copy, so 1 6
            /// becomes 0 6. Bytes are only read from the caller's stream.
            /// </summary>
            private static Stream ChangeByteToZero(Stream stream, long zeroBytePosition)
            {
                var memoryStream = new MemoryStream();
                stream.Seek(0, SeekOrigin.Begin);
                stream.CopyTo(memoryStream);
                memoryStream.Seek(0, SeekOrigin.Begin);
                var buffer = memoryStream.ToArray();
                buffer[zeroBytePosition] = 48; // zero char
                return new MemoryStream(buffer);
            }

            /// <summary>
            /// Expects the stream to be at the start of the keyword. The first ReadLine consumes
            /// the keyword's line, and the second returns the offset on the next line.
            /// </summary>
            private static int ReadStartXRefOffset(Stream stream)
            {
                ReadLine(stream);
                string offsetStr = ReadLine(stream).Trim();
                return int.Parse(offsetStr);
            }

            /// <summary>
            /// Scans at most the last 1024 bytes backwards with a window as long as the keyword, so
            /// it finds the occurrence nearest the end. In a 2000-byte file, a keyword at array
            /// index 1000 gives pos 24, and the seek lands on byte 1976.
            /// </summary>
            private static bool TrySeekToStartXRefKeyword(Stream input)
            {
                StringBuilder buff = new StringBuilder();
                StringBuilder keyword = new StringBuilder(StartXRefKeyword);
                // We read the last BufferSize bytes of the stream
                // and look for the startxref keyword
                int arrLen = (int)Math.Min(input.Length, BufferSize);
                byte[] arr = new byte[arrLen];
                input.Seek(-arrLen, SeekOrigin.End);
                long pos = -1;
                input.Read(arr, 0, arr.Length);
                // Now read by symbol from this buffer, from the end
                for (int i = arrLen - 1; i >= 0; i--)
                {
                    // Putting symbols in head of string buffer. 
                    buff.Insert(0, ((char)arr[i]).ToString());
                    // Keep the buffer no longer than the keyword.
                    if (keyword.Length < buff.Length)
                        buff.Remove(buff.Length - 1, 1);
                    // We are comparing buffer with our keyword
                    if (buff.Equals(keyword))
                    {
                        // We found a keyword. We should remember the position.
                        pos = (arrLen - i);
                        break;
                    }
                }

                if (pos == -1)
                {
                    return false;
                }
                else
                {
                    // Seek to the startxref keyword
                    input.Seek(-pos, SeekOrigin.End);
                    return true;
                }
            }

            /// <summary>
            /// Reads single-byte characters up to LF, CR LF, a lone CR or the end of the stream,
            /// without the terminator. After a lone CR, the next byte is only peeked, so it starts
            /// the next line.
            /// </summary>
            private static string ReadLine(Stream stream)
            {
                byte current;
                StringBuilder builder = new StringBuilder();
                while (!IsEndOfFile(stream) && !IsLineFeed(current = ReadByte(stream)))
                {
                    if (IsCarriageReturn(current))
                    {
                        if (!IsEndOfFile(stream) && !IsLineFeed(current = PeekByte(stream)))
                        {
                            break;
                        }
                    }
                    else
                    {
                        builder.Append((char)current);
                    }
                }

                return builder.ToString();
            }

            /// <summary>
            /// Needs a seekable stream: it reads one byte and then steps back one position.
            /// </summary>
            private static byte PeekByte(Stream stream)
            {
                var peeked = ReadByte(stream);
                stream.Seek(-1, SeekOrigin.Current);
                return peeked;
            }

            /// <summary>
            /// Turns the -1 that Stream.ReadByte returns at the end into an EndOfStreamException.
            /// </summary>
            private static byte ReadByte(Stream stream)
            {
                int value = stream.ReadByte();
                if (value < 0)
                {
                    throw new EndOfStreamException();
                }

                return (byte)value;
            }

            private static bool IsEndOfFile(Stream stream)
            {
                return stream.Position >= stream.Length;
            }

            private static bool IsLineFeed(byte b)
            {
                return b == '\n';
            }

            private static bool IsCarriageReturn(byte b)
            {
                return b == '\r';
            }
        }
    }
}
