/*
 * The file types the library recognises, each a shared FileTypeInfo that pairs an extension
 * without a dot with a MIME type, an import flag and an optional thumbnail generator. Every entry
 * is marked supported. PDF gets the PDF page renderer, and most image formats get the image
 * generator.
 */
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Attachments
{
    public static class KnownFileTypes
    {
        public static readonly FileTypeInfo Pdf = new FileTypeInfo("pdf", "application/pdf", true, Maybe<IThumbnailGenerator>.Just(new PdfThumbnailGenerator()));
        public static readonly FileTypeInfo Bmp = new FileTypeInfo("bmp", "image/bmp", true, Maybe<IThumbnailGenerator>.Just(new ImageThumbnailGenerator()));
        public static readonly FileTypeInfo Gif = new FileTypeInfo("gif", "image/gif", true, Maybe<IThumbnailGenerator>.Just(new ImageThumbnailGenerator()));
        public static readonly FileTypeInfo Jpg = new FileTypeInfo("jpg", "image/jpeg", true, Maybe<IThumbnailGenerator>.Just(new ImageThumbnailGenerator()));
        /// <summary>
        /// Same MIME type as Jpg; only the extension differs.
        /// </summary>
        public static readonly FileTypeInfo Jpeg = new FileTypeInfo("jpeg", "image/jpeg", true, Maybe<IThumbnailGenerator>.Just(new ImageThumbnailGenerator()));
        public static readonly FileTypeInfo Png = new FileTypeInfo("png", "image/png", true, Maybe<IThumbnailGenerator>.Just(new ImageThumbnailGenerator()));
        public static readonly FileTypeInfo Tiff = new FileTypeInfo("tiff", "image/tiff", true, Maybe<IThumbnailGenerator>.Just(new ImageThumbnailGenerator()));
        /// <summary>
        /// The generator is Nothing, so CanGenerateThumbnail is false and webp files get no
        /// thumbnail.
        /// </summary>
        public static readonly FileTypeInfo Webp = new FileTypeInfo("webp", "image/webp", true, Maybe<IThumbnailGenerator>.Nothing());
    }
}
