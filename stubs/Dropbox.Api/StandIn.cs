// Stands in for the Dropbox servers behind the Dropbox.Api package: where the stand-in keeps the
// account's files and which account signs in. Not part of the real SDK.
using System;
using System.IO;

namespace Dropbox.Api
{
    public static class StandIn
    {
        /// <summary>
        /// Folder that holds the app folder's files. Defaults to DROPBOX_STANDIN_ROOT, else a
        /// folder under the temp path; tests set their own.
        /// </summary>
        public static string Root { get; set; } =
            Environment.GetEnvironmentVariable("DROPBOX_STANDIN_ROOT") ?? Path.Combine(Path.GetTempPath(), "dropbox-standin");

        /// <summary>
        /// E-mail address of the account the stand-in signs in. Defaults to DROPBOX_STANDIN_ACCOUNT,
        /// else the local user name.
        /// </summary>
        public static string AccountEmail { get; set; } =
            Environment.GetEnvironmentVariable("DROPBOX_STANDIN_ACCOUNT") ?? $"{Environment.UserName}@localhost";

        /// <summary>
        /// Maps a Dropbox path ("/Evvefen/Shards/sync.lock", "" for the root) into Root.
        /// </summary>
        internal static string Local(string path)
        {
            var relative = (path ?? string.Empty).Trim('/').Replace('/', Path.DirectorySeparatorChar);
            return relative.Length == 0 ? Root : Path.Combine(Root, relative);
        }
    }
}
