/*
 * Carries a password and sync key to be encoded, optionally with a cloud authorization id;
 * ContainsCodebookCloudMaterial is true only when the three-argument constructor was used.
 */
using System;

namespace Evvefen.StripLib.Sync
{
    public class SyncKeyEncodingRequest
    {
        public String Password { get; private set; }
        public Byte[] SyncKey { get; private set; }
        public string CodebookCloudAuthorizationId { get; private set; }
        public bool ContainsCodebookCloudMaterial { get; private set; }

        public SyncKeyEncodingRequest(string password, byte[] syncKey)
        {
            this.Password = password;
            this.SyncKey = syncKey;
            this.ContainsCodebookCloudMaterial = false;
        }

        /// <summary>
        /// Chains to the two-argument constructor first, then overrides the false flag it set; the
        /// two-argument form leaves CodebookCloudAuthorizationId null.
        /// </summary>
        public SyncKeyEncodingRequest(string password, byte[] syncKey, string codebookCloudAuthorizationId) : this(password, syncKey) {
            this.CodebookCloudAuthorizationId = codebookCloudAuthorizationId;
            this.ContainsCodebookCloudMaterial = true;
        }
    }
}
