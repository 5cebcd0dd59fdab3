using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NLog;
using RestSharp;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Properties;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop.Model;
using Evvefen.StripLib.Sync.CodebookCloud.Subscriptions;
using RestRequest = RestSharp.RestRequest;
using HttpTracer;
using HttpTracer.Logger;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Web;

namespace Evvefen.StripLib.Sync.CodebookCloud
{
    /// <summary>
    /// One instance keeps one credentials object and one RestClient for its whole life; SignOut
    /// swaps in a fresh client and resets the credentials, so the same instance can log in again
    /// afterwards.
    /// </summary>
    public class OAuthClient
    {
        /// <summary>
        /// Static, so the nested RedirectListener can log through it without an instance of the
        /// outer class.
        /// </summary>
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Raised by UpdateCredentials after every successful token response, carrying the same
        /// object this client keeps in `credentials`, so a handler sees the new access token,
        /// refresh token, expiry and authorization id together.
        /// </summary>
        public event EventArgHandler<OAuthCredentials> CredentialsUpdated;

        /// <summary>
        /// Replaced by each BuildRestClient call; the login flows hand its CookieContainer to a
        /// second, non-redirecting client so the server session cookies set here carry over.
        /// </summary>
        private RestClient restClient;

        /// <summary>
        /// Used as a path segment in the storage and messages routes and as the second scope value
        /// in the consent requests.
        /// </summary>
        private const string ResourceUrlComponent = "codebook";

	    /// <summary>
	    /// Only RequestRemoteAuthorizationCode uses this receiver; its redirect URL is built from
	    /// LocalServerCodeReceiver.port, unlike the literal loopback URL used by the login flows
	    /// below.
	    /// </summary>
	    private readonly LocalServerCodeReceiver receiver = 
	    new LocalServerCodeReceiver(SyncServiceType.CodebookCloud, 
	        	    $"http://127.0.0.1:{LocalServerCodeReceiver.port}/authorize/");

        /// <summary>
        /// Joined as "ClientId:ClientSecret", UTF-8 encoded and Base64'd to form the HTTP Basic
        /// Authorization header on client-authenticated endpoints; ClientId is also sent on its own
        /// as client_id and inside upload bodies.
        /// </summary>
        public const string ClientId = "Codebook for Windows";
        public const string ClientSecret = "YOUR_CLIENT_SECRET";
        /// <summary>
        /// HTTP status 429; AccountExists casts it to HttpStatusCode and counts it as a
        /// non-failure.
        /// </summary>
        public static readonly int TOO_MANY_REQUESTS = 429;

        private readonly IApplicationContext applicationContext;
        private readonly IOAuthCredentialStore credentialStore;

        /// <summary>
        /// Null until VerifyCredentialsAcquired loads it from the store or UpdateCredentials
        /// creates it; SignOut sets it to OAuthCredentials.UnAuthenticated.
        /// </summary>
        private OAuthCredentials credentials;
        private readonly string codebookCloudBaseUrl;
        public string BaseUrl => codebookCloudBaseUrl;

        /// <summary>
        /// Space-separated scope list; it is escaped with Uri.EscapeDataString before being sent as
        /// the authorize request's scope parameter.
        /// </summary>
        public static string DefaultScope = "subscription codebook";

        /// <summary>
        /// Number of Base64 characters sent per upload request (10,485,760); read through
        /// GetUploadChunkSize so subclasses can change it.
        /// </summary>
        public const int UPLOAD_CHUNK_SIZE = 10485760;
        /// <summary>
        /// SendChangeset calls the progress callback only when the encoded file is larger than this
        /// many characters.
        /// </summary>
        public const int MIN_FILE_SIZE_IN_BYTES_FOR_PROGRESS_REPORTING = 1024000;

        /// <summary>
        /// One-shot loopback HTTP listener: on a background task it waits for a single request to
        /// the redirect URL and passes that request's "code" query value to the callback. The
        /// static `listener` field holds the most recently built HttpListener, so building a new
        /// one closes the previous one, even if it belongs to another instance.
        /// </summary>
        public class RedirectListener
        {
            private readonly string redirectUrl;
            private readonly Action<string> handleAuthenticationCode;
            /// <summary>
            /// The listener this instance is using, kept so Dispose can close it from the caller's
            /// thread.
            /// </summary>
            private HttpListener source;
            /// <summary>
            /// Shared by all instances; see BuildHttpListener.
            /// </summary>
            private static HttpListener listener;

            public RedirectListener(string redirectUrl, Action<string> handleAuthenticationCode)
            {
                this.redirectUrl = redirectUrl;
                this.handleAuthenticationCode = handleAuthenticationCode;
            }

            /// <summary>
            /// Returns at once. The task blocks in GetContext until one request arrives or the
            /// listener is closed. Closing it, for example through Dispose, ends the wait with an
            /// exception, which the catch logs at Info level. The callback runs on the task's
            /// thread, not the caller's.
            /// </summary>
            public void Listen()
            {
                Task.Run(() =>
                {
                    using (source = BuildHttpListener())
                    {
	                    try
	                    {
		                    // HttpListener requires each prefix to end in "/", as the redirect
		                    // URLs passed in here do.
		                    source.Prefixes.Add(redirectUrl);
		                    source.Start();

		                    // Only the first incoming request is read; its query string is
		                    // expected to carry the authorization code.
		                    var authCode = GetQueryStringToken(source.GetContext());

		                    // The callback receives an empty string when the request had no single
		                    // "code" value.
		                    handleAuthenticationCode?.Invoke(authCode);
	                    }
	                    catch (Exception e)
	                    {
		                    logger.Info(e, "An error occurred listening for an authentication token");
	                    }
	                    finally
	                    {
		                    // Closing in finally frees the port even when GetContext or the
		                    // callback throws; the using block then disposes the same object.
		                    source.Close();
	                    }
                    }
                });
            }

            /// <summary>
            /// Closing from the caller's thread unblocks a pending GetContext.
            /// ObjectDisposedException is swallowed because the background task may already have
            /// closed and disposed the listener.
            /// </summary>
            public void Dispose()
            {
                if (source != null)
                {
                    try
                    {
                        source.Close();
                    }
                    catch (System.ObjectDisposedException)
                    {
                    }
                }
            }

            /// <summary>
            /// Closes the listener built last, by any instance, before creating a new one, so at
            /// most one listener built here is open at a time.
            /// </summary>
            private HttpListener BuildHttpListener()
            {
                if (listener != null)
                {
                    listener.Close();
                    listener = null;
                }

                listener = new HttpListener();
                return listener;
            }

            /// <summary>
            /// Returns the code only when the query has exactly one "code" value. For "?code=a" it
            /// returns "a". For "?code=a&amp;code=b" it returns an empty string. When there is no
            /// "code" key, GetValues returns null and the result is also an empty string.
            /// </summary>
            private static string GetQueryStringToken(HttpListenerContext context)
            {
                var indemnityDisclaimerAcknowledged = string.Empty;

                var values = context.Request.QueryString.GetValues("code");
                if (values != null && values.Length == 1)
                {
                    indemnityDisclaimerAcknowledged = values[0];
                }

                return indemnityDisclaimerAcknowledged;
            }
        }

        /// <summary>
        /// A null credentialStore throws ArgumentNullException. A null or empty configured base URL
        /// throws ArgumentException. The RestClient is built last because BuildRestClient reads
        /// codebookCloudBaseUrl.
        /// </summary>
        public OAuthClient(IApplicationContext applicationContext, IOAuthCredentialStore credentialStore)
        {
            this.applicationContext = applicationContext;
            this.credentialStore = credentialStore ?? throw new ArgumentNullException(nameof(credentialStore));

            this.codebookCloudBaseUrl = applicationContext.ApplicationConfiguration.CodebookCloudUrl;
            if (string.IsNullOrEmpty(this.codebookCloudBaseUrl))
            {
                throw new ArgumentException($"Codebook Cloud URL not provided, unable to proceed");
            }

	        BuildRestClient();
        }

        /// <summary>
        /// Creates a client with a new, empty cookie jar, which drops any server session from an
        /// earlier login. It follows redirects and times out after 30 s (30,000 ms).
        /// </summary>
        public virtual void BuildRestClient()
        {
            var traceLogger = new NLogHttpTraceLogger(logger);
            var cookieContainer = new CookieContainer();
            restClient = new RestClient(new RestClientOptions(codebookCloudBaseUrl)
            {
                FollowRedirects = true,
                CookieContainer = cookieContainer,
                MaxTimeout =  (int)TimeSpan.FromSeconds(30).TotalMilliseconds
            });

	        // ServicePointManager is process-wide, so this 10-second DNS refresh timeout applies
	        // to every HTTP connection in the process, not just this client.
	        ServicePointManager.DnsRefreshTimeout = (int)TimeSpan.FromSeconds(10).TotalMilliseconds;

	        // Logged at Trace level so the configured endpoint can be checked in logs.
	        logger.Trace($"Codebook Cloud base URL: {this.codebookCloudBaseUrl}");
        }

        /// <summary>
        /// Authenticates with the client's Basic credentials rather than a user token. Statuses
        /// 200, 404 and 429 all return Success carrying the raw response, so the caller must read
        /// StatusCode to tell an existing account from a missing one or a rate-limited request. Any
        /// other status returns Failure with an HttpError.
        /// </summary>
        public Response<RestResponse> AccountExists(string emailAddress)
        {
            string authKey = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{ClientId}:{ClientSecret}"));

            // Unlike most calls here, this sends the vendor media type as both Content-Type and
            // Accept.
            var request = new RestRequest("rest/account_exists_v2", Method.Post);
	        request.AddHeader("Content-Type", "application/vnd.evvefen.codebook-v1+json");
	        request.AddHeader("Accept", "application/vnd.evvefen.codebook-v1+json");

	        request.AddHeader("Authorization", $"Basic {authKey}");
            request.AddJsonBody(new
            {
                emailAddress
            });

            var response = restClient.Execute(request);

            if (response.StatusCode != HttpStatusCode.OK &&
                response.StatusCode != HttpStatusCode.NotFound &&
                response.StatusCode != (HttpStatusCode)TOO_MANY_REQUESTS)
            {
                return Response<RestResponse>.Failure(new HttpError(response));
            }

            return Response<RestResponse>.Success(response);
        }

