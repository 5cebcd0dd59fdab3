// Stands in for the mobile app's side of Wi-Fi sync: a phone on the LAN, which is a device and is
// not rebuilt. It speaks the phone's end of the desktop's NetworkSessionSyncState protocol over
// TCP (see NetworkSessionSyncService), keeps its data in a SQLCipher database opened through the
// library, applies the changeset files the desktop sends it, and sends one changeset file it is
// given (made by the library), listed in the desktop's metadata file the way a cloud client lists
// an upload. It always asks for a plain sync; mDNS discovery is left out (it is given the address).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Sync;
using Evvefen.StripLib.Sync.Network;

namespace PhoneSync
{
    public class PhoneSyncClient
    {
        private readonly ISQLCipherContext database;
        private readonly byte[] syncKey;
        private readonly string workFolder;

        public PhoneSyncClient(ISQLCipherContext database, byte[] syncKey, string workFolder)
        {
            this.database = database;
            this.syncKey = syncKey;
            this.workFolder = workFolder;
        }

        public string DeviceName { get; set; } = "Phone";

        /// <summary>Highest max_csn of the desktop's store this phone has applied or sent.</summary>
        public long SeenCsn { get; private set; }

        /// <summary>
        /// One sync with the desktop; returns the desktop's result code (AuthenticationError, without
        /// going on, when the desktop's MAC shows another sync key).
        /// </summary>
        public SessionSyncResultCode Sync(string host, int port, string changesetFile = null)
        {
            using var client = new TcpClient(host, port) { ReceiveTimeout = 300000 };
            var stream = new NetworkStreamService(client.GetStream());
            var key = SyncKey.GetBlobLiteralKey(syncKey);

            stream.WriteInt32(NetworkSessionSyncService.ProtocolVersion);
            stream.WriteInt32((int)SyncOperation.Sync);
            stream.WriteInt32(0);
            WriteBlock(stream, Encoding.UTF8.GetBytes(DeviceName));
            var desktopMessage = ReadBlock(stream);
            var phoneMessage = RandomNumberGenerator.GetBytes(32);
            WriteBlock(stream, phoneMessage);
            if (!CryptographicOperations.FixedTimeEquals(ReadBlock(stream), Mac(1, desktopMessage, phoneMessage)))
            {
                return SessionSyncResultCode.AuthenticationError;
            }
            WriteBlock(stream, Mac(2, desktopMessage, phoneMessage));

            var metadataPath = Path.Combine(workFolder, "codebook-metadata.db");
            Receive(stream, metadataPath, stream.ReadLong());
            using var metadata = new SQLCipherContext(metadataPath, key);
            metadata.Open();
            var missing = new List<(string name, long csn)>();
            using (var reader = metadata.QueryReader("SELECT filename, max_csn FROM changeset_databases WHERE max_csn > ? ORDER BY max_csn;", SeenCsn))
            {
                while (reader.Read())
                {
                    missing.Add((reader.GetString(0), reader.GetInt64(1)));
                }
            }
            stream.WriteLong(missing.Count);
            missing.ForEach(x => WriteBlock(stream, Encoding.UTF8.GetBytes(x.name)));
            var sizes = missing.Select(x => stream.ReadLong()).ToList();
            for (var i = 0; i < missing.Count; i++)
            {
                var path = Path.Combine(workFolder, missing[i].name);
                Receive(stream, path, sizes[i]);
                database.ExecuteStatement("ATTACH DATABASE ? AS incoming KEY ?;", path, key);
                database.QueryScalar("SELECT session_apply('incoming');");
                database.DetachDatabase("incoming");
                SeenCsn = missing[i].csn;
            }
            stream.WriteInt32(0);

            if (changesetFile == null)
            {
                stream.WriteLong(0);
            }
            else
            {
                using (var changes = new SQLCipherContext(changesetFile, key))
                {
                    changes.Open();
                    SeenCsn = metadata.QueryScalar<long>("SELECT IFNULL(MAX(max_csn), 0) FROM changeset_databases;")
                        + changes.QueryScalar<long>("SELECT COUNT(DISTINCT csn) FROM changeset_queue;");
                }
                metadata.ExecuteNonQuery("INSERT INTO changeset_databases(filename, max_csn, size) VALUES(?, ?, ?);",
                    Path.GetFileName(changesetFile), SeenCsn, new FileInfo(changesetFile).Length);
                metadata.Close();
                Send(stream, metadataPath);
                WriteBlock(stream, Encoding.UTF8.GetBytes(Path.GetFileName(changesetFile)));
                Send(stream, changesetFile);
            }

            var status = (SessionSyncResultCode)stream.ReadInt32();
            if (status == SessionSyncResultCode.Success)
            {
                stream.WriteInt32(0);
            }
            return status;
        }

        private byte[] Mac(byte role, byte[] desktopMessage, byte[] phoneMessage)
        {
            return HMACSHA256.HashData(syncKey, new[] { role }.Concat(desktopMessage).Concat(phoneMessage).ToArray());
        }

        private static byte[] ReadBlock(INetworkStreamService stream)
        {
            return stream.Read(0, (int)stream.ReadLong());
        }

        private static void WriteBlock(INetworkStreamService stream, byte[] data)
        {
            stream.WriteLong(data.Length);
            stream.Write(data, 0, data.Length);
        }

        private static void Receive(INetworkStreamService stream, string path, long size)
        {
            File.WriteAllBytes(path, stream.Read(0, (int)size));
        }

        private static void Send(INetworkStreamService stream, string path)
        {
            var data = File.ReadAllBytes(path);
            stream.WriteLong(data.Length);
            stream.Write(data, 0, data.Length);
        }
    }
}
