// Stands in for the Codebook Cloud service the library's OAuthClient/CodebookCloudClient call: the
// account, invitation, OAuth sign-in (login form with CSRF, e-mailed login link, consent, token), profile,
// subscription, product, cloud sync storage, Dead Drop key, contact and message endpoints, bound
// to 127.0.0.1. Sign-in is not rebuilt beyond accepting the registered e-mail and password (or a
// login link the stand-in prints instead of mailing), and billing is not rebuilt: every account is
// unpaid until a test calls MarkPaid, and purchases start nothing.
// Run: dotnet run --project stubs/CodebookCloudServer -- --urls http://127.0.0.1:PORT
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;

namespace CodebookCloudServer
{
    /// <summary>
    /// Hosts a small ASP.NET Core app on loopback, whose routes are grouped by the Map methods, and
    /// most of them read or change one shared CloudStore that Build replaces with an empty one each
    /// time it runs. Client-level routes check Basic credentials through IsClient. Account routes
    /// go through MapUser, which turns a Bearer token into an account, refuses unpaid accounts on
    /// paid routes with 403, and runs the handler under a lock on the store. Browser sign-in goes
    /// from the authorize page, through the login form or a login link, to the consent page and a
    /// code redirect redeemed at oauth2/token. Its steps share a SESSION cookie, and each posted
    /// form must echo that session's CSRF token. Start throws if called again before Stop.
    /// </summary>
    public static class CloudServer
    {
        private const string SessionCookie = "SESSION";
        /// <summary>Seconds the client waits between high-water-mark checks.</summary>
        private const int HighWaterMarkDelaySeconds = 10;

        private static WebApplication running;
        private static readonly Dictionary<string, string> outbox = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static CloudStore Store { get; private set; } = new CloudStore();

        public static void Main(string[] args) => Build(args).Run();

        /// <summary>
        /// Starts the stand-in in this process on http://127.0.0.1:port with an empty store.
        /// </summary>
        public static void Start(int port)
        {
            if (running != null)
            {
                throw new InvalidOperationException("The Codebook Cloud stand-in is already running");
            }

            running = Build(new[] { "--urls", $"http://127.0.0.1:{port}" });
            running.StartAsync().GetAwaiter().GetResult();
        }

        public static void Stop()
        {
            running?.StopAsync().GetAwaiter().GetResult();
            running = null;
        }

        /// <summary>
        /// Marks the account as subscribed. Only a test or an operator calls this; the service's
        /// own endpoints never do.
        /// </summary>
        public static void MarkPaid(string email) => Store.Find(email).Paid = true;

        /// <summary>
        /// The last login link token "mailed" to the address, as the link codebook:token=... carries it.
        /// </summary>
        public static string LoginLink(string email)
        {
            lock (outbox)
            {
                return outbox.TryGetValue(email, out var token) ? token : null;
            }
        }

        private static WebApplication Build(string[] args)
        {
            Store = new CloudStore();
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            {
                builder.WebHost.UseUrls("http://127.0.0.1:5000");
            }

            var app = builder.Build();
            MapAccounts(app);
            MapSignIn(app);
            MapSync(app);
            MapKeys(app);
            MapMessages(app);
            return app;
        }

        #region accounts, subscription, products