        /// <summary>
        /// Client Basic authentication. The invitation code goes straight into the URL path. Only a
        /// 200 counts as success.
        /// </summary>
        public Response<RestResponse> GetInvitation(string invitationCode)
        {
	        string authKey = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{ClientId}:{ClientSecret}"));

	        var request = new RestRequest($"rest/invitation/{invitationCode}", Method.Get);
	        request.AddHeader("Accept", "application/vnd.evvefen.codebook-v1+json");
	        request.AddHeader("Authorization", $"Basic {authKey}");

	        var response = restClient.Execute(request);

	        if (response.StatusCode != HttpStatusCode.OK)
	        {
		        return Response<RestResponse>.Failure(new HttpError(response));
	        }

	        return Response<RestResponse>.Success(response);
        }

        /// <summary>
        /// Posts the registration JSON with client Basic authentication; the password travels in
        /// the body as `password`. Only a 200 counts as success.
        /// </summary>
        public Response<RestResponse> CreateAccount(string emailAddress, string codebookCloudPassword, string firstName, string lastName, string invitationCode)
        {
	        string authKey = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{ClientId}:{ClientSecret}"));

	        var request = new RestRequest("rest/registration", Method.Post);
	        request.AddHeader("Content-Type", "application/vnd.evvefen.codebook-v1+json");
			request.AddHeader("Accept", "application/json");
			request.AddHeader("Authorization", $"Basic {authKey}");
	        request.AddJsonBody(new
	        {
	            emailAddress,
	            password = codebookCloudPassword,
	            firstName,
	            lastName,
	            invitationCode
	        });

	        var response = restClient.Execute(request);

	        if (response.StatusCode != HttpStatusCode.OK)
	        {
		        return Response<RestResponse>.Failure(new HttpError(response));
	        }

	        return Response<RestResponse>.Success(response);
        }

        /// <summary>
        /// Loads credentials from the store if none are held, without refreshing expired ones, then
        /// lets the credentials object decide. VerifyCredentialsAcquired throws ArgumentException
        /// when the store has nothing, so this can throw instead of returning false.
        /// </summary>
        public bool Authenticated()
        {
            // check to see if credentials needs to be set
            VerifyCredentialsAcquired(refreshIfExpired: false);
            return credentials.Authenticated();
        }

        /// <summary>
        /// The live object this client mutates on every token update; it is null until credentials
        /// are first loaded or issued.
        /// </summary>
        public OAuthCredentials Credentials
        {
            get
            {
                return this.credentials;
            }
        }

        /// <summary>
        /// Performs the OAuth refresh_token grant with client Basic authentication and the
        /// form-encoded refresh token. On 200, UpdateCredentials overwrites the tokens in place.
        /// Any exception, such as `credentials` being null, is turned into a Failure carrying the
        /// exception message.
        /// </summary>
        public OAuthAuthenticationResult RefreshAccessToken()
        {
            OAuthAuthenticationResult result;

            try
            {
                var request = new RestRequest("oauth2/token", Method.Post);

                var authKey = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{ClientId}:{ClientSecret}"));

                request.AddParameter("client_id", ClientId);
                request.AddParameter("grant_type", "refresh_token");
	            request.AddParameter("refresh_token", this.credentials.RefreshToken);

				request.AddHeader("Authorization", $"Basic {authKey}");
				request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
	            request.AddHeader("Accept", "application/json");

	            // Uses PerformRequest rather than the retrying variant. A 401 there calls
	            // VerifyCredentialsAcquired, which, with credentials still expired, would call
	            // back into this method.
	            var response = PerformRequest(request);
	            result = HandleAuthenticationResponse(response);
            }
            catch (Exception e)
            {
                result = OAuthAuthenticationResult.Failure(message: e.Message);
            }
           
            return result;
        }

        /// <summary>
        /// VerifyCredentialsAcquired already refreshes expired credentials; its result is not
        /// inspected here. If the credentials equal the UnAuthenticated value, the result is
        /// Failure with an empty message. Otherwise, if they are still expired, another refresh is
        /// attempted and its result returned; if not, Success.
        /// </summary>
        public OAuthAuthenticationResult RefreshAuthentication()
        {
	        VerifyCredentialsAcquired(refreshIfExpired : true);

	        if (OAuthCredentials.UnAuthenticated.Equals(credentials))
	        {
		        return OAuthAuthenticationResult.Failure(new Error(string.Empty));
	        }

	        return credentials.IsExpired() ? RefreshAccessToken() : OAuthAuthenticationResult.Success();
        }

        /// <summary>
        /// Exchanges a device authorization id and this machine's name for tokens. On 200 the
        /// credentials are updated from the body. On 404 or 500 the failure carries the response
        /// body. Any other status gets a fixed message, and exceptions become Failure with their
        /// message.
        /// </summary>
        public OAuthAuthenticationResult AuthenticateWithAuthorizationId(string authorizationId)
        {
            OAuthAuthenticationResult result = null;

            try
            {
                var authElement = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{ClientId}:{ClientSecret}"));

                var request = new RestRequest("rest/new_device_access_token", Method.Post);
                request.AddHeader("Authorization", $"Basic {authElement}");
                request.AddHeader("Content-Type", "application/vnd.evvefen.codebook-v1+json");

                request.AddJsonBody(new
                {
                    authorizationId,
	                machineName = applicationContext.OperatingSystem.MachineName
                });

                var response = PerformRequest(request);
	            if (response.StatusCode == HttpStatusCode.OK)
	            {
		            UpdateCredentials(response);
		            result = OAuthAuthenticationResult.Success();
	            }
	            else if (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.InternalServerError)
	            {
		            // this authorization identifier was not found, or invalid so inform the caller that we are unauthenticated
		            result = OAuthAuthenticationResult.Failure(response.Content);
	            }
	            else
	            {
		            result = OAuthAuthenticationResult.Failure("Unknown failure when requesting authentication token from refresh token");
	            }
            }
            catch (Exception e)
            {
                result = OAuthAuthenticationResult.Failure(message: e.Message);
            }

            return result;
        }

