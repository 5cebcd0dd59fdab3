namespace Evvefen.StripLib.Sync.CodebookCloud
{
    /// <summary>
    /// What a signed-in user still has to do: nothing, register the account, or create and
    /// register the account's messaging (sharing) key, which the server does not have yet.
    /// </summary>
    public enum TokenAuthenticationUserRequiredOperation
    {
        None,
        AccountRegistration,
        MessagingKeyRegistration
    }
}
