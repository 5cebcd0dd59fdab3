/*
 * Immutable record of a database's path, its attach alias and its sync key; the key array is
 * stored by reference, so later changes to the caller's array show through.
 */
using System;

namespace Evvefen.StripLib.Sync {
    public class SessionSyncTrackingInfo {
        public string DatabasePath { get; private set; }
        public string DatabaseAlias { get; private set; }
        public Byte[] SyncKey { get; private set; }


        public SessionSyncTrackingInfo(string databasePath, string databaseAlias, Byte[] syncKey) {
            this.DatabasePath = databasePath;
            this.DatabaseAlias = databaseAlias;
            this.SyncKey = syncKey;
        }
    }
}
