// Stands in for PdfFormatProvider, its import settings and ReadingMode of Telerik RadPdfProcessing
// (commercial, not served). Import does not build page content: it reads only the page tree (pages in
// order, each with its inherited MediaBox and Rotate), from plain objects and from Flate-compressed object
// streams. ReadingMode and UseOldRendering are kept but change nothing here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using Telerik.Windows.Documents.Fixed.Model;

namespace Telerik.Windows.Documents.Fixed.FormatProviders
{
    public enum ReadingMode
    {
        AllAtOnce,
        OnDemand
    }
}

namespace Telerik.Windows.Documents.Fixed.FormatProviders.Pdf
{
    public class PdfImportSettings
    {
        public ReadingMode ReadingMode { get; set; }

        public bool UseOldRendering { get; set; }

        /// <summary>
        /// Gets errors that do not stop the import (a damaged object stream); without a handler they are thrown.
        /// </summary>
        public event EventHandler<DocumentUnhandledExceptionEventArgs> DocumentUnhandledException;

        internal void Report(Exception exception)
        {
            var handler = DocumentUnhandledException ?? throw exception;
            handler(this, new DocumentUnhandledExceptionEventArgs(exception));
        }
    }

    public class PdfFormatProvider
    {
        private static readonly Regex ObjectPattern = new Regex(@"(\d+)\s+\d+\s+obj\b(.*?)\bendobj", RegexOptions.Singleline);
        private static readonly Regex KidPattern = new Regex(@"(\d+)\s+\d+\s+R\b");
        private static readonly Regex MediaBoxPattern = new Regex(@"/MediaBox\s*\[\s*([-+\d.]+)\s+([-+\d.]+)\s+([-+\d.]+)\s+([-+\d.]+)\s*\]");
        private static readonly Size LetterSize = new Size(612, 792);

        public PdfImportSettings ImportSettings { get; set; } = new PdfImportSettings();

        /// <summary>
        /// Reads the whole stream, from its start when it can seek. Throws when it is not a PDF or has no page tree.
        /// </summary>
        public RadFixedDocument Import(Stream input)
        {
            if (input.CanSeek)
            {
                input.Seek(0, SeekOrigin.Begin);
            }
            var buffer = new MemoryStream();
            input.CopyTo(buffer);
            var text = Encoding.Latin1.GetString(buffer.ToArray());
            var header = text.IndexOf("%PDF-", StringComparison.Ordinal);
            if (header < 0 || header > 1024)
            {
                throw new InvalidDataException("The stream is not a PDF document");
            }

            // A later definition (incremental update) replaces an earlier one.
            var objects = new Dictionary<int, string>();
            foreach (Match match in ObjectPattern.Matches(text))
            {
                objects[int.Parse(match.Groups[1].Value)] = match.Groups[2].Value;
            }
            foreach (var objectStream in objects.Values.Where(o => IsType(o, "ObjStm")).ToList())
            {
                try
                {
                    ReadObjectStream(objectStream, objects);
                }
                catch (Exception e)
                {
                    ImportSettings.Report(e);
                }
            }

            var root = objects.Values.FirstOrDefault(o => IsType(o, "Pages") && !o.Contains("/Parent"))
                ?? throw new InvalidDataException("The PDF document has no page tree");
            var pages = new List<RadFixedPage>();
            AddPages(root, objects, LetterSize, 0, pages, 0);
            return new RadFixedDocument(pages);
        }

        /// <summary>
        /// Walks /Kids in order; MediaBox and Rotate are inherited from the parent nodes.
        /// </summary>
        private static void AddPages(string node, Dictionary<int, string> objects, Size size, int rotation, List<RadFixedPage> pages, int depth)
        {
            var box = MediaBoxPattern.Match(node);
            if (box.Success)
            {
                var v = Enumerable.Range(1, 4).Select(i => double.Parse(box.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray();
                size = new Size(Math.Abs(v[2] - v[0]), Math.Abs(v[3] - v[1]));
            }
            var rotate = Regex.Match(node, @"/Rotate\s+(-?\d+)");
            if (rotate.Success)
            {
                rotation = ((int.Parse(rotate.Groups[1].Value) % 360) + 360) % 360;
            }

            if (IsType(node, "Pages") && depth < 64)
            {
                var kids = Regex.Match(node, @"/Kids\s*\[([^\]]*)\]").Groups[1].Value;
                foreach (Match kid in KidPattern.Matches(kids))
                {
                    if (objects.TryGetValue(int.Parse(kid.Groups[1].Value), out var child))
                    {
                        AddPages(child, objects, size, rotation, pages, depth + 1);
                    }
                }
            }
            else if (IsType(node, "Page"))
            {
                pages.Add(new RadFixedPage(size, rotation));
            }
        }

        /// <summary>
        /// Adds the objects packed in an object stream (/N objects, their offsets in the header before /First).
        /// </summary>
        private static void ReadObjectStream(string body, Dictionary<int, string> objects)
        {
            var start = Regex.Match(body, @">>\s*stream\r?\n");
            var end = body.LastIndexOf("endstream", StringComparison.Ordinal);
            var data = Encoding.Latin1.GetBytes(body.Substring(start.Index + start.Length, end - start.Index - start.Length));
            if (body.Substring(0, start.Index).Contains("/FlateDecode"))
            {
                using var inflater = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress);
                var inflated = new MemoryStream();
                inflater.CopyTo(inflated);
                data = inflated.ToArray();
            }

            var content = Encoding.Latin1.GetString(data);
            var count = int.Parse(Regex.Match(body, @"/N\s+(\d+)").Groups[1].Value);
            var first = int.Parse(Regex.Match(body, @"/First\s+(\d+)").Groups[1].Value);
            var header = content.Substring(0, first).Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
            for (var i = 0; i < count; i++)
            {
                var offset = first + header[2 * i + 1];
                var next = i + 1 < count ? first + header[2 * i + 3] : content.Length;
                objects.TryAdd(header[2 * i], content.Substring(offset, next - offset));
            }
        }

        private static bool IsType(string body, string type)
        {
            return Regex.IsMatch(body, @"/Type\s*/" + type + @"(?![A-Za-z0-9])");
        }
    }
}
