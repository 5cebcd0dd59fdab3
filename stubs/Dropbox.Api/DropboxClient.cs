// Stands in for Dropbox.Api.DropboxClient (Dropbox.Api package): a client for the app folder whose
// routes work on the local folder StandIn.Root.
using System;
using Dropbox.Api.Files;
using Dropbox.Api.Users;

namespace Dropbox.Api
{
    public class DropboxClient : IDisposable
    {
        /// <summary>
        /// Refresh-token client of an app that signs in with PKCE (no app secret).
        /// </summary>
        public DropboxClient(string oauth2RefreshToken, string appKey)
        {
            if (string.IsNullOrEmpty(oauth2RefreshToken))
            {
                throw new ArgumentNullException(nameof(oauth2RefreshToken));
            }

            if (string.IsNullOrEmpty(appKey))
            {
                throw new ArgumentNullException(nameof(appKey));
            }

            Files = new FilesUserRoutes();
            Users = new UsersUserRoutes();
        }

        public FilesUserRoutes Files { get; }

        public UsersUserRoutes Users { get; }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// A route failed with an error of type T.
    /// </summary>
    public class ApiException<T> : Exception
    {
        public ApiException(T errorResponse, string message) : base(message)
        {
            ErrorResponse = errorResponse;
        }

        public T ErrorResponse { get; }
    }
}
