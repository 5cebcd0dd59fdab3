/*
 * Renders the first page of a PDF into a PNG thumbnail no larger than 200 by 200 pixels and keeps
 * the page's aspect ratio. The file overload reads the whole file into memory and hands it to the
 * stream overload. The stream overload loads the document through RadFixedDocumentBuilder and
 * renders it inside a callback passed to the application's RunOnUiThread. Failures inside the
 * stream overload are logged rather than thrown, and the method then returns null.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using NLog;
using Telerik.Windows.Documents.Fixed.Model;
using Telerik.Windows.Documents.Fixed.Utilities.Rendering;
using Telerik.Windows.Documents.UI;
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Attachments
{
    public class PdfThumbnailGenerator : IThumbnailGenerator
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        
        public byte[] GenerateThumbnail(IFileInfo file)
        {
            var memoryStream = new MemoryStream(File.ReadAllBytes(file.FullName));
            return GenerateThumbnail(memoryStream);
        }

        public byte[] GenerateThumbnail(Stream stream)
        {
            byte[] imageAsByteData = null;
            var autoResetEvent = new AutoResetEvent(false);
            // Application.Current must implement IApplicationContext. If the cast or the call
            // throws, the outer catch logs it and null is returned.
            try
            {
                ((IApplicationContext)Application.Current).RunOnUiThread(() =>
                {
                    try
                    {
                        var document = RadFixedDocumentBuilder.LoadPdfAsDocument(stream);
                        if(document == null)
                        {
                            logger.Info("Unable to create PDF import document for thumbnail processing");
                            return;
                        }
                        
                        // Only the first page is rendered. A document with no pages throws here,
                        // and the inner catch logs it, so the result stays null.
                        RadFixedPage page = document.Pages[0];
                        
                        var thumbnailFactory = new ThumbnailFactory();
                        const int width = 200;
                        const int height = 200;
                        var actualWidth = PageLayoutHelper.GetActualWidth(page);
                        var actualHeight = PageLayoutHelper.GetActualHeight(page);
                        
                        var wRatio = width / actualWidth;
                        var hRatio = height / actualHeight;
                        // The smaller ratio makes the page fit both limits. A 600 by 800 page
                        // gives 0.333 and 0.25, so 0.25 is used and the thumbnail is 150 by 200.
                        var ratio = wRatio < hRatio ? wRatio : hRatio;
                        
                        var newWidth = Convert.ToInt32(actualWidth * ratio);
                        var newHeight = Convert.ToInt32(actualHeight * ratio);
                        
                        var imageSource = thumbnailFactory.CreateThumbnail(page, new Size(newWidth, newHeight));
                        
                        using var memoryStream = new MemoryStream();
                        var bitmapEncoder = new PngBitmapEncoder();
                        bitmapEncoder.Frames.Add(BitmapFrame.Create((BitmapSource) imageSource));
                        bitmapEncoder.Save(memoryStream);
                        imageAsByteData = memoryStream.GetBuffer();
                    }
                    catch(Exception e)
                    {
                        logger.Error(e, "Failed to generate thumbnail from PDF");
                    }
                });
            }
            catch(Exception e)
            {
                logger.Error(e, "Failed to generate thumbnail from PDF");
            }
            finally
            {
                autoResetEvent.Set();
            }

            return imageAsByteData;
        }
    }
}