	    /// <summary>
	    /// Logs in with an emailed login-link token. A GET to oauth2/authorize returns a CSRF
	    /// header and session cookies. The token and CSRF value are posted to magic-link/login. The
	    /// authorization code then comes either from a consent POST's 302 Location header or from
	    /// the loopback listener. Finally the code is exchanged at oauth2/token.
	    /// </summary>
	    public OAuthAuthenticationResult AuthenticateWithCodebookCloudLoginLinkToken(string token)
		{
			logger.Debug("Entered AuthenticateWithCodebookCloudLoginLinkToken");
			OAuthAuthenticationResult result = null;

            try
            {
				// Prepare an authorization request in order to receive the CSRF token
				// required for login below
	            var authorizationRequest = new RestRequest("oauth2/authorize", Method.Get)
	            {
		            Resource = "oauth2/authorize"
	            };
	            authorizationRequest.AddHeader("Accept", "application/vnd.evvefen.codebook-v1+json");
	            // client_id and scope are escaped here and added with encode=false so RestSharp
	            // does not encode them a second time; redirect_uri and device_name are left to
	            // RestSharp's own encoding.
	            authorizationRequest.AddParameter("response_type", "code");
	            authorizationRequest.AddParameter("client_id", Uri.EscapeDataString(ClientId),
		            ParameterType.GetOrPost, false);
	            // OAuth requires the redirect_uri in the token exchange to match this one, and the
	            // listener prefix must match it too, so the three loopback URL literals in this
	            // method must stay identical.
	            authorizationRequest.AddParameter("redirect_uri", "http://127.0.0.1:57420/authorize/");
	            authorizationRequest.AddParameter("scope", Uri.EscapeDataString(DefaultScope),
		            ParameterType.GetOrPost, false);
	            authorizationRequest.AddParameter("device_name", applicationContext.OperatingSystem.MachineName);

	            // Sent through restClient, so its cookie jar keeps the session cookies that the
	            // later login POST and the non-redirecting client both send back.
	            var authorizationResponse = PerformRequest(authorizationRequest);

				// Null headers mean no HTTP response came back at all, such as a connection or DNS
				// error, so the transport exception is logged instead of a status.
				if (authorizationResponse?.Headers == null)
				{
					logger.Error($"Failure to request CSRF token {authorizationResponse?.ErrorException}");
					return OAuthAuthenticationResult.Failure($"Failed to make authorization request to Codebook Cloud.");
				}

				// Any non-200 status is turned into a failure whose message comes from the body's
				// OAuth error description when it parses.
				if (authorizationResponse.StatusCode != HttpStatusCode.OK)
	            {
		            return BuildAuthenticationFailureResult(authorizationResponse);
	            }

				// Takes the first header named exactly X-CSRF-TOKEN; CompareOrdinal makes the
				// match case-sensitive, and the value is null when no such header exists.
				var csrf = (string) authorizationResponse.Headers
					.Where(x => String.CompareOrdinal(x.Name, "X-CSRF-TOKEN") == 0)
					.Select(x => x.Value)
					.FirstOrDefault();

				// Perform a real login by posting the login link token with CSRF token
				// Expect the OAuth authorize response to be followed as a client redirect
				var loginRequest = new RestRequest("magic-link/login", Method.Post)
	            {
		            Resource = "magic-link/login"
	            };
				// The form fields are URL-encoded by RestSharp (encode=true) because the token and
				// CSRF value may contain reserved characters.
				loginRequest.AddParameter("_csrf", csrf, ParameterType.GetOrPost, true);
				loginRequest.AddParameter("token", token, ParameterType.GetOrPost, true);
				loginRequest.AddHeader("Accept", "text/html");
				loginRequest.AddHeader("Content-Type", "application/x-www-form-urlencoded");

				// This client does not follow redirects, so the consent POST's 302 can be read for
				// its Location. It reuses restClient's cookie jar so the server still recognises
				// the session.
				var newClient = new RestClient(new RestClientOptions(this.codebookCloudBaseUrl)
				{
					FollowRedirects = false,
					CookieContainer = restClient.Options.CookieContainer
				});

				// Actually receives the authorization token
				string authCode = String.Empty;
				// Created before the login is posted, so the handler can signal it from the
				// listener's worker thread. The else branch below checks it without waiting.
				var redirectEvent = new AutoResetEvent(false);
				// The callback stores the code in the captured authCode local and sets the event;
				// it runs on the listener's background thread.
				RedirectListener listener = new RedirectListener("http://127.0.0.1:57420/authorize/", (x) =>
				{
					authCode = x;
					redirectEvent.Set();
				});
				// Started before the login is posted, so a redirect to the loopback URL that
				// restClient follows during the login can be received.
				listener.Listen();

				// restClient follows redirects, so loginResponse is the last response in the
				// chain, and ResponseUri is the URL where the chain ended.
				var loginResponse = PerformRequest(loginRequest);
				// Closed as soon as the login returns; a code that reached the listener during the
				// redirect chain has already been stored by then.
				listener.Dispose();

				// if there is a failure authenticating with the magic link token, return failure
				var loginErrorMessage = (string)loginResponse.Headers?.Where(x => String.CompareOrdinal(x.Name, "error-message") == 0)
					.Select(x => x.Value).FirstOrDefault();
				if (!string.IsNullOrEmpty(loginErrorMessage))
				{
					return OAuthAuthenticationResult.Failure(loginErrorMessage);
				}

				// The upstream consent prevents the first-time user from seeing a consent screen.
				// The upsteam consent is a configuration on the backend that indicates whether or not a user
				// should be seeing a consent screen.
				// Ultimately we'll want to determine whether or not this request was an initial login.

				var locationHeader = loginResponse?.ResponseUri?.AbsolutePath.ToLower().Contains("consent") == true;
				if (locationHeader)
				{

					// Now that we have a CSRF token for the cloud's session do another authorization request
					var request = new RestRequest("oauth2/authorize", Method.Post);
					request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
					request.AddHeader("Accept", "application/vnd.evvefen.codebook-v1+json");

					// We have taken another cookie, this will be sent no matter what
					request.AddParameter("_csrf", (string)loginResponse.Headers?
						.Where(x => String.CompareOrdinal(x.Name, "X-CSRF-TOKEN") == 0)
						.Select(x => x.Value)
						.FirstOrDefault());

					// Send Codebook's client Id
					request.AddParameter("client_id", ClientId);

					// Ask for permission to access the Codebook Cloud subscription system and the Codebook data.
					// Codebook's cloud code will use these to produce an authorization token for the desktop client.
					request.AddParameter("scope", "subscription");
					// Adds a second scope field, so the form carries scope twice: "subscription"
					// and then ResourceUrlComponent.
					request.AddParameter("scope", ResourceUrlComponent);

					// Grab the state variable that is included in every response so we can send it back
					string state = (string)loginResponse.Headers?
						.Where(x => String.CompareOrdinal(x.Name, "state") == 0)
						.Select(x => x.Value)
						.FirstOrDefault() ?? String.Empty;
					// The state header value from the login response is echoed back; an empty
					// string is sent when the header is missing.
					request.AddParameter("state", state);

					// We should be getting a redirect to the login redirect url
					var response = newClient.Execute(request);

					// Only 302 Found means the server issued a code; any other status, including
					// 200, becomes a failure built from the response.
					if (response.StatusCode != HttpStatusCode.Found)
					{
						// if there is a failure authenticating with the magic link token, return failure
						return BuildAuthenticationFailureResult(response);
					}

					string authorizationRedirectUrl = (string)response.Headers?
						.Where(x => String.CompareOrdinal(x.Name, "Location") == 0)
						.Select(x => x.Value).FirstOrDefault();
					Uri uri = new Uri(authorizationRedirectUrl ?? String.Empty);
					authCode = HttpUtility.ParseQueryString(uri.Query).Get("code");
				}
				else
				{
					// A followed chain ending at a /login?error URL (compared in lower case) is
					// reported as a generic authentication failure.
					if (loginResponse.ResponseUri?.ToString().ToLower().Contains("/login?error") == true)
					{
						// one scenario we do have to catch from before is login when user is deactivated
						// or doesn't exist
						return OAuthAuthenticationResult.Failure("Failed to authenticate to Codebook Cloud.");
					}

					// Otherwise, we expect the login request itself to receive a 302 redirect that will
					// be intercepted by our listener entirely. The listener hands on the code before it
					// closes, and it is disposed by now, so a code that has not arrived never will:
					// authCode then stays empty and the exchange below fails.

					redirectEvent.WaitOne(0);
				}

				// 4. Now do the final exchange
				var finalRequest = new RestRequest("oauth2/token", Method.Post);
				// Standard authorization_code grant; authCode is whatever the consent branch or
				// the listener produced, and may be empty.
				finalRequest.AddParameter("grant_type", "authorization_code");
				finalRequest.AddParameter("code", authCode);
				finalRequest.AddParameter("redirect_uri", "http://127.0.0.1:57420/authorize/");

				var authKey = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{ClientId}:{ClientSecret}"));
				// The token endpoint is called with client Basic authentication, as in
				// RefreshAccessToken.
				finalRequest.AddHeader("Authorization", $"Basic {authKey}");
				finalRequest.AddHeader("Content-Type", "application/x-www-form-urlencoded");
				finalRequest.AddHeader("Accept", "application/json");

				// HandleAuthenticationResponse stores the new tokens on 200 and raises
				// CredentialsUpdated; otherwise it builds a failure from the body.
				var finalResponse = PerformRequest(finalRequest);
				result = HandleAuthenticationResponse(finalResponse);
			}
			catch (Exception e)
			{
				result = OAuthAuthenticationResult.Failure(message: e.Message);
			}

			return result;
		}
        /// <summary>
        /// Same five-step flow as the login-link method, but the user name is sent as a hint on the
        /// authorize GET, and the user name and password are posted to perform_login. The listener
        /// is disposed inside each branch rather than straight after the login POST.
        /// </summary>
        public OAuthAuthenticationResult AuthenticateWithLoginCredentials(string emailAddress, string codebookCloudPassword)
        {
	        OAuthAuthenticationResult result = null;

			try
			{
				// Prepare an authorization request in order to receive the CSRF token
				// required for login below
				var authorizationRequest = new RestRequest("oauth2/authorize", Method.Get)
				{
					Resource = "oauth2/authorize"
				};
				authorizationRequest.AddHeader("Accept", "application/vnd.evvefen.codebook-v1+json");
				authorizationRequest.AddParameter("response_type", "code");
				authorizationRequest.AddParameter("client_id", Uri.EscapeDataString(ClientId),
					ParameterType.GetOrPost, false);
				// Extra username parameter, absent from the login-link flow.
				authorizationRequest.AddParameter("username", emailAddress);
				authorizationRequest.AddParameter("redirect_uri", "http://127.0.0.1:57420/authorize/");
				authorizationRequest.AddParameter("scope", Uri.EscapeDataString(DefaultScope),
					ParameterType.GetOrPost, false);
				authorizationRequest.AddParameter("device_name", applicationContext.OperatingSystem.MachineName);

				var authorizationResponse = PerformRequest(authorizationRequest);

				if (authorizationResponse?.Headers == null)
				{
					return OAuthAuthenticationResult.Failure("Failed to make authorization request to Codebook Cloud.");
				}

				if (authorizationResponse.StatusCode != HttpStatusCode.OK)
				{
					return BuildAuthenticationFailureResult(authorizationResponse);
				}

				var csrf = (string)authorizationResponse.Headers
					.Where(x => String.CompareOrdinal(x.Name, "X-CSRF-TOKEN") == 0)
					.Select(x => x.Value)
					.FirstOrDefault();

				// Perform a real login by posting username and password with CSRF token
				// Expect the OAuth authorize response to be followed as a client redirect
				var loginRequest = new RestRequest("perform_login", Method.Post)
				{
					Resource = "perform_login"
				};
				loginRequest.AddParameter("_csrf", csrf, ParameterType.GetOrPost, true);
				loginRequest.AddParameter("username", emailAddress, ParameterType.GetOrPost, true);
				// Form fields are URL-encoded by RestSharp, so a password with "&" or "=" reaches
				// the server intact.
				loginRequest.AddParameter("password", codebookCloudPassword, ParameterType.GetOrPost, true);
				loginRequest.AddHeader("Accept", "text/html");
				loginRequest.AddHeader("Content-Type", "application/x-www-form-urlencoded");

				var newClient = new RestClient(new RestClientOptions(this.codebookCloudBaseUrl)
				{
					FollowRedirects = false,
					CookieContainer = restClient.Options.CookieContainer
				});

				// Actually receives the authorization token
				string authCode = String.Empty;
				var redirectEvent = new AutoResetEvent(false);
				RedirectListener listener = new RedirectListener("http://127.0.0.1:57420/authorize/", (x) =>
				{
					authCode = x;
					redirectEvent.Set();
				});
				listener.Listen();

				// Followed through restClient, so a redirect to the loopback URL is delivered to
				// the listener while this call runs.
				var loginResponse = PerformRequest(loginRequest);
				// First error-message header only; when it is non-empty the login fails with that
				// text.
				var loginErrorMessage = (string)loginResponse.Headers?.Where(x => String.CompareOrdinal(x.Name, "error-message") == 0)
					.Select(x => x.Value).FirstOrDefault();
				if (!string.IsNullOrEmpty(loginErrorMessage))
				{
					return OAuthAuthenticationResult.Failure(loginErrorMessage);
				}

				// The upstream consent prevents the first-time user from seeing a consent screen.
				// The upsteam consent is a configuration on the backend that indicates whether or not a user
				// should be seeing a consent screen.
				// Ultimately we'll want to determine whether or not this request was an initial login.
				var locationHeader = loginResponse?.ResponseUri?.AbsolutePath.ToLower().Contains("consent") == true;
				if (locationHeader)
				{
					// The code will come from the Location header in this branch, so the listener
					// is no longer needed.
					listener.Dispose();

					// Now that we have a CSRF token for the cloud's session do another authorization request
					var request = new RestRequest("oauth2/authorize", Method.Post);
					request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
					request.AddHeader("Accept", "application/vnd.evvefen.codebook-v1+json");

					// We have taken another cookie, this will be sent no matter what
					request.AddParameter("_csrf", (string)loginResponse.Headers?
						.Where(x => String.CompareOrdinal(x.Name, "X-CSRF-TOKEN") == 0)
						.Select(x => x.Value)
						.FirstOrDefault());

					// Send Codebook's client Id
					request.AddParameter("client_id", ClientId);

					// Ask for permission to access the Codebook Cloud subscription system and the Codebook data.
					// Codebook's cloud code will use these to produce an authorization token for the desktop client.
					request.AddParameter("scope", "subscription");
					// Second scope field; the form carries both "subscription" and
					// ResourceUrlComponent.
					request.AddParameter("scope", ResourceUrlComponent);

					// Grab the state variable that is included in every response so we can send it back
					string state = (string)loginResponse.Headers?
						.Where(x => String.CompareOrdinal(x.Name, "state") == 0)
						.Select(x => x.Value)
						.FirstOrDefault() ?? String.Empty;
					// Echoes the state header from the login response, or an empty string if it is
					// absent.
					request.AddParameter("state", state);

					// We should be getting a redirect to the login redirect url
					// If we're getting a 200, we have a log-in error
					var response = newClient.Execute(request);
					if (response.StatusCode != HttpStatusCode.Found)
					{
						return BuildAuthenticationFailureResult(response);

					}

					// The code is read from the redirect target's query string; a missing Location
					// makes the Uri constructor throw, which the outer catch turns into a Failure.
					string authorizationRedirectUrl = (string)response.Headers?
						.Where(x => String.CompareOrdinal(x.Name, "Location") == 0)
						.Select(x => x.Value).FirstOrDefault();
					Uri uri = new Uri(authorizationRedirectUrl ?? String.Empty);
					authCode = HttpUtility.ParseQueryString(uri.Query).Get("code");
				}
				else
				{
					// Otherwise, we expect the login request itself to receive a 302 redirect
					// that will be intercepted by our listener entirely. The listener hands on the
					// code before it closes, so a code that has not arrived by now never will:
					// authCode then stays empty and the exchange below fails.
					listener.Dispose();
					redirectEvent.WaitOne(0);
				}

				// 4. Now do the final exchange
				var finalRequest = new RestRequest("oauth2/token", Method.Post);
				// The code from the consent branch or the listener is exchanged together with the
				// same loopback redirect_uri.
				finalRequest.AddParameter("grant_type", "authorization_code");
				finalRequest.AddParameter("code", authCode);

				finalRequest.AddParameter("redirect_uri", "http://127.0.0.1:57420/authorize/");

				var authKey = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{ClientId}:{ClientSecret}"));
				finalRequest.AddHeader("Authorization", $"Basic {authKey}");
				finalRequest.AddHeader("Content-Type", "application/x-www-form-urlencoded");
				finalRequest.AddHeader("Accept", "application/json");

				// On 200 the credentials are updated and CredentialsUpdated is raised.
				var finalResponse = PerformRequest(finalRequest);
				result = HandleAuthenticationResponse(finalResponse);
			}
			catch (Exception e)
			{
				result = OAuthAuthenticationResult.Failure(message: e.Message);
			}

			return result;
		}

