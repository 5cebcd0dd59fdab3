using System;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using Windows.Security.Credentials;
using Windows.Security.Credentials.UI;
using NLog;
using Evvefen.StripLib.Core.Extensions;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Services;
using Evvefen.StripLib.Stats;

namespace Evvefen.Strip.Services
{
    /// <summary>
    /// Keeps the master password encrypted under a key derived from a Windows Hello signature over
    /// a per-database challenge, salted with the current user's SID.
    /// </summary>
    public class WindowsHelloService : IWindowsHelloService
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created inside the folder given to the constructor; it holds a single config table of
        /// name/value rows.
        /// </summary>
        private const string DbName = "kcm.db";

        // kcm.db keys
        private const string ChallengeProperty = "CbKcmChallenge";
        private const string KeyNameProperty = "CbKcmKeyName";
        private const string CredentialProperty = "CbKcmCredential";

        // Secure storage VLE KDF constants
        private const string VleKdfAlgo = "PBKDF2_HMAC_SHA512";
        /// <summary>
        /// Store and retrieve derive the key with these same values, so changing either makes an
        /// existing stored credential undecryptable.
        /// </summary>
        private const int VleKdfIterations = 1000;
        private const int VleKeyLength = 64;

        private const string ObfuscationKey =
            "x'REPLACE_WITH_64_HEX_DIGIT_OBFUSCATION_KEY'";

        /// <summary>
        /// True if Windows Hello is enabled on this device.
        /// </summary>
        public bool IsHelloAvailable { get; private set; }
        /// <summary>
        /// True if a credential has been encrypted into the secure storage.
        /// </summary>
        public bool IsCredentialStored { get; private set; }

        private string _kcmDb;
        private readonly string _kcmKeyName;
        /// <summary>
        /// The challenge is fixed per database and the salt per user, and the derived key depends
        /// on both, so a new challenge or a different SID cannot decrypt an old credential.
        /// </summary>
        private byte[] _challenge;
        private byte[] _salt;

        public WindowsHelloService(string folder)
        {
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            // Must be set before InitializeDatabase and GetDbProperty, which both open this path.
            _kcmDb = Path.Combine(folder, DbName);

            // Create database if it doesn't exist
            if (!File.Exists(_kcmDb))
            {
                // Runs only on first use; an existing file keeps its challenge and key name, so an
                // earlier credential stays decryptable.
                InitializeDatabase();
            }

            // Read after initialization so a new database returns the values just generated. The
            // casts assume a BLOB challenge and a text key name.
            _challenge = (byte[]) GetDbProperty(ChallengeProperty);
            _kcmKeyName = (string) GetDbProperty(KeyNameProperty);

            // Use the user's SID as salt to avoid requiring the user's estranged password for salt
            WindowsIdentity.GetCurrent();
            var sid = WindowsIdentity.GetCurrent().User;
            // Falls back to the machine name's bytes; a credential stored under one salt won't
            // decrypt under the other.
            if (sid != null)
            {
                _salt = new byte[sid.BinaryLength];
                sid.GetBinaryForm(_salt, 0);
            }
            else
            {
                _salt = Encoding.UTF8.GetBytes(Environment.MachineName);
            }

            // Only the row's presence is checked; nothing is decrypted here.
            IsCredentialStored = GetDbProperty(CredentialProperty) != null;

            // IsHelloAvailable stays false until this background check completes.
            CheckAvailability();
        }

        // Check whether Windows Hello is available on this device
        public void CheckAvailability(Action onCompletion = null)
        {
            // onCompletion runs on a thread-pool thread, and is skipped entirely if
            // IsSupportedAsync throws.
            Task.Run(async () => {
                // Check the API support 
                IsHelloAvailable = await KeyCredentialManager.IsSupportedAsync();
                onCompletion?.Invoke();
            }).FireAndForgetSafeAsync(
                x => {
                    logger.Error("Error occurred on during KCM initialization " + x.Message, x);
                });
        }

        // Populate the db with device specific default properties 
        private void InitializeDatabase()
        {
            using SQLiteConnection conn = new SQLiteConnection();
            conn.Open(_kcmDb, ObfuscationKey);
            // Create the config table, which stores the challenge, key name, and encrypted credential
            conn.ExecuteNonQuery(@"CREATE TABLE IF NOT EXISTS config(name TEXT PRIMARY KEY, value);");
            // Generate a VLE BLOB challenge for composite key derivation
            conn.ExecuteNonQuery(@"INSERT OR REPLACE INTO config (name, value) VALUES (?, sqlcipher_vle_random(?));",
                ChallengeProperty, VleKeyLength);
            // Generate an alphanumeric key name to distinguish this app's credential
            conn.ExecuteNonQuery(@"INSERT OR REPLACE INTO config (name, value) VALUES (?, hex(sqlcipher_vle_random(?)));",
                KeyNameProperty, 16);
        }

