namespace Evvefen.StripLib.Sync.Extensions
{
    public static class ConflictAuthorityExtensions
    {
        /// <summary>
        /// The conflict argument of the session extension's session_apply(alias, conflict): the
        /// answer SQLite's changeset conflict handler gives. An authority is only passed when a
        /// merge applies this machine's converted data (merge.db) onto the data restored from the
        /// remote, so Local ("This machine") takes the incoming change (SQLITE_CHANGESET_REPLACE, 1)
        /// and Remote keeps the row already there (SQLITE_CHANGESET_OMIT, 0).
        /// </summary>
        public static string GetSessionExtensionValue(this ConflictAuthority authority)
        {
            return authority == ConflictAuthority.Local ? "1" : "0";
        }
    }
}