		/// <summary>
		/// Two requests in order. The GET to magic-link/send yields a CSRF header and session
		/// cookies in restClient's jar. The POST to magic-link/request then sends that CSRF value
		/// with the email address, so the server can email a login link. Each step returns Failure
		/// unless its status is 200.
		/// </summary>
		public Response<RestResponse> RequestCodebookCloudLoginLinkEmail(string emailAddress)
		{
            // Prepare a send magic link authentication request and parse the CSRF token
            var authorizationRequest = new RestRequest($"magic-link/send", Method.Get)
            {
	            Resource = $"magic-link/send"
            };
            // Goes through restClient so the cookies set by this GET come back with the POST
            // below.
            var authorizationResponse = PerformRequest(authorizationRequest);

            // Missing headers mean no HTTP response arrived.
            if (authorizationResponse?.Headers == null)
            {
				logger.Error($"HTTP Headers not found in response for magic link request");
	            return Response<RestResponse>.Failure($"Failed to make magic link request to Codebook Cloud.");
            }

            if (authorizationResponse.StatusCode != HttpStatusCode.OK)
            {
	            logger.Error($"Magic link request returned status code {authorizationResponse.StatusCode}");
	            return Response<RestResponse>.Failure($"Failed to make magic link request to Codebook Cloud.");
            }

            // Link the CSRF token and send off the login request with email date
            var csrf = (string)authorizationResponse.Headers
	            .Where(x => String.CompareOrdinal(x.Name, "X-CSRF-TOKEN") == 0)
	            .Select(x => x.Value)
	            .FirstOrDefault();

            var request = new RestRequest($"magic-link/request", Method.Post)
            {
	            Resource = "magic-link/request"
            };
            request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
            request.AddHeader("Accept", "text/html");
            request.AddParameter("_csrf", csrf, ParameterType.GetOrPost, true);
            request.AddParameter("username", emailAddress, ParameterType.GetOrPost, true);

            // The final failure carries RestSharp's ErrorMessage, not the response body.
            var response = PerformRequest(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
	            return Response<RestResponse>.Failure(response.ErrorMessage);
            }

            return Response<RestResponse>.Success(response);
        }

        /// <summary>
        /// Builds the full authorize URL with the receiver's redirect URL and this machine's name
        /// (URL-encoded here), passes it to receiver.Authenticate and returns whatever string that
        /// call produces.
        /// </summary>
        protected virtual string RequestRemoteAuthorizationCode()
        {
            var redirectUri = receiver.RedirectUrl;
            var machineName = HttpUtility.UrlEncode(applicationContext.OperatingSystem.MachineName);
            var requestUri = this.codebookCloudBaseUrl + $"/oauth2/authorize?response_type=code&client_id={ClientId}&redirect_uri={redirectUri}&scope={DefaultScope}&device_name={machineName}";

            return receiver.Authenticate(requestUri);
        }

        /// <summary>
        /// Revokes the refresh token at /oauth2/revoke with client Basic authentication. Whatever
        /// happens, including exceptions from VerifyCredentialsAcquired, the finally block rebuilds
        /// the RestClient, discarding session cookies, and sets credentials to UnAuthenticated, so
        /// the instance is signed out locally even when revocation fails.
        /// </summary>
        public Response<RestResponse> SignOut()
        {
            try
            {
                var result = VerifyCredentialsAcquired(refreshIfExpired : true);
                if (result.Status == ResponseStatus.Success)
                {
                    var request = new RestRequest("/oauth2/revoke", Method.Post);
                    var authKey = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{ClientId}:{ClientSecret}"));
                    request.AddHeader("Authorization", $"Basic {authKey}");

                    // The refresh token is the token revoked here.
                    request.AddParameter("token", credentials.RefreshToken);
                    var response = PerformRequestWithAuthenticationRetrySupport(request);

                    return response.StatusCode == HttpStatusCode.OK ?
                        Response<RestResponse>.Success(response) :
                        Response<RestResponse>.Failure(new HttpError(response));
                }
                else
                {
                    return Response<RestResponse>.Failure(new Error("Unable to revoke server credentials"));
                }
            }
            finally
            {
                this.BuildRestClient();
                this.credentials = OAuthCredentials.UnAuthenticated;
            }
        }

        /// <summary>
        /// GET /profile with the bearer token; only 200 is success.
        /// </summary>
        public Response<RestResponse> GetUser()
        {
            var result = VerifyCredentialsAcquired(refreshIfExpired : true);
            if (result.Status == ResponseStatus.Failure)
            {
                return result.ErrorAs<RestResponse>();
            }

            var request = new RestRequest("/profile", Method.Get);

            request.AddHeader("Authorization", $"Bearer {credentials.AccessToken}");
            request.AddHeader("Accept", "application/vnd.evvefen.codebook-v1+json");

            var response = PerformRequestWithAuthenticationRetrySupport(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                return Response<RestResponse>.Failure(new HttpError(response));
            }

            return Response<RestResponse>.Success(response);
        }

	    /// <summary>
	    /// Sends HEAD to the storage route. A HEAD response has no body, so callers take what they
	    /// need from the response headers. Only 200 is success.
	    /// </summary>
	    public virtual Response<RestResponse> GetRemoteHighWaterMark()
	    {
		    var result = VerifyCredentialsAcquired(refreshIfExpired: true);
		    if (result.Status == ResponseStatus.Failure)
		    {
			    return result.ErrorAs<RestResponse>();
		    }

		    var request = new RestRequest($"storage/{ResourceUrlComponent}", Method.Head);
		    request.AddHeader("Authorization", $"Bearer {credentials.AccessToken}");
		    request.AddHeader("Accept", "application/vnd.evvefen.codebook-v1+json");

		    var response = PerformRequestWithAuthenticationRetrySupport(request);
		    if (response.StatusCode != HttpStatusCode.OK)
		    {
			    return Response<RestResponse>.Failure(new HttpError(response));
		    }

		    return Response<RestResponse>.Success(response);
	    }

	    /// <summary>
	    /// Opens the file through the application's file system abstraction and writes its Base64
	    /// form to tempFilePath. It returns the long from Base64FileWriter.Write, which both upload
	    /// methods use as the number of characters to split into chunks.
	    /// </summary>
	    public virtual long EncodeChangesetToBase64File(string changesetFilePath, string tempFilePath)
	    {
		    using (var fileStream = applicationContext.FileSystem.Open(changesetFilePath, FileMode.Open))
		    using (var outputWriter = new StreamWriter(tempFilePath))
		    {
			    var encoder = new Base64FileWriter(fileStream, outputWriter);
			    return encoder.Write();
		    }
	    }