        private static void MapAccounts(WebApplication app)
        {
            app.MapPost("rest/account_exists_v2", async (HttpContext http) =>
            {
                var email = Str(await Json(http), "emailAddress");
                return !IsClient(http) ? Results.Unauthorized() : Results.Json(new { exists = Store.Find(email) != null, invitation = Card(Store.PendingInvitation(email)) });
            });

            app.MapPost("rest/registration", async (HttpContext http) =>
            {
                if (!IsClient(http))
                {
                    return Results.Unauthorized();
                }

                var body = await Json(http);
                var email = Str(body, "emailAddress")?.Trim();
                var password = Str(body, "password");
                if (string.IsNullOrEmpty(email) || !email.Contains('@') || string.IsNullOrEmpty(password))
                {
                    return Results.BadRequest("An e-mail address and a password are required.");
                }

                // An invitation code must name one still pending for this address.
                var code = Str(body, "invitationCode");
                var invitation = string.IsNullOrEmpty(code) ? null : Store.PendingInvitation(email, code);
                if (!string.IsNullOrEmpty(code) && invitation == null)
                {
                    return Results.NotFound("The invitation is no longer available.");
                }

                return Store.Register(email, password, Str(body, "firstName"), Str(body, "lastName"), invitation)
                    ? Results.Ok()
                    : Results.Conflict("An account with this e-mail address already exists.");
            });

            app.MapGet("rest/invitation/{code}", (HttpContext http) =>
            {
                var invitation = Store.FindInvitation((string)http.Request.RouteValues["code"]);
                return !IsClient(http) ? Results.Unauthorized()
                    : invitation == null ? Results.NotFound()
                    : invitation.Accepted ? Results.Conflict()
                    : Results.Json(Card(invitation));
            });

            // The account holder signs in on the page itself; the invitation link is printed, not mailed.
            app.MapGet("user/manage-users", (HttpContext http) =>
                Page(http, "Invite someone to your Codebook Cloud account", "user/manage-users", NewSession(http, null, null).Csrf,
                    "<input name=\"username\"><input name=\"password\" type=\"password\"><input name=\"email\">"));

            app.MapPost("user/manage-users", async (HttpContext http) =>
            {
                var form = await http.Request.ReadFormAsync();
                var session = CsrfSession(http, form);
                var account = Store.SignIn(form["username"], form["password"]);
                var email = form["email"].ToString().Trim();
                if (session == null || account == null)
                {
                    return LoginError(http, session == null ? "Your sign-in page expired, please try again." : "Invalid e-mail address or password.");
                }

                if (!email.Contains('@') || Store.Find(email) != null)
                {
                    return Results.BadRequest("Only an e-mail address without an account can be invited.");
                }

                var invitation = Store.Invite(account, email);
                Console.WriteLine($"Invitation for {email} from {account.Email} (not mailed): codebook:invitationCode={invitation.Code}");
                return Results.Text($"{email} is invited.");
            });

            MapUser(app, "GET", "profile", (http, account, body) =>
                Results.Json(new { userId = account.UserId, name = account.Email, email = account.Email, firstName = account.FirstName, lastName = account.LastName }));

            MapUser(app, "GET", "subscriptionStatus", (http, account, body) => Results.Json(new
            {
                is_active = account.Paid,
                is_available = account.Paid,
                expiration = (long?)null,
                auto_renew = false,
                store_type = (string)null,
                is_account_owner = true
            }));

            app.MapGet("products/public", (HttpContext http) => IsClient(http) ? Products() : Results.Unauthorized());
            MapUser(app, "GET", "products", (http, account, body) => Products());
            MapUser(app, "POST", "purchaseProduct", (http, account, body) =>
                Results.Text("Purchases are not available on the Codebook Cloud stand-in.", statusCode: StatusCodes.Status501NotImplemented));
        }

        /// <summary>
        /// An invitation as the client's InvitationCard reads it; null for none.
        /// </summary>
        private static object Card(Invitation invitation) => invitation == null ? null : new
        {
            senderName = $"{invitation.Sender.FirstName} {invitation.Sender.LastName}".Trim(),
            senderEmail = invitation.Sender.Email,
            recipientEmail = invitation.RecipientEmail,
            code = invitation.Code
        };

