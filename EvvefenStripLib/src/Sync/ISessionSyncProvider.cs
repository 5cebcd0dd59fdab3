/*
 * Abstracts a remote storage backend for session sync: a display name and identifier name, error
 * and message publishing, authentication setup, and directory and file operations.
 */
using System;
using System.Collections.Generic;
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Sync
{
    public interface ISessionSyncProvider
    {
        string Name { get; }
        string IdentifierName { get; }

        void ErrorOccurred(string message);
        void PublishMessage(string message);

        /// <summary>
        /// Every operation from here down returns Either, holding an Error or a result; Unit stands
        /// for success with no value.
        /// </summary>
        Either<Error, Unit> InitializeAuthentication();

        Either<Error, bool> DirectoryExists(string path);
        Either<Error, Unit> CreateDirectory(string path);
        Either<Error, bool> FileExists(string path);
        Either<Error, IList<DateTime>> GetLastModifiedTime(string path);
        Either<Error, Unit> DownloadFile(string remoteFilename, string destinationDirectory, ReportNetworkTransferProgress progressReporter = null);
        Either<Error, Unit> UploadFile(string localFilepath, string destinationDirectory, ReportNetworkTransferProgress progressReporter = null);
        Either<Error, Unit> DeleteFile(string path);
        Either<Error, Unit> DeleteDirectory(string path);
    }
}
