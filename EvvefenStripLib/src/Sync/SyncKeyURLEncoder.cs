using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Web;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Data;
using Evvefen.StripLib.Properties;
using Evvefen.StripLib.Security;
using Evvefen.StripLib.Text;
using Evvefen.StripLib.Sync.Dropbox;
using static Evvefen.StripLib.Security.RandomHelper;

namespace Evvefen.StripLib.Sync {
    public class SyncKeyURLEncoder : ICryptoService {
        public class ParameterInfo {
            public string Protocol { get; set; }
            public string Domain { get; set; }
            public string Version { get; set; }
            public string Salt { get; set; }
            public string IV { get; set; }
            public string HMAC { get; set; }
            public string Code { get; set; }
            public string RefreshTokenOrAuthorizationId { get; set; }
            public int HmacDigestSize { get; set; }
            public bool TruncateHmacDigest { get; set; }
        }

        /// <summary>
        /// The current version
        /// </summary>
        private readonly int CurrentVersion = 2;

        /// <summary>
        /// IV Buffer Size in Bytes
        /// </summary>
        private readonly int ivSize = 16;

        /// <summary>
        /// Salt Buffer Size in Bytes
        /// </summary>
        private readonly int saltSize = 16;

        /// <summary>
        /// Encryption key size in bytes
        /// </summary>
        private readonly int encryptionKeySize = 32;

        /// <summary>
        /// HMAC key size in bytes
        /// </summary>
        private readonly int hmacKeySize = 32;

        /// <summary>
        /// Size in bytes of the key to derive from the password
        /// </summary>
        private readonly int derivedKeySize = 64;

        /// <summary>
        /// Number of iterations used in PBKDF2 derived key
        /// </summary>
        private readonly int iterationLength = 4000000;

        /// <summary>
        /// Version 1 parameter values, used in Rescue Data
        /// </summary>
        public static readonly ParameterInfo Version1ParameterInfo = new ParameterInfo {
            Protocol = "codebook",
            Domain = "rescuecode",
            Version = "version",
            Salt = "salt",
            IV = "iv",
            HMAC = "hmac",
            Code = "code",
            RefreshTokenOrAuthorizationId = "refresh_token",
            HmacDigestSize = 64,
            TruncateHmacDigest = false
        };

        /// <summary>
        /// Version 2 parameter values, used in all moving forwards
        /// </summary>
        public static readonly ParameterInfo Version2ParameterInfo = new ParameterInfo {
            Protocol = "codebook",
            Domain = "q",
            Version = "v",
            Salt = "s",
            IV = "i",
            HMAC = "h",
            Code = "c",
            RefreshTokenOrAuthorizationId = "a",
            HmacDigestSize = 32,
            TruncateHmacDigest = true
        };

        /// <summary>
        /// Start the timer
        /// </summary>
        private Stopwatch stopwatch;

        /// <summary>
        /// Event handler for when the encoding begins
        /// </summary>
        public event EventHandler EncodingBeginning;

        /// <summary>
        /// Event handler for when the encoding ends
        /// </summary>
        public event EventHandler EncodingEnded;

        /// <summary>
        /// Event handler for when the decoding begins
        /// </summary>
        public event EventHandler DecodingBeginning;

        /// <summary>
        /// Event handler for when the decoding ends
        /// </summary>
        public event EventHandler DecodingEnded;

        private void StartStopwatch() {
            stopwatch = new Stopwatch();
            stopwatch.Start();
        }

        private void LogTime(string message) {
            stopwatch.Stop();
            Console.WriteLine("Complete {0} in {1:hh\\:mm\\:ss\\:fff}", message, stopwatch.Elapsed);
            stopwatch.Restart();
        }

