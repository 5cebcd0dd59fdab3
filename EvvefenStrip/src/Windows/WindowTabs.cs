namespace Evvefen.Strip.Windows
{
    /// <summary>
    /// Pages of the database information window.
    /// </summary>
    public enum InfoWindowTab
    {
        DatabaseInformation,
        CustomizeLabels
    }

    /// <summary>
    /// Pages of the preferences window.
    /// </summary>
    public enum PreferencesTab
    {
        General,
        Sync,
        SecretAgent,
        Update
    }
}
