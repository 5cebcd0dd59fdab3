/*
 * Contract for a registry of FileTypeInfo entries added through Register and cleared by Reset. Its
 * queries check whether a file is supported or can yield a thumbnail, build a file pattern filter,
 * and look a type up by file or by MIME type, where the Maybe result allows no match. They also
 * list all types or only the compressible ones.
 */
using System.Collections;
using System.Collections.Generic;
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Attachments
{
    public interface IKnownFileTypeService
    {
        void Register(FileTypeInfo info);
        bool IsSupported(IFileInfo info);
        bool CanGenerateThumbnailFrom(IFileInfo info);
        string GetFilePatternFilter();
        Maybe<FileTypeInfo> GetExtensionByMimeType(string mimeType);
        IList<FileTypeInfo> GetAllFileTypes();
        IList<FileTypeInfo> GetCompressibleFileTypes();
        void Reset();

        FileTypeInfo GetFileTypeInfo(IFileInfo file);
    }
}