        /// <summary>
        /// Encode the given synckey into an URL
        /// </summary>
        public virtual SyncKeyEncodingResponse Encode(SyncKeyEncodingRequest request) {
            EncodingBeginning?.Invoke(this, EventArgs.Empty);
            SyncKeyEncodingResponse result = null;
            string url = string.Empty;

            Base64URLSafe encoder = new Base64URLSafe();
            ParameterInfo info = GetParameterInfosByVersion(CurrentVersion);

            StartStopwatch();

            // Use this as a HMAC, 32 bytes
            byte[] hmac = new byte[32];

            // Make a salt
            byte[] salt = Enumerable.Range(0, saltSize)
                .Select(x => RandomByte(0xff))
                .ToArray();
            byte[] iv = Enumerable.Range(0, ivSize)
                .Select(y => RandomByte(0xff))
                .ToArray();
            LogTime("generated IV");

            byte[] encryptionKey = ComputeDerivedKey(Encoding.UTF8.GetBytes(request.Password), salt, this.iterationLength);
            LogTime("generated PBKDF2 derived key");

            //split the combined key into an encryption key and an hmac key
            //1-32 encryption key
            //33-64 hmac key
            byte[] cipher_key = new byte[this.encryptionKeySize];
            byte[] hmac_key = new byte[this.hmacKeySize];
            Array.Copy(encryptionKey, 0, cipher_key, 0, cipher_key.Length);
            Array.Copy(encryptionKey, 32, hmac_key, 0, hmac_key.Length);
            LogTime("split encryption and hmac key");

            // encrypt the raw code text
            byte[] code = Cipher(CipherOperation.Encrypt, iv, request.SyncKey, cipher_key);
            LogTime("encrypted sync key");

            // generate HMAC for buffer verification during decrypt phase
            Array.Copy(ComputeHMAC(hmac_key, code), hmac, hmac.Length);
            LogTime("computed HMAC of encrypted key");

            url = string.Format(
                "{0}://{1}?{2}={3}&{4}={5}&{6}={7}&{8}={9}",
                info.Protocol,
                info.Domain,
                info.Version, this.CurrentVersion,
                info.Salt, encoder.Encode(salt),
                info.IV, encoder.Encode(iv),
                info.HMAC, encoder.Encode(hmac));

            if (request.ContainsCodebookCloudMaterial) {
                bool containsCodebookCloud = false;
                byte[] codebookCloudAuthorizationIdCipherText = null;
                byte[] codebookCloudAuthorizationIdPlaintext = Encoding.UTF8.GetBytes(request.CodebookCloudAuthorizationId);
                byte[] additiveBlockAlignablePlainText = AddPadding(codebookCloudAuthorizationIdPlaintext, 16);

                if (codebookCloudAuthorizationIdPlaintext.Length > 0) {
                    codebookCloudAuthorizationIdCipherText = Cipher(CipherOperation.Encrypt, iv, additiveBlockAlignablePlainText, cipher_key);
                    containsCodebookCloud = true;
                }

                string qr2Content = containsCodebookCloud
                    ? string.Format(
                        "{0}://r?{1}={2}&{3}={4}&{5}={6}",
                        info.Protocol,
                        info.Version, this.CurrentVersion,
                        info.Code, encoder.Encode(code),
                        info.RefreshTokenOrAuthorizationId, encoder.Encode(codebookCloudAuthorizationIdCipherText))
                    : string.Format(
                        "{0}://r?{1}={2}&{3}={4}",
                        info.Protocol,
                        info.Version, this.CurrentVersion,
                        info.Code, encoder.Encode(code));

                result = new SyncKeyEncodingResponse() { QRCode1 = url, QRCode2 = qr2Content };
            } else {
                string qr2Content = 
                    string.Format(
                        "{0}://r?{1}={2}&{3}={4}",
                        info.Protocol,
                        info.Version, this.CurrentVersion,
                        info.Code, encoder.Encode(code));

                result = new SyncKeyEncodingResponse() { QRCode1 = url, QRCode2 = qr2Content };
            }

            EncodingEnded?.Invoke(this, EventArgs.Empty);

            return result;
        }

