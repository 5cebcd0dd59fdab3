namespace Evvefen.StripLib.Core
{
    /// <summary>
    /// A file known by name and size, such as a row of a remote file listing.
    /// </summary>
    public class FileItem : IFileItem
    {
        public FileItem(string filename, long fileSize)
        {
            Filename = filename;
            FileSize = fileSize;
        }

        public string Filename { get; set; }

        public long FileSize { get; set; }
    }
}
