// Stands in for Dropbox.Api.Files and Dropbox.Api.Stone.IDownloadResponse (Dropbox.Api package): the
// file routes the sync provider calls, on the local folder StandIn.Root.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Dropbox.Api.Files
{
    public abstract class Metadata
    {
        public bool IsFile => this is FileMetadata;
        public bool IsFolder => this is FolderMetadata;
        public FileMetadata AsFile => this as FileMetadata;
    }

    public class FileMetadata : Metadata
    {
        internal FileMetadata(FileInfo info)
        {
            ServerModified = info.LastWriteTimeUtc;
        }

        /// <summary>
        /// UTC.
        /// </summary>
        public DateTime ServerModified { get; }
    }

    public class FolderMetadata : Metadata
    {
    }

    /// <summary>
    /// Result of create_folder_v2; the provider reads nothing from it.
    /// </summary>
    public class CreateFolderResult
    {
    }

    /// <summary>
    /// Result of delete_v2; the provider reads nothing from it.
    /// </summary>
    public class DeleteResult
    {
    }

    /// <summary>
    /// Error of get_metadata; the stand-in raises it for a path that does not exist.
    /// </summary>
    public class GetMetadataError
    {
        public bool IsPath => true;
    }

    public class WriteMode
    {
        public sealed class Overwrite : WriteMode
        {
            public static readonly Overwrite Instance = new Overwrite();
        }
    }

    public interface IDownloadResponse<out T> : IDisposable
    {
        Task<Stream> GetContentAsStreamAsync();
    }

    public class FilesUserRoutes
    {
        internal FilesUserRoutes()
        {
        }

        public Task<Metadata> GetMetadataAsync(string path)
        {
            var local = StandIn.Local(path);
            if (File.Exists(local))
            {
                return Task.FromResult<Metadata>(new FileMetadata(new FileInfo(local)));
            }

            if (Directory.Exists(local))
            {
                return Task.FromResult<Metadata>(new FolderMetadata());
            }

            throw new ApiException<GetMetadataError>(new GetMetadataError(), $"path/not_found/ {path}");
        }

        /// <summary>
        /// Parent folders are created as needed; an existing path is a conflict.
        /// </summary>
        public Task<CreateFolderResult> CreateFolderV2Async(string path)
        {
            var local = StandIn.Local(path);
            if (File.Exists(local) || Directory.Exists(local))
            {
                throw new ApiException<string>("path/conflict", $"path/conflict/folder {path}");
            }

            Directory.CreateDirectory(local);
            return Task.FromResult(new CreateFolderResult());
        }

        /// <summary>
        /// The parent folder is created as needed. Without overwrite an existing file is a conflict.
        /// </summary>
        public async Task<FileMetadata> UploadAsync(string path, WriteMode mode = null, Stream body = null)
        {
            var local = StandIn.Local(path);
            if (Directory.Exists(local) || (File.Exists(local) && mode is not WriteMode.Overwrite))
            {
                throw new ApiException<string>("path/conflict", $"path/conflict/file {path}");
            }

            Directory.CreateDirectory(Path.GetDirectoryName(local));
            using (var file = new FileStream(local, FileMode.Create, FileAccess.Write))
            {
                if (body != null)
                {
                    await body.CopyToAsync(file);
                }
            }

            return new FileMetadata(new FileInfo(local));
        }

        public Task<IDownloadResponse<FileMetadata>> DownloadAsync(string path)
        {
            var local = StandIn.Local(path);
            if (!File.Exists(local))
            {
                throw new ApiException<string>("path/not_found", $"path/not_found/ {path}");
            }

            return Task.FromResult<IDownloadResponse<FileMetadata>>(new DownloadResponse(local));
        }

        /// <summary>
        /// A folder is deleted with everything in it.
        /// </summary>
        public Task<DeleteResult> DeleteV2Async(string path)
        {
            var local = StandIn.Local(path);
            Metadata metadata = GetMetadataAsync(path).Result;
            if (metadata.IsFolder)
            {
                Directory.Delete(local, true);
            }
            else
            {
                File.Delete(local);
            }

            return Task.FromResult(new DeleteResult());
        }

        private sealed class DownloadResponse : IDownloadResponse<FileMetadata>
        {
            private readonly string local;
            private Stream content;

            public DownloadResponse(string local)
            {
                this.local = local;
            }

            public Task<Stream> GetContentAsStreamAsync()
            {
                content = new FileStream(local, FileMode.Open, FileAccess.Read, FileShare.Read);
                return Task.FromResult(content);
            }

            public void Dispose() => content?.Dispose();
        }
    }
}
