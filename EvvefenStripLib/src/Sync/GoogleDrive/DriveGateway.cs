/*
 * Wraps the Google Drive v3 client for callers that work with path segments. Authorize has to run
 * first: it gets a credential through the data store, builds the DriveService that every other
 * call reaches through Service, and reports the account's e-mail. Find and CreateFolder walk the
 * segments from the root with one list query per name through Child. Existing turns a missing item
 * into FileNotFoundException for the operations that need the item.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using Google.Apis.Services;
using Google.Apis.Upload;
using Evvefen.StripLib.Settings;
using DriveFile = Google.Apis.Drive.v3.Data.File;

namespace Evvefen.StripLib.Sync.GoogleDrive
{
    /// <summary>
    /// Google Drive access by path. Drive knows items by id and parent, so every path is resolved
    /// one name at a time from the root. The token is kept in the user settings through
    /// GoogleDriveAuthenticationDataStore under the "user" key.
    /// </summary>
    public class DriveGateway
    {
        private const string ClientId = "YOUR_GOOGLE_CLIENT_ID";
        private const string ClientSecret = "YOUR_GOOGLE_CLIENT_SECRET";
        private const string ApplicationName = "Evvefen Strip";
        private const string UserKey = "user";
        /// <summary>
        /// Drive's alias for the account's root folder; Files.Get on it returns the real folder and
        /// its id.
        /// </summary>
        private const string RootId = "root";
        /// <summary>
        /// Drive marks folders only by this MIME type, and IsFolder and CreateFolder both rely on
        /// it.
        /// </summary>
        private const string FolderMimeType = "application/vnd.google-apps.folder";

        private readonly RemoteServiceAccountHandler accountHandler;
        private readonly GoogleDriveAuthenticationDataStore dataStore;
        private DriveService service;

        public DriveGateway(RemoteServiceAccountHandler accountHandler, UserPreferences preferences)
        {
            this.accountHandler = accountHandler;
            this.dataStore = new GoogleDriveAuthenticationDataStore(preferences);
        }

        public string AccountName { get; private set; } = string.Empty;

        public void Authorize()
        {
            var secrets = new ClientSecrets { ClientId = ClientId, ClientSecret = ClientSecret };
            // Asks DriveAuthorizationBroker for a credential under UserKey, with the data store as
            // the place the token is kept. The DriveFile scope gives access only to files the app
            // created or opened.
            var credential = DriveAuthorizationBroker.AuthorizeAsync(secrets, new[] { DriveService.Scope.DriveFile }, UserKey, CancellationToken.None, dataStore)
                .GetAwaiter().GetResult();
            service = new DriveService(new BaseClientService.Initializer { HttpClientInitializer = credential, ApplicationName = ApplicationName });

            var about = service.About.Get();
            // Requests only the e-mail address, the single field read below.
            about.Fields = "user(emailAddress)";
            AccountName = about.Execute().User.EmailAddress;
            accountHandler?.Invoke(AccountName);
        }

        /// <summary>
        /// Null when any name along the path is missing.
        /// </summary>
        public DriveFile Find(string[] segments)
        {
            // The walk starts from the root's real id. An empty segment list returns the root
            // itself.
            var item = Service.Files.Get(RootId).Execute();
            foreach (var name in segments)
            {
                // Each name costs one list request, so a path of n parts takes n+1 calls.
                item = Child(item.Id, name);
                if (item == null)
                {
                    return null;
                }
            }
            return item;
        }

        public bool IsFolder(DriveFile item) => item.MimeType == FolderMimeType;

        /// <summary>
        /// Creates the folders of the path that do not exist yet and returns the last one.
        /// </summary>
        public DriveFile CreateFolder(string[] segments)
        {
            var folder = Service.Files.Get(RootId).Execute();
            foreach (var name in segments)
            {
                // An existing child of that name is reused, and only a missing one is created as a
                // folder under the current one. Example: for Apps/Strip with Apps already present,
                // only Strip is created.
                folder = Child(folder.Id, name) ?? Service.Files.Create(new DriveFile
                {
                    Name = name,
                    MimeType = FolderMimeType,
                    Parents = new[] { folder.Id }
                }).Execute();
            }
            return folder;
        }

        public DateTimeOffset GetModifiedTime(string[] segments)
        {
            // Throws when Drive returns no modification time instead of returning a default.
            return Existing(segments).ModifiedTimeDateTimeOffset ?? throw new InvalidDataException($"No modification time for {string.Join("/", segments)}");
        }

        public void Download(string[] segments, Stream destination, ReportNetworkTransferProgress progressReporter)
        {
            // DownloadWithStatus does not throw on failure. The error comes back on the progress
            // object and is rethrown below.
            var progress = Service.Files.Get(Existing(segments).Id).DownloadWithStatus(destination);
            if (progress.Exception != null)
            {
                throw progress.Exception;
            }
            // Reports once, with the total bytes, after the download ends.
            progressReporter?.Invoke(progress.BytesDownloaded);
        }

        /// <summary>
        /// Replaces the content of a file of the same name in the folder, or adds the file.
        /// </summary>
        public void Upload(string localFilepath, string[] directorySegments, ReportNetworkTransferProgress progressReporter)
        {
            // Also creates any missing folders of the target directory.
            var folder = CreateFolder(directorySegments);
            var name = Path.GetFileName(localFilepath);
            // A same-named file in that folder decides between replacing content and creating a
            // new item.
            var existing = Child(folder.Id, name);

            using (var stream = File.OpenRead(localFilepath))
            {
                // Update with empty metadata changes only the content, so the existing item keeps
                // its id, name and parents.
                var progress = existing != null
                    ? Service.Files.Update(new DriveFile(), existing.Id, stream, "application/octet-stream").Upload()
                    : Service.Files.Create(new DriveFile { Name = name, Parents = new[] { folder.Id } }, stream, "application/octet-stream").Upload();
                // Upload returns a progress object rather than throwing. Anything short of
                // Completed becomes an exception, and an IOException is used when Drive gave no
                // exception.
                if (progress.Status != UploadStatus.Completed)
                {
                    throw progress.Exception ?? new IOException($"Upload of {name} did not complete");
                }
                progressReporter?.Invoke(progress.BytesSent);
            }
        }

        public void Delete(string[] segments)
        {
            Service.Files.Delete(Existing(segments).Id).Execute();
        }

        private DriveFile Existing(string[] segments)
        {
            return Find(segments) ?? throw new FileNotFoundException($"{string.Join("/", segments)} not found on Google Drive");
        }

        private DriveFile Child(string parentId, string name)
        {
            var request = Service.Files.List();
            // Backslashes are escaped before quotes, so the escape added for a quote is not
            // doubled: O'Brien becomes O\'Brien in the query. Items in the trash are left out.
            request.Q = $"name = '{name.Replace("\\", "\\\\").Replace("'", "\\'")}' and '{parentId}' in parents and trashed = false";
            request.Spaces = "drive";
            // Asks only for the fields the callers read: id for the walk, mimeType for IsFolder
            // and modifiedTime for GetModifiedTime.
            request.Fields = "files(id, name, mimeType, parents, size, modifiedTime)";
            // Only the first item of the first result page is used, so when a folder holds several
            // items with the same name, one of them is picked.
            return request.Execute().Files.FirstOrDefault();
        }

        /// <summary>
        /// Every call goes through here, so anything before Authorize fails with
        /// InvalidOperationException.
        /// </summary>
        private DriveService Service => service ?? throw new InvalidOperationException("Not signed in to Google Drive");
    }
}