        /// <summary>
        /// Reports a remote change number using client Basic authentication, with the user's access
        /// token and authorization id in the JSON body. Credentials are loaded from the store only
        /// when none are held, and expiry is not checked here.
        /// </summary>
        public virtual Response<RestResponse> SendRemoteCSN(long remoteCsn)
        {
	        string authKey = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{ClientId}:{ClientSecret}"));

	        var request = new RestRequest("rest/updateRemoteCsn", Method.Put);
	        if (credentials == null)
	        {
		        credentials = credentialStore.GetCodebookCloudCredentials();
            }

	        request.AddHeader("Authorization", $"Basic {authKey}");
	        request.AddHeader("Content-Type", "application/vnd.evvefen.codebook-v1+json");

	        request.AddJsonBody(new
	        {
		        accessToken = credentials.AccessToken,
		        authorizationId = credentials.AuthorizationId,
		        remoteCsn
	        });

	        var response = PerformRequestWithAuthenticationRetrySupport(request);

	        if (response.StatusCode != HttpStatusCode.OK)
	        {
		        return Response<RestResponse>.Failure(new HttpError(response));
	        }

	        return Response<RestResponse>.Success(response);
        }

		/// <summary>
		/// Uploads a changeset as a sequence of PUT requests. The file is Base64-encoded to a temp
		/// file, split into chunks of GetUploadChunkSize characters, and each chunk is sent with
		/// its index, the total count and a shared requestChangesetId, so the server can tell which
		/// parts belong together. Sending stops at the first non-200 part, and the last response
		/// received decides success. The temp file is deleted in finally on every path.
		/// </summary>
		public Response<RestResponse> SendChangeset(string changesetPath, bool isOverwrite, bool isConsolidated, Action<string, string> progressChangedFunc)
		{
			var response = default(RestResponse);

			var base64FilePath = applicationContext.FileSystem.GetTempFileName();
			try
			{
				logger.Trace("Preparing to encode changeset for transmission");
				var base64FileSize = EncodeChangesetToBase64File(changesetPath, base64FilePath);
				var chunkOffset = 0;
				var uploadChunkSize = GetUploadChunkSize();
				// One id for all parts of this upload; a new one is generated on every call.
				var requestChangesetId = Guid.NewGuid().ToString();

				//Divide file into chunk size chunks, and add 1 if we have a remainder.
				var totalParts = (base64FileSize % uploadChunkSize) != 0 ? 1 : 0;
				var parts = ((base64FileSize / uploadChunkSize) + (long)totalParts);
				var bytesLeftToSend = base64FileSize;
				var shouldReportProgress = base64FileSize > MIN_FILE_SIZE_IN_BYTES_FOR_PROGRESS_REPORTING;

				logger.Trace("Begin changeset transmission");

				// A StreamReader over the encoded file, so each Read takes characters, which match
				// the Base64 byte count one to one.
				using (var stream = new StreamReader(applicationContext.FileSystem.Open(base64FilePath, FileMode.Open)))
				{
					for (int part = 0; part < parts; part++)
					{
						// Credentials are re-checked before every part, so a long upload refreshes
						// an access token that expires partway through.
						var verifyResult = VerifyCredentialsAcquired(refreshIfExpired: true);
						if (verifyResult.Status == ResponseStatus.Failure)
						{
							return verifyResult.ErrorAs<RestResponse>();
						}

						var request = new RestRequest($"storage/{ResourceUrlComponent}", Method.Put);
						request.AddHeader("Authorization", $"Bearer {credentials.AccessToken}");
						request.AddHeader("Content-Type", "application/vnd.evvefen.codebook-v1+json");
						request.AddHeader("Accept", "application/vnd.evvefen.codebook-v1+json");

						// The last part takes only what remains; the cast to int holds because the
						// result never exceeds uploadChunkSize, which is an int.
						var chunkSize = (int) Math.Min(bytesLeftToSend, uploadChunkSize);
						bytesLeftToSend -= chunkSize;

						var chars = new char[chunkSize];
						var read = stream.Read(chars, 0, chunkSize);
						chunkOffset += read;

						var base64FileChunk = new string(chars);

						// Every part repeats the upload metadata; snapshotChunkIndex is zero-based
						// and snapshotChunks is the total computed above.
						request.AddJsonBody(new
						{
							payload = base64FileChunk,
							clientId = ClientId,
							machineName = applicationContext.OperatingSystem.MachineName,
							isOverwrite,
							snapshotChunkSize = base64FileChunk.Length,
							snapshotChunkIndex = part,
							snapshotChunks = parts,
							requestChangesetId,
							chunkSize = 32,
							isConsolidated,
						});

						logger.Trace($"Sending changeset part {part + 1} of {parts}");

						// Computed before the part is sent, from the zero-based part index and the
						// total number of parts.
						var percentageCompleted = (int) Math.Round((100 * part + 1) / (double)parts);
						var percentageCompletedDescription = string.Format(Resources.SendingChangesPercentTemplate, percentageCompleted);

						logger.Trace(percentageCompletedDescription);

						// only report 'progress' on files that are big enough to have transmission delays
						if (shouldReportProgress && progressChangedFunc != null)
						{
							progressChangedFunc("", percentageCompletedDescription);
						}

						// response is overwritten on each pass, so after the loop it holds the
						// reply to the last part that was sent.
						response = PerformRequestWithAuthenticationRetrySupport(request);

						// Leaving early skips the remaining parts; the non-200 response then
						// becomes the method's Failure.
						if (response.StatusCode != HttpStatusCode.OK)
						{
							break;
						}
					}
					logger.Trace("End changeset transmission");
				}

				if (response == null)
				{
					logger.Error("Null response in SendChangeset");
				}

				return response.StatusCode == HttpStatusCode.OK ?
					Response<RestResponse>.Success(response) :
					Response<RestResponse>.Failure(new HttpError(response));
			}
			catch (Exception ex)
			{
				// Exceptions from encoding, file access or credential loading are logged and
				// returned as a Failure with the exception message.
				logger.Error(ex, "Failed to send changeset");
				return Response<RestResponse>.Failure(new Error(ex.Message));
			}
			finally
			{
				// Runs on every exit path, including the early return when credentials cannot be
				// verified.
				if (!string.IsNullOrEmpty(base64FilePath) && applicationContext.FileSystem.FileExists(base64FilePath))
				{
					applicationContext.FileSystem.DeleteFile(base64FilePath);
				}
			}
		}

		/// <summary>
		/// GET storage/&lt;ResourceUrlComponent&gt;/partCount/&lt;fromCsn&gt;, with bearer
		/// authentication; only 200 is success.
		/// </summary>
		public Response<RestResponse> GetChangesStats(long fromCsn)
        {
            var result = VerifyCredentialsAcquired(refreshIfExpired : true);
            if (result.Status == ResponseStatus.Failure)
            {
                return result.ErrorAs<RestResponse>();
            }

            var request = new RestRequest(string.Format("storage/{0}/partCount/{1}", ResourceUrlComponent, fromCsn), Method.Get);
            request.AddHeader("Authorization", $"Bearer {credentials.AccessToken}");
            request.AddHeader("Accept", "application/vnd.evvefen.codebook-v1+json");
            var response = PerformRequestWithAuthenticationRetrySupport(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                return Response<RestResponse>.Failure(new HttpError(response));
            }

            return Response<RestResponse>.Success(response);
        }

        /// <summary>
        /// Example: fromCsn 120 with part 3 requests
        /// storage/&lt;ResourceUrlComponent&gt;/nextChangeset/120/3; with no part it requests
        /// .../nextChangeset/120. A non-empty exclusionCsn is added as the "exclude" parameter.
        /// </summary>
        public Response<RestResponse> GetChanges(long fromCsn, long? part, string exclusionCsn)
        {
            var result = VerifyCredentialsAcquired(refreshIfExpired : true);
            if (result.Status == ResponseStatus.Failure)
            {
                return result.ErrorAs<RestResponse>();
            }

            var request = new RestRequest(part.HasValue ?
                string.Format("storage/{0}/nextChangeset/{1}/{2}", ResourceUrlComponent, fromCsn, part.Value) :
                string.Format("storage/{0}/nextChangeset/{1}", ResourceUrlComponent, fromCsn), Method.Get);

            request.AddHeader("Authorization", $"Bearer {credentials.AccessToken}");
            request.AddHeader("Accept", "application/vnd.evvefen.codebook-v1+json");

            if (!string.IsNullOrEmpty(exclusionCsn))
            {
                request.AddParameter("exclude", exclusionCsn);
            }

            var response = PerformRequestWithAuthenticationRetrySupport(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                return Response<RestResponse>.Failure(new HttpError(response));
            }

            return Response<RestResponse>.Success(response);
        }

        /// <summary>
        /// DELETE data/delete with bearer authentication; a 404 is returned as Success alongside
        /// 200, so the caller treats "nothing there" the same as "deleted".
        /// </summary>
        public Response<RestResponse> DeleteRemoteData()
        {
            var result = VerifyCredentialsAcquired(refreshIfExpired : true);
            if (result.Status == ResponseStatus.Failure)
            {
                return result.ErrorAs<RestResponse>();
            }

            var request = new RestRequest("data/delete", Method.Delete);
            request.AddHeader("Authorization", $"Bearer {credentials.AccessToken}");
            request.AddHeader("Accept", "text/plain");

            var response = PerformRequestWithAuthenticationRetrySupport(request);

            var isSuccess = response.StatusCode == HttpStatusCode.OK ||
                            response.StatusCode == HttpStatusCode.NotFound;

            return !isSuccess ? Response<RestResponse>.Failure(
                new HttpError(response)) : Response<RestResponse>.Success(response);
        }

