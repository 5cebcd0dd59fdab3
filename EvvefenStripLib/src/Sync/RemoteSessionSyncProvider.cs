/*
 * Adapts a cloud storage backend to ISessionSyncProvider. Subclasses implement the protected
 * storage calls and signal failure by throwing. Each public operation runs its call through
 * Attempt, which logs the outcome and returns an Either holding either the result or an Error
 * carrying the exception message. DownloadFile writes into a local file named after the last
 * remote path segment and removes that file if the transfer throws. Segments and Copy are helpers
 * that subclasses can use to split "/" or "\" paths and to stream data while reporting progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NLog;
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Sync
{
    /// <summary>
    /// Base of the providers backed by a cloud storage API. Subclasses perform the storage calls
    /// and throw on failure; this class turns every failure into an Error result, the way
    /// FileSessionSyncProvider does. Remote paths use "/" and may start with one
    /// ("Evvefen/Shards", "/Evvefen/strip.db").
    /// </summary>
    public abstract class RemoteSessionSyncProvider : ISessionSyncProvider
    {
        /// <summary>
        /// One logger is shared by every subclass, so each message is prefixed with the provider's
        /// Name to tell them apart.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        public abstract string Name { get; }
        public abstract string IdentifierName { get; }

        protected abstract void Authenticate();
        /// <summary>
        /// DirectoryExists passes true and FileExists passes false, so one implementation serves
        /// both checks.
        /// </summary>
        protected abstract bool Exists(string path, bool folder);
        protected abstract void CreateFolder(string path);
        /// <summary>
        /// Local time, as the sync lock age is measured against the local clock.
        /// </summary>
        protected abstract DateTime LastModified(string path);
        protected abstract void Download(string path, Stream destination, ReportNetworkTransferProgress progressReporter);
        protected abstract void Upload(string localFilepath, string remoteDirectory, ReportNetworkTransferProgress progressReporter);
        /// <summary>
        /// Deletes a file, or a folder with everything in it.
        /// </summary>
        protected abstract void Delete(string path);

        /// <summary>
        /// Only logs the message; no Error result or event comes from it.
        /// </summary>
        public void ErrorOccurred(string message)
        {
            logger.Error($"An error occurred synchronizing with {Name}: {message}");
        }

        public void PublishMessage(string message)
        {
            logger.Info($"{Name}: {message}");
        }

        public Either<Error, Unit> InitializeAuthentication() => Attempt("sign in to", Name, () => { Authenticate(); return Unit.Default; });

        public Either<Error, bool> DirectoryExists(string path) => Attempt("check folder", path, () => Exists(path, true));

        public Either<Error, Unit> CreateDirectory(string path) => Attempt("create folder", path, () => { CreateFolder(path); return Unit.Default; });

        public Either<Error, bool> FileExists(string path) => Attempt("check file", path, () => Exists(path, false));

        /// <summary>
        /// The cast makes Attempt infer T as IList&lt;DateTime&gt; to match the return type; the
        /// list always holds exactly one time.
        /// </summary>
        public Either<Error, IList<DateTime>> GetLastModifiedTime(string path) =>
            Attempt("read modification time of", path, () => (IList<DateTime>)new List<DateTime> { LastModified(path) });

        /// <summary>
        /// The file keeps its remote name inside destinationDirectory; a partial download is removed.
        /// </summary>
        public Either<Error, Unit> DownloadFile(string remoteFilename, string destinationDirectory, ReportNetworkTransferProgress progressReporter = null)
        {
            return Attempt("download", remoteFilename, () =>
            {
                // "/Evvefen/strip.db" gives ["Evvefen", "strip.db"], so the local file is
                // destinationDirectory\strip.db. An empty path gives no segments, the index
                // throws, and Attempt turns that into an Error.
                var segments = Segments(remoteFilename);
                var destinationPath = Path.Combine(destinationDirectory, segments[segments.Length - 1]);
                try
                {
                    // FileMode.Create overwrites an existing local file of the same name.
                    using (var destination = new FileStream(destinationPath, FileMode.Create, FileAccess.Write))
                    {
                        Download(remoteFilename, destination, progressReporter);
                    }
                }
                catch
                {
                    // The catch lies outside the using block, so the stream is already closed when
                    // the file is deleted. If the FileStream constructor itself threw, File.Delete
                    // finds no file and does nothing.
                    File.Delete(destinationPath);
                    // Rethrowing lets Attempt log the failure and build the Error.
                    throw;
                }
                return Unit.Default;
            });
        }

        public Either<Error, Unit> UploadFile(string localFilepath, string destinationDirectory, ReportNetworkTransferProgress progressReporter = null)
        {
            return Attempt("upload", localFilepath, () =>
            {
                // Checked here so a missing local file yields a clear FileNotFoundException
                // message before any storage call is made.
                if (!File.Exists(localFilepath))
                {
                    throw new FileNotFoundException($"File:{localFilepath} does not exist", localFilepath);
                }
                Upload(localFilepath, destinationDirectory, progressReporter);
                return Unit.Default;
            });
        }

        public Either<Error, Unit> DeleteFile(string path) => Attempt("delete file", path, () => { Delete(path); return Unit.Default; });

        /// <summary>
        /// Uses the same Delete as DeleteFile, which removes a folder together with its contents.
        /// </summary>
        public Either<Error, Unit> DeleteDirectory(string path) => Attempt("delete folder", path, () => { Delete(path); return Unit.Default; });

        protected static string[] Segments(string path)
        {
            // A null path is treated as empty. Both separators split, and empty pieces are
            // dropped: "/Evvefen/Shards/" gives ["Evvefen", "Shards"].
            return (path ?? string.Empty).Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Copies in blocks and reports the running byte count after each one.
        /// </summary>
        protected static void Copy(Stream source, Stream destination, ReportNetworkTransferProgress progressReporter)
        {
            var buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                destination.Write(buffer, 0, read);
                total += read;
                // The reporter gets the running total, not the block size: blocks of 81920 and 100
                // bytes report 81920, then 82020. A null reporter is skipped.
                progressReporter?.Invoke(total);
            }
        }

        /// <summary>
        /// action and path serve only to build the log messages.
        /// </summary>
        private Either<Error, T> Attempt<T>(string action, string path, Func<T> operation)
        {
            try
            {
                var result = operation();
                logger.Info($"{Name}: {action} {path} done");
                return new Either<Error, T>(result);
            }
            catch (Exception e)
            {
                // An AggregateException is unwrapped with GetBaseException, so the Error message
                // names the underlying failure rather than the wrapper.
                var inner = e is AggregateException aggregate ? aggregate.GetBaseException() : e;
                logger.Error(inner, $"{Name}: failed to {action} {path}");
                // The caller gets only the message text; the full exception goes to the log.
                return new Either<Error, T>(new Error(inner.Message));
            }
        }
    }
}
