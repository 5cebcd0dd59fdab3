/*
 * Runs the cloud account, sync and message-sharing flows end to end against a local server that
 * one fixture starts on a free loopback port and stops after the class. Each test builds one or
 * more Device objects, which extend the sync test device with a cloud client whose credentials
 * live in that device's preferences, and drives them synchronously. Link sits between the client
 * and the server so that a test can make server polls fail, and Poll and Request let a test run
 * the app's monitors one step at a time. The server is not restarted between tests, so each test
 * uses fresh addresses from NewEmail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using CodebookCloudServer;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Services;
using Evvefen.StripLib.Settings;
using Evvefen.StripLib.Startup;
using Evvefen.StripLib.Sync;
using Evvefen.StripLib.Sync.CodebookCloud;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;
using Evvefen.StripLib.Sync.CodebookCloud.Monitors;
using Newtonsoft.Json;
using RestSharp;
using Xunit;
using ResponseStatus = Evvefen.StripLib.Sync.CodebookCloud.ResponseStatus;

namespace Evvefen.StripLib.Tests
{
    /// <summary>
    /// The Codebook Cloud stand-in (stubs/CodebookCloudServer) on a free port of 127.0.0.1, for all
    /// of CloudTests.
    /// </summary>
    public sealed class CloudServerFixture : IDisposable
    {
        /// <summary>
        /// xUnit builds one instance for the whole class and disposes it afterwards, so every test
        /// talks to the same server and sees the accounts earlier tests made.
        /// </summary>
        public CloudServerFixture()
        {
            var port = SyncTests.FreePort();
            CloudServer.Start(port);
            Url = $"http://127.0.0.1:{port}";
        }

        public string Url { get; }

        public void Dispose() => CloudServer.Stop();
    }

    public class CloudTests : IClassFixture<CloudServerFixture>
    {
        /// <summary>
        /// Every account here is created with this one password, which is why SignIn can sign in
        /// any address that SignUp created.
        /// </summary>
        private const string Password = "correct horse battery";
        private readonly string url;

        public CloudTests(CloudServerFixture server) => url = server.Url;

        [Fact]
        public void AnAccountIsCreatedSignedIntoReadAndSignedOutAndAWrongPasswordIsRefused()
        {
            using var device = new Device(url);
            var email = NewEmail();
            // A new address is unknown until CreateAccount returns true; the null last argument
            // means the account is made without an invitation code.
            Assert.False(device.Client.AccountExists(email).Value.Exists);
            Assert.True(device.Client.CreateAccount(email, Password, "Ann", "Lee", null).Value);
            Assert.True(device.Client.AccountExists(email).Value.Exists);

            // A refused sign-in comes back as an UnAuthenticated status rather than an exception,
            // and leaves the client signed out.
            Assert.Equal(AuthenticationStatus.UnAuthenticated, device.Client.AuthenticateWithLoginCredentials(email, "wrong password").Status);
            Assert.False(device.Client.Authenticated());

            Assert.Equal(AuthenticationStatus.Authenticated, device.Client.AuthenticateWithLoginCredentials(email, Password).Status);
            Assert.Equal(email, device.Client.GetUser().Value.Name);
            // Signing in also writes the credentials to the device's preferences, which the
            // sign-out below clears again.
            Assert.True(device.Preferences.GetCodebookCloudCredentials().Authenticated());

            device.Client.SignOut(AuthenticationChangeSource.Client);
            Assert.False(device.Client.Authenticated());
            Assert.False(device.Preferences.GetCodebookCloudCredentials().Authenticated());

            // The e-mailed login link signs in too, once.
            Assert.Equal(ResponseStatus.Success, device.Client.RequestCodebookCloudLoginLinkEmail(email).Status);
            // The server exposes the link it would have mailed, so the test can use it without a
            // mailbox.
            var link = CloudServer.LoginLink(email);
            Assert.Equal(AuthenticationStatus.Authenticated, device.Client.AuthenticateWithMagicLinkToken(link).Status);
            // The same link is refused the second time, so a login link works once.
            Assert.Equal(AuthenticationStatus.UnAuthenticated, device.Client.AuthenticateWithMagicLinkToken(link).Status);

            // The holder invites an address on the service's page; the client reads the invitation,
            // and creating the account with its code accepts it.
            var invitee = NewEmail();
            using var browser = new HttpClient { BaseAddress = new Uri(url + "/") };
            // The page hands out its anti-forgery token in a response header, and the form post
            // must send it back as _csrf.
            var csrf = browser.GetAsync("user/manage-users").Result.Headers.GetValues("X-CSRF-TOKEN").Single();
            var form = new Dictionary<string, string> { ["_csrf"] = csrf, ["username"] = email, ["password"] = Password, ["email"] = invitee };
            browser.PostAsync("user/manage-users", new FormUrlEncodedContent(form)).Result.EnsureSuccessStatusCode();
            // The invitation already shows up in the lookup of the invited address, before that
            // address has an account.
            var code = device.Client.AccountExists(invitee).Value.Invitation.Code;
            var card = device.Client.GetInvitationCard(code).Value;
            Assert.Equal(("Ann Lee", email, invitee), (card.SenderName, card.SenderEmail, card.RecipientEmail));
            Assert.True(device.Client.CreateAccount(invitee, Password, "Bo", "Ng", code).Value);
            // After acceptance the card lookup fails with the already-accepted text, while a code
            // the server never issued gives the no-longer-available text.
            Assert.Equal(Properties.Resources.TheInvitationWasAlreadyAccepted, device.Client.GetInvitationCard(code).Error.Message);
            Assert.Equal(Properties.Resources.TheInvitationIsNoLongerAvailable, device.Client.GetInvitationCard("unknown").Error.Message);
        }

        [Fact]
        public void AnUnpaidAccountCannotCloudSync()
        {
            using var device = new Device(url);
            // A fresh account is not marked paid, so both the subscription status and the device's
            // availability flag report that sync is unavailable.
            device.SignUp(NewEmail());

            Assert.False(device.Client.GetSubscriptionStatus().Value.IsCodebookCloudSyncAvailable());
            Assert.False(device.Availability.CodebookCloudSubscriptionPresent);
            Assert.Equal("Valid subscription unavailable, exiting syncing", device.CloudSync());
            // The service refuses the account's synced data as well.
            Assert.Equal(HttpStatusCode.Forbidden, ((HttpError)device.Client.GetChanges(0, null, Path.GetTempPath(), null).Error).StatusCode);
        }

        [Fact]
        public void APaidAccountSyncsAnEntryFromOneDeviceToAnotherAndAnEditBack()
        {
            var key = SyncTests.NewKey();
            var email = NewEmail();
            using var a = new Device(url, key);
            using var b = new Device(url, key);
            a.SignUp(email);
            b.SignIn(email);
            // The account is marked paid only after both devices have signed in; this still counts
            // because CloudSync reads the subscription again on every call.
            CloudServer.MarkPaid(email);

            a.Save(new Entry { name = "Bank" });
            // Null means the sync completed: a uploads the new entry first, then b's sync brings
            // it down.
            Assert.Null(a.CloudSync());
            Assert.Null(b.CloudSync());
            var entry = b.Entries.FindByName("Bank");
            Assert.NotNull(entry);

            entry.name = "Bank (joint)";
            b.Save(entry);
            // The edit travels back the same way, b pushing and a pulling, and a then finds the
            // entry under its new name.
            Assert.Null(b.CloudSync());
            Assert.Null(a.CloudSync());
            Assert.NotNull(a.Entries.FindByName("Bank (joint)"));

            // A sync requested while the server cannot be reached waits, and runs once a poll
            // reaches the server again.
            var poll = new Poll(a.Context, a.Client);
            // The trigger monitor listens to this hand-fired trigger and gets its sync service
            // from a, which is an ISyncServiceFactory.
            var request = new Request();
            var triggers = new SyncTriggerMonitor(a.Context, a, request);
            a.Save(new Entry { name = "Offline" });
            a.Unreachable = true;
            // With the link unreachable this poll cannot reach the server, so the sync requested
            // next is held and the monitor stays Off.
            poll.Check();
            request.RaiseSyncRequest(this, new SyncConfiguration());
            Assert.Equal(SyncTriggerMonitorState.Off, triggers.CurrentState);
            // Locking and unlocking meanwhile leaves it off, for the next poll to resume.
            var context = ((TestContext)(object)a.Context).Values;
            ((EventHandler<EventArgs>)context["add_ApplicationLocking"])(this, EventArgs.Empty);
            ((EventHandler<EventArgs>)context["add_ApplicationUnlocking"])(this, EventArgs.Empty);
            Assert.Equal(SyncTriggerMonitorState.Off, triggers.CurrentState);
            a.Unreachable = false;
            // This poll reaches the server again and lets the held sync run; it uploads a's
            // Offline entry, which b then pulls.
            poll.Check();
            Assert.Null(b.CloudSync());
            Assert.NotNull(b.Entries.FindByName("Offline"));

            // A failed apply renumbers the queue: chunk 1 again after 0, 1, 2 starts the next changeset.
            var queue = new[] { 0, 1, 2, 1 }.Select(index => new ChangesetQueueItem { Csn = 5, ChunkIndex = index }).ToList();
            // Indexes 0, 1 and 2 rise and keep Csn 5; the drop back to 1 starts a new run,
            // numbered one past it, so the result is 5, 5, 5, 6.
            Assert.Equal(new[] { 5, 5, 5, 6 }, new ChangesetQueueItemSequencer().Sequence(queue).Select(item => item.Csn));
        }

        [Fact]
        public void ContactsShareAnEntryThroughDeadDropAndABadSignatureIsRefused()
        {
            // Two separate accounts, each device with its own sync key, so the entry can only
            // travel as a message between contacts.
            using var a = new Device(url);
            using var b = new Device(url);
            var emailB = NewEmail();
            a.SignUp(NewEmail());
            b.SignUp(emailB);
            var (userA, userB) = (a.Profile(), b.Profile());
            var (sharerA, sharerB) = (a.Coordinator(), b.Coordinator());
            var options = new SessionTrackingOptions();
            // Each side sets up its key pair before any contact request or message below.
            Assert.Equal(ResponseStatus.Success, sharerA.InitializeKeyPair(userA, options, new List<long>(), false).Status);
            Assert.Equal(ResponseStatus.Success, sharerB.InitializeKeyPair(userB, options, new List<long>(), false).Status);

            // A asks, B sees the pending request and approves it, A then has B's key.
            Assert.Equal(Properties.Resources.YourRequestHasBeenSent, sharerA.SendContactRequest(emailB).Value);
            // B sees A's request only after refreshing the public keys through its client.
            sharerB.RefreshPublicKeys(b.Client);
            Assert.True(sharerB.HasPendingContacts());
            // A's pending key is the only one B holds at this point, so Single picks it.
            Assert.Equal(ResponseStatus.Success, sharerB.ApprovePendingContact(sharerB.GetAllActivePendingAndTrustedPublicKeys().Single(), options).Status);
            sharerA.RefreshPublicKeys(a.Client);
            // Once A refreshes, B's approved key is A's only verified key, and it carries B's user
            // id.
            var keyOfB = Assert.Single(sharerA.GetAllVerifiedPublicKeys());
            Assert.Equal(userB.UserId, keyOfB.UserId);

            var entry = new Entry { name = "Wi-Fi" };
            a.Save(entry);
            Assert.Equal(ResponseStatus.Success, sharerA.SendMessage(userA, keyOfB, entry, options).Status);
            // Fetching the messages applies them, so the shared entry appears in B's store under
            // its name.
            Assert.Equal(ResponseStatus.Success, sharerB.GetMessages(userB, options, null).Status);
            Assert.NotNull(b.Entries.FindByName("Wi-Fi"));

            // A message whose signature does not match A's key is refused and dropped.
            var forged = new Entry { name = "Forged" };
            a.Save(forged);
            var keyPairA = sharerA.GetKeyPair().Value;
            // Builds the upload file directly, so that a signature byte can be changed before it
            // is sent.
            var file = new UploadMessageFileFactory(a.Context, a.Context.Connection, new FileSystem(), new MLCryptService(), new MLSignatureService())
                .Create(keyPairA, keyOfB, forged).Value;
            // Flipping the bits of one byte breaks the signature while the rest of the file stays
            // as built.
            file.Signature[10] ^= 0xFF;
            Assert.Equal(ResponseStatus.Success, a.Client.SendMessage(keyPairA, keyOfB, file).Status);
            // The server takes the altered message; the refusal only happens when B fetches it.
            Assert.True(b.Client.MessagesExist());
            sharerB.GetMessages(userB, options, null);
            Assert.Null(b.Entries.FindByName("Forged"));
            Assert.False(b.Client.MessagesExist());
        }

        /// <summary>
        /// A unique address per call, since the shared server keeps the accounts of earlier tests.
        /// </summary>
        private static string NewEmail() => $"user-{Guid.NewGuid():N}@example.org";

        /// <summary>
        /// A device of SyncTests signed in to Codebook Cloud: the client keeps its credentials in
        /// the device's user preferences.
        /// </summary>
        private sealed class Device : SyncTests.Device, ISyncServiceFactory
        {
            /// <summary>
            /// Kept so that Unreachable and Profile reach the same link the client talks through.
            /// </summary>
            private readonly Link oauth;

            public Device(string url, byte[] syncKey = null) : base(syncKey ?? SyncTests.NewKey())
            {
                // The sync test context serves named values; the server URL reaches the client
                // through the configuration's command-line option built here.
                var values = ((TestContext)(object)Context).Values;
                values["ApplicationConfiguration"] = ApplicationConfiguration.Build(TestContext.Create(("FileSystem", new FileSystem())),
                    Path.Combine(Folder, "codebook.config"), new[] { "--codebook-cloud-url=" + url }, _ => { });
                values["OperatingSystem"] = new OperatingSystemService();
                values["ApplicationCodebookCloudFolder"] = Directory.CreateDirectory(Path.Combine(Folder, "codebook-cloud")).FullName;
                values["ApplicationMessagesFolder"] = Directory.CreateDirectory(Path.Combine(Folder, "messages")).FullName;
                values["CurrentSyncStatusAvailability"] = Availability = new SyncStatusAvailability();
                values["RequestMessageCoordinatorLock"] = true;
                values["RegistryPreferences"] = new RegistryPreferences(Context, Context.Registry);
                // The client is built with synchronous invocation, so each of its calls has its
                // result when it returns.
                oauth = new Link(Context, Preferences);
                Client = new CodebookCloudClient(Context, oauth, Preferences, InvocationStyle.Synchronous);
            }

            public SyncStatusAvailability Availability { get; }
            public CodebookCloudClient Client { get; }
            /// <summary>
            /// Write-only: a test sets it to make server polls fail and clears it to let them
            /// through again.
            /// </summary>
            public bool Unreachable { set => oauth.Unreachable = value; }

            public void SignUp(string email)
            {
                // Creates the account without an invitation, then signs in, so the device's
                // preferences hold its credentials.
                Assert.True(Client.CreateAccount(email, Password, "Ann", "Lee", null).Value);
                SignIn(email);
            }

            public void SignIn(string email) =>
                Assert.Equal(AuthenticationStatus.Authenticated, Client.AuthenticateWithLoginCredentials(email, Password).Status);

            /// <summary>
            /// The account's /profile, read past the user the client caches for the whole process.
            /// </summary>
            public User Profile() => JsonConvert.DeserializeObject<User>(oauth.GetUser().Value.Content);

            /// <summary>
            /// A new coordinator on every call, built over this device's client.
            /// </summary>
            public MessageCoordinator Coordinator() => new MessageCoordinatorFactory(Context, Client, null).Create();

            /// <summary>
            /// A Codebook Cloud sync as the sync trigger starts one, with the subscription the client
            /// reads; returns why it stopped, null when it completed.
            /// </summary>
            public string CloudSync()
            {
                // The subscription is read afresh on every call, so marking the account paid takes
                // effect at the next sync.
                Context.CurrentSubscriptionStatus = Client.GetSubscriptionStatus().Value;
                var service = new CodebookCloudSyncService(Context, Connection, Client, Coordinator());
                string failure = null;
                var completed = false;
                // Only the first message is kept; an error adds its details after a colon.
                service.SyncPreFlightCheckFailure += (s, m) => failure ??= m.Message;
                service.SyncErrorOccurred += (s, m) => failure ??= m.Message + ": " + m.Details;
                service.SyncCompleteSuccess += (s, m) => completed = true;
                service.PerformSync(this, new SyncConfiguration());
                // Null means the completion event fired; "no outcome" covers a sync that raised
                // neither a failure nor completion.
                return failure ?? (completed ? null : "no outcome");
            }

            /// <summary>The sync service the app's sync trigger monitor runs.</summary>
            public ISyncService CreateSyncService(SyncServiceType type, SyncConfiguration configuration, Func<IWindowDialogPrompt> prompt) =>
                new CodebookCloudSyncService(Context, Connection, Client, Coordinator());

            /// <summary>
            /// Signs out first: the client keeps the signed-in user for the whole process.
            /// </summary>
            public override void Dispose()
            {
                // Signs out only when signed in, then lets the base device dispose its own state.
                if (Client.Authenticated())
                {
                    Client.SignOut(AuthenticationChangeSource.Client);
                }

                base.Dispose();
            }
        }

        /// <summary>
        /// The device's calls to the service; while Unreachable is set its server polls go to a port
        /// where nothing listens.
        /// </summary>
        private sealed class Link : OAuthClient
        {
            public Link(IApplicationContext context, IOAuthCredentialStore store) : base(context, store) { }

            public bool Unreachable { get; set; }

            /// <summary>
            /// While unreachable, the poll sends a HEAD request to a fresh free port where nothing
            /// listens and wraps that failed response in an HttpError, so the monitor gets a
            /// network failure instead of the server's high-water mark.
            /// </summary>
            public override Response<RestResponse> GetRemoteHighWaterMark() => !Unreachable ? base.GetRemoteHighWaterMark() :
                Response<RestResponse>.Failure(new HttpError(new RestClient($"http://127.0.0.1:{SyncTests.FreePort()}").Execute(new RestRequest("storage/codebook", Method.Head))));
        }

        /// <summary>The app's server monitor, polling once per Check and raising its events at once.</summary>
        private sealed class Poll : RemoteServerMonitor
        {
            private bool polled;

            public Poll(IApplicationContext context, ICodebookCloudClient client) : base(context, client)
            {
                // Synchronous invocation makes the monitor's events run during Check, so a test
                // sees their effect as soon as Check returns.
                Invoker = new DelegateInvoker(InvocationStyle.Synchronous);
                CodebookCloudSyncServiceSelected = true;
            }

            /// <summary>Check loops until cancelled: the first call lets one poll run, the next ends the loop.</summary>
            public override bool Cancelled() => !(polled = !polled);

            /// <summary>
            /// No wait between polls, so Check returns at once.
            /// </summary>
            public override void Sleep(TimeSpan timeSpan) { }
        }

        /// <summary>A sync trigger fired by hand.</summary>
        private sealed class Request : ISyncTrigger
        {
            public event EventHandler<SyncConfiguration> SyncRequested;
            public void RaiseSyncRequest(object sender, SyncConfiguration configuration) => SyncRequested?.Invoke(sender, configuration);
            public void Listen(ISyncTriggerMonitor monitor) { }
            public bool Available() => true;
            public void Start() { }
            public void Stop() { }
        }
    }
}