        /// <summary>
        /// Every failure here, including any exception such as the ArgumentException when no
        /// credentials are stored, is wrapped as an AuthenticationError. A credential check failure
        /// keeps its message; an exception gets a fixed message.
        /// </summary>
        public virtual Response<RestResponse> GetSubscriptionStatus()
        {
            try
            {
                var result = VerifyCredentialsAcquired(refreshIfExpired : true);
                if (result.Status == ResponseStatus.Failure)
                {
                    return Response<RestResponse>.Failure(new AuthenticationError(result.Error.Message));
                }

                var request = new RestRequest("subscriptionStatus", Method.Get);
                request.AddHeader("Authorization", $"Bearer {credentials.AccessToken}");

                var response = PerformRequestWithAuthenticationRetrySupport(request);

                return response.StatusCode == HttpStatusCode.OK ?
                    Response<RestResponse>.Success(response) :
                    Response<RestResponse>.Failure(new HttpError(response));
            }
            catch (Exception)
            {
                return Response<RestResponse>.Failure(new AuthenticationError("Failed to acquire subscription status"));
            }
        }

        /// <summary>
        /// Uses client Basic authentication instead of a user token, with store version header 2
        /// and the country code as a parameter; only 200 is success.
        /// </summary>
        public virtual Response<RestResponse> GetPublicProductListing(string countryCode)
        {
            string authKey = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{ClientId}:{ClientSecret}"));

            var request = new RestRequest("products/public", Method.Get);
            request.AddHeader("Accept", "application/json");
            request.AddHeader("Authorization", $"Basic {authKey}");
            request.AddHeader("X-CC-Store-Version", "2");

            request.AddParameter("countryCode", countryCode);

            var response = PerformRequestWithAuthenticationRetrySupport(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                return Response<RestResponse>.Failure(new HttpError(response));
            }

            return Response<RestResponse>.Success(response);
        }

        /// <summary>
        /// Bearer-authenticated product list; hasLegacyLicense is sent only when true, so a false
        /// value simply leaves the parameter out.
        /// </summary>
        public virtual Response<RestResponse> GetProductListing(string countryCode, bool hasLegacyLicense)
        {
            var result = VerifyCredentialsAcquired(refreshIfExpired : true);
            if (result.Status == ResponseStatus.Failure)
            {
                return result.ErrorAs<RestResponse>();
            }

            var request = new RestRequest("products", Method.Get);
            request.AddHeader("Authorization", $"Bearer {credentials.AccessToken}");
            request.AddHeader("X-CC-Store-Version", "2");

            request.AddParameter("countryCode", countryCode);

            if (hasLegacyLicense)
            {
                request.AddParameter("hasLegacyLicense", hasLegacyLicense);
            }

            var response = PerformRequestWithAuthenticationRetrySupport(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                return Response<RestResponse>.Failure(new HttpError(response));
            }

            return Response<RestResponse>.Success(response);
        }

        /// <summary>
        /// Posts the product, language, country and promotion from the request object; the JSON
        /// property names come from those member names.
        /// </summary>
        public virtual Response<RestResponse> RequestPurchaseUrl(PurchaseRequest purchaseRequest)
        {
            var result = VerifyCredentialsAcquired(refreshIfExpired : true);
            if (result.Status == ResponseStatus.Failure)
            {
                return result.ErrorAs<RestResponse>();
            }

            var request = new RestRequest("purchaseProduct", Method.Post);
            request.AddHeader("Authorization", $"Bearer {credentials.AccessToken}");
            request.AddHeader("Accept", "application/json");

            request.AddJsonBody(new
            {
                purchaseRequest.ProductId,
                purchaseRequest.LanguageCode,
                purchaseRequest.CountryCode,
                purchaseRequest.PromotionId
            });

            var response = PerformRequestWithAuthenticationRetrySupport(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                return Response<RestResponse>.Failure(new HttpError(response));
            }

            return Response<RestResponse>.Success(response);
        }

        /// <summary>
        /// POST to keys/register publishes a new key; ReplacePublicKey uses PUT on the same route
        /// with the same body shape.
        /// </summary>
        public virtual Response<RestResponse> PublishPublicKey(KeyPair keyPair)
        {
            var result = VerifyCredentialsAcquired(refreshIfExpired : true);
            if (result.Status == ResponseStatus.Failure)
            {
                return result.ErrorAs<RestResponse>();
            }

            var request = new RestRequest($"keys/register", Method.Post);
            request.AddHeader("Authorization", $"Bearer {credentials.AccessToken}");
            request.AddHeader("Content-Type", "application/vnd.evvefen.codebook-v1+json");
            request.AddHeader("Accept", "application/vnd.evvefen.codebook-v1+json");

            request.AddJsonBody(new
            {
                publicKey = keyPair.public_key,
                keyType = keyPair.key_type
            });

            var response = PerformRequestWithAuthenticationRetrySupport(request);
            if (response.StatusCode != HttpStatusCode.OK)
            {
                return Response<RestResponse>.Failure(new HttpError(response));
            }

            return Response<RestResponse>.Success(response);
        }

        /// <summary>
        /// PUT on the same route as PublishPublicKey, with the same body shape, replaces the key
        /// already registered for this user.
        /// </summary>
        public virtual Response<RestResponse> ReplacePublicKey(KeyPair newKeyPair)
        {
            var result = VerifyCredentialsAcquired(refreshIfExpired : true);
            if (result.Status == ResponseStatus.Failure)
            {
                return result.ErrorAs<RestResponse>();
            }

            var request = new RestRequest($"keys/register", Method.Put);
            request.AddHeader("Authorization", $"Bearer {credentials.AccessToken}");
            request.AddHeader("Content-Type", "application/vnd.evvefen.codebook-v1+json");
            request.AddHeader("Accept", "application/vnd.evvefen.codebook-v1+json");

            request.AddJsonBody(new
            {
                publicKey = newKeyPair.public_key,
                keyType = newKeyPair.key_type
            });

            var response = PerformRequestWithAuthenticationRetrySupport(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                return Response<RestResponse>.Failure(new HttpError(response));
            }

            return Response<RestResponse>.Success(response);
        }

        /// <summary>
        /// GET keys/search with the email as a parameter; only 200 is success.
        /// </summary>
        public virtual Response<RestResponse> FindPublicKeyByEmailAddress(string emailAddress)
        {
            var result = VerifyCredentialsAcquired(refreshIfExpired : true);
            if (result.Status == ResponseStatus.Failure)
            {
                return result.ErrorAs<RestResponse>();
            }

            var request = new RestRequest($"keys/search", Method.Get);
            request.AddHeader("Authorization", $"Bearer {credentials.AccessToken}");
            request.AddHeader("Accept", "application/vnd.evvefen.codebook-v1+json");

            request.AddParameter("email", emailAddress);

            var response = PerformRequestWithAuthenticationRetrySupport(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                return Response<RestResponse>.Failure(new HttpError(response));
            }

            return Response<RestResponse>.Success(response);
        }

        /// <summary>
        /// A 404 counts as Success alongside 200, so the caller must read StatusCode to see whether
        /// a key is registered.
        /// </summary>
        public virtual Response<RestResponse> GetPublicKeyRegisteredOnServer()
        {
            var result = VerifyCredentialsAcquired(refreshIfExpired : true);
            if (result.Status == ResponseStatus.Failure)
            {
                return result.ErrorAs<RestResponse>();
            }

            var request = new RestRequest($"keys/exists", Method.Get);
            request.AddHeader("Authorization", $"Bearer {credentials.AccessToken}");

            var response = PerformRequestWithAuthenticationRetrySupport(request);

            var isSuccess = response.StatusCode == HttpStatusCode.OK ||
                            response.StatusCode == HttpStatusCode.NotFound;

            return !isSuccess ? Response<RestResponse>.Failure(
                new HttpError(response)) : Response<RestResponse>.Success(response);
        }

        /// <summary>
        /// Posts one {id, refreshedAt} pair per key to keys/refresh. A null array makes Select
        /// throw ArgumentNullException, which is not caught here.
        /// </summary>
        public virtual Response<RestResponse> RefreshPublicKeys(PublicKey[] keys)
        {
            var result = VerifyCredentialsAcquired(refreshIfExpired : true);
            if (result.Status == ResponseStatus.Failure)
            {
                return result.ErrorAs<RestResponse>();
            }

            var request = new RestRequest($"keys/refresh", Method.Post);
            request.AddHeader("Authorization", $"Bearer {credentials.AccessToken}");
            request.AddHeader("Accept", "application/vnd.evvefen.codebook-v1+json");
            request.AddHeader("Content-Type", "application/vnd.evvefen.codebook-v1+json");

            var idRefreshPair = keys.Select(x => new
            {
                id = x.id,
                refreshedAt = x.RefreshedAt
            }).ToArray();

            request.AddJsonBody(idRefreshPair);

            var response = PerformRequestWithAuthenticationRetrySupport(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                return Response<RestResponse>.Failure(new HttpError(response));
            }

            return Response<RestResponse>.Success(response);
        }

        /// <summary>
        /// Only 5xx statuses count as failure; for example, a 404 for an already removed contact
        /// returns Success.
        /// </summary>
        public virtual Response<RestResponse> RemoveApprovedContact(PublicKey publicKey)
        {
            var result = VerifyCredentialsAcquired(refreshIfExpired : true);
            if (result.Status == ResponseStatus.Failure)
            {
                return result.ErrorAs<RestResponse>();
            }

            var request = new RestRequest($"keys/contacts/revoke/{publicKey.id}", Method.Delete);
            request.AddHeader("Authorization", $"Bearer {credentials.AccessToken}");
            request.AddHeader("Accept", "application/vnd.evvefen.codebook-v1+json");
            request.AddHeader("Content-Type", "application/vnd.evvefen.codebook-v1+json");

            var response = PerformRequestWithAuthenticationRetrySupport(request);
            if ((int)response.StatusCode >= 500)
            {
                return Response<RestResponse>.Failure(new HttpError(response));
            }

            return Response<RestResponse>.Success(response);
        }

