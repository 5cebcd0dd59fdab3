using System.Collections.Generic;
using System.Linq;

namespace Evvefen.StripLib.Core
{
    /// <summary>
    /// An ordered list of files, for example the changeset files to download in turn.
    /// </summary>
    public class FileSet : List<IFileItem>
    {
        public string[] GetFilenames()
        {
            return this.Select(f => f.Filename).ToArray();
        }

        public long GetTotalFileSize()
        {
            return this.Sum(f => f.FileSize);
        }
    }
}
