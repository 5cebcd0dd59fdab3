using System;
using System.Windows.Input;

namespace Evvefen.StripLib.Services
{
    /// <summary>
    /// <para>
    ///     Checks for and executes updates.
    /// </para>
    /// <para>
    ///     The interface provides a standard interface to check
    ///     for application updates in a uniform way. 
    /// </para>
    /// </summary>
    public interface IUpdateClient
    {
        /// <summary>
        /// Checks for an update based on the update feed defined for the application.
        /// </summary>
        void CheckForUpdates();

        /// <summary>
        /// <para>
        ///     Checks for an update based on the update feed defined
        ///     for the application. 
        /// </para>
        /// <para>
        ///     Returning true from the result callback indicates an update
        ///     is available. 
        /// </para>
        /// </summary>
        /// <param name="resultCallback">
        ///     Callback invoked to indicate the result of the feed check
        /// </param>
        void CheckForUpdates(Action<bool> resultCallback);

        /// <summary>
        /// <para>
        ///     Checks for an update update based on the supplied URL.
        /// </para>
        /// <para>
        ///     Returning true from the result callback indicates an update
        ///     is available. 
        /// </para>
        /// </summary>
        /// <param name="url">The url to check for updates</param>
        /// <param name="resultCallback">
        ///     Callback invoked to indicate the result of the feed check
        /// </param>
        void CheckForUpdates(string url, Action<bool> resultCallback);
        
        /// <summary>
        /// Fetches the manifest associated with the path provided by the url param.
        /// </summary>
        /// <param name="url">The url to fetch the manifest for</param>
        ReleaseManifest GetManifestForUrl(string url);

        /// <summary>
        /// Raised when the currently running version is outdated.
        /// </summary>
        event Action<IUpdateClient> UpdateAvailable;
        /// <summary>
        /// Raised to indicate the download and upgrade process is
        /// beginning.
        /// </summary>
        event EventHandler UpdateBegin;
        /// <summary>
        /// Raised after the new installer has been fetched and started.
        /// </summary>
        event EventHandler UpdateComplete;
        /// <summary>
        /// Raised when there is an error raised while trying to update.
        /// </summary>
        event EventHandler UpdateError;

        /// <summary>
        /// Raised when the application wants to indicate progress of the
        /// update download to external consumers. 
        /// </summary>
        event Action<int> ProgressUpdate;

        /// <summary>
        /// The release manifest underlying the update.
        /// </summary>
        ReleaseManifest Manifest { get; }

        /// <summary>
        /// A command representing the user's cancellation of the 
        /// download.
        /// </summary>
        ICommand CancelCommand { get; }
    }
}