        /// <summary>
        /// Uploads an encrypted message file with the same Base64 chunking as SendChangeset, but to
        /// the messages route and without a progress callback. Each part carries the sender and
        /// recipient ids, message type CHANGESET, and the Base64 session key and signature. The
        /// temp file is deleted in finally.
        /// </summary>
        public virtual Response<RestResponse> SendMessage(KeyPair keyPair, PublicKey sentToKey, UploadMessageFile uploadMessageFile)
        {
	        var response = default(RestResponse);
	        var base64FilePath = applicationContext.FileSystem.GetTempFileName();

	        try
	        {
		        logger.Trace("Preparing to encode message file for transmission");
		        // Encoded once before the loop and repeated in every part; a null key or signature
		        // makes Convert throw, and the catch below returns Failure.
		        var sharedKeyBase64 = Convert.ToBase64String(uploadMessageFile.EncryptedSessionKey);
		        var signatureBase64 = Convert.ToBase64String(uploadMessageFile.Signature);
		        var base64FileSize = EncodeChangesetToBase64File(uploadMessageFile.MessageFilePath, base64FilePath);
		        var chunkOffset = 0;
		        var uploadChunkSize = GetUploadChunkSize();
		        // Shared by all parts of this message so the server can group them.
		        var requestChunkId = Guid.NewGuid().ToString();

		        //Divide file into chunk size chunks, and add 1 if we have a remainder.
		        var totalParts = (base64FileSize % uploadChunkSize) != 0 ? 1 : 0;
		        var parts = ((base64FileSize / uploadChunkSize) + (long) totalParts);
		        var bytesLeftToSend = base64FileSize;

		        logger.Trace("Begin message file transmission");

		        using (var stream = new StreamReader(applicationContext.FileSystem.Open(base64FilePath, FileMode.Open)))
		        {
			        for (int part = 0; part < parts; part++)
			        {
				        // Re-checked before each part so that an expired token is refreshed
				        // mid-upload.
				        var verifyResult = VerifyCredentialsAcquired(refreshIfExpired: true);
				        if (verifyResult.Status == ResponseStatus.Failure)
				        {
					        return verifyResult.ErrorAs<RestResponse>();
				        }

				        var request = new RestRequest($"messages/codebook", Method.Put);
				        request.AddHeader("Authorization", $"Bearer {credentials.AccessToken}");
				        request.AddHeader("Content-Type", "application/vnd.evvefen.codebook-v1+json");
				        request.AddHeader("Accept", "application/vnd.evvefen.codebook-v1+json");

				        var chunkSize = (int) Math.Min(bytesLeftToSend, uploadChunkSize);
				        bytesLeftToSend -= chunkSize;

				        var chars = new char[chunkSize];
				        var read = stream.Read(chars, 0, chunkSize);
				        chunkOffset += read;

				        var base64FileChunk = new string(chars);

				        request.AddJsonBody(new
				        {
					        senderId = keyPair.user_id,
					        recipientId = sentToKey.UserId,
					        payload = base64FileChunk,
					        snapshotChunkSize = base64FileChunk.Length,
					        snapshotChunkIndex = part,
					        snapshotChunks = parts,
					        requestChunkId,
					        messageType = "CHANGESET",
					        chunkSize = 32,
					        sessionKey = sharedKeyBase64,
					        signature = signatureBase64
				        });

				        logger.Trace($"Sending message file part {part + 1} of {parts}");

				        var percentageCompleted = (int) Math.Round((100 * part + 1) / (double) parts);
				        var percentageCompletedDescription =
					        string.Format(Resources.SendingChangesPercentTemplate, percentageCompleted);

				        logger.Trace(percentageCompletedDescription);

				        // As in SendChangeset, the last response kept decides the result, and the
				        // loop stops at the first non-200 part.
				        response = PerformRequestWithAuthenticationRetrySupport(request);

				        if (response.StatusCode != HttpStatusCode.OK)
				        {
					        break;
				        }
			        }

			        logger.Trace("End message file transmission");
		        }

		        if (response == null)
		        {
			        logger.Error("Null response in SendChangeset");
		        }

		        return response.StatusCode == HttpStatusCode.OK
			        ? Response<RestResponse>.Success(response)
			        : Response<RestResponse>.Failure(new HttpError(response));
	        }
	        catch (Exception ex)
	        {
		        logger.Error(ex, "Failed to send changeset");
		        return Response<RestResponse>.Failure(new Error(ex.Message));
	        }
	        finally
	        {
		        if (!string.IsNullOrEmpty(base64FilePath) && applicationContext.FileSystem.FileExists(base64FilePath))
		        {
			        applicationContext.FileSystem.DeleteFile(base64FilePath);
		        }
	        }
        }

		/// <summary>
		/// HEAD on the messages route. No credential check is made first, so this relies on
		/// credentials already loaded by an earlier call; a null credentials field throws inside
		/// the try and comes back as a Failure.
		/// </summary>
		public virtual Response<RestResponse> MessageExists()
        {
            try
            {

                var request = new RestRequest($"messages/codebook", Method.Head);
                request.AddHeader("Authorization", $"Bearer {credentials.AccessToken}");
                request.AddHeader("Accept", "application/vnd.evvefen.codebook-v1+json");

                var response = PerformRequestWithAuthenticationRetrySupport(request);

	            return response.StatusCode == HttpStatusCode.OK
		            ? Response<RestResponse>.Success(response)
		            : Response<RestResponse>.Failure(new HttpError(response));
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failure in MessageExists");
                return Response<RestResponse>.Failure(new Error(ex.Message));
            }
        }

        /// <summary>
        /// Like MessageExists, this reads credentials without loading or refreshing them; any
        /// exception becomes a Failure with its message.
        /// </summary>
        public virtual Response<RestResponse> GetMessagesStats()
        {
            try
            {
                var request = new RestRequest($"messages/codebook/partCount", Method.Get);
                request.AddHeader("Authorization", $"Bearer {credentials.AccessToken}");
                request.AddHeader("Accept", "application/vnd.evvefen.codebook-v1+json");

                var response = PerformRequestWithAuthenticationRetrySupport(request);

	            return response.StatusCode == HttpStatusCode.OK
		            ? Response<RestResponse>.Success(response)
		            : Response<RestResponse>.Failure(new HttpError(response));
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Failure in GetMessageStats");
                return Response<RestResponse>.Failure(new Error(ex.Message));
            }
        }

        /// <summary>
        /// GET for the next message after fromCsn, with bearer authentication; only 200 is success.
        /// </summary>
        public virtual Response<RestResponse> GetMessages(long fromCsn, long? part)
        {
            var result = VerifyCredentialsAcquired(refreshIfExpired : true);
            if (result.Status == ResponseStatus.Failure)
            {
                return result.ErrorAs<RestResponse>();
            }

            // convert -1 value to empty string since controller won't expect a value in this case and interperet as int64
            var csnParameter = fromCsn == -1L ? "" : "/" + fromCsn.ToString();

            var request = new RestRequest(part.HasValue ?
                string.Format("messages/{0}/nextMessage{1}/{2}", ResourceUrlComponent, csnParameter, part.Value) :
                string.Format("messages/codebook/nextMessage{0}", csnParameter), Method.Get);

            request.AddHeader("Authorization", $"Bearer {credentials.AccessToken}");
            request.AddHeader("Accept", "application/vnd.evvefen.codebook-v1+json");

            var response = PerformRequestWithAuthenticationRetrySupport(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                return Response<RestResponse>.Failure(new HttpError(response));
            }

            return Response<RestResponse>.Success(response);
        }

        /// <summary>
        /// DELETE with maxCSN as the last path segment; only 200 is success.
        /// </summary>
        public virtual Response<RestResponse> DeleteMessage(long maxCSN)
        {
            var result = VerifyCredentialsAcquired(refreshIfExpired : true);
            if (result.Status == ResponseStatus.Failure)
            {
                return result.ErrorAs<RestResponse>();
            }

            var request = new RestRequest(string.Format("messages/{0}/{1}", ResourceUrlComponent, maxCSN), Method.Delete);
            request.AddHeader("Authorization", $"Bearer {credentials.AccessToken}");
            request.AddHeader("Accept", "application/vnd.evvefen.codebook-v1+json");

            var response = PerformRequestWithAuthenticationRetrySupport(request);

            if (response.StatusCode != HttpStatusCode.OK)
            {
                return Response<RestResponse>.Failure(new HttpError(response));
            }

            return Response<RestResponse>.Success(response);
        }

        /// <summary>
        /// DELETE keys/contacts/client-updated with bearer authentication and this client's
        /// User-Agent; only 200 is success.
        /// </summary>
        public Response<RestResponse> DeleteContactsUpdated()
        {
            var result = VerifyCredentialsAcquired(refreshIfExpired : true);
            if (result.Status == ResponseStatus.Failure)
            {
                return result.ErrorAs<RestResponse>();
            }

            var request = new RestRequest("keys/contacts/client-updated", Method.Delete);
            request.AddHeader("Authorization", $"Bearer {credentials.AccessToken}");
            request.AddHeader("User-Agent", GetUserAgent());
            request.AddHeader("Content-Type", "application/vnd.evvefen.codebook-v1+json");
            request.AddHeader("Accept", "application/vnd.evvefen.codebook-v1+json");

            var response = PerformRequestWithAuthenticationRetrySupport(request);

            return response.StatusCode == HttpStatusCode.OK ?
                Response<RestResponse>.Success(response) :
                Response<RestResponse>.Failure(new HttpError(response));
        }

	    /// <summary>
	    /// Each pending or approved contact action posts the contact id to its route and accepts
	    /// only 200.
	    /// </summary>
	    public Response<RestResponse> ApprovePendingContact(PublicKey publicKey)
        {
            return PerformContactAction("keys/contacts/approve", publicKey, new[] { HttpStatusCode.OK }, Method.Post, true);
        }

        public Response<RestResponse> CancelPendingContact(PublicKey publicKey)
        {
            return PerformContactAction("keys/contacts/cancel", publicKey, new[] { HttpStatusCode.OK }, Method.Post, true);
        }

        public Response<RestResponse> RejectApprovedContact(PublicKey publicKey)
        {
            return PerformContactAction("keys/contacts/reject", publicKey, new[] { HttpStatusCode.OK }, Method.Post, true);
        }

