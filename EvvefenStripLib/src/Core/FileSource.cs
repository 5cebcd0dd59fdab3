using System;
using System.IO;

namespace Evvefen.StripLib.Core
{
    /// <summary>
    /// A file on disk given by its path. Each member forwards to System.IO.FileInfo, which reads
    /// the file's attributes on first use.
    /// </summary>
    public class FileSource : IFileInfo
    {
        private readonly FileInfo fileInfo;

        public FileSource(string path)
        {
            fileInfo = new FileInfo(path);
        }

        public long Length => fileInfo.Length;
        public string Name => fileInfo.Name;
        public string FullName => fileInfo.FullName;
        public DateTime CreationTime => fileInfo.CreationTime;
        public DateTime LastWriteTime => fileInfo.LastWriteTime;
        public string Extension => fileInfo.Extension;
    }
}
