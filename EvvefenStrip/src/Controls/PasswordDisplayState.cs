namespace Evvefen.Strip.Controls
{
    /// <summary>
    /// Whether a password box shows dots or the password itself.
    /// </summary>
    public enum PasswordDisplayState
    {
        Masked,
        Revealed
    }
}
