/*
 * Implements the sync provider contract over a directory reached through the application's
 * IFileSystem, so a remote is a folder tree under rootDirectoryPath. Each operation resolves its
 * path against that root with Combine, makes one file-system call, logs it at Info and wraps the
 * outcome in an Either, turning any exception into an Error that carries the exception message.
 * ErrorOccurred is the exception to this pattern: it logs and then throws. Download and upload are
 * plain file copies between the root and a local directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NLog;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Core.Extensions;

namespace Evvefen.StripLib.Sync {
    public class FileSessionSyncProvider : ISessionSyncProvider {
        static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Only the file system is taken from applicationContext; the context itself is not kept.
        /// </summary>
        public FileSessionSyncProvider(IApplicationContext applicationContext, string rootDirectoryPath, string name, string identifierName) {
            this.rootDirectoryPath = rootDirectoryPath;
            this.identifierName = identifierName;
            this.fileSystem = applicationContext.FileSystem;
            this.Name = name;
        }

        public string Name { get; private set; }

        readonly string rootDirectoryPath;

        readonly string identifierName;
        public string IdentifierName { get { return identifierName; } }

        readonly IFileSystem fileSystem;

        /// <summary>
        /// Unlike the other members, which report failure through Either, this one throws
        /// ApplicationException after logging, so callers must expect it to unwind the stack.
        /// </summary>
        public void ErrorOccurred(string message) {
            logger.Error("An error occurred synchronizing with {0}:{0}", message);
            throw new ApplicationException(message);
        }

        public void PublishMessage(string message) {
        }

        /// <summary>
        /// Performs no work and always returns success.
        /// </summary>
        public Either<Error, Unit> InitializeAuthentication() {
            return Result(Unit.Default);
        }

        public Either<Error, bool> DirectoryExists(string path) {
            // Declared outside the try so the catch can log the path; it stays empty if Combine
            // itself throws.
            string fullDirectoryPath = string.Empty;

            try {
                fullDirectoryPath = Combine(rootDirectoryPath, path);
                var exists = fileSystem.DirectoryExists(fullDirectoryPath);
                Log("Directory:{0} exists:{1}", fullDirectoryPath, exists);
                return Result(exists);
            } catch(Exception e) {
                logger.Error(e, "Failed to check if directory exists:" + fullDirectoryPath);
                return new Either<Error, bool>(new Error(e.Message));
            }
        }

        public Either<Error, Unit> CreateDirectory(string path) {
            string fullDirectoryPath = string.Empty;

            try {
                fullDirectoryPath = Combine(rootDirectoryPath, path);
                fileSystem.CreateDirectory(fullDirectoryPath);
                Log("Created directory:{0}", fullDirectoryPath);
                return Result(Unit.Default);
            } catch(Exception e) {
                logger.Error(e, "Failed to create directory:{directoryPath}");
                return Error(e.Message);
            }
        }

        public Either<Error, bool> FileExists(string path) {
            string fullFilepath = string.Empty;

            try {
                fullFilepath = Combine(rootDirectoryPath, path);
                var exists = fileSystem.FileExists(fullFilepath);
                Log("File:{0} exists:{1}", fullFilepath, exists);
                return Result(exists);
            } catch(Exception e) {
                logger.Error(e, "Failed to determine if file exists:" + fullFilepath);
                return new Either<Error, bool>(new Error(e.Message));
            }
        }

        /// <summary>
        /// Wraps the single write time in a one-element list to fit the list-returning signature.
        /// </summary>
        public Either<Error, IList<DateTime>> GetLastModifiedTime(string path) {
            try {
                var combinedPath = Combine(rootDirectoryPath, path);
                var lastWriteTime = fileSystem.GetLastWriteTime(combinedPath);
                Log("File:{0} last modified:{1}", combinedPath, lastWriteTime);
                return Result<IList<DateTime>>(new List<DateTime>(new DateTime[] { lastWriteTime }));
            } catch(Exception e) {
                logger.Error(e, "Failed to get last modified time for:" + path);
                return new Either<Error, IList<DateTime>>(new Error(e.Message));
            }
        }

        public Either<Error, Unit> DownloadFile(string remoteFilenamePath, string destinationDirectory, ReportNetworkTransferProgress progressReporter) {
            try {
                // Only the final segment of remoteFilenamePath is kept for the destination: for
                // remote "sub/a.db" and destination "/tmp", the source is
                // rootDirectoryPath/sub/a.db and the copy goes to "/tmp/a.db".
                var filename = new FileInfo(remoteFilenamePath);
                var sourcePath = Combine(rootDirectoryPath, remoteFilenamePath);
                var destinationPath = Combine(destinationDirectory, filename.Name);

                if (!fileSystem.FileExists(sourcePath)) {
                    logger.Info("Source path does not exist:" + sourcePath + ", exiting");
                    return Error(sourcePath + " does not exist");
                }

                // When source and destination resolve to the same full path, success is returned
                // without copying a file onto itself; the ordinal comparison is case-sensitive, so
                // paths that differ only in case still reach CopyFile.
                if (string.CompareOrdinal(sourcePath, destinationPath) == 0) {
                    return Result(Unit.Default);
                }

                fileSystem.CopyFile(sourcePath, destinationPath);
                Log("Downloaded file from:{0} to:{1}", sourcePath, destinationPath);
                return Result(Unit.Default);
            } catch(Exception e) {
                logger.Error(e, "Failed to download file:" + remoteFilenamePath);
                return Error(e.Message);
            }
        }

        public Either<Error, Unit> UploadFile(string localFilepath, string destinationDirectory, ReportNetworkTransferProgress progressReporter) {
            try {
                var filename = new FileInfo(localFilepath).Name;
                // Unlike DownloadFile, the destination here lies under the root: uploading
                // /tmp/a.db to "sub" writes rootDirectoryPath/sub/a.db.
                var copyToFilepath = Combine(rootDirectoryPath, destinationDirectory, filename);

                // The local path is checked as given, not resolved through Combine.
                if (!fileSystem.FileExists(localFilepath)) {
                    return Error("File:{0} does not exist", localFilepath);
                }

                fileSystem.CopyFile(localFilepath, copyToFilepath);
                Log("Uploaded file from:{0} to:{1}", localFilepath, copyToFilepath);
                return Result(Unit.Default);
            } catch(Exception e) {
                logger.Error(e, "Failed to upload file:" + localFilepath);
                return Error(e.Message);
            }
        }

        public Either<Error, Unit> DeleteFile(string path) {
            string filepath = string.Empty;

            try {
                filepath = Combine(rootDirectoryPath, path);
                fileSystem.DeleteFile(filepath);
                Log("{0} deleted", filepath);
                return Result(Unit.Default);
            } catch(Exception e) {
                logger.Error(e, "Failed to delete file:" + filepath);
                return Error(e.Message);
            }
        }

        public Either<Error, Unit> DeleteDirectory(string path) {
            string directoryPath = string.Empty;

            try {
                directoryPath = Combine(rootDirectoryPath, path);
                fileSystem.DeleteDirectory(directoryPath);
                return Result(Unit.Default);
            } catch(Exception e) {
                logger.Error(e, "Failed to delete directory:" + directoryPath);
                return Error(e.Message);
            }
        }

        /// <summary>
        /// Path.Combine joins the parts and GetFullPath makes the result absolute and normalised:
        /// with root "/data/sync", "x/../a.db" becomes "/data/sync/a.db". If a later part is itself
        /// rooted, Path.Combine drops the earlier parts, so an absolute path argument replaces the
        /// root.
        /// </summary>
        string Combine(params string[] args) {
            return Path.GetFullPath(Path.Combine(args));
        }

        protected Either<Error, T> Result<T>(T item) {
            return new Either<Error, T>(item);
        }

        protected Either<Error, T> Error<T>(Error error, T item) {
            return new Either<Error, T>(error);
        }

        /// <summary>
        /// The message is a composite format string, so literal braces in it must be doubled or
        /// string.Format throws.
        /// </summary>
        protected Either<Error, Unit> Error(String message, params object[] args) {
            return new Either<Error, Unit>(new Error(string.Format(message, args)));
        }

        /// <summary>
        /// Formats the text with string.Format before handing it to NLog.
        /// </summary>
        protected void Log(string message, params object[] args) {
            logger.Info(string.Format(message, args));
        }
    }
}
