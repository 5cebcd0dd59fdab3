/*
 * Wraps an OAuth-backed REST client for a remote sync service and turns raw responses into
 * Response<T> results. It covers sign-in, the user profile, high-water mark and changeset sync,
 * product and purchase links, public-key registration and encrypted message exchange. Sign-in
 * methods call the OAuth client, enrich the result in Identify, then hand AuthenticationChanged
 * and AuthenticationCompleted to thread-pool tasks. Credentials travel from the OAuth client to
 * the credential store through a handler wired in the constructor, and the signed-in user sits in
 * a static cache that SignOut clears. A 401 from the profile, high-water-mark, changeset or
 * message calls signs the user out.
 */
using Castle.Windsor;
using Newtonsoft.Json;
using NLog;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Extensions;
using Evvefen.StripLib.Properties;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;
using Evvefen.StripLib.Sync.CodebookCloud.Subscriptions;

namespace Evvefen.StripLib.Sync.CodebookCloud
{
    /// <summary>
    /// Implements both the sync-client interface and the dead-drop message-service interface, so
    /// one instance and one OAuth client serve sync, contacts and message exchange alike.
    /// </summary>
    public class CodebookCloudClient : ICodebookCloudClient, DeadDrop.IMessageService
    {
        private readonly IApplicationContext applicationContext;
        /// <summary>
        /// Receives refreshed credentials from the handler wired in the constructor, and the cached
        /// user profile from GetUser; SignOut overwrites both.
        /// </summary>
        private readonly IOAuthCredentialStore localCredentialStore;
        /// <summary>
        /// Each server request made by this class goes through this client, and its BaseUrl is the
        /// root of every browser link built below.
        /// </summary>
        private readonly OAuthClient client;
        /// <summary>
        /// Only GetSubscriptionStatus reads this, through RaiseEventHandler; the authentication
        /// events ignore it and always run their handlers with Task.Run.
        /// </summary>
        private readonly InvocationStyle eventHandlerInvocationStyle;

        static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Name of a registry key looked up under "LicenseKeys" in GetProductListing; only whether
        /// the key exists matters, and that yes or no is passed on to the product-listing request.
        /// </summary>
        const string licenseKeyIdentifer = "ce8df548-8a9e-4fa0-b8a1-48dca4fc4e50";

        /// <summary>
        /// Static, so the cached user is shared by every instance in the process: GetUser fills it
        /// from the store or the server, and SignOut on any instance empties it for all of them.
        /// </summary>
        static User inMemoryUser = null;

        public event EventArgHandler<AuthenticationStatus, AuthenticationChangeSource> AuthenticationChanged;
        public event EventHandler<OAuthAuthenticationResult> AuthenticationCompleted;
        public event System.EventHandler<SubscriptionStatus> SubscriptionChanged;

        /// <summary>
        /// Convenience constructor that fixes the subscription-event style to Asynchronous, so
        /// SubscriptionChanged handlers run on the thread pool unless the four-argument constructor
        /// is used.
        /// </summary>
        public CodebookCloudClient(
            IApplicationContext applicationContext,
            OAuthClient client,
            IOAuthCredentialStore localCredentialStore) : this(applicationContext, client, localCredentialStore, InvocationStyle.Asynchronous)
        {
        }

        public CodebookCloudClient(
            IApplicationContext applicationContext,
            OAuthClient client,
            IOAuthCredentialStore localCredentialStore,
            InvocationStyle eventHandlerInvocationStyle)
        {
            this.applicationContext = applicationContext;
            this.client = client;
            this.localCredentialStore = localCredentialStore;
            this.eventHandlerInvocationStyle = eventHandlerInvocationStyle;

            //forward installed client CC credentials updated from the OAuth Client to the store
            this.client.CredentialsUpdated += (s, credentials) =>
            {
                // The lambda keeps this store subscribed for the life of the OAuth client, so any
                // credentials it raises after a sign-in or refresh are persisted without callers
                // saving them.
                this.localCredentialStore.SetCodebookCloudCredentials(credentials);
            };

            // Added in the constructor, so this handler is the first entry in
            // SubscriptionChanged's invocation list and is raised by the same RaiseEventHandler
            // call as any handler added later.
            SubscriptionChanged += (object s, SubscriptionStatus subscription) =>
            {
                if (applicationContext.CurrentSyncStatusAvailability != null)
                {
                    // The null-conditional makes a null subscription write null, not false; for
                    // example a server body of "null" deserializes to null and clears the flag
                    // instead of setting it false.
                    applicationContext.CurrentSyncStatusAvailability.CodebookCloudSubscriptionPresent = subscription?.IsCodebookCloudSyncAvailable();
                }
            };
        }

        /// <summary>
        /// This method and the three authenticate methods below publish in the same way. Each
        /// handler is started separately with Task.Run and runs on the thread pool, so the
        /// result is returned before any handler has run. The order in which the two events finish
        /// is not fixed.
        /// </summary>
        public OAuthAuthenticationResult RefreshAuthentication()
        {
            // Unlike the three sign-in methods, no InProgress event is raised first and Identify
            // is not called, so the returned result carries only what the OAuth client put into
            // it.
            var result = client.RefreshAuthentication();

            if (AuthenticationChanged != null)
            {
                // Each handler gets its own pool task, which is why the invocation list is
                // walked. The tasks are not awaited, so an exception thrown in a handler is not
                // seen here. A refresh signs in with the stored session, without the user.
                foreach (EventArgHandler<AuthenticationStatus, AuthenticationChangeSource> invocation in AuthenticationChanged.GetInvocationList())
                {
                    // Any status other than Authenticated is reported as Failed; for example a
                    // client result of Timeout reaches handlers as Failed with
                    // FailedAutoAuthentication, not Timeout. Each loop pass captures its own
                    // invocation, so every task calls a different handler.
                    Task.Run(() => invocation(this, result.Status == AuthenticationStatus.Authenticated ? AuthenticationStatus.Authenticated : AuthenticationStatus.Failed,
                        result.Status == AuthenticationStatus.Authenticated ? AuthenticationChangeSource.AutoAuthentication : AuthenticationChangeSource.FailedAutoAuthentication));
                }
            }

            if (AuthenticationCompleted != null)
            {
                foreach (EventHandler<OAuthAuthenticationResult> invocation in AuthenticationCompleted.GetInvocationList())
                {
                    // The same result object is passed to every completion handler, so a handler
                    // that changes it changes what the other handlers and the caller see.
                    Task.Run(() => invocation(this, result));
                }
            }

            return result;
        }

        /// <summary>
        /// Sequence shared by the three sign-in methods: announce InProgress on the caller's
        /// thread, authenticate, enrich the result in Identify, then publish the outcome on the
        /// thread pool and return.
        /// </summary>
        public OAuthAuthenticationResult AuthenticateWithAuthorizationId(string authorizationId)
        {
            // Invoke runs every handler synchronously before the request starts, so InProgress
            // always reaches a handler before its final status; an exception thrown by a handler
            // propagates to the caller, and the sign-in request is then not sent.
            AuthenticationChanged?.Invoke(this, AuthenticationStatus.InProgress, AuthenticationChangeSource.Client);
            var result = client.AuthenticateWithAuthorizationId(authorizationId);
            // No address is typed in this flow, so Identify sets IdToken to null and relies on the
            // profile's email claim alone.
            Identify(result, null);

            if (AuthenticationChanged != null)
            {
                foreach (EventArgHandler<AuthenticationStatus, AuthenticationChangeSource> invocation in AuthenticationChanged.GetInvocationList())
                {
                    // SignInStatus runs again for each handler on its task; it only reads the
                    // result, so every handler gets the same status and source pair.
                    Task.Run(() => invocation(this, SignInStatus(result), SignInSource(result)));
                }
            }

            if (AuthenticationCompleted != null)
            {
                foreach (EventHandler<OAuthAuthenticationResult> invocation in AuthenticationCompleted.GetInvocationList())
                {
                    // By this point Identify has already added the email claim and the
                    // key-registration flag, so completion handlers see the enriched result.
                    Task.Run(() => invocation(this, result));
                }
            }

            return result;
        }

        /// <summary>
        /// The password goes only to the OAuth client; only the email is kept, as the IdToken
        /// address in Identify.
        /// </summary>
        public OAuthAuthenticationResult AuthenticateWithLoginCredentials(string ccEmail, string ccPassword)
        {
            AuthenticationChanged?.Invoke(this, AuthenticationStatus.InProgress, AuthenticationChangeSource.Client);
            var result = client.AuthenticateWithLoginCredentials(ccEmail, ccPassword);
            // Passing the typed address makes Identify store it in IdToken, so listeners get both
            // it and the profile's email claim.
            Identify(result, ccEmail);

            if (AuthenticationChanged != null)
            {
                foreach (EventArgHandler<AuthenticationStatus, AuthenticationChangeSource> invocation in AuthenticationChanged.GetInvocationList())
                {
                    Task.Run(() => invocation(this, SignInStatus(result), SignInSource(result)));
                }
            }

            if (AuthenticationCompleted != null)
            {
                foreach (EventHandler<OAuthAuthenticationResult> invocation in AuthenticationCompleted.GetInvocationList())
                {
                    Task.Run(() => invocation(this, result));
                }
            }

            return result;
        }

