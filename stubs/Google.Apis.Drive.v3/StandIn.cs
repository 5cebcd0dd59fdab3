// Stands in for Google's Drive servers behind the Google.Apis.Drive.v3 package: where the stand-in
// keeps the account's files and which account signs in. Not part of the real SDK.
using System;
using System.IO;

namespace Google.Apis.Drive.v3
{
    public static class StandIn
    {
        /// <summary>
        /// Folder that holds "My Drive". Defaults to GOOGLE_DRIVE_STANDIN_ROOT, else a folder under
        /// the temp path; tests set their own.
        /// </summary>
        public static string Root { get; set; } =
            Environment.GetEnvironmentVariable("GOOGLE_DRIVE_STANDIN_ROOT") ?? Path.Combine(Path.GetTempPath(), "google-drive-standin");

        /// <summary>
        /// E-mail address of the account the stand-in signs in. Defaults to
        /// GOOGLE_DRIVE_STANDIN_ACCOUNT, else the local user name.
        /// </summary>
        public static string AccountEmail { get; set; } =
            Environment.GetEnvironmentVariable("GOOGLE_DRIVE_STANDIN_ACCOUNT") ?? $"{Environment.UserName}@localhost";

        public const string RootId = "root";

        /// <summary>
        /// File ids are paths relative to Root with "/" separators; "root" is Root itself.
        /// </summary>
        internal static string Local(string id) =>
            id == RootId ? Root : Path.Combine(Root, id.Replace('/', Path.DirectorySeparatorChar));

        internal static string ChildId(string parentId, string name) => parentId == RootId ? name : $"{parentId}/{name}";
    }
}
