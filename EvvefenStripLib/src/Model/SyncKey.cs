/*
 * Holds a named sync key of exactly 32 raw bytes, can fill it with random bytes, and renders it as
 * a hex blob literal of the form x'…'.
 */
using System;
using System.Linq;
using Evvefen.StripLib.Security;

namespace Evvefen.StripLib.Model
{
    public class SyncKey
    {
        public const int SyncKeyByteLength = 32;
        public const string DefaultSyncKeyName = "DefaultSyncKey";

        public SyncKey()
        {
        }

        public SyncKey(byte[] rawValue)
        {
            RawValue = rawValue;
        }

        public byte[] RawValue { get; set; }
        public string Name { get; set; }

        public virtual void GenerateNewKey()
        {
            RawValue = Enumerable.Range(0, SyncKeyByteLength).Select(y => RandomHelper.RandomByte(255)).ToArray();
        }

        public string GetBlobLiteralKey()
        {
            return GetBlobLiteralKey(RawValue);
        }

        /// <summary>
        /// Accepts only 32-byte arrays and throws ArgumentException otherwise.
        /// BitConverter.ToString gives dash-separated uppercase hex pairs, and removing the dashes
        /// leaves 64 digits, so bytes 1F A0 … become x'1FA0…'.
        /// </summary>
        public static string GetBlobLiteralKey(byte[] rawValue)
        {
            if (rawValue.Length != SyncKeyByteLength)
            {
                throw new ArgumentException("Invalid sync key length", "value");
            }

            return "x'" + BitConverter.ToString(rawValue).Replace("-", "") + "'";
        }

        public static class Table
        {
            public const string Name = "evvefen_sync";
        }
    }
}