        /// <summary>
        /// The login-link token is handed to the OAuth client's link-token call; the rest follows
        /// the same sequence as the other two sign-in methods.
        /// </summary>
        public OAuthAuthenticationResult AuthenticateWithMagicLinkToken(string token)
        {
            AuthenticationChanged?.Invoke(this, AuthenticationStatus.InProgress, AuthenticationChangeSource.Client);
            var result = client.AuthenticateWithCodebookCloudLoginLinkToken(token);
            // No address is typed in this flow either, so IdToken ends up null after Identify.
            Identify(result, null);

            if (AuthenticationChanged != null)
            {
                foreach (EventArgHandler<AuthenticationStatus, AuthenticationChangeSource> invocation in AuthenticationChanged.GetInvocationList())
                {
                    Task.Run(() => invocation(this, SignInStatus(result), SignInSource(result)));
                }
            }

            if (AuthenticationCompleted != null)
            {
                foreach (EventHandler<OAuthAuthenticationResult> invocation in AuthenticationCompleted.GetInvocationList())
                {
                    Task.Run(() => invocation(this, result));
                }
            }

            return result;
        }

        public Response<Unit> RequestCodebookCloudLoginLinkEmail(string emailAddress)
        {
            // A success is turned into Unit because the body is not needed; a failure keeps its
            // original error through ErrorAs.
            var result = client.RequestCodebookCloudLoginLinkEmail(emailAddress);
            if (result.Status == ResponseStatus.Success)
                return Response<Unit>.Success(Unit.Default);

            return result.ErrorAs<Unit>();
        }

        public bool Authenticated()
        {
            // Asks the OAuth client alone; the cached user and the stored credentials are not
            // consulted.
            return client.Authenticated();
        }

        /// <summary>
        /// Looks in three places in order: the static cache, the credential store, then the server.
        /// Once a user is cached, later calls return it without any network request until SignOut
        /// clears it.
        /// </summary>
        public Response<User> GetUser()
        {
            logger.Debug("Entered GetUser");

            if (inMemoryUser != null)
                return Response<User>.Success(CodebookCloudClient.inMemoryUser);

            // A user found in the store is promoted into the static cache below, so the store is
            // read at most once per process until the next sign-out.
            var responseUser = this.localCredentialStore.GetCodebookCloudUser();

            if (responseUser == null)
            {
                var response = client.GetUser();
                // HTTP failures are split by status; a failure without an HttpError skips this
                // block and is returned by the check just inside the else.
                if (response.Status == ResponseStatus.Failure && response.Error is HttpError httpError)
                {
                    logger.Info(string.Format("Failed to get username from server, status code:{0}({1})", httpError.Response.StatusCode, (int)httpError.Response.StatusCode));
                    // A 500 returns the HttpError as is, keeping the response for the caller, and
                    // leaves the session alone.
                    if (httpError.Response.StatusCode == HttpStatusCode.InternalServerError)
                    {
                        return Response<User>.Failure(httpError);
                    }
                    else if (httpError.Response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // A 401 means the server no longer accepts the session: SignOut clears
                        // credentials, the stored and cached user, and the sync availability, and
                        // raises Revoked, before the failure is returned.
                        logger.Info("User unauthenticated on remote");

                        //Update UI immediately - BeginInvoke
                        SignOut(AuthenticationChangeSource.Server);

                        return Response<User>.Failure(httpError);
                    }
                    // Other statuses, such as 403 or 404, keep the original error through ErrorAs
                    // without signing out.
                    return response.ErrorAs<User>();
                }
                else
                {
                    if (response.Status == ResponseStatus.Failure)
                        return response.ErrorAs<User>();
                    var result = response.Value;
                    // A transport success with a status other than 200, such as 204, is reported
                    // as a failure that carries the status code and error message.
                    if (result.StatusCode == HttpStatusCode.OK)
                    {
                        try
                        {
                            // The profile is saved to the store before it is cached, so a later
                            // process can start from the store; a body that cannot be deserialized
                            // lands in the catch and only its exception message is returned.
                            User remoteUser = JsonConvert.DeserializeObject<User>(result.Content);

                            this.localCredentialStore.SetCodebookCloudUser(remoteUser);
                            inMemoryUser = remoteUser;
                            return Response<User>.Success(remoteUser);
                        }
                        catch (Exception ex)
                        {
                            return Response<User>.Failure(ex.Message);
                        }
                    }
                    else
                    {
                        return Response<User>.Failure(string.Format("Failure to retrieve username, response status code:{0}, error:{1}", result.StatusCode, result.ErrorMessage));
                    }
                }
            }
            else
            {
                // Nothing is fetched from the server on this path, so a stale stored profile stays
                // in use until SignOut clears it.
                inMemoryUser = responseUser;
                return Response<User>.Success(inMemoryUser);
            }
        }

        /// <summary>
        /// Order matters: the OAuth client forgets the session first, so the credentials written
        /// next are whatever it holds after signing out; then the stored and cached user are
        /// cleared and sync availability is reset before listeners are told.
        /// </summary>
        public void SignOut(AuthenticationChangeSource source)
        {
            logger.Debug("Entered SignOut");
            this.client.SignOut();
            // Writes the client's post-sign-out credentials into the store rather than deleting
            // the entry, so store and client agree afterwards.
            this.localCredentialStore.SetCodebookCloudCredentials(this.client.Credentials);
            this.localCredentialStore.SetCodebookCloudUser(null);
            inMemoryUser = null;

            applicationContext.CurrentSyncStatusAvailability.SignOut();

            // Handlers receive UnAuthenticated together with the caller's source, or Revoked when
            // the server ended the session. They run asynchronously, so SignOut returns before the
            // UI reacts.
            if (AuthenticationChanged != null)
            {
                foreach (EventArgHandler<AuthenticationStatus, AuthenticationChangeSource> invocation in AuthenticationChanged.GetInvocationList())
                {
                    // Example: GetRemoteHighWaterMark on a 401 calls SignOut(Server), so handlers
                    // receive Revoked with source Server; a SignOut(Client) call gives
                    // UnAuthenticated with source Client.
                    Task.Run(() => invocation(this, source == AuthenticationChangeSource.Server ? AuthenticationStatus.Revoked : AuthenticationStatus.UnAuthenticated, source));
                }
            }
        }

        /// <summary>
        /// Asks the server whether an account exists for the address and deserializes the 200 body
        /// into AccountExistsResponse.
        /// </summary>
        public Response<AccountExistsResponse> AccountExists(string email)
        {
            logger.Debug("Entered AccountExists");

            var response = client.AccountExists(email);
            // Only an HTTP failure is wrapped here, with the localized "could not determine"
            // message and the original error attached as MessageDetails.
            if (response.Status == ResponseStatus.Failure && response.Error is HttpError)
            {
                return response.ErrorAs<AccountExistsResponse>(new MessageDetails(
                    Resources.FailedToDetermineIfAccountExists,
                    response.Error
                    ));
            }
            var accountResponse = response.Value;
            // A 200 must also carry a body; a 200 with null content falls to the generic failure
            // below.
            if (accountResponse.StatusCode == HttpStatusCode.OK && accountResponse.Content != null)
            {
                return Response<AccountExistsResponse>.Success(JsonConvert.DeserializeObject<AccountExistsResponse>(accountResponse.Content));
            }
            else if ((int)accountResponse.StatusCode == OAuthClient.TOO_MANY_REQUESTS)
            {
                // For the status matching OAuthClient.TOO_MANY_REQUESTS, the raw response body
                // becomes the failure message as it stands, so the caller sees the server's own
                // text.
                return Response<AccountExistsResponse>.Failure(response.Value.Content);
            }
            else
            {
                return Response<AccountExistsResponse>.Failure(string.Format("Failure to determine if account exists, response status code:{0} error:{1}", accountResponse.StatusCode, accountResponse.ErrorMessage));
            }
        }

        /// <summary>
        /// Fetches the invitation card for a code, mapping the server's 404 and 409 answers to
        /// localized messages for the caller.
        /// </summary>
        public Response<InvitationCard> GetInvitationCard(string invitationCode)
        {
            var response = client.GetInvitation(invitationCode);
            // A null from the OAuth client is treated as a plain failure, logged with the same
            // text as returned.
            if (response == null)
            {
                var err = "Failed to retrieve invitation card";
                logger.Error(err);
                return Response<InvitationCard>.Failure(err);
            }

            if (response.Status == ResponseStatus.Failure)
            {
                var err = $"Failed to retrieve invitation card, error: {response.Error}";
                logger.Error(err);
                if (response.Error is HttpError error)
                {
                    // 404 becomes the "no longer available" text; 409 keeps the HTTP response
                    // inside a new HttpError with the "already accepted" text, so the caller can
                    // still read the status; other codes return the logged message.
                    switch (error.Response.StatusCode)
                    {
                        case HttpStatusCode.NotFound:
                            return Response<InvitationCard>.Failure(Resources.TheInvitationIsNoLongerAvailable);
                        case HttpStatusCode.Conflict:
                            return Response<InvitationCard>.Failure(new HttpError(error.Response, Resources.TheInvitationWasAlreadyAccepted));
                        default:
                            return Response<InvitationCard>.Failure(err);
                    }

                }
                return Response<InvitationCard>.Failure(err);
            }

            var invitationCardResponse = response.Value;
            // Same shape as AccountExists: a 200 with a body deserializes into InvitationCard, the
            // rate-limit status passes the raw body through, and anything else reports status and
            // error.
            if (invitationCardResponse.StatusCode == HttpStatusCode.OK && invitationCardResponse.Content != null)
            {
                return Response<InvitationCard>.Success(JsonConvert.DeserializeObject<InvitationCard>(invitationCardResponse.Content));
            }
            else if ((int)invitationCardResponse.StatusCode == OAuthClient.TOO_MANY_REQUESTS)
            {
                return Response<InvitationCard>.Failure(response.Value.Content);
            }
            else
            {
                return Response<InvitationCard>.Failure(string.Format("Failure to get invitation card, response status code:{0} error: {1}", invitationCardResponse.StatusCode, invitationCardResponse.ErrorMessage));
            }
        }