        /// <summary>
        /// Decode the given ecrypted URL from the remote server
        /// </summary>
        public virtual Either<Error, SyncKeyDecodingResponse> Decode(SyncKeyDecodingRequest request) {
            Either<Error, SyncKeyDecodingResponse> result;

            try {
                DecodingBeginning?.Invoke(this, EventArgs.Empty);
                byte[] authorizationId = null;
                Uri url = BuildSingleUri(request.SourceUris);
                Base64URLSafe encoder = new Base64URLSafe();

                NameValueCollection uriArgs = HttpUtility.ParseQueryString(url.Query);

                string version = GetVersion(uriArgs);
                int.TryParse(version, out int versionInt);
                if (versionInt > CurrentVersion) {
                    result = Error<SyncKeyDecodingResponse>(Resources.InvalidVersionFromURL);
                    return result;
                }

                ParameterInfo info = GetParameterInfosByVersion(versionInt);

                string saltString = uriArgs.Get(info.Salt);
                string ivString = uriArgs.Get(info.IV);
                string hmacString = uriArgs.Get(info.HMAC);
                string codeString = uriArgs.Get(info.Code);
                string authorizationIdString = uriArgs.Get(info.RefreshTokenOrAuthorizationId);


                if (string.IsNullOrEmpty(version)) {
                    result = Error<SyncKeyDecodingResponse>(Resources.MissingVersionFromURL);
                    return result;
                }

                if (string.IsNullOrEmpty(saltString)) {
                    result = Error<SyncKeyDecodingResponse>(Resources.MissingSaltFromURL);
                    return result;
                }

                if (string.IsNullOrEmpty(ivString)) {
                    result = Error<SyncKeyDecodingResponse>(Resources.MissingIVFromURL);
                    return result;
                }

                if (string.IsNullOrEmpty(hmacString)) {
                    result = Error<SyncKeyDecodingResponse>(Resources.MissingHMACFromURL);
                    return result;
                }

                if (string.IsNullOrEmpty(codeString)) {
                    result = Error<SyncKeyDecodingResponse>(Resources.MissingCodeFromURL);
                    return result;
                }

                // base64url decode the salt, iv, hmac and sync key
                byte[] salt = encoder.Decode(saltString);
                byte[] iv = encoder.Decode(ivString);
                byte[] hmac = encoder.Decode(hmacString);
                byte[] code = encoder.Decode(codeString);

                // 32 bytes is the length of the unencrypted, raw bytes of the codebook sync key
                if (code.Length != 32) {
                    result = Error<SyncKeyDecodingResponse>(string.Format(Resources.SyncKeyLengthInvalidTemplate, 32, code.Length));
                    return result;
                }

                byte[] derivedKey = ComputeDerivedKey(Encoding.UTF8.GetBytes(request.Password), salt, this.iterationLength);

                // split the combined key into an encryption key and an hmac key
                // 1 - 32 encryption key
                // 33 - 64 hmac key
                byte[] cipher_key = new byte[this.encryptionKeySize];
                byte[] hmac_key = new byte[this.hmacKeySize];

                Array.Copy(derivedKey, 0, cipher_key, 0, cipher_key.Length);
                Array.Copy(derivedKey, 32, hmac_key, 0, hmac_key.Length);

                // generate the HMAC for the buffer and verify that it is the same as the supplied HMAC value
                // encrypting the same key twice must yield 2 different outputs or they can be safely compared with
                // the shared secret input by the user
                byte[] computedHmac = ComputeHMAC(hmac_key, code);
                byte[] computedHmacTrunc = new byte[info.HmacDigestSize];

                // depending on version, HMAC may require additional handling
                if (info.TruncateHmacDigest) {
                    Array.Copy(computedHmac, computedHmacTrunc, info.HmacDigestSize);
                } else {
                    computedHmacTrunc = computedHmac;
                }

                if (!computedHmacTrunc.SequenceEqual(hmac)) {
                    result = Error<SyncKeyDecodingResponse>(Resources.PasswordMayBeInvalidMessageVerificationFailed);
                    return result;
                }

                if (!string.IsNullOrEmpty(authorizationIdString)) {
                    byte[] authorizationIdCipherText = encoder.Decode(authorizationIdString);
                    authorizationId = RemovePadding(Cipher(CipherOperation.Decrypt, iv, authorizationIdCipherText, cipher_key));
                }

                // decrypt the syncKey
                byte[] clearSyncKey = Cipher(CipherOperation.Decrypt, iv, code, cipher_key);
                if (authorizationId != null) {
                    string cloudAuthorizationId = authorizationId != null
                        ? Encoding.UTF8.GetString(authorizationId)
                        : string.Empty;

                    result = Result(new SyncKeyDecodingResponse(clearSyncKey, cloudAuthorizationId));
                } else {
                    result = Result(new SyncKeyDecodingResponse(clearSyncKey));
                }
            } catch (Exception ex) {
                result = Error<SyncKeyDecodingResponse>(ex);
            } finally {
                DecodingEnded?.Invoke(this, EventArgs.Empty);
            }

            return result;
        }

        /// <summary>
        /// SQLCipher style cipher implementation
        /// </summary>
        public byte[] Cipher(CipherOperation operation, byte[] iv, byte[] material, byte[] encryptionKey) {
            SQLiteConnection cipherDb = new SQLiteConnection();
            cipherDb.Open(":memory:");
            byte[] result = (byte[])cipherDb.ExecuteScalar("SELECT sqlcipher_vle_cipher(?, ?, ?, ?);", (int)operation, iv, material, encryptionKey);
            cipherDb.Close();
            return result;
        }

