// Stands in for Google.Apis.Drive.v3.DriveService, its Files and About resources and the
// Google.Apis.Drive.v3.Data models (Google.Apis.Drive.v3 package), on the local folder StandIn.Root.
// List understands the query forms the provider sends: name = '...', '<id>' in parents and
// trashed = false (the stand-in has no trash).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Google.Apis.Download;
using Google.Apis.Services;
using Google.Apis.Upload;

namespace Google.Apis.Drive.v3
{
    public class DriveService
    {
        internal const string FolderMimeType = "application/vnd.google-apps.folder";

        public DriveService(BaseClientService.Initializer initializer)
        {
            if (initializer?.HttpClientInitializer == null)
            {
                throw new ArgumentException("The Drive service needs a credential", nameof(initializer));
            }

            Files = new FilesResource();
            About = new AboutResource();
        }

        public FilesResource Files { get; }

        public AboutResource About { get; }

        public static class Scope
        {
            /// <summary>
            /// Files the app created or opened.
            /// </summary>
            public const string DriveFile = "https://www.googleapis.com/auth/drive.file";
        }

        internal static GoogleApiException NotFound(string fileId) =>
            new GoogleApiException("drive", $"File not found: {fileId}.") { HttpStatusCode = HttpStatusCode.NotFound };

        internal static Data.File Describe(string id)
        {
            var local = StandIn.Local(id);
            if (id == StandIn.RootId)
            {
                // My Drive always exists.
                Directory.CreateDirectory(local);
            }

            var slash = id.LastIndexOf('/');
            var parent = id == StandIn.RootId ? null : slash < 0 ? StandIn.RootId : id.Substring(0, slash);
            var isFolder = Directory.Exists(local);
            if (!isFolder && !System.IO.File.Exists(local))
            {
                throw NotFound(id);
            }

            return new Data.File
            {
                Id = id,
                Name = Path.GetFileName(local),
                MimeType = isFolder ? FolderMimeType : "application/octet-stream",
                Parents = parent == null ? new List<string>() : new List<string> { parent },
                Size = isFolder ? (long?)null : new FileInfo(local).Length,
                ModifiedTimeDateTimeOffset = isFolder ? Directory.GetLastWriteTimeUtc(local) : System.IO.File.GetLastWriteTimeUtc(local)
            };
        }
    }

    public class FilesResource
    {
        internal FilesResource()
        {
        }

        public ListRequest List() => new ListRequest();

        /// <summary>
        /// Creates metadata only; used for folders.
        /// </summary>
        public CreateRequest Create(Data.File body) => new CreateRequest(body);

        public CreateMediaUpload Create(Data.File body, Stream stream, string contentType) => new CreateMediaUpload(body, stream);

        public UpdateMediaUpload Update(Data.File body, string fileId, Stream stream, string contentType) => new UpdateMediaUpload(fileId, stream);

        public GetRequest Get(string fileId) => new GetRequest(fileId);

        public DeleteRequest Delete(string fileId) => new DeleteRequest(fileId);

        public class ListRequest
        {
            private static readonly Regex NameClause = new Regex(@"name\s*=\s*'((?:[^'\\]|\\.)*)'");
            private static readonly Regex ParentClause = new Regex(@"'((?:[^'\\]|\\.)*)'\s+in\s+parents");

            public string Q { get; set; }
            public string Spaces { get; set; }
            public string Fields { get; set; }

            public Data.FileList Execute()
            {
                var query = Q ?? string.Empty;
                var parent = ParentClause.Match(query);
                var parentId = parent.Success ? Unescape(parent.Groups[1].Value) : StandIn.RootId;
                var directory = StandIn.Local(parentId);
                if (!Directory.Exists(directory))
                {
                    throw DriveService.NotFound(parentId);
                }

                IEnumerable<Data.File> files = Directory.EnumerateFileSystemEntries(directory)
                    .Select(entry => DriveService.Describe(StandIn.ChildId(parentId, Path.GetFileName(entry))));

                var name = NameClause.Match(query);
                if (name.Success)
                {
                    files = files.Where(f => f.Name == Unescape(name.Groups[1].Value));
                }

                return new Data.FileList { Files = files.ToList() };
            }

            private static string Unescape(string value) => Regex.Replace(value, @"\\(.)", "$1");
        }

        public class CreateRequest
        {
            private readonly Data.File body;

            internal CreateRequest(Data.File body) => this.body = body;

            public Data.File Execute()
            {
                var id = NewChild(body);
                Directory.CreateDirectory(StandIn.Local(id));
                return DriveService.Describe(id);
            }
        }