        /// <summary>
        /// Creates an account, optionally tied to an invitation code, and reports true on a 200
        /// answer.
        /// </summary>
        public Response<bool> CreateAccount(string emailAddress, string codebookCloudPassword, string firstName, string lastName, string invitationCode)
        {
            logger.Debug("Entered CreateAccount");

            var response = this.client.CreateAccount(emailAddress, codebookCloudPassword, firstName, lastName, invitationCode);
            // Raised straight after the request, before its outcome is read, so listeners learn
            // the invitation was processed whether or not the account was created.
            if (!String.IsNullOrEmpty(invitationCode))
            {
                applicationContext.RaiseInvitationRequestProcessed();
            }

            // HTTP failures return here with their original error, so the 404 test further down is
            // reached only by a failed response whose error is not an HttpError.
            if (response.Status == ResponseStatus.Failure && response.Error is HttpError)
            {
                return response.ErrorAs<bool>();
            }

            if (response.Status == ResponseStatus.Success)
            {
                if (response.Value.StatusCode == HttpStatusCode.OK)
                {
                    return Response<bool>.Success(true);
                }
            }
            else if (response.Error is HttpError httpError)
            {
                if (httpError.Response.StatusCode == HttpStatusCode.NotFound)
                {
                    return Response<bool>.Success(false);
                }
                else
                {
                    return Response<bool>.Failure(response.Value.Content);
                }
            }

            return Response<bool>.Failure("Failure to create account, response status code:" + response.Error.Message);
        }

        /// <summary>
        /// Reads the server's high-water mark and sync timing from response headers, not from the
        /// body, and signs the user out on a 401.
        /// </summary>
        public Response<HighWaterMarkStatus> GetRemoteHighWaterMark()
        {
            logger.Debug("Entered GetRemoteHighWaterMark");

            var response = client.GetRemoteHighWaterMark();

            if (response.Status == ResponseStatus.Failure && response.Error is HttpError httpError)
            {
                // NOTE: httpError.Response.StatusCode is an Enum, we need to cast it to an integer
                // httpError.Response.ErrorException, if the field exists => .StatusCode == 0
                var status = (int)httpError.Response.StatusCode;
                // Example: status 0 logs " 0"; a 401 logs " Unauthorized(401)", the enum name
                // followed by its number.
                var message = status == 0 ? $" {status}" : $" {httpError.Response.StatusCode}({status})";
                logger.Info($"Failed to get HWM from server, status code:{message}");

                if (status == 0)
                {
                    // NOTE: helps debug the purpose of the exception
                    if (!String.IsNullOrEmpty(httpError.Response.ErrorMessage) || httpError.Response.ErrorException != null)
                    {
                        logger.Error($"HWM from server error message:{httpError.Response.ErrorMessage} exception:{httpError.Response.ErrorException}");
                    }
                }

                // The 500 and 401 handling below matches GetUser: a 500 returns the error, a 401
                // signs out with source Server before returning it.
                if (httpError.Response.StatusCode == HttpStatusCode.InternalServerError)
                {
                    return Response<HighWaterMarkStatus>.Failure(httpError);
                }
                else if (httpError.Response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    logger.Info("User unauthenticated on remote");

                    //Update UI immediately - BeginInvoke
                    SignOut(AuthenticationChangeSource.Server);

                    return Response<HighWaterMarkStatus>.Failure(httpError);
                }
                return response.ErrorAs<HighWaterMarkStatus>();
            }

            var result = response.Value;
            if (result.StatusCode == HttpStatusCode.OK)
            {
                try
                {
                    // Each header falls back to its default when it is missing or cannot be
                    // parsed, because GetHeader swallows parse errors; for example a missing
                    // serverHWM gives 0, and hwmDelay "30" gives a 30-second TimeSpan.
                    var serverHwm = GetHeader(result, "serverHWM", 0L, long.Parse);
                    var serverHwmDelay = GetHeader(result, "hwmDelay",
                        HighWaterMarkStatus.Defaults.HWMDelayDefault,
                        x => TimeSpan.FromSeconds(double.Parse(x)));
                    var serverSyncDelay = GetHeader(result, "syncDelay",
                        HighWaterMarkStatus.Defaults.SyncDelayDefault,
                        x => TimeSpan.FromSeconds(double.Parse(x)));
                    // restoredAt is read as milliseconds since the Unix epoch, defaulting to 0
                    // when absent, then converted to UTC by the extension method.
                    var restoredAt = GetHeader(result, "restoredAt", 0L, long.Parse).FromUnixTimeMillisecondsToUtc();
                    // Only text that parses as the integer 1 counts as true: "1" and "01" give
                    // true, while "true", "2" or a missing header give false.
                    var messagesExist = GetHeader(result, "messagesExist", false, value =>
                    {
                        return int.TryParse(value, out int intValue) && intValue == 1;
                    });
                    var contactsUpdated = GetHeader(result, "contactsUpdated", false, value =>
                    {
                        return int.TryParse(value, out int intValue) && intValue == 1;
                    });

                    // All six values come from headers of the same 200 response, so the body is
                    // never read here.
                    return Response<HighWaterMarkStatus>.Success(new HighWaterMarkStatus
                    {
                        HighWaterMark = serverHwm,
                        HighWaterMarkDelay = serverHwmDelay,
                        SyncDelay = serverSyncDelay,
                        RestoredAtUtcTimestamp = restoredAt,
                        MessagesExist = messagesExist,
                        ContactsUpdated = contactsUpdated
                    });
                }
                catch (Exception ex)
                {
                    // GetHeader catches its own parse errors, so this catch sees only exceptions
                    // raised outside it, such as in the restoredAt conversion or while building
                    // the status.
                    logger.Error(ex, "Failed to read serverHWM from response");
                    return Response<HighWaterMarkStatus>.Failure(ex.Message);
                }
            }
            else
            {
                return Response<HighWaterMarkStatus>.Failure(string.Format("Failure to retrieve server HWM, response status code:{0} error:{1}", result.StatusCode, result.ErrorMessage));
            }
        }

        /// <summary>
        /// Reports a CSN to the server; a success carries no data, so true is returned without
        /// reading the response.
        /// </summary>
        public Response<bool> SendRemoteCSN(long remoteCsn)
        {
            logger.Debug("Entered SendRemoteCSN");

            var response = client.SendRemoteCSN(remoteCsn);

            if (response.Status == ResponseStatus.Success)
            {
                logger.Debug("SendRemoteCSN success");
                return Response<bool>.Success(true);
            }
            else
            {
                // An HTTP failure is logged with its numeric status and returned with its error;
                // other failures keep theirs through ErrorAs.
                if (response.Status == ResponseStatus.Failure && response.Error is HttpError httpError)
                {
                    logger.Error($"SendRemoteCSN failure HTTP status: {(int)httpError.Response.StatusCode}");
                    return Response<bool>.Failure(response.Error);
                }

                return response.ErrorAs<bool>();
            }
        }

        /// <summary>
        /// Uploads one changeset file; progressChangedFunc is passed straight to the OAuth client,
        /// so whatever progress it reports comes from there.
        /// </summary>
        public Response<long> SendChangeset(string changesetPath, bool isOverwrite, bool isConsolidated, Action<string, string> progressChangedFunc)
        {
            logger.Debug("Entered SendChangeset");

            var response = client.SendChangeset(changesetPath, isOverwrite, isConsolidated, progressChangedFunc);

            if (response.Status == ResponseStatus.Failure && response.Error is HttpError httpError)
            {
                logger.Info(string.Format("SendChangeset response error with status code:{0}({1})", httpError.Response.StatusCode, (int)httpError.Response.StatusCode));
                // Same 500 and 401 handling as GetUser: a 500 returns the error, a 401 signs out
                // with source Server first.
                if (httpError.Response.StatusCode == HttpStatusCode.InternalServerError)
                {
                    return Response<long>.Failure(httpError);
                }
                else if (httpError.Response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    logger.Info("User unauthenticated on remote");

                    //Update UI immediately - BeginInvoke
                    SignOut(AuthenticationChangeSource.Server);

                    return Response<long>.Failure(httpError);
                }
                return response.ErrorAs<long>();
            }

            var result = response.Value;
            // A null body is replaced with an empty string before the status test.
            var changesets = result.Content ?? string.Empty;
            if (result.StatusCode == HttpStatusCode.OK)
            {
                // On 200 the body is the server's number, parsed as a long; for example a body of
                // "4812" gives 4812.
                return Response<long>.Success(long.Parse(changesets));
            }
            else
            {
                return Response<long>.Failure(string.Format("Failure to send changeset, response status code:{0} error:{1}", result.StatusCode, result.ErrorMessage));
            }
        }

        /// <summary>
        /// Asks the server to delete the account's remote data.
        /// </summary>
        public Response<bool> DeleteRemoteData()
        {
            var response = client.DeleteRemoteData();
            var result = response.Value;
            if (response.Status == ResponseStatus.Failure && response.Error is HttpError httpError)
            {
                return Response<bool>.Failure(httpError);
            }

            // A 404 is accepted just like 200, so a repeated delete still reports success; any
            // other status reports its code.
            if (result.StatusCode != HttpStatusCode.OK && result.StatusCode != HttpStatusCode.NotFound)
            {
                return Response<bool>.Failure(string.Format("Failure to delete remote data, response status code:{0}", result.StatusCode));
            }

            return Response<bool>.Success(true);
        }