        /// <summary>
        /// SQLCipher style derived key implementation
        /// </summary>
        public virtual byte[] ComputeDerivedKey(byte[] key, byte[] salt, int iterations) {
            SQLiteConnection cipherDb = new SQLiteConnection();
            cipherDb.Open(":memory:");
            byte[] result = (byte[])cipherDb.ExecuteScalar("SELECT sqlcipher_vle_pbkdf2(?, ?, ?, ?, ?);", key, salt, "PBKDF2_HMAC_SHA512", iterations, this.derivedKeySize);
            cipherDb.Close();
            return result;
        }

        /// <summary>
        /// SQLCipher style HMAC implementation
        /// </summary>
        public virtual byte[] ComputeHMAC(byte[] hmacKey, byte[] source) {
            SQLiteConnection cipherDb = new SQLiteConnection();
            cipherDb.Open(":memory:");
            byte[] result = (byte[])cipherDb.ExecuteScalar("SELECT sqlcipher_vle_hmac(?, ?, ?);", source, hmacKey, "HMAC_SHA512");
            cipherDb.Close();
            return result;
        }

        /// <summary>
        /// Create an error wrapped object of the specified type with a message
        /// </summary>
        /// <typeparam name="T">The inner type</typeparam>
        /// <param name="message">The error message</param>
        /// <returns></returns>
        public Either<Error, T> Error<T>(string message) {
            return new Either<Error, T>(new Error(message));
        }

        /// <summary>
        /// Create and error wrapped object of the specified type with an exception
        /// </summary>
        /// <typeparam name="T">The inner type</typeparam>
        /// <param name="ex">The raised exception</param>
        /// <returns></returns>
        public Either<Error, T> Error<T>(Exception ex) {
            return new Either<Error, T>(new Error(ex.Message));
        }

        /// <summary>
        /// Wrap the given result as a left result
        /// </summary>
        public Either<Error, T> Result<T>(T value) {
            return new Either<Error, T>(value);
        }

        /// <summary>
        /// Given a HashSet of URIs derive a single URI from all of the available URIs as the first listed parameters take priority
        /// </summary>
        public Uri BuildSingleUri(HashSet<string> uris) {
            Uri url = null;
            UriBuilder builder = null;

            foreach (var ur in uris) {
                if (url == null) {
                    url = new Uri(ur);
                    builder = new UriBuilder(url);
                } else {
                    Uri otherUri = new Uri(ur);
                    NameValueCollection otherUriArgs = HttpUtility.ParseQueryString(otherUri.Query);
                    NameValueCollection currentUriArgs = HttpUtility.ParseQueryString(builder.Query);

                    foreach (object key in otherUriArgs.Keys) {
                        string keyString = key.ToString();
                        string valueString = otherUriArgs.Get(keyString);

                        currentUriArgs[keyString] = valueString;
                    }

                    builder.Query = currentUriArgs.ToString();
                }
            }

            url = builder.Uri;

            return url;
        }

        /// <summary>
        /// PKCS7 padding
        /// </summary>
        private byte[] AddPadding(byte[] source, int blockSize) {
            double blocks = Math.Ceiling((double)source.Length / (double)blockSize);
            double offset = (blockSize * blocks) - source.Length;
            return source.Concat(Enumerable.Repeat((byte)offset, (int)offset).ToArray()).ToArray();
        }

        /// <summary>
        /// PKCS7 padding
        /// </summary>
        private byte[] RemovePadding(byte[] source) {
            try {
                byte last = source[source.Length - 1];
                var bytes = new byte[last];
                if (last > source.Length) return source;
                Array.Copy(source, source.Length - last, bytes, 0, last);
                byte[] padding = Enumerable.Repeat(last, (int)last).ToArray();
                bool hasPadding = padding.SequenceEqual(bytes);
                if (hasPadding) {
                    var dest = new byte[source.Length - last];
                    Array.Copy(source, dest, source.Length - last);
                    return dest;
                }
                else return source;
            }
            catch (Exception) {
                return source;
            }
        }

        private string GetVersion(NameValueCollection args) {
            var versionV1 = args.Get(Version1ParameterInfo.Version);
            if (!string.IsNullOrEmpty(versionV1))
                return versionV1;

            var versionV2 = args.Get(Version2ParameterInfo.Version);
            if (!string.IsNullOrEmpty(versionV2))
                return versionV2;

            throw new ArgumentException("Version not identified");
        }

        private ParameterInfo GetParameterInfosByVersion(int version) {
            switch (version) {
                case 1: return Version1ParameterInfo;
                case 2: return Version2ParameterInfo;
                default: throw new ArgumentException($"Version {version} is not supported");
            }
        }
    }
}
