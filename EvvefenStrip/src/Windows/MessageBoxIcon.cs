namespace Evvefen.Strip.Windows
{
    /// <summary>
    /// The symbol a MessageBoxDialog shows beside its message.
    /// </summary>
    public enum MessageBoxIcon
    {
        Information,
        Question,
        Error
    }
}