        /// <summary>
        /// Downloads every changeset after fromCsn in parts, appending the Base64-decoded bytes of
        /// each part to one file per MaxCSN in directoryForRemoteChanges. The loop ends on a 200
        /// with an empty body and returns the files in the order their first part arrived.
        /// </summary>
        public Response<List<ChangesetFile>> GetChanges(long fromCsn, string exclusionCsn, string directoryForRemoteChanges, Action<string, string> progressChangedFunc)
        {
            logger.Debug("Entered GetChanges");

            // Null on the first request; afterwards it holds the Part of the previous payload,
            // which is sent with the next request to continue from there.
            long? part = null;

            // -1 means no file is open yet; otherwise it holds the MaxCSN whose file the stream is
            // writing to.
            long currentPayloadMaxCsn = -1;
            bool fetch = true;
            var files = new List<ChangesetFile>();
            FileStream stream = null;

            // Counts payloads that carried a part number, used only for the progress percentage.
            long totalPartCount = 0;
            // fromCsn is overwritten by each payload's MaxCSN, so this copy keeps the starting
            // CSN; the stats below are always requested for that starting point.
            var startFromCsn = fromCsn;

            try
            {
            while (fetch)
            {
                // Stats are fetched again on every pass; a failed stats call is not fatal and only
                // turns off progress reporting for that pass.
                var changesStatsResult = GetChangesStats(startFromCsn);
                ChangesetStats stats = (changesStatsResult.Status == ResponseStatus.Success) ? changesStatsResult.Value : null;
                // Progress is shown only when TotalSize is above 1024 * 1000 = 1,024,000; for
                // example 2,000,000 shows progress and 500,000 does not.
                bool showProgressStats = (stats != null) ? stats.TotalSize > 1024 * 1000 : false; // 1024KB/1MB

                if (stats != null)
                {
                    logger.Debug($"Query stats part count:{stats.PartCount}");
                }

                logger.Trace(string.Format("Requesting GetChanges from csn:{0} part:{1} exclusion csn:{2}", fromCsn, part, exclusionCsn));
                // Requests the next payload after fromCsn at the given part, with exclusionCsn
                // passed unchanged on every request.
                var response = client.GetChanges(fromCsn, part, exclusionCsn);
                if (response.Status == ResponseStatus.Failure && response.Error is HttpError httpError)
                {
                    logger.Info($"GetChanges response error with status code:{httpError.Response.StatusCode}({(int)httpError.Response.StatusCode})");
                    // Same 500 and 401 handling as GetUser. Returning from inside the try still
                    // runs the finally, so an open file is closed on these paths.
                    if (httpError.Response.StatusCode == HttpStatusCode.InternalServerError)
                    {
                        return Response<List<ChangesetFile>>.Failure(httpError);
                    }
                    else if (httpError.Response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        logger.Info("User unauthenticated on remote");

                        //Update UI immediately - BeginInvoke
                        SignOut(AuthenticationChangeSource.Server);

                        return Response<List<ChangesetFile>>.Failure(httpError);
                    }
                    return response.ErrorAs<List<ChangesetFile>>();
                }

                var result = response.Value;
                if (result.StatusCode == HttpStatusCode.OK)
                {
                    // A 200 with an empty body means nothing more is left; continue goes back to
                    // the while test, which now ends the loop.
                    if (string.IsNullOrEmpty(result.Content))
                    {
                        fetch = false;
                        continue;
                    }

                    var payload = JsonConvert.DeserializeObject<ChangesetPayload>(result.Content);

                    // A payload with a schema version above 32 stops the download with a localized
                    // error; files already written stay on disk but their list is not returned.
                    if (payload.SchemaVersion > 32)
                    {
                        string errorMsg = string.Empty;
                        // ReceivedAt is parsed in the current culture only to format this message;
                        // ChangesetFile uses ParseReceivedAt instead.
                        if (DateTime.TryParse(payload.ReceivedAt, out var receivedDate))
                        {
                            errorMsg = string.Format(Resources.RemoteSchemaVersionHigherThanLocalDateAndTimeTemplate, payload.SchemaVersion, receivedDate.ToShortDateString(), receivedDate.ToShortTimeString());
                        }
                        else
                        {
                            errorMsg = string.Format(Resources.RemoteSchemaVersionHigherThanLocalTemplate,payload.SchemaVersion);
                        }
                        return Response<List<ChangesetFile>>.Failure(errorMsg);
                    }

                    // Advancing fromCsn here makes the next request start after this payload; a
                    // payload with the same MaxCSN keeps writing into the same file.
                    fromCsn = payload.MaxCSN;
                    part = payload.Part;
                    if (part != null)
                    {
                        totalPartCount++;
                    }
                    // A malformed Base64 string throws here; GetChanges has no catch, so the
                    // exception leaves the method after the finally closes the stream.
                    byte[] changes = Convert.FromBase64String(payload.Change);

                    logger.Trace(string.Format("Receiving part:{0} for changeset:{1}", part, fromCsn));

                    if (stats != null)
                    {
                        // Example: 3 parts received of a PartCount of 8 gives 37.5, which
                        // Math.Round rounds to even, so 38 percent is reported.
                        int percent = (int)Math.Round((100d * (double)totalPartCount) / (double)stats.PartCount);
                        var message = string.Format(Resources.ReceivingChangesPercentTemplate, percent);
                        logger.Debug(message);

                        logger.Trace($"stats percent:{percent} from totalPartCount:{totalPartCount} stats.PartCount:{stats.PartCount}");

                        if (showProgressStats && progressChangedFunc != null)
                        {
                            // The first argument is always empty here; only the formatted
                            // percentage message is passed.
                            progressChangedFunc(string.Empty, message);
                        }
                    }

                    string currentFilenameAndPath, currentFilename = string.Empty;
                    // The first payload opens a file named after its MaxCSN, for example MaxCSN
                    // 120 gives codebook-changeset-120.db. OpenOrCreate opens an existing file of
                    // that name rather than failing.
                    if (currentPayloadMaxCsn == -1)
                    {
                        currentPayloadMaxCsn = fromCsn;

                        currentFilenameAndPath = Path.Combine(directoryForRemoteChanges, string.Format("codebook-changeset-{0}.db", fromCsn));
                        stream = this.applicationContext.FileSystem.Open(currentFilenameAndPath, FileMode.OpenOrCreate);

                        // File metadata comes from the first payload of each MaxCSN group; later
                        // parts of the same group only add bytes.
                        var cf = new ChangesetFile
                        {
                            FilenamePath = currentFilenameAndPath,
                            Client = payload.Client,
                            IsOverwrite = payload.IsOverwrite,
                            IsConsolidation = payload.IsConsolidation,
                            ReceivedAt = ParseReceivedAt(payload.ReceivedAt),
                            MaxCSN = payload.MaxCSN
                        };
                        files.Add(cf);
                    }
                    else if (currentPayloadMaxCsn != fromCsn)
                    {
                        // A payload with a new MaxCSN finishes the current file: it is flushed and
                        // closed, recorded under the new name, and a fresh stream is opened for
                        // the new group.
                        string nextFilenameAndPath = Path.Combine(directoryForRemoteChanges, string.Format("codebook-changeset-{0}.db", fromCsn));

                        // The stream's Name is a full path; FileInfo.Name trims it to the bare
                        // file name for the log lines.
                        currentFilename = new FileInfo(stream?.Name).Name;
                        logger.Trace($"Attempting to flush {currentFilename} to disk");
                        stream?.Flush(); // Flush to disk
                        logger.Trace($"Attempting to close {currentFilename}");
                        stream?.Close();
                        logger.Trace($"Close {currentFilename} completed");

                        var cf = new ChangesetFile
                        {
                            FilenamePath = nextFilenameAndPath,
                            Client = payload.Client,
                            IsOverwrite = payload.IsOverwrite,
                            IsConsolidation = payload.IsConsolidation,
                            ReceivedAt = ParseReceivedAt(payload.ReceivedAt),
                            MaxCSN = payload.MaxCSN
                        };
                        files.Add(cf);

                        stream = this.applicationContext.FileSystem.Open(nextFilenameAndPath, FileMode.OpenOrCreate);
                        currentPayloadMaxCsn = fromCsn;
                    }

                    currentFilename = new FileInfo(stream?.Name).Name;
                    logger.Trace(string.Format("Attempting to write {0:n0} bytes to {1}", changes.Length, currentFilename));
                    // Writing at the stream's current position makes successive parts of one
                    // MaxCSN follow one another in arrival order.
                    stream.Write(changes, 0, changes.Length);
                    logger.Trace($"Write successful to {currentFilename}");
                }
                else
                {
                    // A status other than 200, with no HttpError attached, stops the download and
                    // reports the CSN that was requested.
                    return Response<List<ChangesetFile>>.Failure(string.Format("Failed to retrieve changes from CSN:{0}, status code:{1} error:{2}", fromCsn, result.StatusCode, result.ErrorMessage));
                }
            }

            // Flushes and closes the last file once the loop ends; the finally closes again, which
            // has no further effect on a stream that is already closed.
            stream?.Flush(); // Flush to disk
            stream?.Close();
            }
            finally
            {
                // Also runs on every early return and on exceptions, so the last open file is
                // never left open when the method exits.
                stream?.Close();
            }

            return Response<List<ChangesetFile>>.Success(files);
        }

