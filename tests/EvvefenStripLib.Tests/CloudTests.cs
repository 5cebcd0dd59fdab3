using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using CodebookCloudServer;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Data.Repositories;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Services;
using Evvefen.StripLib.Settings;
using Evvefen.StripLib.Startup;
using Evvefen.StripLib.Sync;
using Evvefen.StripLib.Sync.CodebookCloud;
using Evvefen.StripLib.Sync.CodebookCloud.DeadDrop;
using Newtonsoft.Json;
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
        public CloudServerFixture()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            CloudServer.Start(port);
            Url = $"http://127.0.0.1:{port}";
        }

        public string Url { get; }

        public void Dispose() => CloudServer.Stop();
    }

    public class CloudTests : IClassFixture<CloudServerFixture>
    {
        private const string Password = "correct horse battery";
        private readonly string url;

        public CloudTests(CloudServerFixture server) => url = server.Url;

        [Fact]
        public void AnAccountIsCreatedSignedIntoReadAndSignedOutAndAWrongPasswordIsRefused()
        {
            using var device = new Device(url);
            var email = NewEmail();
            Assert.False(device.Client.AccountExists(email).Value.Exists);
            Assert.True(device.Client.CreateAccount(email, Password, "Ann", "Lee", null).Value);
            Assert.True(device.Client.AccountExists(email).Value.Exists);

            Assert.Equal(AuthenticationStatus.UnAuthenticated, device.Client.AuthenticateWithLoginCredentials(email, "wrong password").Status);
            Assert.False(device.Client.Authenticated());

            Assert.Equal(AuthenticationStatus.Authenticated, device.Client.AuthenticateWithLoginCredentials(email, Password).Status);
            Assert.Equal(email, device.Client.GetUser().Value.Name);
            Assert.True(device.Preferences.GetCodebookCloudCredentials().Authenticated());

            device.Client.SignOut(AuthenticationChangeSource.Client);
            Assert.False(device.Client.Authenticated());
            Assert.False(device.Preferences.GetCodebookCloudCredentials().Authenticated());

            // The e-mailed login link signs in too, once.
            Assert.Equal(ResponseStatus.Success, device.Client.RequestCodebookCloudLoginLinkEmail(email).Status);
            var link = CloudServer.LoginLink(email);
            Assert.Equal(AuthenticationStatus.Authenticated, device.Client.AuthenticateWithMagicLinkToken(link).Status);
            Assert.Equal(AuthenticationStatus.UnAuthenticated, device.Client.AuthenticateWithMagicLinkToken(link).Status);
        }

        [Fact]
        public void AnUnpaidAccountCannotCloudSync()
        {
            using var device = new Device(url, SyncKey());
            device.SignUp(NewEmail());

            Assert.False(device.Client.GetSubscriptionStatus().Value.IsCodebookCloudSyncAvailable());
            Assert.False(device.Availability.CodebookCloudSubscriptionPresent);
            Assert.Equal("Valid subscription unavailable, exiting syncing", device.Sync());
            // The service refuses the account's synced data as well.
            Assert.Equal(HttpStatusCode.Forbidden, ((HttpError)device.Client.GetChanges(0, null, Path.GetTempPath(), null).Error).StatusCode);
        }

        [Fact]
        public void APaidAccountSyncsAnEntryFromOneDeviceToAnotherAndAnEditBack()
        {
            var key = SyncKey();
            var email = NewEmail();
            using var a = new Device(url, key);
            using var b = new Device(url, key);
            a.SignUp(email);
            b.SignIn(email);
            CloudServer.MarkPaid(email);

            a.Save(new Entry { name = "Bank" });
            Assert.Null(a.Sync());
            Assert.Null(b.Sync());
            var entry = b.Entries.FindByName("Bank");
            Assert.NotNull(entry);

            entry.name = "Bank (joint)";
            b.Save(entry);
            Assert.Null(b.Sync());
            Assert.Null(a.Sync());
            Assert.NotNull(a.Entries.FindByName("Bank (joint)"));
        }

        [Fact]
        public void ContactsShareAnEntryThroughDeadDropAndABadSignatureIsRefused()
        {
            using var a = new Device(url, SyncKey());
            using var b = new Device(url, SyncKey());
            var emailB = NewEmail();
            a.SignUp(NewEmail());
            b.SignUp(emailB);
            var (userA, userB) = (a.Profile(), b.Profile());
            var (sharerA, sharerB) = (a.Coordinator(), b.Coordinator());
            var options = new SessionTrackingOptions();
            Assert.Equal(ResponseStatus.Success, sharerA.InitializeKeyPair(userA, options, new List<long>(), false).Status);
            Assert.Equal(ResponseStatus.Success, sharerB.InitializeKeyPair(userB, options, new List<long>(), false).Status);

            // A asks, B sees the pending request and approves it, A then has B's key.
            Assert.Equal(Properties.Resources.YourRequestHasBeenSent, sharerA.SendContactRequest(emailB).Value);
            sharerB.RefreshPublicKeys(b.Client);
            Assert.True(sharerB.HasPendingContacts());
            Assert.Equal(ResponseStatus.Success, sharerB.ApprovePendingContact(sharerB.GetAllActivePendingAndTrustedPublicKeys().Single(), options).Status);
            sharerA.RefreshPublicKeys(a.Client);
            var keyOfB = Assert.Single(sharerA.GetAllVerifiedPublicKeys());
            Assert.Equal(userB.UserId, keyOfB.UserId);

            var entry = new Entry { name = "Wi-Fi" };
            a.Save(entry);
            Assert.Equal(ResponseStatus.Success, sharerA.SendMessage(userA, keyOfB, entry, options).Status);
            Assert.Equal(ResponseStatus.Success, sharerB.GetMessages(userB, options, null).Status);
            Assert.NotNull(b.Entries.FindByName("Wi-Fi"));

            // A message whose signature does not match A's key is refused and dropped.
            var forged = new Entry { name = "Forged" };
            a.Save(forged);
            var keyPairA = sharerA.GetKeyPair().Value;
            var file = new UploadMessageFileFactory(a.Context, a.Context.Connection, new FileSystem(), new MLCryptService(), new MLSignatureService())
                .Create(keyPairA, keyOfB, forged).Value;
            file.Signature[10] ^= 0xFF;
            Assert.Equal(ResponseStatus.Success, a.Client.SendMessage(keyPairA, keyOfB, file).Status);
            Assert.True(b.Client.MessagesExist());
            sharerB.GetMessages(userB, options, null);
            Assert.Null(b.Entries.FindByName("Forged"));
            Assert.False(b.Client.MessagesExist());
        }

        private static byte[] SyncKey()
        {
            var key = new SyncKey();
            key.GenerateNewKey();
            return key.RawValue;
        }

        private static string NewEmail() => $"user-{Guid.NewGuid():N}@example.org";

        /// <summary>
        /// One installation of the program signed in to Codebook Cloud: its folders, databases,
        /// user preferences (the client's credential store) and sync key.
        /// </summary>
        private sealed class Device : IDisposable
        {
            private readonly TempFolder folder = new TempFolder();
            private readonly SQLCipherContext connection;
            private readonly SQLCipherContext settings;
            private readonly OAuthClient oauth;

            public Device(string url, byte[] syncKey = null)
            {
                connection = new SQLCipherContext(folder.File("strip.db"), "master password");
                settings = new SQLCipherContext(folder.File("settings.db"), "master password");
                var configuration = ApplicationConfiguration.Build(TestContext.Create(("FileSystem", new FileSystem())), folder.File("codebook.config"),
                    new[] { "--codebook-cloud-url=" + url }, _ => { });
                Availability = new SyncStatusAvailability();
                Context = SyncTests.AppContext.Create(
                    ("ApplicationConfiguration", configuration), ("OperatingSystem", new OperatingSystemService()),
                    ("FileSystem", new FileSystem()), ("Clock", new SystemClock()), ("Registry", new MemoryRegistry()),
                    ("ApplicationSyncFolder", folder.Path), ("ApplicationCodebookCloudFolder", Directory.CreateDirectory(folder.File("cloud")).FullName),
                    ("ApplicationMessagesFolder", Directory.CreateDirectory(folder.File("messages")).FullName),
                    ("ChangesetsFilename", folder.File("changesets.db")), ("Connection", connection), ("UserSettingsConnection", settings),
                    ("CurrentSyncStatusAvailability", Availability), ("RequestSyncLock", true), ("RequestMessageCoordinatorLock", true));
                connection.ApplicationContext = Context;

                connection.Open();
                connection.MigrateSchemaIfNeeded(x => new ApplicationSchemaManager(Context, x, false, true));
                if (syncKey != null)
                {
                    new SyncKeyRepository(connection.DatabaseConnection).Save(syncKey);
                    connection.AttachSessionTrackingDatabase();
                }
                settings.Open();
                settings.MigrateSchemaIfNeeded(x => new UserSettingsSchemaManager(x));

                Preferences = new UserPreferences(Context, Context.Registry);
                oauth = new OAuthClient(Context, Preferences);
                Client = new CodebookCloudClient(Context, oauth, Preferences, InvocationStyle.Synchronous);
            }

            public IApplicationContext Context { get; }
            public SyncStatusAvailability Availability { get; }
            public UserPreferences Preferences { get; }
            public CodebookCloudClient Client { get; }
            public EntryRepository Entries => new EntryRepository(connection.DatabaseConnection);

            public void SignUp(string email)
            {
                Assert.True(Client.CreateAccount(email, Password, "Ann", "Lee", null).Value);
                SignIn(email);
            }

            public void SignIn(string email) =>
                Assert.Equal(AuthenticationStatus.Authenticated, Client.AuthenticateWithLoginCredentials(email, Password).Status);

            /// <summary>
            /// The account's /profile, read past the user the client caches for the whole process.
            /// </summary>
            public User Profile() => JsonConvert.DeserializeObject<User>(oauth.GetUser().Value.Content);

            public MessageCoordinator Coordinator() => new MessageCoordinatorFactory(Context, Client, null).Create();

            public void Save(ModelBase item)
            {
                var work = new DefaultUnitOfWork(Context, connection, Context.Clock);
                work.Register(item);
                Assert.True(work.CommitSynchronous());
            }

            /// <summary>
            /// A Codebook Cloud sync as the sync trigger starts one, with the subscription the client
            /// reads; returns why it stopped, null when it completed.
            /// </summary>
            public string Sync()
            {
                Context.CurrentSubscriptionStatus = Client.GetSubscriptionStatus().Value;
                var service = new CodebookCloudSyncService(Context, connection, Client, Coordinator());
                string failure = null;
                var completed = false;
                service.SyncPreFlightCheckFailure += (s, m) => failure ??= m.Message;
                service.SyncErrorOccurred += (s, m) => failure ??= m.Message + ": " + m.Details;
                service.SyncCompleteSuccess += (s, m) => completed = true;
                service.PerformSync(this, new SyncConfiguration());
                return failure ?? (completed ? null : "no outcome");
            }

            /// <summary>
            /// Signs out first: the client keeps the signed-in user for the whole process.
            /// </summary>
            public void Dispose()
            {
                if (Client.Authenticated())
                {
                    Client.SignOut(AuthenticationChangeSource.Client);
                }

                connection.Close();
                settings.Close();
                folder.Dispose();
            }
        }
    }
}
