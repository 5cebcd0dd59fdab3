namespace Evvefen.Strip.Windows
{
    /// <summary>
    /// Order and source of the entry list: by name, last accessed, last updated, the favourites,
    /// the history, or search results. None before a list is chosen, Unknown for a stored value
    /// that is no longer recognised.
    /// </summary>
    public enum EntrySortType
    {
        None,
        Unknown,
        Name,
        Accessed,
        Updated,
        Favorite,
        History,
        Search
    }
}