        /// <summary>
        /// Whatever path is taken, the finally publishes the final subscription value:
        /// NoSubscription for an authentication failure, RemoteError for other failures and
        /// exceptions, or the deserialized status on a 200 with a body.
        /// </summary>
        public Response<SubscriptionStatus> GetSubscriptionStatus()
        {
            var subscription = SubscriptionStatus.NoSubscription;
            var error = "Failed to retrieve subscription status";
            try
            {                
                var response = client.GetSubscriptionStatus();

                if (response.Status == ResponseStatus.Failure)
                {
                    // An AuthenticationError keeps NoSubscription and is returned with the
                    // original error as MessageDetails; every other failure becomes RemoteError
                    // with a fixed message.
                    if (response.Error is AuthenticationError)
                    {
                        subscription = SubscriptionStatus.NoSubscription;
                        return response.ErrorAs<SubscriptionStatus>(new MessageDetails(error, response.Error));
                    }
                    else
                    {
                        subscription = SubscriptionStatus.RemoteError;
                        return Response<SubscriptionStatus>.Failure(error);
                    }
                }

                var result = response.Value;
                if (result.StatusCode == HttpStatusCode.OK && result.Content != null)
                {
                    logger.Trace(result.Content);
                    // The raw body is traced before it is deserialized; a body of "null" gives a
                    // null subscription, which the constructor's handler turns into a null flag.
                    subscription = JsonConvert.DeserializeObject<SubscriptionStatus>(result.Content);

                    return Response<SubscriptionStatus>.Success(subscription);
                }
                else
                {
                    subscription = SubscriptionStatus.RemoteError;
                    return Response<SubscriptionStatus>.Failure(error);
                }
            }
            catch (Exception ex)
            {
                subscription = SubscriptionStatus.RemoteError;
                logger.Error(ex, error);
                return Response<SubscriptionStatus>.Failure(new MessageDetails(error, ex.Message));
            }
            finally
            {
                // Runs after the return value is fixed, informing the application context first
                // and then SubscriptionChanged with the configured style; with the Synchronous
                // style an exception from a handler here leaves the method in place of the return
                // value.
                this.applicationContext.RaiseSubscriptionStatusChanged(this, subscription);
                //Event Asynchronously (default)
                this.RaiseEventHandler(this.eventHandlerInvocationStyle, SubscriptionChanged, this, subscription);
            }
        }

        /// <summary>
        /// Asks for the public product listing for the two-letter region of the current culture,
        /// without the license-key flag GetProductListing sends.
        /// </summary>
        public Response<ProductListing> GetPublicProducts()
        {
            var currentCulture = CultureInfo.CurrentCulture;
            var twoLetterIsoCountry = GetISO3166RegionNameForCulture(currentCulture);

            var response = client.GetPublicProductListing(twoLetterIsoCountry);
            if (response.Status == ResponseStatus.Failure && response.Error is HttpError)
            {
                return Response<ProductListing>.Failure(response.Error);
            }

            var result = response.Value;
            // A 200 with a body is deserialized as it stands; unlike GetProductListing,
            // CalculateSavings is not called.
            if (result.StatusCode == HttpStatusCode.OK && result.Content != null)
            {
                var products = JsonConvert.DeserializeObject<ProductListing>(result.Content);
                return Response<ProductListing>.Success(products);
            }

            return Response<ProductListing>.Failure("Unable to retrieve product listing");
        }