        /// <summary>
        /// Id of a new item named body.Name under its first parent; the stand-in keeps one item
        /// per name in a folder.
        /// </summary>
        internal static string NewChild(Data.File body)
        {
            var parentId = body.Parents?.FirstOrDefault() ?? StandIn.RootId;
            if (!Directory.Exists(StandIn.Local(parentId)))
            {
                throw DriveService.NotFound(parentId);
            }

            var id = StandIn.ChildId(parentId, body.Name);
            var local = StandIn.Local(id);
            if (Directory.Exists(local) || System.IO.File.Exists(local))
            {
                throw new GoogleApiException("drive", $"An item named {body.Name} already exists.") { HttpStatusCode = HttpStatusCode.Conflict };
            }

            return id;
        }

        public abstract class MediaUpload
        {
            private readonly Stream stream;

            protected MediaUpload(Stream stream) => this.stream = stream;

            protected abstract string TargetId();

            /// <summary>
            /// Failures are returned in the progress, as the real uploader does.
            /// </summary>
            public IUploadProgress Upload()
            {
                try
                {
                    var id = TargetId();
                    using (var file = new FileStream(StandIn.Local(id), FileMode.Create, FileAccess.Write))
                    {
                        stream.CopyTo(file);
                    }

                    return new Progress(UploadStatus.Completed, DriveService.Describe(id).Size ?? 0, null);
                }
                catch (Exception e)
                {
                    return new Progress(UploadStatus.Failed, 0, e);
                }
            }

            private sealed class Progress : IUploadProgress
            {
                public Progress(UploadStatus status, long bytesSent, Exception exception)
                {
                    Status = status;
                    BytesSent = bytesSent;
                    Exception = exception;
                }

                public UploadStatus Status { get; }
                public long BytesSent { get; }
                public Exception Exception { get; }
            }
        }

        public class CreateMediaUpload : MediaUpload
        {
            private readonly Data.File body;

            internal CreateMediaUpload(Data.File body, Stream stream) : base(stream) => this.body = body;

            protected override string TargetId() => NewChild(body);
        }

        public class UpdateMediaUpload : MediaUpload
        {
            private readonly string fileId;

            internal UpdateMediaUpload(string fileId, Stream stream) : base(stream) => this.fileId = fileId;

            protected override string TargetId() => DriveService.Describe(fileId).MimeType == DriveService.FolderMimeType ? throw DriveService.NotFound(fileId) : fileId;
        }

        public class GetRequest
        {
            private readonly string fileId;

            internal GetRequest(string fileId) => this.fileId = fileId;

            public Data.File Execute() => DriveService.Describe(fileId);

            public IDownloadProgress DownloadWithStatus(Stream stream)
            {
                try
                {
                    if (Execute().MimeType == DriveService.FolderMimeType)
                    {
                        throw new GoogleApiException("drive", "Only files with binary content can be downloaded.") { HttpStatusCode = HttpStatusCode.Forbidden };
                    }

                    using (var file = new FileStream(StandIn.Local(fileId), FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        file.CopyTo(stream);
                        return new Progress(DownloadStatus.Completed, file.Length, null);
                    }
                }
                catch (Exception e)
                {
                    return new Progress(DownloadStatus.Failed, 0, e);
                }
            }

            private sealed class Progress : IDownloadProgress
            {
                public Progress(DownloadStatus status, long bytesDownloaded, Exception exception)
                {
                    Status = status;
                    BytesDownloaded = bytesDownloaded;
                    Exception = exception;
                }

                public DownloadStatus Status { get; }
                public long BytesDownloaded { get; }
                public Exception Exception { get; }
            }
        }

        public class DeleteRequest
        {
            private readonly string fileId;

            internal DeleteRequest(string fileId) => this.fileId = fileId;

            /// <summary>
            /// A folder goes with everything in it.
            /// </summary>
            public string Execute()
            {
                var local = StandIn.Local(fileId);
                if (fileId == StandIn.RootId)
                {
                    throw new GoogleApiException("drive", "The root folder cannot be deleted.") { HttpStatusCode = HttpStatusCode.Forbidden };
                }

                if (DriveService.Describe(fileId).MimeType != DriveService.FolderMimeType)
                {
                    System.IO.File.Delete(local);
                }
                else
                {
                    Directory.Delete(local, true);
                }

                return string.Empty;
            }
        }
    }

    public class AboutResource
    {
        internal AboutResource()
        {
        }

        public GetRequest Get() => new GetRequest();

        public class GetRequest
        {
            public string Fields { get; set; }

            public Data.About Execute() => new Data.About { User = new Data.User { EmailAddress = StandIn.AccountEmail } };
        }
    }
}

namespace Google.Apis.Drive.v3.Data
{
    public class File
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string MimeType { get; set; }
        public IList<string> Parents { get; set; }
        public long? Size { get; set; }
        public DateTimeOffset? ModifiedTimeDateTimeOffset { get; set; }
    }

    public class FileList
    {
        public IList<File> Files { get; set; }
    }

    public class About
    {
        public User User { get; set; }
    }

    public class User
    {
        public string EmailAddress { get; set; }
    }
}