        // Store the provided credential in the database, encrypted with the account credential 
        public void StoreCredential(string password)
        {
            // Returns silently when a credential exists; delete it first to replace it.
            if (IsCredentialStored)
            {
                return;
            }

            // Recorded before the Hello prompt, so cancelled or failed attempts are counted too.
            StatsService.RecordEvent(StatsEventPayloadAction.WindowsHelloCredentialStored);

            Task.Run(async () => {
                // Register a new credential for the instance 
                var result = await KeyCredentialManager.RequestCreateAsync(_kcmKeyName, KeyCredentialCreationOption.ReplaceExisting);
                if (result.Status == KeyCredentialStatus.Success)
                {
                    // The signature over the challenge is the key material; RetrievePassword must
                    // get the same bytes back for decryption to succeed.
                    var buffer = await GetKeyMaterial(result.Credential);
                    // For "speed bump defense" we use a challenge value generated for the database 
                    // Caveat user!  If you copy the db file you copy the salt!  This level of defense is intended
                    // to delay and impede attacks, not defend against them.   This may seem insufficient but the alternative
                    // is simply to store the password in the clear on the device or prompt the user to choose an estranged
                    // password which still makes bruteforce attacks trivial.
                    if (buffer != null)
                    {
                        using SQLiteConnection conn = new SQLiteConnection();
                        conn.Open(_kcmDb, ObfuscationKey);
                        conn.ExecuteNonQuery(
                            "INSERT OR REPLACE INTO config (name, value) VALUES (?, sqlcipher_vle_encrypt(?, sqlcipher_vle_pbkdf2(?,?,?,?,?)));",
                            CredentialProperty, password, buffer, _salt, VleKdfAlgo, VleKdfIterations, VleKeyLength);
                        // Set only after the write, from the background task; callers reading it
                        // right after StoreCredential returns still see false.
                        IsCredentialStored = true;
                    }
                }
            }).FireAndForgetSafeAsync(
                x => {
                    logger.Error("Error occurred storing credential " + x.Message, x);
                });
        }

        // Delete the stored credential from the database and delete the key data
        public void DeleteStoredCredential()
        {
            // Does nothing when no credential is stored, so the Hello key is left in place then.
            if (IsCredentialStored)
            {
                StatsService.RecordEvent(StatsEventPayloadAction.WindowsHelloCredentialDeleted);

                using SQLiteConnection conn = new SQLiteConnection();
                conn.Open(_kcmDb, ObfuscationKey);
                conn.ExecuteNonQuery("DELETE FROM config WHERE name = ?;", CredentialProperty);

                // Cleared before key deletion finishes; a DeleteAsync failure is only logged.
                IsCredentialStored = false;

                // Delete key container material
                Task.Run(async () => {
                    await KeyCredentialManager.DeleteAsync(_kcmKeyName);
                }).FireAndForgetSafeAsync(
                    x => {
                        logger.Error("Error occurred on KCM DeleteAsync " + x.Message, x);
                    });
            }
        }

        // Prompt the user for consent to use a KeyCredential
        public async Task<bool> ConsentPrompt()
        {
            // This prompt is separate from RetrievePassword and does not gate it.
            var result = await UserConsentVerifier.RequestVerificationAsync("Codebook");
            return result == UserConsentVerificationResult.Verified;
        }

        // Obtain the Codebook credential using the Windows Hello key pair
        public async Task<string> RetrievePassword()
        {
            // Returns null when the key is missing, signing fails or is cancelled, or decryption
            // throws.
            var key = await KeyCredentialManager.OpenAsync(_kcmKeyName);
            if (key.Status == KeyCredentialStatus.Success)
            {
                var buffer = await GetKeyMaterial(key.Credential);
                if (buffer != null)
                {
                    using SQLiteConnection conn = new SQLiteConnection();
                    try
                    {
                        conn.Open(_kcmDb, ObfuscationKey);
                        return (string) conn.ExecuteScalar(
                            "SELECT sqlcipher_vle_decrypt(value, sqlcipher_vle_pbkdf2(?,?,?,?,?)) FROM config WHERE name = ?;",
                            buffer, _salt, VleKdfAlgo, VleKdfIterations, VleKeyLength, CredentialProperty);
                    }
                    catch (Exception e)
                    {
                        logger.Error("Error occured decrypting credential {0}", e.Message, e);
                    }
                }
            }

            return null;
        }

        // Obtain key material from the credential
        private async Task<byte[]> GetKeyMaterial(KeyCredential key)
        {
            // This is a subtle mechanism but seems sound.  It provides the unlock oracle that populates the
            // salt and (along with the contents of the kcm.db) is used to defend against rainbow table and
            // bruteforce attacks by an offline attacker
            // https://docs.microsoft.com/en-us/windows/uwp/security/keycredentialmanager#cryptographic-considerations
            byte[] buffer = null;
            using var dw = new global::Windows.Storage.Streams.InMemoryRandomAccessStream();
            using var challWriter = new global::Windows.Storage.Streams.DataWriter(dw);
            challWriter.WriteBytes(_challenge);
            // May show a Hello prompt. Any status other than Success yields null.
            var signResult = await key.RequestSignAsync(challWriter.DetachBuffer());
            if (signResult.Status == KeyCredentialStatus.Success)
            {
                // Copies the signature out of the WinRT buffer into a managed array of the same
                // length.
                var result = new byte[signResult.Result.Length];
                using var reader = global::Windows.Storage.Streams.DataReader.FromBuffer(signResult.Result);
                reader.ReadBytes(result);
                buffer = result;
            }

            return buffer;
        }

        /// <summary>
        /// Retrieve a KCM configuration string property from the kcm.db
        /// </summary>
        /// <param name="name">The key name to retrieve</param>
        /// <returns>The value if found</returns>
        private object GetDbProperty(string name)
        {
            using SQLiteConnection conn = new SQLiteConnection();
            conn.Open(_kcmDb, ObfuscationKey);
            // Returns the raw stored value or null; callers cast it to the type they expect.
            return conn.ExecuteScalar("SELECT value FROM config WHERE name = ?;", name);
        }
    }
}