        /// <summary>
        /// Maps a culture to its two-letter ISO 3166 region, for example en-GB gives GB. Any
        /// exception inside the try makes the result US, taken from en-US.
        /// </summary>
        private string GetISO3166RegionNameForCulture(System.Globalization.CultureInfo culture)
        {
            logger.Debug($"Entered GetISO3166RegionNameForCulture with culture {culture}");

            var ri = string.Empty;

            try
            {
                // A neutral culture has no region of its own; Chinese neutral cultures, whose
                // English names contain "Chinese", such as zh-Hans, are mapped to CN directly.
                if (culture.IsNeutralCulture)
                {
                    if (culture.EnglishName.Contains("Chinese"))
                    {
                        //Cultures support ISO 3166-1 alpha-2 codes not alpha-3
                        ri = "CN";
                    }
                    else
                    {
                        // Other neutral names, such as "fr", are handed to RegionInfo too; if it
                        // rejects the name, the catch below supplies the en-US region.
                        ri = new System.Globalization.RegionInfo(culture.ToString()).TwoLetterISORegionName;
                    }
                }
                else
                {
                    ri = new System.Globalization.RegionInfo(culture.ToString()).TwoLetterISORegionName;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failed to determine two letter ISO 3166 region name for culture");
                ri = new System.Globalization.RegionInfo(new CultureInfo("en-US").LCID).TwoLetterISORegionName;
            }
            return ri;
        }

        /// <summary>
        /// Like GetPublicProducts, plus the license-key flag from the registry; the listing then
        /// gets CalculateSavings before it is returned.
        /// </summary>
        public Response<ProductListing> GetProductListing()
        {
            var useLicenseKey = this.applicationContext.Registry.KeyExists(licenseKeyIdentifer, "LicenseKeys");

            var currentCulture = CultureInfo.CurrentCulture;
            var twoLetterIsoCountry = GetISO3166RegionNameForCulture(currentCulture);

            var response = client.GetProductListing(twoLetterIsoCountry,useLicenseKey);
            if (response.Status == ResponseStatus.Failure && response.Error is HttpError)
            {
                return Response<ProductListing>.Failure(response.Error);
            }

            var result = response.Value;
            if (result.StatusCode == HttpStatusCode.OK && result.Content != null)
            {
                var products = JsonConvert.DeserializeObject<ProductListing>(result.Content);
                products.CalculateSavings();
                return Response<ProductListing>.Success(products);
            }

            return Response<ProductListing>.Failure("Unable to retrieve product listing");
        }

        public Response<string> GetAddContactUrl()
        {
            try
            {
                // Joins BaseUrl as a plain string with "/user/contacts"; the catch turns any
                // exception from reading BaseUrl into a Failure message.
                var redirectUrl = $"{client.BaseUrl}/user/contacts";
                return Response<string>.Success(redirectUrl);
            }
            catch (Exception ex)
            {
                return Response<string>.Failure(ex.Message);
            }
        }

        /// <summary>
        /// Asks the server for a purchase session for the product and promotion, with the current
        /// culture's language and region, then builds the browser link from the session id.
        /// </summary>
        public Response<string> RequestPurchaseUrl(string redirectUrl, string productId, string promotionId)
        {
            var currentCulture = CultureInfo.CurrentCulture;
            var twoLetterIsoCountry = GetISO3166RegionNameForCulture(currentCulture);

            var purchaseRequest = new PurchaseRequest
            {
                ProductId = productId,
                LanguageCode = currentCulture.TwoLetterISOLanguageName,
                CountryCode = twoLetterIsoCountry,
                PromotionId = promotionId
            };

            var requestResponse = client.RequestPurchaseUrl(purchaseRequest);
            if (requestResponse.Status == ResponseStatus.Success)
            {
                // The body of the successful response is read as a PurchaseResponse to get its
                // SessionId.
                var purchaseResponse = JsonConvert.DeserializeObject<PurchaseResponse>(requestResponse.Value.Content);
                var url = new Uri(client.BaseUrl);
                // Converting BaseUrl to a Uri normalizes it, so a host-only base gains a trailing
                // slash before the query string; redirectUrl is inserted as given.
                return Response<string>.Success($"{url}?sessionID={purchaseResponse.SessionId}&redirect_uri={redirectUrl}");
            }

            return requestResponse.ErrorAs<String>();
        }

        public Response<string> GetManageAccountUrl()
        {
            // Unlike GetAddContactUrl, the path is appended to the Uri form, so a host-only
            // BaseUrl ends in a slash and "dashboard" follows it; the two URL methods below work
            // the same way.
            var url = new Uri(client.BaseUrl);
            return Response<string>.Success($"{url}dashboard");
        }

        public Response<string> GetManageDataUrl()
        {
            var url = new Uri(client.BaseUrl);
            return Response<string>.Success($"{url}user/data");
        }

        public Response<string> GetInviteToAccountUrl()
        {
            var url = new Uri(client.BaseUrl);
            return Response<string>.Success($"{url}user/manage-users");
        }

        /// <summary>
        /// The server time is UTC; an unreadable value gives DateTime.MinValue.
        /// </summary>
        private static DateTime ParseReceivedAt(string receivedAt)
        {
            // With AssumeUniversal and AdjustToUniversal, a value without an offset is taken as
            // UTC and a value with an offset is converted to UTC, so the result's Kind is Utc;
            // parsing uses the invariant culture whatever the machine's settings.
            return DateTime.TryParse(receivedAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var value) ? value : DateTime.MinValue;
        }

        /// <summary>
        /// Requests size and part-count stats for the changes after fromCsn; GetChanges only uses
        /// them for progress messages.
        /// </summary>
        private Response<ChangesetStats> GetChangesStats(long fromCsn)
        {
            logger.Debug("Entered GetChangesStats");

            var response = client.GetChangesStats(fromCsn);

            var result = response.Value;
            if (response.Status == ResponseStatus.Failure && response.Error is HttpError httpError)
            {
                return Response<ChangesetStats>.Failure(httpError);
            }

            // Any status other than 200 fails with its status code, so no body is deserialized for
            // it.
            if (result.StatusCode != HttpStatusCode.OK)
            {
                return Response<ChangesetStats>.Failure(String.Format("Failed to acquire changeset stats, response status code:{0}", result.StatusCode));
            }

            return Response<ChangesetStats>.Success(JsonConvert.DeserializeObject<ChangesetStats>(result.Content));
        }

        /// <summary>
        /// Sign-in by the user: a request that timed out ends as Timeout, any other failure as
        /// Failed; the timed-out attempt counts as abandoned.
        /// </summary>
        private static AuthenticationStatus SignInStatus(OAuthAuthenticationResult result) =>
            result.Status == AuthenticationStatus.Authenticated ? AuthenticationStatus.Authenticated
            : (result.Error as HttpError)?.Response?.ResponseStatus == RestSharp.ResponseStatus.TimedOut ? AuthenticationStatus.Timeout : AuthenticationStatus.Failed;

        /// <summary>
        /// A Timeout is reported as an abandoned attempt; both Authenticated and Failed keep Client
        /// as the source.
        /// </summary>
        private static AuthenticationChangeSource SignInSource(OAuthAuthenticationResult result) =>
            SignInStatus(result) == AuthenticationStatus.Timeout ? AuthenticationChangeSource.AbandonedAuthenticationAttempt : AuthenticationChangeSource.Client;

        /// <summary>
        /// Tells the listeners of a successful sign-in who signed in (the address typed in, and
        /// the account profile's) and whether the account still lacks its sharing (messaging) key
        /// on the server, which then has to be created and registered.
        /// </summary>
        private void Identify(OAuthAuthenticationResult result, string emailAddress)
        {
            // Failed or timed-out results are left untouched, so only a successful sign-in gains
            // IdToken, the email claim and the key-registration flag.
            if (result.Status != AuthenticationStatus.Authenticated) return;

            // Replaces whatever IdToken the OAuth client set: a typed address gives a new IdToken,
            // while an empty or null one leaves it null.
            result.IdToken = string.IsNullOrEmpty(emailAddress) ? null : new IdToken { EmailAddress = emailAddress };
            // GetUser answers from the static cache or the store before the server, so the email
            // claim added next comes from whichever profile those hold.
            var user = GetUser();
            if (user.Status == ResponseStatus.Success && !string.IsNullOrEmpty(user.Value?.Email))
            {
                result.IdentityTokenClaims.Claims.Add(Tuple.Create("email_address", user.Value.Email));
            }

            // Only the server's "no key" answer (404) asks for a sharing key; a failed check
            // asks for nothing.
            var keyCheck = client.GetPublicKeyRegisteredOnServer();
            // The result is fixed synchronously, before the sign-in methods publish it, so every
            // handler sees the same value.
            result.TokenAuthenticationUserRequiredOperation = keyCheck.Status == ResponseStatus.Success && keyCheck.Value.StatusCode == HttpStatusCode.NotFound
                ? TokenAuthenticationUserRequiredOperation.MessagingKeyRegistration
                : TokenAuthenticationUserRequiredOperation.None;
        }

        /// <summary>
        /// Whether Codebook Cloud syncs automatically: the application's auto-sync setting.
        /// </summary>
        public bool Auto
        {
            // Reads and writes the application context directly; nothing is stored on this
            // instance.
            get => applicationContext.CodebookCloudAutoSyncEnabled;
            set => applicationContext.CodebookCloudAutoSyncEnabled = value;
        }

        /// <summary>
        /// Reads the signed-in account's profile and subscription again, so the cached user and
        /// the subscription flag match the account that signed in.
        /// </summary>
        public void VerifyAccount()
        {
            // Order matters: the profile is loaded first, then GetSubscriptionStatus fetches the
            // subscription and raises both subscription notifications from its finally.
            GetUser();
            GetSubscriptionStatus();
        }

        private void PublishAuthenticationResult(OAuthAuthenticationResult result)
        {
            if (AuthenticationChanged != null)
            {
                foreach (EventArgHandler<AuthenticationStatus, AuthenticationChangeSource> invocation in AuthenticationChanged.GetInvocationList())
                {
                    Task.Run(() => invocation(this, result.Status, AuthenticationChangeSource.Client));
                }
            }

            if (AuthenticationCompleted != null)
            {
                foreach (EventHandler<OAuthAuthenticationResult> invocation in AuthenticationCompleted.GetInvocationList())
                {
                    Task.Run(() => invocation(this, result));
                }
            }
        }

        /// <summary>
        /// Raises the event handler by handler: Synchronous calls them in list order on the
        /// caller's thread, where an exception stops the rest; otherwise each one gets its own pool
        /// task that nobody waits for.
        /// </summary>
        private void RaiseEventHandler<T>(InvocationStyle style, EventHandler<T> eventToRaise, Object sender, T args)
        {
            if (eventToRaise == null)
                return;

            // The invocation list is read once, so a handler added while this loop runs is not
            // called this time.
            foreach (EventHandler<T> invocation in eventToRaise.GetInvocationList())
            {
                if (style == InvocationStyle.Synchronous)
                {
                    invocation?.Invoke(sender, args);
                }
                else
                {
                    Task.Run(() => invocation?.Invoke(sender, args));
                }
            }
        }

        /// <summary>
        /// Registers the key pair's public key and returns the registration id and time from the
        /// body; a 409 means the server already holds a key, and is reported as
        /// PublicKeyAlreadyRegistered rather than as a failure.
        /// </summary>
        public RegisterResult PublishPublicKey(KeyPair keyPair)
        {
            var response = client.PublishPublicKey(keyPair);

            if (response.Status == ResponseStatus.Success)
            {
                var result = response.Value;
                var publishResponse = JsonConvert.DeserializeObject<PublicKeyRegistrationResponse>(result.Content ?? string.Empty);
                return RegisterResult.Success(publishResponse.RegisteredId, publishResponse.RegisteredAt);
            }

            if (response.Error is HttpError httpError)
            {
                // The numeric status is logged for every HTTP failure, not only for the 409.
                logger.Error($"PublishPublicKey response status code: {(int)httpError.Response.StatusCode}");
                if (httpError.Response.StatusCode == HttpStatusCode.Conflict)
                {
                    return RegisterResult.PublicKeyAlreadyRegistered();
                }
            }

            return RegisterResult.Failure();
        }

        /// <summary>
        /// Same result mapping as PublishPublicKey, but the OAuth client's replace call is used
        /// with the new key pair.
        /// </summary>
        public RegisterResult ReplacePublicKey(KeyPair newKeyPair)
        {
            var response = client.ReplacePublicKey(newKeyPair);
            if (response.Status == ResponseStatus.Success)
            {
                var result = response.Value;
                var publishResponse = JsonConvert.DeserializeObject<PublicKeyRegistrationResponse>(result.Content ?? string.Empty);
                return RegisterResult.Success(publishResponse.RegisteredId, publishResponse.RegisteredAt);
            }

            if (response.Error is HttpError httpError)
            {
                logger.Error($"ReplacePublicKey response status code: {(int)httpError.Response.StatusCode}");
                if (httpError.Response.StatusCode == HttpStatusCode.Conflict)
                {
                    return RegisterResult.PublicKeyAlreadyRegistered();
                }
            }

            return RegisterResult.Failure();
        }

        /// <summary>
        /// Looks up the public keys registered for an address; a failed call and a search with no
        /// results both give an empty list, so the caller cannot tell them apart.
        /// </summary>
        public IList<PublicKey> SearchPublicKeysByEmailAddress(string emailAddress)
        {
            var keys = new List<PublicKey>();

            var response = client.FindPublicKeyByEmailAddress(emailAddress);
            if (response.Status == ResponseStatus.Success)
            {
                var result = response.Value;
                var searchResult = JsonConvert.DeserializeObject<PublicKeySearchResult>(result.Content ?? string.Empty);
                // Results must be present and non-empty before TransformToPublicKeys runs, so a
                // body without results keeps the empty list.
                if (searchResult != null && searchResult.Results?.Count > 0)
                {
                    keys = TransformToPublicKeys(searchResult);
                }
            }
            else if (response.Error is HttpError error)
            {
                logger.Error(error.Response.ErrorException, "Failure during public key search");
            }

            return keys;
        }

        /// <summary>
        /// Only a successful call with status 200 counts as registered. Identify reads the same
        /// endpoint differently: there only a 404 asks for key registration, so a 404 means false
        /// here and MessagingKeyRegistration there.
        /// </summary>
        public bool GetPublicKeyRegisteredOnServer()
        {
            bool isRegistered = false;

            var response = client.GetPublicKeyRegisteredOnServer();
            if (response.Status == ResponseStatus.Success)
            {
                isRegistered = (response.Value.StatusCode == HttpStatusCode.OK);
            }
            else if (response.Error is HttpError error)
            {
                logger.Error(error.Response.ErrorException, "Failure during public key search");
            }

            return isRegistered;
        }

        /// <summary>
        /// Refreshes the given keys and returns their current server records. The default is a
        /// failure, replaced only on a successful call, which then returns Success even with an
        /// empty list.
        /// </summary>
        public Response<IList<PublicKey>> RefreshPubicKeys(PublicKey[] keys)
        {
            var response = Response<IList<PublicKey>>.Failure("Failure to refresh public keys");

            var refreshedKeys = new List<PublicKey>();
            try
            {
                // Exceptions from the call or from deserialization are caught below, logged, and
                // leave the default failure in place.
                var clientResponse = client.RefreshPublicKeys(keys);
                if (clientResponse.Status == ResponseStatus.Success)
                {
                    var result = clientResponse.Value;

                    var searchResult = JsonConvert.DeserializeObject<PublicKeySearchResult>(result.Content ?? string.Empty);
                    if (searchResult != null && searchResult.Results?.Count > 0)
                    {
                        refreshedKeys = TransformToPublicKeys(searchResult);
                    }

                    response = Response<IList<PublicKey>>.Success(refreshedKeys);
                }
                else if (clientResponse.Error is HttpError error)
                {
                    logger.Error(error.Response.ErrorException, "Failure during public key search");
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failure to refresh public keys");
            }

            return response;
        }

        /// <summary>
        /// Overload that takes refresh items and returns the server's RefreshKeysResponse as
        /// deserialized, instead of PublicKey objects.
        /// </summary>
        public Response<RefreshKeysResponse> RefreshPublicKeys(IList<PublicKeyRefreshItem> items)
        {
            try
            {
                logger.Info("Refreshing public keys for provided public key refresh items");
                var response = client.RefreshPublicKeys(items);
                if (response.Status == ResponseStatus.Success)
                {
                    var result = response.Value;
                    return Response<RefreshKeysResponse>.Success(
                        JsonConvert.DeserializeObject<RefreshKeysResponse>(result.Content ?? string.Empty)
                        );
                }
                else
                {
                    // Any failure, HTTP or not, is logged and returned with its original error.
                    logger.Error($"Failure during refresh public keys {response.Error}");
                    return Response<RefreshKeysResponse>.Failure(response.Error);
                }
            }
            catch(Exception ex)
            {
                logger.Error(ex, "Failure during refresh public keys");
                return Response<RefreshKeysResponse>.Failure(new Error(ex.Message));
            }
        }

        /// <summary>
        /// Removes an approved contact for the given key; HTTP failures are logged with their
        /// exception before any non-success returns its error.
        /// </summary>
        public Response<Unit> RemoveApprovedContact(PublicKey publicKey)
        {
            var response = client.RemoveApprovedContact(publicKey);
            if (response.Status == ResponseStatus.Failure)
            {
                if(response.Error is HttpError error)
                {
                    logger.Error(error.Response.ErrorException, "Failure during revoke public key contact");
                }
            }

            if (response.Status != ResponseStatus.Success)
            {
                return Response<Unit>.Failure(response.Error);
            }

            return Response<Unit>.Success(Unit.Default);
        }

        /// <summary>
        /// Copies each search result field by field into a PublicKey, keeping the server's order; a
        /// result with no entries gives an empty list.
        /// </summary>
        private List<PublicKey> TransformToPublicKeys(PublicKeySearchResult searchResult)
        {
            var keys = new List<PublicKey>();

            foreach (var item in searchResult.Results)
            {
                var key = new PublicKey
                {
                    id = item.Id,
                    UserId = item.UserId,
                    PublicKeyText = item.PublicKey,
                    Email = item.EmailAddress,
                    FirstName = item.FirstName,
                    LastName = item.LastName,
                    KeyType = item.KeyType,
                    Status = item.Status,
                    TrustType = item.TrustType,
                    RegisteredAt = item.RegisteredAt,
                    RefreshedAt = item.RefreshedAt
                };

                keys.Add(key);
            }

            return keys;
        }
        #region DeadDrop IMessageService
        /// <summary>
        /// Uploads one message for the recipient key using the sender's key pair; only HTTP
        /// failures are logged, but any non-success returns its error.
        /// </summary>
        public Response<Unit> SendMessage(KeyPair keyPair, PublicKey sentToKey, UploadMessageFile uploadMessageFile)
        {
            var response = client.SendMessage(keyPair, sentToKey, uploadMessageFile);
            if (response.Status == ResponseStatus.Failure && response.Error is HttpError error)
            {
                logger.Error(error.Response.ErrorException, "Failure during send message");
            }
            if (response.Status != ResponseStatus.Success)
            {
                return Response<Unit>.Failure(response.Error);
            }

            return Response<Unit>.Success(Unit.Default);
        }

        public bool MessagesExist()
        {
            var response = client.MessageExists();
            if (response.Status == ResponseStatus.Success)
            {
                // The header is read as raw text and must equal "1" exactly; unlike the
                // int.TryParse test in GetRemoteHighWaterMark, "01" gives false here, and a
                // missing header defaults to "0".
                var messagesExist = GetHeader(response.Value, "messagesExist", "0", x => x);
                return string.CompareOrdinal(messagesExist, "1") == 0;
            }

            // A failed request answers false, the same as "no messages".
            return false;
        }

        /// <summary>
        /// Returns the message-queue stats that GetMessageFiles uses for progress; a failure
        /// without an HttpError, or a non-success status, reaches the generic failure at the end.
        /// </summary>
        public virtual Response<MessageStats> GetMessageStats()
        {
            try
            {
                var response = client.GetMessagesStats();
                if (response.Status == ResponseStatus.Success)
                {
                    // An exception from the call or from deserialization is caught below and
                    // returned as its message.
                    return Response<MessageStats>.Success(
                        JsonConvert.DeserializeObject<MessageStats>(response.Value.Content ?? string.Empty)
                        );
                }
                if (response.Status == ResponseStatus.Failure && response.Error is HttpError error)
                {
                    logger.Error(error.Response.ErrorException, "Failure during GetMessageStats");

                    return Response<MessageStats>.Failure(response.Error);
                }
            }
            catch (Exception ex)
            {
                return Response<MessageStats>.Failure(ex.Message);
            }

            return Response<MessageStats>.Failure("Failure getting messages stats");
        }

        /// <summary>
        /// Downloads waiting messages in parts, the same way GetChanges does, into
        /// codebook-messages-{MaxCSN}.db files. Each file also records the sender, encrypted
        /// session key and signature from its first payload, and exceptions are returned as a
        /// Failure instead of being thrown.
        /// </summary>
        public Response<List<DownloadMessageFile>> GetMessageFiles(IKeyStore keyStore, string directoryForRemoteChanges, Action<string, string> progressChangedFunc, SessionTrackingOptions options)
        {
            logger.Debug("Entered GetMessages");
            var fileList = new List<DownloadMessageFile>();
            FileStream stream = null;
            try
            {
                long? part = null;

                long currentPayloadMaxCsn = -1;
                bool fetch = true;

                long totalPartCount = 0;
                // Starts at -1 and advances to each payload's MaxCSN, so the first request asks
                // for messages from the very start.
                var startFromCsn = -1L;

                while (fetch)
                {
                    // The stats take no CSN, so each pass asks for the whole queue; a failure only
                    // turns off progress for that pass.
                    var messageStatsResult = GetMessageStats();
                    var stats = (messageStatsResult.Status == ResponseStatus.Success) ? messageStatsResult.Value : null;
                    bool showProgressStats = (stats != null) ? stats.TotalSize > 1024 * 1000 : false; // 1024KB/1MB

                    if (stats != null)
                    {
                        logger.Debug($"Query stats part count:{stats.Count}");
                    }

                    logger.Trace(string.Format("Requesting GetMessages from csn:{0} part:{1}", startFromCsn, part));
                    var response = client.GetMessages(startFromCsn, part);
                    if (response.Status == ResponseStatus.Failure && response.Error is HttpError httpError)
                    {
                        logger.Info($"GetMessages response error with status code:{httpError.Response.StatusCode}({(int)httpError.Response.StatusCode})");
                        // Same 500 and 401 handling as GetChanges; the finally closes any open
                        // file on these returns.
                        if (httpError.Response.StatusCode == HttpStatusCode.InternalServerError)
                        {
                            return Response<List<DownloadMessageFile>>.Failure(httpError);
                        }
                        else if (httpError.Response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            logger.Info("User unauthenticated on remote");

                            //Update UI immediately - BeginInvoke
                            SignOut(AuthenticationChangeSource.Server);

                            return Response<List<DownloadMessageFile>>.Failure(httpError);
                        }

                        return response.ErrorAs<List<DownloadMessageFile>>();
                    }

                    var result = response.Value;
                    if (result.StatusCode == HttpStatusCode.OK)
                    {
                        // A 200 with an empty body ends the loop, as in GetChanges.
                        if (string.IsNullOrEmpty(result.Content))
                        {
                            fetch = false;
                            continue;
                        }
                        var payload = JsonConvert.DeserializeObject<DownloadMessagePayload>(result.Content);

                        // A schema version above 32 aborts with the same localized messages as
                        // GetChanges.
                        if (payload.SchemaVersion > 32)
                        {
                            string errorMsg = string.Empty;
                            if (DateTime.TryParse(payload.ReceivedAt, out var receivedDate))
                            {
                                errorMsg = string.Format(Resources.RemoteSchemaVersionHigherThanLocalDateAndTimeTemplate, payload.SchemaVersion, receivedDate.ToShortDateString(), receivedDate.ToShortTimeString());
                            }
                            else
                            {
                                errorMsg = string.Format(Resources.RemoteSchemaVersionHigherThanLocalTemplate, payload.SchemaVersion);
                            }
                            return Response<List<DownloadMessageFile>>.Failure(errorMsg);                            
                        }

                        startFromCsn = payload.MaxCSN;
                        part = payload.Part;
                        if (part != null)
                        {
                            totalPartCount++;
                        }
                        byte[] changes = Convert.FromBase64String(payload.Change);

                        logger.Trace(string.Format("Receiving part:{0} for changeset:{1}", part, startFromCsn));

                        if (stats != null)
                        {
                            // Same rounding as GetChanges, but the divisor is the message Count;
                            // for example 1 part of 4 gives 25 percent.
                            int percent = (int)Math.Round((100d * (double)totalPartCount) / (double)stats.Count);
                            var message = string.Format(Resources.ReceivingChangesPercentTemplate, percent);
                            logger.Debug(message);

                            logger.Trace($"stats percent:{percent} from totalPartCount:{totalPartCount} stats.Count:{stats.Count}");

                            if (showProgressStats && progressChangedFunc != null)
                            {
                                progressChangedFunc(string.Empty, message);
                            }
                        }

                        string currentFilenameAndPath = string.Empty;
                        if (currentPayloadMaxCsn == -1)
                        {
                            currentPayloadMaxCsn = startFromCsn;

                            currentFilenameAndPath = Path.Combine(directoryForRemoteChanges, $"codebook-messages-{startFromCsn}.db");
                            // The session key and signature are decoded before the file is opened,
                            // so a malformed value throws without creating the file, and the catch
                            // below returns the error.
                            byte[] encryptedSessionKey = Convert.FromBase64String(payload.EncryptedSessionKey);
                            byte[] signature = Convert.FromBase64String(payload.Signature);
                            stream = this.applicationContext.FileSystem.Open(currentFilenameAndPath, FileMode.OpenOrCreate);

                            var dm = new DownloadMessageFile
                            {
                                FilenamePath = currentFilenameAndPath,
                                MaxCSN = payload.MaxCSN,
                                EncryptedSessionKey = encryptedSessionKey,
                                Signature = signature,
                                FromId = payload.FromId
                            };
                            fileList.Add(dm);
                        }
                        else if (currentPayloadMaxCsn != startFromCsn)
                        {
                            // A new MaxCSN closes the previous file and starts a new one, decoding
                            // the new group's key and signature first.
                            string nextFilenameAndPath = Path.Combine(directoryForRemoteChanges, $"codebook-messages-{startFromCsn}.db");
                            byte[] encryptedSessionKey = Convert.FromBase64String(payload.EncryptedSessionKey);
                            byte[] signature = Convert.FromBase64String(payload.Signature);

                            var currentFilename = new FileInfo(stream?.Name).Name;
                            logger.Trace($"Attempting to flush {currentFilename} to disk");
                            stream?.Flush(); // Flush to disk
                            logger.Trace($"Attempting to close {currentFilename}");
                            stream?.Close();
                            logger.Trace($"Close {currentFilename} completed");

                            var dm = new DownloadMessageFile
                            {
                                FilenamePath = nextFilenameAndPath,
                                MaxCSN = payload.MaxCSN,
                                EncryptedSessionKey = encryptedSessionKey,
                                Signature = signature,
                                FromId = payload.FromId
                            };

                            fileList.Add(dm);
                            stream = this.applicationContext.FileSystem.Open(nextFilenameAndPath, FileMode.OpenOrCreate);
                            currentPayloadMaxCsn = startFromCsn;
                        }

                        var currentFilenameAndPath2 = new FileInfo(stream?.Name).Name;
                        logger.Trace(string.Format("Attempting to write {0:n0} bytes to {1}", changes.Length, currentFilenameAndPath2));
                        // Appends this part at the current stream position, so the parts of one
                        // message follow each other in arrival order.
                        stream.Write(changes, 0, changes.Length);
                        logger.Trace($"Write successful to {currentFilenameAndPath2}");
                    }
                    else
                    {
                        return Response<List<DownloadMessageFile>>.Failure(string.Format("Failed to retrieve changes from CSN:{0}, status code:{1} error:{2}", startFromCsn, result.StatusCode, result.ErrorMessage));
                    }
                }

                stream?.Flush(); // Flush to disk
                stream?.Close();
            }
            catch (Exception ex)
            {
                // Unlike GetChanges, exceptions such as a malformed Base64 body end up here as a
                // Failure; files already written stay on disk and are not listed.
                logger.Error(ex, "Failure during GetMessageFiles");
                return Response<List<DownloadMessageFile>>.Failure(new Error(ex.Message));
            }
            finally
            {
                // Runs on every exit path, so the open message file is closed even after an early
                // return or an exception.
                stream?.Close();
            }

            return Response<List<DownloadMessageFile>>.Success(fileList);
        }

        /// <summary>
        /// Deletes the messages up to maxCSN on the server; a failure is only logged, and false is
        /// returned.
        /// </summary>
        public bool DeleteMessage(long maxCSN)
        {
            var response = client.DeleteMessage(maxCSN);
            if (response.Status == ResponseStatus.Success)
            {
                return true;
            }

            if (response.Status == ResponseStatus.Failure && response.Error is HttpError error)
            {
                logger.Error(error.Response.ErrorException, "Failure during message deletion");
            }

            return false;
        }

        /// <summary>
        /// Sends a DELETE to the contacts-updated endpoint; a non-success returns its error, and
        /// exceptions are turned into an Error carrying their message.
        /// </summary>
        public Response<Unit> DeleteContactsUpdated()
        {
            try
            {
                logger.Debug("Sending DELETE to contacts updated endpoint");
                var response = client.DeleteContactsUpdated();
                if (response.Status == ResponseStatus.Success)
                    return Response<Unit>.Success(Unit.Default);

                if(response.Error is HttpError error)
                {
                    logger.Error(error.Response.ErrorException, "Failure during delete contact updated");
                }

                return Response<Unit>.Failure(response.Error);
            }
            catch(Exception ex)
            {
                logger.Error(ex, "Exception when sending DELETE to contacts updated endpoint");
                return Response<Unit>.Failure(new Error(ex.Message));
            }
        }

        /// <summary>
        /// Approves a pending contact for the key; a non-success returns its error, and exceptions
        /// are caught, logged and returned as an Error.
        /// </summary>
        public Response<Unit> ApprovePendingContact(PublicKey publicKey)
        {
            try
            {
                var response = client.ApprovePendingContact(publicKey);
                if (response != null && response.Status == ResponseStatus.Success)
                {
                    return Response<Unit>.Success(Unit.Default);
                }
                return Response<Unit>.Failure(response.Error);
            }
            catch(Exception ex)
            {
                logger.Error(ex, "Failure to approve pending contact");
                return Response<Unit>.Failure(new Error(ex.Message));
            }
        }

        /// <summary>
        /// Same handling as ApprovePendingContact, but for the untrust call.
        /// </summary>
        public Response<Unit> UntrustContact(PublicKey publicKey)
        {
            try
            {
                var response = client.UntrustContact(publicKey);
                if (response != null && response.Status == ResponseStatus.Success)
                {
                    return Response<Unit>.Success(Unit.Default);
                }
                return Response<Unit>.Failure(response.Error);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failure to approve pending contact");
                return Response<Unit>.Failure(new Error(ex.Message));
            }
        }

        /// <summary>
        /// Same handling as ApprovePendingContact, but for cancelling a pending contact.
        /// </summary>
        public Response<Unit> CancelPendingContact(PublicKey publicKey)
        {
            try
            {
                var response = client.CancelPendingContact(publicKey);
                if (response != null && response.Status == ResponseStatus.Success)
                {
                    return Response<Unit>.Success(Unit.Default);
                }
                return Response<Unit>.Failure(response.Error);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failure to cancel pending contact");
                return Response<Unit>.Failure(new Error(ex.Message));
            }
        }

        /// <summary>
        /// Sends a contact request to the address; a 409 counts as Success with the "already
        /// exists" text, so the caller sees the duplicate as a success.
        /// </summary>
        public Response<String> SendContactRequest(string emailAddress)
        {
            var errorMessage = "An error occurred sending contact request.";
            try
            {
                var response = client.SendContactRequest(emailAddress);

                if (response == null)
                    return Response<String>.Failure(errorMessage);

                switch(response.Status)
                {
                    case ResponseStatus.Success:
                        switch (response.Value.StatusCode)
                        {
                            case HttpStatusCode.OK:
                                return Response<String>.Success(Resources.YourRequestHasBeenSent);
                            case HttpStatusCode.Conflict:
                                return Response<String>.Success(Resources.ThisContactAlreadyExists);
                            default:
                                // Any other status on a successful transport is logged and
                                // reported with the fixed error message rather than the server's
                                // own text.
                                logger.Error($"Send contact request reported HTTP status: {response.Value.StatusCode}");
                                return Response<String>.Failure(new Error(errorMessage));
                        }
                    case ResponseStatus.Failure:
                        return Response<String>.Failure(response.Error);
                    default:
                        // Covers any response status other than Success and Failure, returned with
                        // the same fixed message.
                        return Response<String>.Failure(errorMessage);
                }
            }
            catch(Exception ex)
            {
                logger.Error(ex, "Failure to send contact request");
                return Response<String>.Failure(new Error(ex.Message));
            }
        }

        #endregion
        /// <summary>
        /// Returns the parsed value of the first header whose name matches exactly, with case
        /// counting; a missing header, a null Headers list or any exception from parse gives
        /// defaultValue, for example a serverHWM of "abc" gives 0.
        /// </summary>
        private T GetHeader<T>(RestResponse result, string name, T defaultValue, Func<string, T> parse)
        {
            try
            {
                if (result.Headers != null)
                {
                    var header = result.Headers.ToList().Where(x => x.Name == name).FirstOrDefault();
                    if (header != null)
                    {
                        // The header value is turned into a string before parsing, so each parse
                        // function receives text whatever type the header value holds.
                        return parse(header.Value.ToString());
                    }
                }
            }
            catch (Exception) { }

            return defaultValue;
        }
    }
}