        /// <summary>
        /// The catalog comes from products.json next to the stand-in; no trial or promotion is offered.
        /// </summary>
        private static IResult Products()
        {
            using var catalog = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "products.json")));
            return Results.Json(new { products = catalog.RootElement.GetProperty("products").Clone(), isFreeTrialAvailable = false, promotionOffer = (object)null });
        }

        #endregion

        #region sign-in

        private static void MapSignIn(WebApplication app)
        {
            app.MapGet("oauth2/authorize", (HttpContext http) =>
            {
                var query = http.Request.Query;
                if (query["response_type"] != "code" || string.IsNullOrEmpty(query["redirect_uri"]))
                {
                    return Results.BadRequest("response_type=code and a redirect_uri are required.");
                }

                var session = NewSession(http, query["redirect_uri"], query["device_name"]);
                return Page(http, "Sign in to Codebook Cloud", "perform_login", session.Csrf,
                    $"<input name=\"username\" value=\"{Html(query["username"])}\"><input name=\"password\" type=\"password\">");
            });

            app.MapPost("perform_login", async (HttpContext http) =>
            {
                var form = await http.Request.ReadFormAsync();
                var session = CsrfSession(http, form);
                var account = Store.SignIn(form["username"], form["password"]);
                return session == null ? LoginError(http, "Your sign-in page expired, please try again.")
                    : account == null ? LoginError(http, "Invalid e-mail address or password.")
                    : SignedIn(session, account);
            });

            app.MapGet("magic-link/send", (HttpContext http) =>
                Page(http, "E-mail me a login link", "magic-link/request", NewSession(http, null, null).Csrf, "<input name=\"username\">"));

            app.MapPost("magic-link/request", async (HttpContext http) =>
            {
                var form = await http.Request.ReadFormAsync();
                if (CsrfSession(http, form) == null)
                {
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                }

                var account = Store.Find(form["username"]);
                if (account != null)
                {
                    var token = Store.NewLoginLink(account);
                    lock (outbox)
                    {
                        outbox[account.Email] = token;
                    }

                    Console.WriteLine($"Login link for {account.Email} (not mailed): codebook:token={token}");
                }

                return Results.Text("If an account uses this address, a login link is on its way.");
            });

            app.MapPost("magic-link/login", async (HttpContext http) =>
            {
                var form = await http.Request.ReadFormAsync();
                var session = CsrfSession(http, form);
                var account = Store.RedeemLoginLink(form["token"]);
                return session == null ? LoginError(http, "Your sign-in page expired, please try again.")
                    : account == null ? LoginError(http, "This login link is invalid or has expired.")
                    : SignedIn(session, account);
            });

            app.MapGet("oauth2/consent", (HttpContext http) =>
            {
                var session = Store.Session(http.Request.Cookies[SessionCookie]);
                if (session?.Account == null)
                {
                    return LoginError(http, "Please sign in first.");
                }

                session.Csrf = CloudStore.NewToken();
                session.State = CloudStore.NewToken();
                http.Response.Headers["state"] = session.State;
                return Page(http, "Allow Codebook to use your subscription and sync your data?", "oauth2/authorize", session.Csrf,
                    $"<input type=\"hidden\" name=\"state\" value=\"{session.State}\"><input type=\"hidden\" name=\"scope\" value=\"subscription\"><input type=\"hidden\" name=\"scope\" value=\"codebook\">");
            });

            // The consent: answers the redirect URI with a one-time code.
            app.MapPost("oauth2/authorize", async (HttpContext http) =>
            {
                var form = await http.Request.ReadFormAsync();
                var session = CsrfSession(http, form);
                if (session?.Account == null || session.State == null || form["state"] != session.State || !form["scope"].Contains("codebook"))
                {
                    return LoginError(http, "The sign-in could not be confirmed.");
                }

                session.State = null;
                return Results.Redirect($"{session.RedirectUri}?code={Store.IssueCode(session)}");
            });

            app.MapPost("oauth2/token", async (HttpContext http) =>
            {
                if (!IsClient(http))
                {
                    return Results.Unauthorized();
                }

                var form = await http.Request.ReadFormAsync();
                var authorization = (string)form["grant_type"] switch
                {
                    "authorization_code" => Store.RedeemCode(form["code"], form["redirect_uri"]),
                    "refresh_token" => Store.FindByRefreshToken(form["refresh_token"]),
                    _ => null
                };

                return authorization == null
                    ? Results.Json(new { error = "invalid_grant", error_description = "The sign-in grant is invalid or has expired." }, statusCode: StatusCodes.Status400BadRequest)
                    : Tokens(authorization);
            });

            app.MapPost("rest/new_device_access_token", async (HttpContext http) =>
            {
                var body = await Json(http);
                var authorization = IsClient(http) ? Store.NewDeviceAuthorization(Str(body, "authorizationId"), Str(body, "machineName")) : null;
                return authorization == null ? Results.Text("Authorization not found", statusCode: StatusCodes.Status404NotFound) : Tokens(authorization);
            });

            app.MapPost("oauth2/revoke", async (HttpContext http) =>
            {
                if (!IsClient(http))
                {
                    return Results.Unauthorized();
                }

                Store.Revoke((await http.Request.ReadFormAsync())["token"]);
                return Results.Ok();
            });
        }

        private static LoginSession NewSession(HttpContext http, string redirectUri, string deviceName)
        {
            var (id, session) = Store.NewSession(redirectUri, deviceName);
            http.Response.Cookies.Append(SessionCookie, id, new CookieOptions { HttpOnly = true, Path = "/" });
            return session;
        }

        /// <summary>
        /// The cookie's sign-in session, when the form carries its CSRF token.
        /// </summary>
        private static LoginSession CsrfSession(HttpContext http, IFormCollection form)
        {
            var session = Store.Session(http.Request.Cookies[SessionCookie]);
            return session != null && form["_csrf"] == session.Csrf ? session : null;
        }

        private static IResult SignedIn(LoginSession session, Account account)
        {
            session.Account = account;
            return Results.Redirect("/oauth2/consent");
        }

        private static IResult LoginError(HttpContext http, string message)
        {
            http.Response.Headers["error-message"] = message;
            return Results.Content($"<!DOCTYPE html><html><body><p>{Html(message)}</p></body></html>", "text/html", statusCode: StatusCodes.Status401Unauthorized);
        }

        /// <summary>
        /// A form page; its CSRF token also goes in the X-CSRF-TOKEN header, where the client reads it.
        /// </summary>
        private static IResult Page(HttpContext http, string title, string action, string csrf, string fields)
        {
            http.Response.Headers["X-CSRF-TOKEN"] = csrf;
            return Results.Content($"<!DOCTYPE html><html><body><h1>{Html(title)}</h1><form method=\"post\" action=\"/{action}\">" +
                                   $"<input type=\"hidden\" name=\"_csrf\" value=\"{csrf}\">{fields}<button>Continue</button></form></body></html>", "text/html");
        }

        private static IResult Tokens(Authorization authorization) => Results.Json(new
        {
            access_token = Store.IssueAccessToken(authorization),
            refresh_token = authorization.RefreshToken,
            token_type = "bearer",
            expires_in = (long)CloudStore.AccessTokenLifetime.TotalSeconds,
            authorization_id = authorization.Id
        });

        #endregion

        #region cloud sync

        private static void MapSync(WebApplication app)
        {
            MapUser(app, "HEAD", "storage/codebook", (http, account, body) =>
            {
                var headers = http.Response.Headers;
                headers["serverHWM"] = account.HighWaterMark.ToString();
                headers["hwmDelay"] = HighWaterMarkDelaySeconds.ToString();
                headers["syncDelay"] = "0";
                headers["restoredAt"] = account.RestoredAtMs.ToString();
                headers["messagesExist"] = account.Messages.Count > 0 ? "1" : "0";
                headers["contactsUpdated"] = account.ContactsUpdated ? "1" : "0";
                return Results.Ok();
            });

            MapUser(app, "PUT", "storage/codebook", (http, account, body) =>
            {
                if (!ValidChunk(body, out var index, out var count, out var payload))
                {
                    return Results.BadRequest("Invalid changeset chunk.");
                }

                var changeset = Store.AddChangesetChunk(account, Str(body, "requestChangesetId"), index, count, payload, upload =>
                {
                    upload.SchemaVersion = (int)Long(body, "chunkSize");
                    upload.ClientId = Str(body, "clientId");
                    upload.IsOverwrite = Bool(body, "isOverwrite");
                    upload.IsConsolidated = Bool(body, "isConsolidated");
                });

                return changeset == null ? Results.Ok() : Results.Text(changeset.Csn.ToString());
            }, paid: true);

            MapUser(app, "GET", "storage/codebook/partCount/{fromCsn:long}", (http, account, body) =>
                Stats(Store.Pending(account.Changesets, RouteLong(http, "fromCsn").Value)), paid: true);

            RequestHandler nextChangeset = (http, account, body) =>
            {
                long? exclude = long.TryParse(http.Request.Query["exclude"], out var csn) ? csn : null;
                var next = Store.Next(account.Changesets, RouteLong(http, "fromCsn").Value, RouteLong(http, "part"), exclude);
                if (next == null)
                {
                    return Results.Text(string.Empty);
                }

                var (changeset, part) = next.Value;
                return Results.Json(new
                {
                    schemaVersion = changeset.SchemaVersion,
                    receivedAt = changeset.ReceivedAt.ToString("o"),
                    maxCsn = changeset.Csn,
                    part,
                    change = changeset.Parts[part],
                    clientId = changeset.ClientId,
                    isOverwrite = changeset.IsOverwrite,
                    isConsolidated = changeset.IsConsolidated
                });
            };
            MapUser(app, "GET", "storage/codebook/nextChangeset/{fromCsn:long}", nextChangeset, paid: true);
            MapUser(app, "GET", "storage/codebook/nextChangeset/{fromCsn:long}/{part:long}", nextChangeset, paid: true);

            MapUser(app, "DELETE", "data/delete", (http, account, body) =>
                Store.DeleteData(account) ? Results.Ok() : Results.NotFound());

            // Sent with the client's credentials; the body names the device's sign-in.
            app.MapPut("rest/updateRemoteCsn", async (HttpContext http) =>
            {
                var body = await Json(http);
                var authorization = Store.AuthorizationFor(Str(body, "accessToken"));
                if (authorization == null || authorization.Id != Str(body, "authorizationId"))
                {
                    return Results.Unauthorized();
                }

                authorization.RemoteCsn = Long(body, "remoteCsn");
                return Results.Ok();
            });
        }

        private static bool ValidChunk(JsonElement body, out int index, out int count, out string payload)
        {
            index = (int)Long(body, "snapshotChunkIndex");
            count = (int)Long(body, "snapshotChunks");
            payload = Str(body, "payload");
            return payload != null && payload.Length == Long(body, "snapshotChunkSize") && count > 0 && index >= 0 && index < count;
        }

        private static IResult Stats((long parts, long size) pending) => Results.Json(new { partCount = pending.parts, totalSize = pending.size });

        #endregion

        #region sharing keys and contacts

        private static void MapKeys(WebApplication app)
        {
            RequestHandler register = (http, account, body) =>
            {
                var publicKey = Str(body, "publicKey");
                if (string.IsNullOrEmpty(publicKey))
                {
                    return Results.BadRequest("A public key is required.");
                }

                var key = Store.RegisterKey(account, publicKey, Str(body, "keyType"), http.Request.Method == "PUT");
                return key == null
                    ? Results.Conflict("The account's sharing key does not allow this registration.")
                    : Results.Json(new { registeredId = key.Id, registeredAtMs = key.RegisteredAtMs, refreshedAtMs = key.RefreshedAtMs });
            };
            MapUser(app, "POST", "keys/register", register);
            MapUser(app, "PUT", "keys/register", register);

            MapUser(app, "GET", "keys/exists", (http, account, body) =>
                Store.ActiveKey(account) != null ? Results.Ok() : Results.NotFound());

            MapUser(app, "GET", "keys/search", (http, account, body) =>
            {
                var owner = Store.Find(http.Request.Query["email"]);
                var found = owner == null ? new List<SharingKey>() : Store.ActiveKeys(owner);
                return Results.Json(new { results = found.Select(k => KeyJson(k, k.Account == account ? "Account" : "Contact")) });
            });

            MapUser(app, "POST", "keys/refresh", (http, account, body) =>
            {
                var results = Items(body).Select(i => (key: Store.FindKey(Str(i, "id")), since: Long(i, "refreshedAt")))
                    .Where(i => i.key != null && i.key.RefreshedAtMs > i.since)
                    .Select(i => KeyJson(i.key, i.key.Account == account ? "Account" : "Contact"));
                return Results.Json(new { results });
            });

            MapUser(app, "POST", "keys/contacts/list", (http, account, body) => Results.Json(new { results = ContactChanges(account, body) }));

            foreach (var action in new[] { "approve", "cancel", "reject" })
            {
                MapUser(app, "POST", "keys/contacts/" + action, (http, account, body) =>
                    Store.Answer(Store.ActiveKey(account), Str(body, "contactId"), action == "approve") ? Results.Ok() : Results.NotFound());
            }

            MapUser(app, "DELETE", "keys/contacts/revoke/{id}", (http, account, body) =>
            {
                var own = Store.ActiveKey(account);
                var contact = Store.ContactBetween(own, Store.FindKey((string)http.Request.RouteValues["id"]));
                return contact != null && Store.Answer(own, contact.Id, false) ? Results.Ok() : Results.NotFound();
            });

            MapUser(app, "DELETE", "keys/contacts/client-updated", (http, account, body) =>
            {
                account.ContactsUpdated = false;
                return Results.Ok();
            });

            // Sent with the client's credentials; the body carries the requester's access token.
            app.MapPost("rest/add-contact", async (HttpContext http) =>
            {
                var body = await Json(http);
                var requester = IsClient(http) ? Store.AuthorizationFor(Str(body, "codebookCloudAccessToken"))?.Account : null;
                if (requester == null)
                {
                    return Results.Unauthorized();
                }

                var invitee = Store.Find(Str(body, "emailAddress"));
                var senderKey = Store.ActiveKey(requester);
                var receiverKey = invitee == null || invitee == requester ? null : Store.ActiveKey(invitee);
                if (senderKey == null || receiverKey == null)
                {
                    return Results.NotFound("Both accounts need a registered sharing key.");
                }

                return Store.AddContact(senderKey, receiverKey) == null ? Results.Conflict() : Results.Ok();
            });
        }

        /// <summary>
        /// What changed among the account's contacts since the client's copies (keyId,
        /// refreshedAtMs): contacts it lacks come as new keys, replaced keys with their
        /// replacement, and known keys with newer data (or no contact left, as Deleted) as updates.
        /// A request shows to its receiver at once and to its sender once approved; an approved
        /// request comes to its sender as trust type Worked.
        /// </summary>
        private static List<object> ContactChanges(Account account, JsonElement body)
        {
            var own = Store.ActiveKey(account);
            var known = Items(body).ToDictionary(i => Str(i, "keyId") ?? string.Empty, i => Long(i, "refreshedAtMs"));
            var results = new List<object>();

            SharingKey Current(SharingKey key) => key.ReplacedBy == null ? key : Current(key.ReplacedBy);
            Contact Visible(SharingKey other)
            {
                var contact = own == null || other == null ? null : Store.ContactBetween(own, other);
                return contact != null && (contact.State == "Approved" || contact.Receiver == own) ? contact : null;
            }

            object Change(object old, SharingKey current, Contact contact) => new
            {
                userKeys = new { old, @new = current == null ? null : KeyJson(current, contact.Sender == own ? "Worked" : "Contact") },
                contact = contact == null ? null : new
                {
                    id = contact.Id,
                    senderUserKeyId = contact.Sender.Id,
                    receiverUserKeyId = contact.Receiver.Id,
                    state = contact.State,
                    createdAt = contact.CreatedAt.ToString("o"),
                    updatedAt = contact.UpdatedAtMs
                }
            };

            var knownCurrent = known.Keys.Select(Store.FindKey).Where(k => k != null).Select(Current).ToList();
            foreach (var contact in own == null ? new List<Contact>() : Store.ContactsOf(own))
            {
                var other = contact.Other(own);
                if (Visible(other) != null && !knownCurrent.Contains(other))
                {
                    results.Add(Change(null, other, contact));
                }
            }

            foreach (var (id, refreshedAtMs) in known)
            {
                var old = Store.FindKey(id);
                if (old == null)
                {
                    continue;
                }

                var current = Current(old);
                var contact = Visible(current);
                if (current != old && contact != null)
                {
                    results.Add(Change(Meta(old, old.Status), current, contact));
                }
                else if (contact == null)
                {
                    results.Add(Change(Meta(old, "Deleted"), null, null));
                }
                else if (Math.Max(old.RefreshedAtMs, contact.UpdatedAtMs) > refreshedAtMs)
                {
                    results.Add(Change(Meta(old, old.Status), null, contact));
                }
            }

            return results;
        }

        private static object KeyJson(SharingKey key, string trustType) => new
        {
            id = key.Id,
            userId = key.Account.UserId,
            email = key.Account.Email,
            firstName = key.Account.FirstName,
            lastName = key.Account.LastName,
            publicKey = key.PublicKey,
            keyType = key.KeyType,
            status = key.Status,
            trustType,
            registeredAtMs = key.RegisteredAtMs,
            refreshedAtMs = key.RefreshedAtMs
        };

        private static object Meta(SharingKey key, string status) => new
        {
            id = key.Id,
            email = key.Account.Email,
            firstName = key.Account.FirstName,
            lastName = key.Account.LastName,
            status,
            refreshedAtMs = key.RefreshedAtMs
        };

        #endregion

        #region Dead Drop messages

        private static void MapMessages(WebApplication app)
        {
            // The body names both ends; the sender is the signed-in account, the recipient the
            // other one, and only an approved contact may be sent to.
            MapUser(app, "PUT", "messages/codebook", (http, account, body) =>
            {
                var recipient = new[] { Str(body, "senderId"), Str(body, "recipientId") }
                    .Where(id => id != account.UserId).Select(Store.FindByUserId).FirstOrDefault();
                var contact = recipient == null ? null : Store.ContactBetween(Store.ActiveKey(account), Store.ActiveKey(recipient));
                if (contact?.State != "Approved")
                {
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                }

                if (!ValidChunk(body, out var index, out var count, out var payload))
                {
                    return Results.BadRequest("Invalid message chunk.");
                }

                Store.AddMessageChunk(account, recipient, Str(body, "requestChunkId"), index, count, payload, message =>
                {
                    message.SchemaVersion = (int)Long(body, "chunkSize");
                    message.SessionKey = Str(body, "sessionKey");
                    message.Signature = Str(body, "signature");
                });
                return Results.Ok();
            });

            MapUser(app, "HEAD", "messages/codebook", (http, account, body) =>
            {
                http.Response.Headers["messagesExist"] = account.Messages.Count > 0 ? "1" : "0";
                return Results.Ok();
            });

            MapUser(app, "GET", "messages/codebook/partCount", (http, account, body) => Stats(Store.Pending(account.Messages, -1)));

            RequestHandler nextMessage = (http, account, body) =>
            {
                var next = Store.Next(account.Messages, RouteLong(http, "csn") ?? -1, RouteLong(http, "part"), null);
                if (next == null)
                {
                    return Results.Text(string.Empty);
                }

                var (message, part) = next.Value;
                return Results.Json(new
                {
                    schemaVersion = message.SchemaVersion,
                    receivedAt = message.ReceivedAt.ToString("o"),
                    maxCsn = message.Csn,
                    part,
                    change = message.Parts[part],
                    sessionKey = message.SessionKey,
                    signature = message.Signature,
                    fromId = message.FromId
                });
            };
            MapUser(app, "GET", "messages/codebook/nextMessage", nextMessage);
            MapUser(app, "GET", "messages/codebook/nextMessage/{csn:long}", nextMessage);
            MapUser(app, "GET", "messages/codebook/nextMessage/{csn:long}/{part:long}", nextMessage);

            MapUser(app, "DELETE", "messages/codebook/{csn:long}", (http, account, body) =>
                Store.DeleteMessage(account, RouteLong(http, "csn").Value) ? Results.Ok() : Results.NotFound());
        }

        #endregion

        #region request helpers

        private delegate IResult RequestHandler(HttpContext http, Account account, JsonElement body);

        /// <summary>
        /// An endpoint for the account a Bearer access token signs in; paid ones (the synced data)
        /// refuse unpaid accounts with 403.
        /// </summary>
        private static void MapUser(WebApplication app, string method, string pattern, RequestHandler handler, bool paid = false)
        {
            app.MapMethods(pattern, new[] { method }, async (HttpContext http) =>
            {
                var header = http.Request.Headers.Authorization.ToString();
                var account = header.StartsWith("Bearer ") ? Store.AuthorizationFor(header.Substring(7))?.Account : null;
                if (account == null)
                {
                    return Results.Unauthorized();
                }

                if (paid && !account.Paid)
                {
                    return Results.StatusCode(StatusCodes.Status403Forbidden);
                }

                var body = await Json(http);
                lock (Store)
                {
                    return handler(http, account, body);
                }
            });
        }

        /// <summary>
        /// Basic credentials of a client application. Client registration is not rebuilt: any
        /// non-empty client id and secret pass.
        /// </summary>
        private static bool IsClient(HttpContext http)
        {
            var header = http.Request.Headers.Authorization.ToString();
            try
            {
                var pair = header.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(':', 2) : null;
                return pair?.Length == 2 && pair[0].Length > 0 && pair[1].Length > 0;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// The JSON body whatever its media type (the client sends its vendor type); Undefined when
        /// there is none.
        /// </summary>
        private static async Task<JsonElement> Json(HttpContext http)
        {
            var text = await new StreamReader(http.Request.Body).ReadToEndAsync();
            return string.IsNullOrWhiteSpace(text) ? default : JsonDocument.Parse(text).RootElement.Clone();
        }

        private static IEnumerable<JsonElement> Items(JsonElement body) =>
            body.ValueKind == JsonValueKind.Array ? body.EnumerateArray() : Enumerable.Empty<JsonElement>();

        private static JsonElement? Property(JsonElement body, string name) =>
            body.ValueKind != JsonValueKind.Object ? null :
                body.EnumerateObject().Where(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).Select(p => (JsonElement?)p.Value).FirstOrDefault();

        private static string Str(JsonElement body, string name)
        {
            var value = Property(body, name);
            return value?.ValueKind == JsonValueKind.String ? value.Value.GetString() : value?.ValueKind is JsonValueKind.Number ? value.Value.GetRawText() : null;
        }

        private static long Long(JsonElement body, string name) => long.TryParse(Str(body, name), out var value) ? value : 0;

        private static bool Bool(JsonElement body, string name) => Property(body, name)?.ValueKind == JsonValueKind.True;

        private static long? RouteLong(HttpContext http, string name) =>
            long.TryParse(http.Request.RouteValues[name] as string, out var value) ? value : null;

        private static string Html(string text) => System.Net.WebUtility.HtmlEncode(text ?? string.Empty);

        #endregion
    }
}
