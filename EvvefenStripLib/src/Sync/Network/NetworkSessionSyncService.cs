/*
 * Runs the desktop side of the Wi-Fi sync as a blocking loop in Listen that serves one accepted
 * connection at a time. For each connection, Serve builds a fresh CloudSessionSyncService over a
 * FileSessionSyncProvider rooted at the local-network folder, forwards its events, and then drives
 * Run. Run performs one protocol step per call and returns the next state. The fields
 * configuration, serverSync, serverSyncResult and serverSyncInformation belong to the current
 * session and are reset when it starts. ServerSync runs that same cloud service for both syncs of
 * a session. A failed check moves to SendStatus through Fail, and an exception ends the session.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Makaretu.Dns;
using NLog;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Core.Extensions;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Properties;
using Evvefen.StripLib.Sync.Cloud;

namespace Evvefen.StripLib.Sync.Network
{
    /// <summary>
    /// Wi-Fi sync with the mobile app. The desktop listens on Port (advertised over mDNS as
    /// ServiceName) and hosts, in its local-network folder, the Shards store a cloud remote would
    /// hold. A phone session runs the NetworkSessionSyncState steps in order over one connection:
    /// numbers are big-endian (NetworkStreamService), sizes are longs, names and messages are a
    /// long length followed by their bytes.
    /// 1. The phone sends the protocol version, the sync operation, the conflict authority (0 for
    ///    none) and its name.
    /// 2. Each side sends a random message, then the HMAC-SHA256 under the sync key of a role byte
    ///    (1 desktop, 2 phone), the desktop's and the phone's message, proving it holds the key.
    /// 3. FirstServerSync syncs this database with the hosted store, whose metadata file is sent.
    ///    The phone names the changeset files it lacks, gets their sizes and contents, and answers
    ///    0 once it has applied them.
    /// 4. The phone sends the metadata file with its own changeset file listed (size 0 when it has
    ///    nothing to send), then that file's name and contents. SecondServerSync puts both into the
    ///    hosted store and syncs this database from it; the previous metadata is put back when that
    ///    fails.
    /// 5. The desktop sends its SessionSyncResultCode; after a success the phone answers with its
    ///    own.
    /// The operation and conflict authority the phone asks for are those of the desktop's sync
    /// with the hosted store.
    /// </summary>
    public class NetworkSessionSyncService : SyncService
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The phone's first number must equal this, or the session fails with
        /// ProtocolMismatchError.
        /// </summary>
        public const int ProtocolVersion = 1;
        private const int DefaultPort = 51515;
        /// <summary>
        /// The mDNS service type a phone browses for; the port is advertised with it.
        /// </summary>
        private const string ServiceName = "_strip-sync._tcp";
        /// <summary>
        /// Distinct role bytes make the two MACs of one session differ, so the MAC the desktop
        /// sends cannot be echoed back as the phone's.
        /// </summary>
        private const byte DesktopRole = 1;
        private const byte PhoneRole = 2;

        /// <summary>
        /// Bounds device names, changeset file names and every block ReadBlock accepts; the 32-byte
        /// messages and MACs fit well within it.
        /// </summary>
        private const int MaxNameLength = 1024;
        /// <summary>
        /// Bounds how many file names the phone may ask for, which also bounds the array built from
        /// the count.
        /// </summary>
        private const int MaxDownloadListSize = 100000;
        private const int BufferSize = 64 * 1024;
        /// <summary>
        /// Five minutes, 300000 ms, applied to both sending and receiving on each connection.
        /// </summary>
        private static readonly int Timeout = (int)TimeSpan.FromMinutes(5).TotalMilliseconds;

        private readonly Func<IWindowDialogPrompt> syncKeyCaptureWindowBuilder;
        private readonly NetworkSessionSyncDirectoryLocator directoryLocator;
        /// <summary>
        /// Set by StopAsync while the Listen loop reads it, which may happen on different threads.
        /// </summary>
        private volatile bool stopped;
        private TcpListener listener;
        private CloudSessionSyncService serverSync;
        private SyncConfiguration configuration;
        private SyncResult serverSyncResult;
        private ISessionSyncInformation serverSyncInformation;
        /// <summary>
        /// Becomes true only once the phone has proved the sync key; Serve reports completion only
        /// then.
        /// </summary>
        private bool sessionAnnounced;

        public NetworkSessionSyncService(IApplicationContext applicationContext, Func<IWindowDialogPrompt> syncKeyCaptureWindowBuilder)
            : base(applicationContext, applicationContext.Connection)
        {
            this.syncKeyCaptureWindowBuilder = syncKeyCaptureWindowBuilder;
            // The hosted store and the staged files from the phone all live under
            // ApplicationSyncFolder/local-network.
            this.directoryLocator = new NetworkSessionSyncDirectoryLocator(Path.Combine(applicationContext.ApplicationSyncFolder, "local-network"));
        }

        /// <summary>
        /// TCP port the service listens on, on every interface.
        /// </summary>
        public int Port { get; set; } = DefaultPort;

        private string ShardsDirectoryPath => Path.Combine(directoryLocator.GetSynchronizationRootDirectoryPath(), CloudSessionSyncEvaluator.RemoteShardsDirectory);

        private string HostedMetadataPath => Path.Combine(ShardsDirectoryPath, CloudSessionSyncEvaluator.CodebookMetadataFile);

        /// <summary>
        /// Serves one phone session after another until StopAsync.
        /// </summary>
        public override void Listen()
        {
            // The root folder has to exist before any session, because the file provider and the
            // staged files use it.
            applicationContext.FileSystem.CreateDirectory(directoryLocator.GetSynchronizationRootDirectoryPath());
            // IPAddress.Any makes the service reachable on every network interface.
            listener = new TcpListener(IPAddress.Any, Port);
            try
            {
                listener.Start();
            }
            catch (SocketException e)
            {
                // A port already in use only logs the error and ends Listen without throwing.
                logger.Error(e, $"Unable to listen for Wi-Fi syncs on port {Port}");
                return;
            }

            // May be null when advertising fails; the finally block allows for that.
            var discovery = Advertise();
            logger.Info($"Listening for Wi-Fi syncs on port {Port}");

            try
            {
                // Sessions run one after another on this thread, so a second phone waits for the
                // first session to finish.
                while (!stopped)
                {
                    TcpClient client;
                    try
                    {
                        // Blocks until a phone connects. StopAsync stops the listener, which makes
                        // this throw; with stopped set, the loop ends, and any other
                        // SocketException leaves Listen after the finally block.
                        client = listener.AcceptTcpClient();
                    }
                    catch (SocketException) when (stopped)
                    {
                        break;
                    }

                    // The connection is disposed after each session, whatever state the session
                    // ended in.
                    using (client)
                    {
                        Serve(client);
                    }
                }
            }
            finally
            {
                listener.Stop();
                discovery?.Dispose();
            }
        }

        public override void StopAsync()
        {
            // The flag is set before the listener stops, so the exception this causes in
            // AcceptTcpClient is taken as a stop.
            stopped = true;
            base.StopAsync();
            listener?.Stop();
        }

        /// <summary>
        /// Cancels the session in progress; the service goes on listening.
        /// </summary>
        public override void Cancel()
        {
            base.Cancel();
            // Also cancels the cloud sync if one is running; Serve's loop checks IsCancelled
            // between steps.
            serverSync?.Cancel();
        }

        /// <summary>
        /// Without mDNS on this machine a phone can still connect by address.
        /// </summary>
        private IDisposable Advertise()
        {
            try
            {
                var discovery = new ServiceDiscovery();
                // Advertised under the machine name with the port the listener uses.
                discovery.Advertise(new ServiceProfile(Environment.MachineName, ServiceName, (ushort)Port));
                return discovery;
            }
            catch (Exception e)
            {
                logger.Warn(e, "Unable to advertise the Wi-Fi sync service");
                return null;
            }
        }

        private void Serve(TcpClient client)
        {
            // Clears a cancel left from an earlier session so that it does not end this one at
            // once.
            ResetCancellation();
            client.ReceiveTimeout = client.SendTimeout = Timeout;
            var context = new NetworkSessionSyncContext();
            var stream = new NetworkStreamService(client.GetStream());
            serverSyncResult = null;
            serverSyncInformation = null;
            configuration = new SyncConfiguration();
            // The cloud sync's remote is the local-network folder itself, so syncing with it
            // updates the store that phones read from. PreSyncStatusCheck is passed for the first
            // run only.
            serverSync = new CloudSessionSyncService(applicationContext,
                new FileSessionSyncProvider(applicationContext, directoryLocator.GetSynchronizationRootDirectoryPath(), Resources.WiFi, directoryLocator.GetSynchronizationRootDirectoryPath()),
                syncKeyCaptureWindowBuilder, configuration, SyncServiceType.WiFi) { PreSyncStatusCheck = PreSyncStatusCheck };
            serverSync.ProgressUpdate += RaiseProgressUpdate;
            serverSync.StatusUpdate += RaiseStatusUpdate;
            serverSync.CloseDatabase += RaiseCloseDatabase;
            serverSync.BackupErrorOccurred += (sender, error) => RaiseBackupErrorOccurred(error);
            serverSync.RestoreBackupErrorOccurred += (sender, error) => RaiseRestoreBackupErrorOccurred(error);
            // ServerSync reads the result captured here right after each run to tell success from
            // failure.
            serverSync.Complete += (result, information) =>
            {
                serverSyncResult = result;
                serverSyncInformation = information;
            };

            sessionAnnounced = false;
            var state = NetworkSessionSyncState.ReadProtocol;
            // Each pass runs one step. A cancel ends the loop between steps without sending a
            // status to the phone.
            while (state != NetworkSessionSyncState.End && !IsCancelled())
            {
                try
                {
                    state = Run(state, context, stream);
                }
                catch (Exception e)
                {
                    logger.Error(e, $"Wi-Fi sync with {context.MobileDeviceName} stopped in {state}");
                    // An earlier failure code is kept. For example, if Fail set
                    // AuthenticationError and writing that status then throws, the code stays
                    // AuthenticationError instead of becoming StreamError.
                    context.ResultCode = context.ResultCode == SessionSyncResultCode.Success ? SessionSyncResultCode.StreamError : context.ResultCode;
                    state = NetworkSessionSyncState.End;
                }
            }

            // Cleared so that a later Cancel no longer reaches this session's cloud sync.
            serverSync = null;
            // A connection that never proved the sync key is only logged: it shows the user nothing.
            if (!sessionAnnounced)
            {
                return;
            }

            // The outcome is chosen in this order: cancel, success, the cloud sync's own error
            // result with its message, and finally a generic error carrying the localized result
            // code. A refused changeset name after a successful first sync therefore ends in the
            // generic error.
            RaiseComplete(IsCancelled() ? new SyncResult(SyncResultType.Cancel)
                : context.ResultCode == SessionSyncResultCode.Success ? new SyncResult(SyncResultType.Success)
                : serverSyncResult != null && serverSyncResult.SyncResultType == SyncResultType.Error ? serverSyncResult
                : new SyncResult(SyncResultType.Error, Maybe<string>.Just(context.ResultCode.ToLocalizedString())), serverSyncInformation);
        }

        /// <summary>
        /// Performs one step of the protocol and returns the next state. Checks that fail go
        /// through Fail to SendStatus, so the phone still learns the reason unless the stream
        /// itself breaks.
        /// </summary>
        private NetworkSessionSyncState Run(NetworkSessionSyncState state, NetworkSessionSyncContext context, INetworkStreamService stream)
        {
            switch (state)
            {
                case NetworkSessionSyncState.ReadProtocol:
                    return stream.ReadInt32() == ProtocolVersion ? NetworkSessionSyncState.ReadSyncOperation : Fail(context, SessionSyncResultCode.ProtocolMismatchError);
                case NetworkSessionSyncState.ReadSyncOperation:
                    var operation = (SyncOperation)stream.ReadInt32();
                    // A number that matches no SyncOperation member is refused instead of being
                    // cast through to the cloud sync.
                    if (!Enum.IsDefined(typeof(SyncOperation), operation))
                    {
                        return Fail(context, SessionSyncResultCode.InvalidSyncOperationError);
                    }

                    configuration.SyncOperation = operation;
                    return NetworkSessionSyncState.ReadConflictAuthority;
                case NetworkSessionSyncState.ReadConflictAuthority:
                    var authority = stream.ReadInt32();
                    if (authority != 0 && !Enum.IsDefined(typeof(ConflictAuthority), authority))
                    {
                        return Fail(context, SessionSyncResultCode.InvalidConflictAuthorityError);
                    }

                    // Zero stands for no authority; any other value must be a defined
                    // ConflictAuthority member.
                    configuration.ConflictAuthority = authority == 0 ? Maybe<ConflictAuthority>.Nothing() : Maybe<ConflictAuthority>.Just((ConflictAuthority)authority);
                    return NetworkSessionSyncState.ReadMobileDeviceNameSize;
                case NetworkSessionSyncState.ReadMobileDeviceNameSize:
                    context.MobileDeviceNameSize = stream.ReadLong();
                    // The name must be 1 to MaxNameLength bytes long.
                    return context.MobileDeviceNameSize > 0 && context.MobileDeviceNameSize <= MaxNameLength ? NetworkSessionSyncState.ReadMobileDeviceName : Fail(context, SessionSyncResultCode.MobileNameError);
                case NetworkSessionSyncState.ReadMobileDeviceName:
                    context.MobileDeviceName = Encoding.UTF8.GetString(stream.Read(0, (int)context.MobileDeviceNameSize));
                    logger.Info($"Wi-Fi sync requested by {context.MobileDeviceName}: {configuration.SyncOperation}");
                    return NetworkSessionSyncState.SendMacMessage;
                case NetworkSessionSyncState.SendMacMessage:
                    // Fails with AuthenticationError when no sync key is available; the capture
                    // window builder is handed to that check.
                    if (!SyncKeyAvailable(syncKeyCaptureWindowBuilder))
                    {
                        return Fail(context, SessionSyncResultCode.AuthenticationError);
                    }

                    // Fresh random bytes for each session, so a MAC from an earlier session does
                    // not match this one.
                    context.LocalMessage = RandomNumberGenerator.GetBytes(32);
                    WriteBlock(stream, context.LocalMessage);
                    return NetworkSessionSyncState.ReadMacMessage;
                case NetworkSessionSyncState.ReadMacMessage:
                    context.RemoteMessage = ReadBlock(stream);
                    return NetworkSessionSyncState.SendMac;
                case NetworkSessionSyncState.SendMac:
                    context.LocalMac = ComputeMac(applicationContext.SyncKeyValue, DesktopRole, context.LocalMessage, context.RemoteMessage);
                    WriteBlock(stream, context.LocalMac);
                    return NetworkSessionSyncState.ReadMac;
                case NetworkSessionSyncState.ReadMac:
                    context.RemoteMac = ReadBlock(stream);
                    // FixedTimeEquals takes the same time wherever the bytes differ, and a MAC of
                    // the wrong length does not match.
                    return CryptographicOperations.FixedTimeEquals(context.RemoteMac, ComputeMac(applicationContext.SyncKeyValue, PhoneRole, context.LocalMessage, context.RemoteMessage))
                        ? NetworkSessionSyncState.FirstServerSync : Fail(context, SessionSyncResultCode.AuthenticationError);
                case NetworkSessionSyncState.FirstServerSync:
                    // From here on the user sees the session: its events are raised and its
                    // completion is reported.
                    sessionAnnounced = true;
                    RaiseAuthenticating();
                    RaiseConnect();
                    RaiseBeginSync();
                    return ServerSync() ? NetworkSessionSyncState.SendMetaFileSize : Fail(context, SessionSyncResultCode.ReplicationDatabaseOperationFailed);
                case NetworkSessionSyncState.SendMetaFileSize:
                    // The size goes first so the phone knows how many of the following bytes make
                    // up the metadata file.
                    stream.WriteLong(applicationContext.FileSystem.GetFileSize(HostedMetadataPath));
                    return NetworkSessionSyncState.SendMetaFileData;
                case NetworkSessionSyncState.SendMetaFileData:
                    SendFile(stream, HostedMetadataPath);
                    return NetworkSessionSyncState.ReadFileDownloadListSize;
                case NetworkSessionSyncState.ReadFileDownloadListSize:
                    context.DownloadListSize = stream.ReadLong();
                    // Zero is allowed for a phone that needs no files; the count may go up to
                    // MaxDownloadListSize.
                    return context.DownloadListSize >= 0 && context.DownloadListSize <= MaxDownloadListSize ? NetworkSessionSyncState.ReadFileDownloadList : Fail(context, SessionSyncResultCode.FileDownloadListError);
                case NetworkSessionSyncState.ReadFileDownloadList:
                    context.DownloadList = Enumerable.Range(0, (int)context.DownloadListSize).Select(x => Encoding.UTF8.GetString(ReadBlock(stream))).ToArray();
                    // Every requested name must be a changeset file name that exists in the hosted
                    // store, so each size and file sent later comes from there.
                    return context.DownloadList.All(x => IsChangesetFileName(x) && applicationContext.FileSystem.FileExists(Path.Combine(ShardsDirectoryPath, x)))
                        ? NetworkSessionSyncState.SendChangesetFileSizes : Fail(context, SessionSyncResultCode.FileDownloadListError);
                case NetworkSessionSyncState.SendChangesetFileSizes:
                    // All sizes go out before any content, so the phone can split the following
                    // bytes into the separate files.
                    foreach (var filename in context.DownloadList)
                    {
                        stream.WriteLong(applicationContext.FileSystem.GetFileSize(Path.Combine(ShardsDirectoryPath, filename)));
                    }

                    return NetworkSessionSyncState.SendChangesetFiles;
                case NetworkSessionSyncState.SendChangesetFiles:
                    foreach (var filename in context.DownloadList)
                    {
                        SendFile(stream, Path.Combine(ShardsDirectoryPath, filename));
                    }

                    return NetworkSessionSyncState.ReadClientSyncStatus;
                case NetworkSessionSyncState.ReadClientSyncStatus:
                    // Zero means the phone applied the files; any other value ends the session
                    // with ReplayDbError.
                    return stream.ReadInt32() == 0 ? NetworkSessionSyncState.ReceiveMetaFileSize : Fail(context, SessionSyncResultCode.ReplayDbError);
                case NetworkSessionSyncState.ReceiveMetaFileSize:
                    context.MetadataFileSize = stream.ReadLong();
                    // A metadata size of zero or less means the phone has nothing to send. The
                    // session then skips the second sync and reports success.
                    return context.MetadataFileSize > 0 ? NetworkSessionSyncState.ReceiveMetaFileData : NetworkSessionSyncState.SendStatus;
                case NetworkSessionSyncState.ReceiveMetaFileData:
                    // Kept in the staging path until StorePhoneChangesAndSync moves it into the
                    // hosted store.
                    ReceiveFile(stream, directoryLocator.GetCodebookMetadataCreationPath(), context.MetadataFileSize);
                    return NetworkSessionSyncState.ReadChangesetFileNameSize;
                case NetworkSessionSyncState.ReadChangesetFileNameSize:
                    context.ChangesetFileNameSize = stream.ReadLong();
                    return context.ChangesetFileNameSize > 0 && context.ChangesetFileNameSize <= MaxNameLength ? NetworkSessionSyncState.ReadChangesetFileName : Fail(context, SessionSyncResultCode.ChangesetOutputFileAttributeError);
                case NetworkSessionSyncState.ReadChangesetFileName:
                    context.ChangesetFileName = Encoding.UTF8.GetString(stream.Read(0, (int)context.ChangesetFileNameSize));
                    return IsChangesetFileName(context.ChangesetFileName) ? NetworkSessionSyncState.ReceiveChangesetFileSize : Fail(context, SessionSyncResultCode.ChangesetOutputFileAttributeError);
                case NetworkSessionSyncState.ReceiveChangesetFileSize:
                    context.ChangesetFileSize = stream.ReadLong();
                    return context.ChangesetFileSize > 0 ? NetworkSessionSyncState.ReceiveChangesetFileData : Fail(context, SessionSyncResultCode.ChangesetOutputFileAttributeError);
                case NetworkSessionSyncState.ReceiveChangesetFileData:
                    // Staged in the root folder, not in the hosted store, until the second sync.
                    ReceiveFile(stream, Path.Combine(directoryLocator.GetSynchronizationRootDirectoryPath(), context.ChangesetFileName), context.ChangesetFileSize);
                    return NetworkSessionSyncState.SecondServerSync;
                case NetworkSessionSyncState.SecondServerSync:
                    return StorePhoneChangesAndSync(context) ? NetworkSessionSyncState.SendStatus : Fail(context, SessionSyncResultCode.ReplicationDatabaseOperationFailed);
                case NetworkSessionSyncState.SendStatus:
                    stream.WriteInt32((int)context.ResultCode);
                    return context.ResultCode == SessionSyncResultCode.Success ? NetworkSessionSyncState.ReadStatus : NetworkSessionSyncState.End;
                case NetworkSessionSyncState.ReadStatus:
                    var phoneStatus = stream.ReadInt32();
                    // The phone's status is only logged and does not change the session's result.
                    logger.Info($"Wi-Fi sync with {context.MobileDeviceName} ended, phone status {phoneStatus}");
                    return NetworkSessionSyncState.End;
                default:
                    return NetworkSessionSyncState.End;
            }
        }

        /// <summary>
        /// The same file names the cloud evaluator uploads and cleans up; a name with a folder in
        /// it is refused.
        /// </summary>
        private static bool IsChangesetFileName(string filename)
        {
            // For example, codebook-changesets-7.db passes, while sub/codebook-changesets-7.db
            // fails because GetFileName strips the folder.
            return Path.GetFileName(filename) == filename && filename.StartsWith("codebook-changesets-") && filename.EndsWith(".db");
        }

        /// <summary>
        /// One run of the session's cloud sync with the hosted store: the first run makes the
        /// requested operation's preparations, a later one is a sync. Only the first run checks
        /// for pending edits.
        /// </summary>
        private bool ServerSync()
        {
            // Cleared first, so a result from the earlier run cannot pass for this one.
            serverSyncResult = null;
            serverSync.Listen();
            // Later runs of this session go without the pre-sync check.
            serverSync.PreSyncStatusCheck = null;
            return serverSyncResult != null && serverSyncResult.SyncResultType == SyncResultType.Success;
        }

        private bool StorePhoneChangesAndSync(NetworkSessionSyncContext context)
        {
            var fileSystem = applicationContext.FileSystem;
            var previousMetadataPath = HostedMetadataPath + ".previous";
            var changesetPath = Path.Combine(ShardsDirectoryPath, context.ChangesetFileName);
            // The current hosted metadata is copied aside before anything is replaced, so it can
            // be put back if the sync fails.
            fileSystem.CopyFile(HostedMetadataPath, previousMetadataPath);
            // The phone's metadata and changeset file replace and join the hosted store, and then
            // their staged copies are deleted.
            fileSystem.CopyFile(directoryLocator.GetCodebookMetadataCreationPath(), HostedMetadataPath);
            fileSystem.CopyFile(Path.Combine(directoryLocator.GetSynchronizationRootDirectoryPath(), context.ChangesetFileName), changesetPath);
            fileSystem.DeleteFile(directoryLocator.GetCodebookMetadataCreationPath());
            fileSystem.DeleteFile(Path.Combine(directoryLocator.GetSynchronizationRootDirectoryPath(), context.ChangesetFileName));

            var synced = ServerSync();
            if (!synced)
            {
                logger.Info($"Changes from {context.MobileDeviceName} not applied, restoring the hosted metadata");
                // Restores the previous metadata and removes the phone's changeset file, so the
                // hosted store is as it was before the phone's upload.
                fileSystem.CopyFile(previousMetadataPath, HostedMetadataPath);
                fileSystem.DeleteFile(changesetPath);
            }

            // The backup is deleted whether the sync succeeded or not.
            fileSystem.DeleteFile(previousMetadataPath);
            return synced;
        }

        private NetworkSessionSyncState Fail(NetworkSessionSyncContext context, SessionSyncResultCode resultCode)
        {
            logger.Info($"Wi-Fi sync with {context.MobileDeviceName} failed: {resultCode}");
            context.ResultCode = resultCode;
            // Every failure goes to SendStatus, so the phone is told the code before the session
            // ends.
            return NetworkSessionSyncState.SendStatus;
        }

        /// <summary>
        /// HMAC-SHA256 under the sync key of the sender's role byte, the desktop's message and the
        /// phone's message.
        /// </summary>
        private static byte[] ComputeMac(byte[] syncKey, byte role, byte[] desktopMessage, byte[] phoneMessage)
        {
            // The data is the role byte followed by both messages: 1 + 32 + 32 = 65 bytes for this
            // protocol's messages.
            return HMACSHA256.HashData(syncKey, new[] { role }.Concat(desktopMessage).Concat(phoneMessage).ToArray());
        }

        /// <summary>
        /// A long length and the bytes; a block longer than MaxNameLength is refused.
        /// </summary>
        private static byte[] ReadBlock(INetworkStreamService stream)
        {
            var length = stream.ReadLong();
            // Zero, negative and too-long lengths all throw, which ends the session with
            // StreamError.
            if (length <= 0 || length > MaxNameLength)
            {
                throw new InvalidDataException($"Block length {length} out of range");
            }

            return stream.Read(0, (int)length);
        }

        private static void WriteBlock(INetworkStreamService stream, byte[] data)
        {
            // Mirrors ReadBlock: a long length first, then the bytes.
            stream.WriteLong(data.Length);
            stream.Write(data, 0, data.Length);
        }

        private void SendFile(INetworkStreamService stream, string path)
        {
            // Sends the raw bytes with no length prefix; the size has already been sent on its
            // own.
            var buffer = new byte[BufferSize];
            using (var file = applicationContext.FileSystem.Open(path, FileMode.Open))
            {
                int read;
                while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
                {
                    stream.Write(buffer, 0, read);
                }
            }
        }

        private void ReceiveFile(INetworkStreamService stream, string path, long size)
        {
            using (var file = applicationContext.FileSystem.Open(path, FileMode.Create))
            {
                // Reads at most BufferSize per chunk and counts down by what actually arrived. For
                // 150000 bytes read in full chunks: 65536, 65536, then 18928.
                for (var remaining = size; remaining > 0;)
                {
                    var chunk = stream.Read(0, (int)Math.Min(BufferSize, remaining));
                    file.Write(chunk, 0, chunk.Length);
                    remaining -= chunk.Length;
                }
            }
        }
    }
}
