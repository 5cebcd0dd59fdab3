/*
 * Adapts the Dropbox API to the base provider's path operations, waiting on each call
 * synchronously. Authenticate has to run first. It reuses the stored tokens or runs a PKCE
 * sign-in, then builds the one DropboxClient that every other operation reaches through Client,
 * and records the account's e-mail. Remote paths are rebuilt as rooted Dropbox paths from the
 * parts Segments returns.
 */
using System;
using System.IO;
using Dropbox.Api;
using Dropbox.Api.Files;
using Evvefen.StripLib.Properties;
using Evvefen.StripLib.Sync.Cloud;
using Evvefen.StripLib.Sync.CodebookCloud;

namespace Evvefen.StripLib.Sync.Dropbox
{
    /// <summary>
    /// Remote store in the app's Dropbox folder. Without stored tokens, signing in goes through the
    /// browser: the code arrives on the local redirect listener and is exchanged for tokens, which
    /// are handed to tokenHandler for saving. The account's e-mail address goes to accountHandler.
    /// </summary>
    public class DropboxSessionSyncProvider : RemoteSessionSyncProvider
    {
        /// <summary>
        /// Used in the authorize URL, the code exchange and the client; all three have to name the
        /// same Dropbox app.
        /// </summary>
        private const string AppKey = "YOUR_DROPBOX_APP_KEY";

        private readonly LocalServerCodeReceiver codeReceiver;
        private readonly RemoteAuthenticationTokenHandler tokenHandler;
        private readonly RemoteServiceAccountHandler accountHandler;
        private CloudTokenAuthentication tokenAuthentication;
        private DropboxClient client;
        /// <summary>
        /// Empty until Authenticate succeeds, so IdentifierName reads empty before sign-in.
        /// </summary>
        private string account = string.Empty;

        public DropboxSessionSyncProvider(LocalServerCodeReceiver codeReceiver, CloudTokenAuthentication tokenAuthentication, RemoteAuthenticationTokenHandler tokenHandler, RemoteServiceAccountHandler accountHandler)
        {
            // Only the code receiver is required. The token and account handlers may be null and
            // are then skipped, and null stored tokens force the browser sign-in.
            this.codeReceiver = codeReceiver ?? throw new ArgumentNullException(nameof(codeReceiver));
            this.tokenAuthentication = tokenAuthentication;
            this.tokenHandler = tokenHandler;
            this.accountHandler = accountHandler;
        }

        public override string Name => Resources.Dropbox;

        public override string IdentifierName => account;

        protected override void Authenticate()
        {
            // Stored tokens that are missing or not Available send the user through the browser;
            // otherwise they are reused without any prompt.
            if (tokenAuthentication == null || !tokenAuthentication.Available())
            {
                // The app has no secret, so the code is bound to this flow's PKCE verifier.
                var flow = new PKCEOAuthFlow();
                // The state is a fresh GUID written as 32 hex digits. Offline access asks Dropbox
                // for a refresh token as well as the access token.
                var authorizeUri = flow.GetAuthorizeUri(OAuthResponseType.Code, AppKey, codeReceiver.RedirectUrl,
                    Guid.NewGuid().ToString("N"), tokenAccessType: TokenAccessType.Offline);
                // Blocks until the redirect reaches the local listener; an empty code means the
                // sign-in was not finished.
                var code = codeReceiver.Authenticate(authorizeUri.ToString());
                if (string.IsNullOrEmpty(code))
                {
                    throw new UnauthorizedAccessException("Dropbox sign-in was not completed");
                }

                // The exchange uses the same redirect URL as the authorize request, as the code
                // flow requires.
                var response = flow.ProcessCodeFlowAsync(code, AppKey, codeReceiver.RedirectUrl).GetAwaiter().GetResult();
                tokenAuthentication = new CloudTokenAuthentication { AccessToken = response.AccessToken, RefreshToken = response.RefreshToken };
                // The new tokens reach the handler before the client is built, so they are saved
                // even if the account lookup below fails.
                tokenHandler?.Invoke(tokenAuthentication);
            }

            // A repeated Authenticate disposes the previous client instead of leaving it open.
            client?.Dispose();
            // Built from the refresh token and app key, so the client obtains access tokens itself
            // and the stored access token is not used here.
            client = new DropboxClient(tokenAuthentication.RefreshToken, AppKey);
            account = client.Users.GetCurrentAccountAsync().GetAwaiter().GetResult().Email;
            accountHandler?.Invoke(account);
        }

        protected override bool Exists(string path, bool folder)
        {
            try
            {
                // The metadata tells a file from a folder, so asking for a folder where a file
                // sits answers false.
                var metadata = Client.Files.GetMetadataAsync(DropboxPath(path)).GetAwaiter().GetResult();
                return folder ? metadata.IsFolder : metadata.IsFile;
            }
            catch (ApiException<GetMetadataError> e) when (e.ErrorResponse.IsPath)
            {
                // A path error, such as nothing being at that path, means absent; any other API
                // error still propagates.
                return false;
            }
        }

        protected override void CreateFolder(string path)
        {
            Client.Files.CreateFolderV2Async(DropboxPath(path)).GetAwaiter().GetResult();
        }

        protected override DateTime LastModified(string path)
        {
            var modified = Client.Files.GetMetadataAsync(DropboxPath(path)).GetAwaiter().GetResult().AsFile.ServerModified;
            // ServerModified is taken as UTC and converted to local time.
            return DateTime.SpecifyKind(modified, DateTimeKind.Utc).ToLocalTime();
        }

        protected override void Download(string path, Stream destination, ReportNetworkTransferProgress progressReporter)
        {
            using (var response = Client.Files.DownloadAsync(DropboxPath(path)).GetAwaiter().GetResult())
            using (var content = response.GetContentAsStreamAsync().GetAwaiter().GetResult())
            {
                Copy(content, destination, progressReporter);
            }
        }

        protected override void Upload(string localFilepath, string remoteDirectory, ReportNetworkTransferProgress progressReporter)
        {
            using (var body = File.OpenRead(localFilepath))
            {
                // The file keeps its local name inside the remote directory, and Overwrite
                // replaces a file already there.
                var remotePath = DropboxPath(remoteDirectory + "/" + Path.GetFileName(localFilepath));
                Client.Files.UploadAsync(remotePath, WriteMode.Overwrite.Instance, body: body).GetAwaiter().GetResult();
                // Progress is reported once, after the upload, with the whole file length.
                progressReporter?.Invoke(body.Length);
            }
        }

        protected override void Delete(string path)
        {
            Client.Files.DeleteV2Async(DropboxPath(path)).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Every remote call goes through here, so any operation before Authenticate fails with
        /// InvalidOperationException.
        /// </summary>
        private DropboxClient Client => client ?? throw new InvalidOperationException("Not signed in to Dropbox");

        /// <summary>
        /// Dropbox paths start with a slash and separate parts with slashes; an empty part list
        /// gives just "/".
        /// </summary>
        private static string DropboxPath(string path) => "/" + string.Join("/", Segments(path));
    }
}
