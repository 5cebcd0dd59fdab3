/*
 * Read-only file description covering size, names, extension, creation time and last-write time.
 */
using System;

namespace Evvefen.StripLib.Core
{
    public interface IFileInfo
    {
        long Length { get; }
        string Name { get; }
        string FullName { get; }
        DateTime CreationTime { get; }
        DateTime LastWriteTime { get; }
        string Extension { get; }
    }
}
