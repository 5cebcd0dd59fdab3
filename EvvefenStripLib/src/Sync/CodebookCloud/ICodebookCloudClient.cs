/*
 * Declares the calls the app makes to Codebook Cloud: account creation, changeset sync,
 * subscriptions, sign-in and remote web pages. By extending IMessageService it also carries the
 * sharing calls. Most calls return Response<T>, while the four Authenticate and Refresh methods
 * return OAuthAuthenticationResult. Three events report authentication and subscription changes.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;
using Evvefen.StripLib.Sync.CodebookCloud.Subscriptions;


namespace Evvefen.StripLib.Sync.CodebookCloud;

public interface ICodebookCloudClient : IMessageService
{
    Response<AccountExistsResponse> AccountExists(string email);
    Response<InvitationCard> GetInvitationCard(string invitationCode);
    Response<bool> CreateAccount(string emailAddress, string codebookCloudPassword, string firstName, string lastName, string invitationCode);

    #region Synchronization

    Response<HighWaterMarkStatus> GetRemoteHighWaterMark();
    /// <summary>
    /// Returns a long from the server; the two flags say whether the changeset overwrites and
    /// whether it is consolidated, and progress arrives as two strings.
    /// </summary>
    Response<long> SendChangeset(string changesetPath, bool isOverwrite, bool isConsolidated, Action<string, string> progressChangedFunc);
    /// <summary>
    /// Fetches changes starting at fromCsn into a local directory; the exclusion value is passed as
    /// a string, not a long.
    /// </summary>
    Response<List<ChangesetFile>> GetChanges(long fromCsn, string exclusionCsn, string directoryForRemoteChanges, Action<string, string> progressChangedFunc);
    Response<bool> DeleteRemoteData();

    #endregion

    #region Subscriptions / Billing

    Response<SubscriptionStatus> GetSubscriptionStatus();
    Response<ProductListing> GetPublicProducts();
    Response<ProductListing> GetProductListing();
    Response<string> RequestPurchaseUrl(string redirectUrl, string productId, string promotionId);

    #endregion
    Response<Unit> RequestCodebookCloudLoginLinkEmail(string emailAddress);

    #region Authentication

    /// <summary>
    /// The source has the same AuthenticationChangeSource type that AuthenticationChanged carries
    /// beside the status.
    /// </summary>
    void SignOut(AuthenticationChangeSource source);

    bool Authenticated();

    /// <summary>
    /// Whether Codebook Cloud syncs automatically.
    /// </summary>
    bool Auto { get; set; }

    /// <summary>
    /// Reads the signed-in account's profile and subscription from the server.
    /// </summary>
    void VerifyAccount();

    OAuthAuthenticationResult RefreshAuthentication();

    OAuthAuthenticationResult AuthenticateWithAuthorizationId(string authorizationId);

    OAuthAuthenticationResult AuthenticateWithLoginCredentials(string ccEmail, string ccPassword);

    OAuthAuthenticationResult AuthenticateWithMagicLinkToken(string token);

    event EventArgHandler<AuthenticationStatus, AuthenticationChangeSource> AuthenticationChanged;

    event EventHandler<OAuthAuthenticationResult> AuthenticationCompleted;

    event EventHandler<SubscriptionStatus> SubscriptionChanged;

    #endregion

    #region Remote CC/Web UI

    Response<string> GetAddContactUrl();
    Response<string> GetManageAccountUrl();
    Response<string> GetManageDataUrl();

    /// <summary>
    /// Get a url to invite a new user to this user's account
    /// </summary>
    Response<string> GetInviteToAccountUrl();

    #endregion

    #region Used for migration

    /// <summary>
    /// Sends a remote CSN value and sits in the migration region.
    /// </summary>
    Response<bool> SendRemoteCSN(long remoteCsn);

    #endregion
}
