namespace Evvefen.Strip.Windows
{
    /// <summary>
    /// The window WindowDisplayState is currently showing.
    /// </summary>
    public enum ActiveDisplay
    {
        None,
        Login,
        Main,
        SecretAgent
    }

    /// <summary>
    /// What a request to show the application led to; Unhandled when the request was ignored,
    /// for example because another one was in progress.
    /// </summary>
    public enum DisplayCurrentWindowResult
    {
        DisplayNewInstallWindow,
        DisplayLoginWindow,
        DisplayMainWindow,
        Unhandled
    }

    /// <summary>
    /// What a request to show the Secret Agent window led to: the window itself, or the login
    /// window first while the application is locked.
    /// </summary>
    public enum DisplaySecretAgentWindowResult
    {
        DisplayLoginWindow,
        DisplaySecretAgent,
        Unhandled
    }
}
