/*
 * Maps the base provider's path operations onto DriveGateway. Each path becomes the parts Segments
 * returns, and sign-in, lookup and transfer all happen in the gateway. The account name is the
 * gateway's, so it stays empty until Authenticate has run.
 */
using System;
using System.IO;
using Evvefen.StripLib.Properties;

namespace Evvefen.StripLib.Sync.GoogleDrive
{
    /// <summary>
    /// Remote store on Google Drive, through DriveGateway.
    /// </summary>
    public class GoogleDriveSessionSyncProvider : RemoteSessionSyncProvider
    {
        private readonly DriveGateway gateway;

        public GoogleDriveSessionSyncProvider(DriveGateway gateway)
        {
            this.gateway = gateway ?? throw new ArgumentNullException(nameof(gateway));
        }

        public override string Name => Resources.GoogleDrive;

        public override string IdentifierName => gateway.AccountName;

        protected override void Authenticate() => gateway.Authorize();

        protected override bool Exists(string path, bool folder)
        {
            var item = gateway.Find(Segments(path));
            // An item of the other kind at that path counts as absent, so a file never satisfies a
            // folder check.
            return item != null && gateway.IsFolder(item) == folder;
        }

        protected override void CreateFolder(string path) => gateway.CreateFolder(Segments(path));

        /// <summary>
        /// Drive's time is converted to local time, the form LastModified returns.
        /// </summary>
        protected override DateTime LastModified(string path) => gateway.GetModifiedTime(Segments(path)).LocalDateTime;

        protected override void Download(string path, Stream destination, ReportNetworkTransferProgress progressReporter) =>
            gateway.Download(Segments(path), destination, progressReporter);

        protected override void Upload(string localFilepath, string remoteDirectory, ReportNetworkTransferProgress progressReporter) =>
            gateway.Upload(localFilepath, Segments(remoteDirectory), progressReporter);

        protected override void Delete(string path) => gateway.Delete(Segments(path));
    }
}
