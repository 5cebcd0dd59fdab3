namespace Evvefen.Strip.Windows
{
    /// <summary>
    /// How the magnify window shows a value: as large text, as a live one-time code generated
    /// from a TOTP secret, or as a key fingerprint.
    /// </summary>
    public enum MagnifyViewType
    {
        Text,
        TotpSecret,
        Fingerprint
    }
}
