using System;
using System.IO;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Sync;
using Evvefen.StripLib.Sync.CodebookCloud;
using Xunit;
using Device = Evvefen.StripLib.Tests.SyncTests.Device;

namespace Evvefen.StripLib.Tests
{
    /// <summary>
    /// Dropbox and Google Drive sync through SyncServiceFactory, over the stand-ins of the two SDKs,
    /// on the devices of SyncTests. The stand-ins' roots are static, so these tests run one at a time.
    /// </summary>
    [Collection(nameof(DefaultUnitOfWork))]
    public class RemoteSyncTests
    {
        /// <summary>
        /// Dropbox sign-in redirects to a free port, so a parallel test holding the default one does not clash.
        /// </summary>
        public RemoteSyncTests() => LocalServerCodeReceiver.port = SyncTests.FreePort();

        [Fact]
        public void TwoDevicesWithTheSameSyncKeySyncAnEntryThroughDropbox()
        {
            using var remote = new TempFolder();
            Dropbox.Api.StandIn.Root = remote.Path;
            AssertEntryTravels(SyncServiceType.Dropbox, remote.Path);
        }

        [Fact]
        public void TwoDevicesWithTheSameSyncKeySyncAnEntryThroughGoogleDrive()
        {
            using var remote = new TempFolder();
            Google.Apis.Drive.v3.StandIn.Root = remote.Path;
            AssertEntryTravels(SyncServiceType.GoogleDrive, remote.Path);
        }

        [Fact]
        public void RemoteAccountsListShowsALinkedAccountAndDropsAnUnlinkedOne()
        {
            using var remote = new TempFolder();
            Dropbox.Api.StandIn.Root = remote.Path;
            Dropbox.Api.StandIn.AccountEmail = "ann@example.org";
            using var device = new Device(SyncTests.NewKey(), remote.Path);
            var factory = new SyncServiceFactory(device.Context, device.Preferences);

            Sync(device, SyncServiceType.Dropbox);
            var linked = factory.GetAvailableRemoteServicesInformation();
            Assert.Equal(SyncServiceType.Dropbox, Assert.Single(linked).AccountType);
            Assert.Equal("ann@example.org", linked[0].AccountName);
            // The saved tokens are used again: a second sync signs in without a new link.
            var token = device.Preferences.GetDropboxToken();
            Sync(device, SyncServiceType.Dropbox);
            Assert.Equal(token, device.Preferences.GetDropboxToken());

            // Unlinking as Preferences does (RemoveSelectedCredentials, then Save).
            device.Preferences.Save(t =>
            {
                device.Preferences.SetDropboxToken("");
                device.Preferences.SetDropboxSecret("");
                device.Preferences.SetDropboxAccount("");
            });
            Assert.Empty(factory.GetAvailableRemoteServicesInformation());
            // With no account linked the migration has nothing to move, and does not fail.
            factory.MigrateRemoteServices(null, null, null, null, Maybe<Func<IWindowDialogPrompt>>.Nothing(), null);
        }

        private static void AssertEntryTravels(SyncServiceType service, string remote)
        {
            var key = SyncTests.NewKey();
            using var first = new Device(key, remote);
            using var second = new Device(key, remote);

            first.Save(new Entry { name = "Bank" });
            Sync(first, service);
            Assert.True(File.Exists(Path.Combine(remote, "Evvefen", "Shards", "codebook-metadata.db")));
            Sync(second, service);

            Assert.NotNull(second.Entries.FindByName("Bank"));
        }

        private static void Sync(Device device, SyncServiceType service) =>
            Assert.Equal(SyncResultType.Success, device.Sync(type: service).SyncResultType);
    }
}
