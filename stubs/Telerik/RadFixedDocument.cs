// Stands in for RadFixedDocument, RadFixedPage and DocumentUnhandledExceptionEventArgs of Telerik
// RadPdfProcessing (commercial, not served). THIS IS NOT A PDF RENDERER: a document here holds only its
// pages' sizes and rotations, read by PdfFormatProvider.Import; ThumbnailFactory gives a blank page image.
using System;
using System.Collections.Generic;
using System.Windows;

namespace Telerik.Windows.Documents.Fixed.Model
{
    public class RadFixedDocument
    {
        public RadFixedDocument(IList<RadFixedPage> pages)
        {
            Pages = pages;
        }

        public IList<RadFixedPage> Pages { get; }

        /// <summary>
        /// Raised by the original for errors met while reading page content on demand; the stand-in
        /// reads everything in Import, where such errors go to the import settings' event.
        /// </summary>
        public event EventHandler<DocumentUnhandledExceptionEventArgs> DocumentUnhandledException;
    }

    public class RadFixedPage
    {
        public RadFixedPage(Size size, int rotation)
        {
            Size = size;
            Rotation = rotation;
        }

        /// <summary>
        /// The MediaBox size in points (1/72 inch).
        /// </summary>
        public Size Size { get; }

        /// <summary>
        /// Clockwise degrees: 0, 90, 180 or 270.
        /// </summary>
        public int Rotation { get; }
    }

    public class DocumentUnhandledExceptionEventArgs : EventArgs
    {
        public DocumentUnhandledExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }
    }
}
