/*
 * Carries a password and the set of source URIs to decode; the single-URI constructor wraps one
 * URI in a new set, while the other keeps the caller's set.
 */
using System.Collections.Generic;

namespace Evvefen.StripLib.Sync
{
    public class SyncKeyDecodingRequest
    {
        public string Password { get; private set; }
        public HashSet<string> SourceUris { get; private set; }

        public SyncKeyDecodingRequest(string password, string sourceUri)
        {
            Password = password;
            SourceUris = new HashSet<string> { sourceUri };
        }

        public SyncKeyDecodingRequest(string password, HashSet<string> sourceUris)
        {
            Password = password;
            SourceUris = sourceUris;
        }
    }
}
