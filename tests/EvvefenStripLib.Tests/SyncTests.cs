/*
 * Syncs simulated installations of the program against each other: through a shared local folder,
 * with restore, overwrite and merge settling a conflicting rename, with a restore under a foreign
 * sync key, and over TCP between a desktop service and a phone client. Each Device owns a
 * temporary folder with its own encrypted databases and an AppContext answering from a
 * name-to-value table. Device.Sync installs that device's unit of work as the process-wide
 * DefaultUnitOfWork.Instance, runs the service from SyncServiceFactory and returns what Complete
 * delivered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Data.Repositories;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Settings;
using Evvefen.StripLib.Sync;
using Evvefen.StripLib.Sync.Network;
using PhoneSync;
using Xunit;

namespace Evvefen.StripLib.Tests
{
    /// <summary>
    /// A sync commits the process-wide DefaultUnitOfWork.Instance first, which the devices set before
    /// each sync, so the classes that sync devices run one at a time.
    /// </summary>
    [Collection(nameof(DefaultUnitOfWork))]
    public class SyncTests
    {
        [Fact]
        public void SyncKeyTravelsAsTwoQrUrisWithItsPasswordAndAsTwentyRescueWords()
        {
            // The key is random on each run, so the checks are about the round trip rather than
            // fixed output.
            var key = new SyncKey();
            key.GenerateNewKey();
            var encoder = new SyncKeyURLEncoder();

            // Encode yields two password-protected URIs that differ in their path letter, q and r,
            // both tagged v=2.
            var encoded = encoder.Encode(new SyncKeyEncodingRequest("correct horse", key.RawValue, "auth-42"));
            Assert.StartsWith("codebook://q?v=2&", encoded.QRCode1);
            Assert.StartsWith("codebook://r?v=2&c=", encoded.QRCode2);

            // Decode receives the URIs as an unordered set, so it must tell the two apart by their
            // content.
            var uris = new HashSet<string> { encoded.QRCode2, encoded.QRCode1 };
            var decoded = encoder.Decode(new SyncKeyDecodingRequest("correct horse", uris));
            Assert.False(decoded.ErrorExists());
            Assert.Equal(key.RawValue, decoded.Value.SyncKey);
            Assert.Equal("auth-42", decoded.Value.CodebookCloudAuthorizationId);
            // A wrong password yields an error result rather than a wrong key.
            Assert.True(encoder.Decode(new SyncKeyDecodingRequest("wrong horse", uris)).ErrorExists());

            var wordList = new WordList();
            var words = wordList.GetWords(key.RawValue).Value;
            // The raw key maps to exactly 20 words, and those words map back to the same key.
            Assert.Equal(20, words.Length);
            Assert.Equal(key.RawValue, wordList.GetKey(words).Value);
            // Replacing the last word with one outside the list makes GetKey report an error.
            Assert.True(wordList.GetKey(words.Take(19).Append("not-a-diceware-word").ToArray()).ErrorExists());
        }

        [Fact]
        public void TwoDevicesWithOneSyncKeyExchangeEntriesThroughALocalFolder()
        {
            // Both devices use the same temporary directory as their local sync folder, which
            // serves as the remote.
            using var shared = new TempFolder();
            var key = NewKey();
            using var a = new Device(key, shared.Path);
            using var b = new Device(key, shared.Path);

            a.Save(new Entry { name = "Bank" });
            // A pushes first so that B's sync finds the entry; later B pushes its rename and A's
            // next sync pulls it.
            Assert.Equal(SyncResultType.Success, a.Sync().SyncResultType);
            Assert.Equal(SyncResultType.Success, b.Sync().SyncResultType);
            var bank = b.Entries.FindByName("Bank");
            Assert.NotNull(bank);

            bank.name = "Joint bank";
            b.Save(bank);
            Assert.Equal(SyncResultType.Success, b.Sync().SyncResultType);
            Assert.Equal(SyncResultType.Success, a.Sync().SyncResultType);
            Assert.NotNull(a.Entries.FindByName("Joint bank"));
        }

        /// <summary>
        /// A and B share an entry, then rename it differently; B syncs its name first. A runs the
        /// operation, B syncs again, and both end up with the name that should win. A later edit
        /// on A still reaches B.
        /// </summary>
        [Theory]
        [InlineData(SyncOperation.Restore, null, "B's name")]
        [InlineData(SyncOperation.Overwrite, null, "A's name")]
        [InlineData(SyncOperation.Merge, ConflictAuthority.Local, "A's name")]
        [InlineData(SyncOperation.Merge, ConflictAuthority.Remote, "B's name")]
        public void RestoreOverwriteAndMergeSettleAConflictingEdit(SyncOperation operation, ConflictAuthority? authority, string winner)
        {
            using var shared = new TempFolder();
            var key = NewKey();
            using var a = new Device(key, shared.Path);
            using var b = new Device(key, shared.Path);
            // Both devices first hold the shared entry; then each renames it, and only B pushes,
            // so the remote holds B's name while A keeps an unsynced rename of its own.
            a.Save(new Entry { name = "Shared" });
            a.Sync();
            b.Sync();
            a.Rename("Shared", "A's name");
            b.Rename("Shared", "B's name");
            b.Sync();

            // A null authority from the row becomes Nothing; the Merge rows say which side wins a
            // conflict.
            var configuration = new SyncConfiguration(operation, authority.HasValue ? Maybe<ConflictAuthority>.Just(authority.Value) : Maybe<ConflictAuthority>.Nothing());
            // Restore takes the remote state (B's name), Overwrite pushes A's local state (A's
            // name), and Merge follows the authority: Local gives A's name, Remote gives B's.
            Assert.Equal(SyncResultType.Success, a.Sync(configuration).SyncResultType);
            // B syncs afterwards so both devices settle on the same single entry.
            Assert.Equal(SyncResultType.Success, b.Sync().SyncResultType);
            Assert.Equal(new[] { winner }, a.EntryNames);
            Assert.Equal(new[] { winner }, b.EntryNames);

            // A further rename checks that syncing still works after the operation, not only that
            // the conflict settled.
            a.Rename(winner, "After");
            a.Sync();
            b.Sync();
            Assert.Equal(new[] { "After" }, b.EntryNames);
        }

        [Fact]
        public void ARestoreWithAnotherSyncKeyIsRefusedAndRolledBack()
        {
            using var shared = new TempFolder();
            using var a = new Device(NewKey(), shared.Path);
            // The stranger uses the same folder with a different key, so the remote data was
            // written under a key it does not hold.
            using var stranger = new Device(NewKey(), shared.Path);
            a.Save(new Entry { name = "Bank" });
            a.Sync();
            stranger.Save(new Entry { name = "Diary" });

            var result = stranger.Sync(new SyncConfiguration(SyncOperation.Restore, Maybe<ConflictAuthority>.Nothing()));

            Assert.Equal(SyncResultType.Error, result.SyncResultType);
            // Rolling back leaves the stranger with its own entry and nothing from A.
            Assert.Equal(new[] { "Diary" }, stranger.EntryNames);
            // The session tracking database is still attached after the failed restore, so the
            // device can keep working.
            Assert.True(stranger.Connection.IsSessionTrackingDatabaseAttached());
        }

        [Fact]
        public void APhoneOnTheLanSyncsWithTheDesktopWiFiService()
        {
            var key = NewKey();
            // Neither device has a local sync folder; they meet over TCP on the loopback address
            // instead.
            using var desktop = new Device(key);
            using var phone = new Device(key);
            desktop.Save(new Entry { name = "From desktop" });
            phone.Save(new Entry { name = "From phone" });
            // A copy of the phone's changeset database is what the client sends on its first sync.
            var phoneChanges = Path.Combine(phone.Folder, "codebook-changesets-phone.db");
            File.Copy(phone.Context.ChangesetsFilename, phoneChanges);

            var port = FreePort();
            // The service commits DefaultUnitOfWork.Instance before syncing, so the desktop's unit
            // of work must be the current one.
            desktop.MakeCurrent();
            var service = new NetworkSessionSyncService(desktop.Context, null) { Port = port };
            var results = new List<SyncResult>();
            var completed = new SemaphoreSlim(0);
            // The semaphore is released once per Complete, so the test can wait for each session
            // to finish on the service's side.
            service.Complete += (result, information) => { results.Add(result); completed.Release(); };
            service.StartAsync();
            try
            {
                var client = new PhoneSyncClient(phone.Connection, key, phone.Folder);
                // StartAsync can return before the listener is open, so the first connection is
                // retried on socket errors.
                Assert.Equal(SessionSyncResultCode.Success, WhenListening(() => client.Sync("127.0.0.1", port, phoneChanges)));
                Assert.True(completed.Wait(TimeSpan.FromSeconds(30)));
                Assert.Equal(SyncResultType.Success, results[0].SyncResultType);
                // EntryNames is sorted, so both devices list both entries in the same order.
                Assert.Equal(new[] { "From desktop", "From phone" }, desktop.EntryNames);
                Assert.Equal(new[] { "From desktop", "From phone" }, phone.EntryNames);

                // A phone without the sync key answers the desktop's MAC with one of its own: refused.
                using (var stranger = new TcpClient("127.0.0.1", port))
                {
                    // Speaks the protocol by hand: three Int32 values for protocol version,
                    // operation and zero, then blocks each prefixed by a long length.
                    var stream = new NetworkStreamService(stranger.GetStream());
                    // Send writes the length and then the bytes; Skip reads a length and then
                    // reads past that many bytes.
                    void Send(byte[] block) { stream.WriteLong(block.Length); stream.Write(block, 0, block.Length); }
                    void Skip() => stream.Read(0, (int)stream.ReadLong());
                    Array.ForEach(new[] { NetworkSessionSyncService.ProtocolVersion, (int)SyncOperation.Sync, 0 }, stream.WriteInt32);
                    Send("Stranger"u8.ToArray());
                    Skip(); // the desktop's message
                    // A 32-byte block not derived from the sync key cannot pass as the device's
                    // MAC, so the desktop answers AuthenticationError.
                    Send(new byte[32]);
                    Skip(); // the desktop's MAC
                    Send(new byte[32]);
                    Assert.Equal((int)SessionSyncResultCode.AuthenticationError, stream.ReadInt32());
                }
                // The service keeps serving after the refused session, and a second client sync
                // completes like the first.
                Assert.Equal(SessionSyncResultCode.Success, client.Sync("127.0.0.1", port));
                Assert.True(completed.Wait(TimeSpan.FromSeconds(30)));
                Assert.Equal(2, results.Count);
            }
            finally
            {
                // Stopping in finally keeps the listener from outliving the test when an assertion
                // fails.
                service.StopAsync();
            }
        }

        /// <summary>
        /// Retries connect every 100 ms on SocketException; failures 0 to 49 are caught, so the
        /// 51st failure propagates after about 5 seconds of waiting.
        /// </summary>
        private static T WhenListening<T>(Func<T> connect)
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    return connect();
                }
                catch (SocketException) when (attempt < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>A port of 127.0.0.1 free at the time of asking.</summary>
        internal static int FreePort()
        {
            // Port 0 lets the OS pick a free port; the listener is stopped at once, so another
            // process could take the port before it is used.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Returns only the raw key bytes, which is what Device and the encoders take.
        /// </summary>
        internal static byte[] NewKey()
        {
            var key = new SyncKey();
            key.GenerateNewKey();
            return key.RawValue;
        }

        /// <summary>
        /// One installation of the program, set up as App does on unlock, syncing with a local
        /// folder chosen in its preferences.
        /// </summary>
        internal class Device : IDisposable
        {
            /// <summary>
            /// Holds both databases, the sync folder and the backup folder for this device; Dispose
            /// deletes it.
            /// </summary>
            private readonly TempFolder folder = new TempFolder();
            private readonly SQLCipherContext settings;
            private readonly UnitOfWorkQueue queue = new UnitOfWorkQueue();

            public Device(byte[] syncKey, string localFolder = null)
            {
                var sync = folder.File("sync");
                // Both databases use the same master password that the context carries as
                // Password.
                Connection = new SQLCipherContext(folder.File("strip.db"), "master password");
                settings = new SQLCipherContext(folder.File("settings.db"), "master password");
                // AppContext stores set values under the property name, so these keys use the
                // property names the sync reads.
                Context = AppContext.Create(("FileSystem", new FileSystem()), ("Clock", new SystemClock()),
                    ("ApplicationDataFolder", folder.Path), ("ApplicationSyncFolder", sync), ("ApplicationCloudFolder", Path.Combine(sync, "cloud")),
                    ("ApplicationSyncBackupFolder", folder.File("backup")), ("DatabaseFilename", folder.File("strip.db")),
                    ("ChangesetsFilename", Path.Combine(sync, "changesets.db")), ("Password", "master password"), ("Connection", Connection),
                    ("UserSettingsConnection", settings), ("UnitOfWorkQueue", queue), ("SyncKeyValue", syncKey), ("Registry", new MemoryRegistry()));
                Connection.ApplicationContext = Context;
                // In AppContext this creates the cloud and local-network subfolders of the sync
                // folder.
                Context.CreateApplicationSyncFoldersIfNecessary();
                // The context does not create the backup folder, so it is made here.
                Directory.CreateDirectory(folder.File("backup"));

                Connection.Open();
                Connection.MigrateSchemaIfNeeded(x => new ApplicationSchemaManager(Context, x, false, true));
                // The sync key is saved once the schema migration has run.
                new SyncKeyRepository(Connection.DatabaseConnection).Save(syncKey);
                Connection.AttachSessionTrackingDatabase();
                settings.Open();
                settings.MigrateSchemaIfNeeded(x => new UserSettingsSchemaManager(x));
                Preferences = new UserPreferences(Context, Context.Registry);
                // Sets the local-folder sync target, which is null for the devices in the LAN
                // test.
                Preferences.Save(t => Preferences.SetLocalFolderSyncDirectory(localFolder));
            }

            public IApplicationContext Context { get; }
            public string Folder => folder.Path;
            public SQLCipherContext Connection { get; }
            public UserPreferences Preferences { get; }
            public EntryRepository Entries => new EntryRepository(Connection.DatabaseConnection);
            /// <summary>
            /// Names are sorted so tests can compare whole arrays whatever the storage order.
            /// </summary>
            public string[] EntryNames => Entries.GetAll().Select(x => x.name).OrderBy(x => x).ToArray();

            public void Save(ModelBase item)
            {
                // Each save commits its own unit of work synchronously and fails the test if the
                // commit fails.
                var work = new DefaultUnitOfWork(Context, Connection, Context.Clock);
                work.Register(item);
                Assert.True(work.CommitSynchronous());
            }

            public void Rename(string name, string newName)
            {
                // When the name is missing, FindByName's result is dereferenced below and the test
                // fails there.
                var entry = Entries.FindByName(name);
                entry.name = newName;
                Save(entry);
            }

            /// <summary>
            /// This device's unit of work becomes the app's (DefaultUnitOfWork.Instance), which a sync
            /// commits before it starts.
            /// </summary>
            public void MakeCurrent() => DefaultUnitOfWork.Instance = new DefaultUnitOfWork(Context, Connection, Context.Clock);

            /// <summary>
            /// A sync as the main window starts one (MainWindowViewModel.CreateSyncService): through
            /// the view model's factory, with no sync-key prompt.
            /// </summary>
            public SyncResult Sync(SyncConfiguration configuration = null, SyncServiceType type = SyncServiceType.LocalFolder)
            {
                // Without this the sync would commit whichever device's unit of work was left in
                // the static Instance.
                MakeCurrent();
                SyncResult result = null;
                // A null configuration becomes the default SyncConfiguration, a plain sync.
                var service = new SyncServiceFactory(Context, Preferences).CreateSyncService(type, configuration ?? new SyncConfiguration(), null);
                service.Complete += (r, information) => result = r;
                // The result is read as soon as Listen returns, so the tests rely on Complete
                // having fired by then; if it has not, null is returned.
                service.Listen();
                return result;
            }

            public virtual void Dispose()
            {
                // The queue is stopped before the connections close, and the folder is deleted
                // last.
                queue.Shutdown(null);
                Connection.Close();
                settings.Close();
                folder.Dispose();
            }
        }

        /// <summary>
        /// The App as a sync sees it: properties answer what the device set (setters keep their
        /// value) and the methods a sync calls do what App's do.
        /// </summary>
        public class AppContext : TestContext
        {
            /// <summary>
            /// Starts signalled, so the first RequestSyncLock succeeds at once; each
            /// ReleaseSyncLock lets one more waiter through.
            /// </summary>
            private readonly AutoResetEvent syncLock = new AutoResetEvent(true);

            public static new IApplicationContext Create(params (string name, object value)[] values)
            {
                // The proxy is built first, then the given values are copied into its table.
                var context = Create<IApplicationContext, AppContext>();
                foreach (var (name, value) in values)
                {
                    ((TestContext)(object)context).Values[name] = value;
                }
                return context;
            }

            /// <summary>
            /// Dispatches interface calls by method name: UI work runs inline on the calling
            /// thread, the sync lock maps to the AutoResetEvent, and the event's add accessor and
            /// raise method share one combined delegate in Values.
            /// </summary>
            protected override object Invoke(MethodInfo method, object[] args)
            {
                switch (method.Name)
                {
                    case "RunOnUiThread":
                        ((Action)args[0])();
                        return null;
                    case "RequestSyncLock":
                        // With no timeout argument the wait is 60000 ms; the return value says
                        // whether the lock was taken.
                        return syncLock.WaitOne(args.Length > 0 ? (int)args[0] : 60000);
                    case "ReleaseSyncLock":
                        syncLock.Set();
                        return null;
                    case "CreateApplicationSyncFoldersIfNecessary":
                        // Only these two subfolders are created, and the call always returns true.
                        foreach (var name in new[] { "cloud", "local-network" })
                        {
                            Directory.CreateDirectory(Path.Combine((string)Values["ApplicationSyncFolder"], name));
                        }
                        return true;
                    case "CreateChangesetsOutput":
                        // Both database-creation calls open an encrypted file with the given name
                        // and key, migrate its schema and return the migration's result.
                        return Create((string)args[0], (string)args[1], x => new ChangesetsOutput(x));
                    case "CreateCodebookMetadata":
                        // The metadata schema gets the current application schema version and the
                        // Guid passed as the third argument.
                        return Create((string)args[0], (string)args[1], x => new CodebookMetadata(x, (Guid)args[2], ApplicationSchemaManager.CURRENT_SCHEMA_VERSION));
                    case "add_SyncServiceStatusChanged":
                        // Delegate.Combine returns the other argument when one is null, so the
                        // first subscriber becomes the whole list.
                        Values["SyncServiceStatusChanged"] = Delegate.Combine(Values.GetValueOrDefault("SyncServiceStatusChanged") as Delegate, (Delegate)args[0]);
                        return null;
                    case "RaiseSyncServiceStatusChanged":
                        (Values.GetValueOrDefault("SyncServiceStatusChanged") as Delegate)?.DynamicInvoke(args);
                        return null;
                }
                // Any other setter stores its value under the property name, so a later get sees
                // it.
                if (method.Name.StartsWith("set_"))
                {
                    Values[method.Name.Substring(4)] = args[0];
                    return null;
                }
                return base.Invoke(method, args);
            }

            private static bool Create(string filename, string key, Func<ISQLCipherContext, SchemaManager> schema)
            {
                // The context is disposed after migration, so the file is closed before the caller
                // uses it.
                using var context = new SQLCipherContext(filename, key);
                context.Open();
                return context.MigrateSchemaIfNeeded(schema);
            }
        }
    }
}
