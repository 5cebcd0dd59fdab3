/*
 * File-system abstraction for creating, deleting, copying, reading, writing and listing files and
 * directories. RenameFile, GetDirectory, GetMatchingFiles and GetAvailableFreeSpace wrap their
 * results in Either, so a failure comes back as an Error value rather than a result. RenameFile
 * yields Unit on success because it has nothing else to return.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Evvefen.StripLib.Core
{
    public interface IFileSystem
    {
        void DeleteFile(string path);
        long GetFileSize(string path);
        void CreateFile(string path);
        void CopyFile(string source, string destination);
        bool FileExists(string path);
        bool DirectoryExists(string path);
        bool CreateDirectory(string path);
        void DeleteDirectory(string path);
        byte[] ReadAllBytes(string path);
        void WriteAllBytes(string path, byte[] data);
        DateTime GetLastWriteTime(string path);
        string[] GetFiles(string path, string searchPattern);
        Either<Error, DirectoryInfo> GetDirectory(string path);
        Either<Error, Unit> RenameFile(string source, string destination);
        Either<Error, IList<string>> GetMatchingFiles(string path, string pattern);
        Either<Error, long> GetAvailableFreeSpace();
        string GetTempFileName();
        FileStream Open(string path, FileMode mode);
    }
}
