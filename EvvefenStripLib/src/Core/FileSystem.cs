/*
 * Puts the local disk behind IFileSystem so the rest of the library reaches files and folders
 * through one object. Most members pass the call straight to System.IO and let its exceptions
 * reach the caller. CreateDirectory and the methods that return Either catch failures instead, log
 * them with the shared class logger, and give back false or an Error. GetDirectory, RenameFile,
 * GetMatchingFiles and GetAvailableFreeSpace all go through Attempt, so they share its logging and
 * error text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NLog;

namespace Evvefen.StripLib.Core
{
    /// <summary>
    /// The local disk through System.IO. Copies overwrite an existing destination, deletes of a
    /// missing file or folder do nothing, and a folder is deleted with its contents.
    /// </summary>
    public class FileSystem : IFileSystem
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public void DeleteFile(string path)
        {
            File.Delete(path);
        }

        public long GetFileSize(string path)
        {
            return new FileInfo(path).Length;
        }

        public void CreateFile(string path)
        {
            // File.Create returns an open stream. Disposing it at once releases the handle, so the
            // new empty file can be opened or deleted right away. An existing file at the path is
            // truncated to zero length.
            File.Create(path).Dispose();
        }

        public void CopyFile(string source, string destination)
        {
            File.Copy(source, destination, true);
        }

        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        /// <summary>
        /// Creates missing parent folders too. A failure is logged and returns false.
        /// </summary>
        public bool CreateDirectory(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                return true;
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to create directory:" + path);
                return false;
            }
        }

        public void DeleteDirectory(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }

        public byte[] ReadAllBytes(string path)
        {
            return File.ReadAllBytes(path);
        }

        public void WriteAllBytes(string path, byte[] data)
        {
            File.WriteAllBytes(path, data);
        }

        public DateTime GetLastWriteTime(string path)
        {
            // For a missing path this returns a fixed placeholder time instead of throwing.
            return File.GetLastWriteTime(path);
        }

        public string[] GetFiles(string path, string searchPattern)
        {
            return Directory.GetFiles(path, searchPattern);
        }

        /// <summary>
        /// The folder that holds the given file.
        /// </summary>
        public Either<Error, DirectoryInfo> GetDirectory(string path)
        {
            // FileInfo.Directory is null for a root path such as "C:\", which arrives as a
            // successful Either holding null.
            return Attempt(() => new FileInfo(path).Directory);
        }

        public Either<Error, Unit> RenameFile(string source, string destination)
        {
            return Attempt(() =>
            {
                File.Move(source, destination);
                // File.Move has no result, so Unit.Default fills the value side and success is
                // read from HasValue.
                return Unit.Default;
            });
        }

        public Either<Error, IList<string>> GetMatchingFiles(string path, string pattern)
        {
            return Attempt<IList<string>>(() => Directory.GetFiles(path, pattern));
        }

        /// <summary>
        /// Measures the drive of the user's application data folder, where the sync folders live.
        /// </summary>
        public Either<Error, long> GetAvailableFreeSpace()
        {
            return Attempt(() =>
            {
                var folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))).AvailableFreeSpace;
            });
        }

        public string GetTempFileName()
        {
            // The returned path already exists as an empty file, and the caller is left to delete
            // it.
            return Path.GetTempFileName();
        }

        public FileStream Open(string path, FileMode mode)
        {
            // The caller owns the returned stream and must dispose it.
            return File.Open(path, mode);
        }

        private static Either<Error, T> Attempt<T>(Func<T> action)
        {
            try
            {
                // action runs inside the try, so any exception it throws becomes the error side.
                return new Either<Error, T>(action());
            }
            catch (Exception e)
            {
                logger.Error(e, "File system operation failed");
                // Only the message is kept in the Error, so the stack trace appears in the log
                // alone.
                return new Either<Error, T>(new Error(e.Message));
            }
        }
    }
}