        public Response<RestResponse> UntrustContact(PublicKey publicKey)
        {
            // Untrusting accepts 200, 403 and 404, and sends no body because the key id is already
            // in the path.
            var approvedCodes = new[] { HttpStatusCode.OK, HttpStatusCode.Forbidden, HttpStatusCode.NotFound };
            return PerformContactAction($"keys/contacts/revoke/{publicKey.id}", publicKey, approvedCodes, Method.Delete, includeJsonBody: false);
        }

        /// <summary>
        /// Uses client Basic authentication, with the user's access token in the JSON body. It
        /// always returns Success wrapping the raw response, so the caller must check StatusCode
        /// itself.
        /// </summary>
        public Response<RestResponse> SendContactRequest(string emailAddress)
        {
            var result = VerifyCredentialsAcquired(refreshIfExpired : true);
            if (result.Status == ResponseStatus.Failure)
            {
                return result.ErrorAs<RestResponse>();
            }

            var authKey = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{ClientId}:{ClientSecret}"));

            var request = new RestRequest("rest/add-contact", Method.Post);
            request.AddHeader("Authorization", $"Basic {authKey}");
            request.AddHeader("User-Agent", GetUserAgent());
            request.AddHeader("Content-Type", "application/vnd.evvefen.codebook-v1+json");
            request.AddHeader("Accept", "application/vnd.evvefen.codebook-v1+json");

            request.AddJsonBody(new
            {
                emailAddress,
                codebookCloudAccessToken = credentials.AccessToken,
            });

            return Response<RestResponse>.Success(PerformRequestWithAuthenticationRetrySupport(request));
        }

        /// <summary>
        /// Shared path for the contact actions: check credentials, send with bearer authentication
        /// and User-Agent, optionally post {contactId}, and return Success only when the status is
        /// in approvedStatusCodes. A null list makes every response a Failure.
        /// </summary>
        private Response<RestResponse> PerformContactAction(
            string resource,
            PublicKey publicKeyToActOn,
            HttpStatusCode[] approvedStatusCodes,
            Method method,
            bool includeJsonBody)
        {
            var result = VerifyCredentialsAcquired(refreshIfExpired : true);
            if (result.Status == ResponseStatus.Failure)
            {
                return result.ErrorAs<RestResponse>();
            }

            var request = new RestRequest(resource, method);
            request.AddHeader("Authorization", $"Bearer {credentials.AccessToken}");
            request.AddHeader("User-Agent", GetUserAgent());
            request.AddHeader("Content-Type", "application/vnd.evvefen.codebook-v1+json");
            request.AddHeader("Accept", "application/vnd.evvefen.codebook-v1+json");

            if (includeJsonBody)
            {
                request.AddJsonBody(new
                {
                    contactId = publicKeyToActOn.ContactId
                });
            }

            var response = PerformRequestWithAuthenticationRetrySupport(request);
            if (approvedStatusCodes == null || !approvedStatusCodes.Contains(response.StatusCode))
            {
                return Response<RestResponse>.Failure(new HttpError(response));
            }

            return Response<RestResponse>.Success(response);
        }

        /// <summary>
        /// Posts the caller's refresh items to keys/contacts/list; only 200 is success.
        /// </summary>
        public Response<RestResponse> RefreshPublicKeys(IList<PublicKeyRefreshItem> items)
        {
            var result = VerifyCredentialsAcquired(refreshIfExpired : true);
            if (result.Status == ResponseStatus.Failure)
            {
                return result.ErrorAs<RestResponse>();
            }

            var request = new RestRequest("keys/contacts/list", Method.Post);
            request.AddHeader("Authorization", $"Bearer {credentials.AccessToken}");
            request.AddHeader("User-Agent", GetUserAgent());
            request.AddHeader("Accept", "application/vnd.evvefen.codebook-v1+json");
            request.AddHeader("Content-Type", "application/vnd.evvefen.codebook-v1+json");

            request.AddJsonBody(items);

            var response = PerformRequestWithAuthenticationRetrySupport(request);

            return response.StatusCode == HttpStatusCode.OK ?
                Response<RestResponse>.Success(response) :
                Response<RestResponse>.Failure(new HttpError(response));
        }

        /// <summary>
        /// A single execution with no 401 handling; the token and login calls use it so that a 401
        /// is returned to them as is.
        /// </summary>
        protected virtual RestResponse PerformRequest(RestRequest request)
        {
            return this.restClient.Execute(request);
        }

        /// <summary>
        /// Adds the application version to the fixed client name, for example "Codebook for Windows
        /// 1.2.3" when Version() returns "1.2.3".
        /// </summary>
        private string GetUserAgent()
        {
            return $"Codebook for Windows {this.applicationContext.Version()}";
        }

        /// <summary>
        /// On a 401, credentials are re-checked with refresh enabled, and the request is sent once
        /// more only if that check succeeds. A refresh happens only when IsExpired reports the
        /// stored token as expired; otherwise the same request is re-sent with the current access
        /// token. A null response or any other status is returned unchanged.
        /// </summary>
        protected virtual RestResponse PerformRequestWithAuthenticationRetrySupport(RestRequest request)
        {
            var response = this.restClient.Execute(request);
            if (response != null && response.StatusCode == HttpStatusCode.Unauthorized)
            {
                logger.Info($"Response returned status code {response.StatusCode}, attempting to refresh credentials");
                // Can throw ArgumentException when no credentials are stored at all.
                var result = VerifyCredentialsAcquired(refreshIfExpired : true);
                if (result.Status == ResponseStatus.Success)
                {
                    logger.Info($"Refresh credentials successful, performing initial request again");
                    // The request still carries the token it was built with, so the header is
                    // replaced with the token from the shared credentials before re-sending.
                    request.AddOrUpdateHeader("Authorization", $"Bearer {credentials.AccessToken}");
                    response = this.restClient.Execute(request);
                }
            }

            return response;
        }

        /// <summary>
        /// Deserializes the response body as the token response JSON; it is virtual so tests can
        /// supply tokens without a server.
        /// </summary>
        protected virtual OAuthTokenResponse DecodeTokenResponse(RestResponse response)
        {
            return JsonConvert.DeserializeObject<OAuthTokenResponse>(response.Content);
        }

        /// <summary>
        /// Virtual so a subclass can use a smaller chunk size.
        /// </summary>
        protected virtual int GetUploadChunkSize()
        {
            return UPLOAD_CHUNK_SIZE;
        }

        private OAuthAuthenticationResult HandleAuthenticationResponse(RestResponse response)
        {
            // do not log specifics of body at risk of exposing authorization key
            logger.Trace($"Authentication response status code:{response.StatusCode}");

            OAuthAuthenticationResult result;

            // Only a 200 carries a token body, and only then are credentials changed.
            if (response.StatusCode == HttpStatusCode.OK)
            {
                UpdateCredentials(response);
                result = OAuthAuthenticationResult.Success();
			}
			else
			{
				result = BuildAuthenticationFailureResult(response);
			}

            return result;
        }

        /// <summary>
        /// The message starts as the raw body. A non-empty body is parsed as an OAuth error and its
        /// description used, which is null when the field is missing. If parsing throws, for
        /// example on an HTML page, the message falls back to RestSharp's ErrorMessage, or to the
        /// raw body when that is empty.
        /// </summary>
        private OAuthAuthenticationResult BuildAuthenticationFailureResult(RestResponse response)
        {
            logger.Info($"Building failure response from endpoint:{response.ResponseUri}");

            var message = response.Content;
            try
            {
                if (response.Content != null && !string.IsNullOrEmpty(response.Content))
                {
	                message = JsonConvert.DeserializeObject<OAuthError>(response.Content)?.ErrorDescription;
                }
            }
            catch (Exception e)
            {
                message = string.IsNullOrEmpty(response.ErrorMessage) ? response.Content : response.ErrorMessage;
                logger.Error(e, "Failed to deserialize error message");
            }
            return OAuthAuthenticationResult.Failure(new HttpError(response, message));
        }

        /// <summary>
        /// Overwrites the four token fields on the existing credentials object instead of replacing
        /// it, so any code holding that object sees the new values; creation happens only when none
        /// is held.
        /// </summary>
        private void UpdateCredentials(RestResponse response)
        {
            OAuthTokenResponse tokenResponse = DecodeTokenResponse(response);

            if (this.credentials == null)
            {
                this.credentials = OAuthCredentials.UnAuthenticated;
            }

            this.credentials.AccessToken = tokenResponse.AccessToken;
            this.credentials.RefreshToken = tokenResponse.RefreshToken;
            // Expiry is taken from the local clock: ExpiresIn 3600 received at 10:00 gives an
            // ExpiresOn of 11:00 local time.
            this.credentials.ExpiresOn = DateTime.Now.AddSeconds(tokenResponse.ExpiresIn);
            this.credentials.AuthorizationId = tokenResponse.AuthorizationId;

            // Raised only after all four fields are set, so handlers never see a mix of old and
            // new tokens.
            CredentialsUpdated?.Invoke(this, this.credentials);
        }

        /// <summary>
        /// Loads credentials from the store when none are held, and throws ArgumentException if the
        /// store has none either. It refreshes only when refreshIfExpired is true and the
        /// credentials report themselves expired. Failure is returned only when that refresh ends
        /// UnAuthenticated; unexpired credentials, or an expiry with refresh off, give
        /// Success(true).
        /// </summary>
        private Response<bool> VerifyCredentialsAcquired(bool refreshIfExpired)
        {
            if (this.credentials == null)
            {
                this.credentials = credentialStore.GetCodebookCloudCredentials();
            }

            if (this.credentials == null)
            {
                throw new ArgumentException("Unable to acquire OAuth credentials");
            }

            var result = credentials.IsExpired() && refreshIfExpired ?
                this.RefreshAccessToken() : OAuthAuthenticationResult.Success();

            // "expired credentials" are still useful, so only update the credentials
            // if a REST action fails with an returned response status code of UNAUTHORIZED.
            if (result.Status == AuthenticationStatus.UnAuthenticated)
            {
                logger.Trace("Failed to refresh access token with error:" + result.Error.Message);
                return Response<bool>.Failure(result.Error);
            }

            return Response<bool>.Success(true);
        }
    }
}
