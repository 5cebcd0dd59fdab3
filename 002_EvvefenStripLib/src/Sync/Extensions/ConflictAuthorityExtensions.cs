namespace Evvefen.StripLib.Sync.Extensions
{
    public static class ConflictAuthorityExtensions
    {
        /// <summary>
        /// The conflict argument of the session extension's session_apply(alias, conflict): the
        /// answer SQLite's changeset conflict handler gives. Local keeps the local row
        /// (SQLITE_CHANGESET_OMIT, 0); Remote takes the incoming change (SQLITE_CHANGESET_REPLACE, 1).
        /// </summary>
        public static string GetSessionExtensionValue(this ConflictAuthority authority)
        {
            return authority == ConflictAuthority.Remote ? "1" : "0";
        }
    }
}
