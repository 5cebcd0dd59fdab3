// Stand-in for what the commercial SQLCipher edition adds to SQLite: the SQLCipher file format and the
// value-level encryption SQL functions sqlcipher_vle_random, _pbkdf2, _hmac, _cipher, _encrypt and _decrypt.
// Page encryption is done by the served SQLite3 Multiple Ciphers library (sqlite3mc), switched to its
// SQLCipher scheme on each connection; the functions are registered natively with sqlite3_auto_extension
// and do their crypto with .NET. sqlcipher_vle_encrypt/decrypt use their own format (the original one is
// not published): type byte (3 = TEXT, 4 = BLOB), 16-byte IV, AES-256-CBC (PKCS7), HMAC-SHA256 of all before.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace SQLitePCL
{
    internal static unsafe class SQLCipherFunctions
    {
        private const string Lib = "sqlite3mc";
        private const int SQLITE_UTF8 = 1, SQLITE_TEXT = 3, SQLITE_BLOB = 4, SQLITE_NULL = 5;
        private static readonly IntPtr Transient = new IntPtr(-1);

        [DllImport(Lib)] private static extern int sqlite3_auto_extension(IntPtr entryPoint);
        [DllImport(Lib)] private static extern int sqlite3_create_function_v2(IntPtr db, byte* name, int nArg, int textRep, IntPtr app, IntPtr func, IntPtr step, IntPtr final, IntPtr destroy);
        [DllImport(Lib)] private static extern int sqlite3_value_type(IntPtr value);
        [DllImport(Lib)] private static extern byte* sqlite3_value_blob(IntPtr value);
        [DllImport(Lib)] private static extern int sqlite3_value_bytes(IntPtr value);
        [DllImport(Lib)] private static extern long sqlite3_value_int64(IntPtr value);
        [DllImport(Lib)] private static extern void sqlite3_result_blob(IntPtr ctx, byte* data, int n, IntPtr destructor);
        [DllImport(Lib)] private static extern void sqlite3_result_text(IntPtr ctx, byte* data, int n, IntPtr destructor);
        [DllImport(Lib)] private static extern void sqlite3_result_error(IntPtr ctx, byte* message, int n);
        [DllImport(Lib)] private static extern void sqlite3_result_null(IntPtr ctx);
        [DllImport(Lib)] private static extern int sqlite3mc_config(IntPtr db, byte* param, int value);
        [DllImport(Lib)] private static extern int sqlite3mc_config_cipher(IntPtr db, byte* cipher, byte* param, int value);
        [DllImport(Lib)] private static extern int sqlite3mc_cipher_index(byte* cipher);

        /// <summary>
        /// Process-wide: every connection opened after this call runs Entry.
        /// </summary>
        public static int Register()
        {
            return sqlite3_auto_extension((IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, IntPtr, IntPtr, int>)&Entry);
        }

        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static int Entry(IntPtr db, IntPtr errorMessage, IntPtr api)
        {
            // sqlite3mc refuses a process-wide default (db = NULL), so each connection is set to the
            // SQLCipher version 4 format before it is keyed.
            fixed (byte* cipherParam = "default:cipher\0"u8, sqlcipher = "sqlcipher\0"u8, legacyParam = "default:legacy\0"u8)
            {
                if (sqlite3mc_config(db, cipherParam, sqlite3mc_cipher_index(sqlcipher)) < 0 || sqlite3mc_config_cipher(db, sqlcipher, legacyParam, 4) < 0)
                {
                    return 1;
                }
            }

            return Add(db, "sqlcipher_vle_random\0"u8, 1, &Random) | Add(db, "sqlcipher_vle_pbkdf2\0"u8, 5, &Pbkdf2)
                | Add(db, "sqlcipher_vle_hmac\0"u8, 3, &Hmac) | Add(db, "sqlcipher_vle_cipher\0"u8, 4, &Cipher)
                | Add(db, "sqlcipher_vle_encrypt\0"u8, 2, &Encrypt) | Add(db, "sqlcipher_vle_decrypt\0"u8, 2, &Decrypt);
        }

        private static int Add(IntPtr db, ReadOnlySpan<byte> name, int argCount, delegate* unmanaged[Cdecl]<IntPtr, int, IntPtr*, void> function)
        {
            fixed (byte* namePtr = name)
            {
                return sqlite3_create_function_v2(db, namePtr, argCount, SQLITE_UTF8, IntPtr.Zero, (IntPtr)function, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            }
        }

        /// <summary>
        /// sqlcipher_vle_random(length): that many random bytes.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void Random(IntPtr ctx, int argc, IntPtr* argv) =>
            Call(ctx, argc, argv, "sqlcipher_vle_random", a => RandomNumberGenerator.GetBytes((int)sqlite3_value_int64(a[0])));

        /// <summary>
        /// sqlcipher_vle_pbkdf2(password, salt, 'PBKDF2_HMAC_SHA512', iterations, length).
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void Pbkdf2(IntPtr ctx, int argc, IntPtr* argv) =>
            Call(ctx, argc, argv, "sqlcipher_vle_pbkdf2", a => Rfc2898DeriveBytes.Pbkdf2(Bytes(a[0]), Bytes(a[1]),
                (int)sqlite3_value_int64(a[3]), HashName(Text(a[2]), "PBKDF2_HMAC_"), (int)sqlite3_value_int64(a[4])));

        /// <summary>
        /// sqlcipher_vle_hmac(data, key, 'HMAC_SHA512').
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void Hmac(IntPtr ctx, int argc, IntPtr* argv) =>
            Call(ctx, argc, argv, "sqlcipher_vle_hmac", a => CryptographicOperations.HmacData(HashName(Text(a[2]), "HMAC_"), Bytes(a[1]), Bytes(a[0])));

        /// <summary>
        /// sqlcipher_vle_cipher(mode, iv, data, key): AES-CBC without padding, mode 1 encrypts and 0
        /// decrypts (CipherOperation); the caller pads to the block size itself.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void Cipher(IntPtr ctx, int argc, IntPtr* argv) =>
            Call(ctx, argc, argv, "sqlcipher_vle_cipher", a =>
            {
                using var aes = Aes.Create();
                aes.Key = Bytes(a[3]);
                return sqlite3_value_int64(a[0]) switch
                {
                    1 => aes.EncryptCbc(Bytes(a[2]), Bytes(a[1]), PaddingMode.None),
                    0 => aes.DecryptCbc(Bytes(a[2]), Bytes(a[1]), PaddingMode.None),
                    _ => throw new ArgumentException("mode must be 0 (decrypt) or 1 (encrypt)")
                };
            });

        /// <summary>
        /// sqlcipher_vle_encrypt(value, key): TEXT stays TEXT after decryption, anything else is a BLOB.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void Encrypt(IntPtr ctx, int argc, IntPtr* argv) =>
            Call(ctx, argc, argv, "sqlcipher_vle_encrypt", a =>
            {
                var (encryptionKey, macKey) = SplitKey(Bytes(a[1]));
                var type = (byte)(sqlite3_value_type(a[0]) == SQLITE_TEXT ? SQLITE_TEXT : SQLITE_BLOB);
                var iv = RandomNumberGenerator.GetBytes(16);
                using var aes = Aes.Create();
                aes.Key = encryptionKey;
                byte[] body = [type, .. iv, .. aes.EncryptCbc(Bytes(a[0]), iv)];
                return (byte[])[.. body, .. HMACSHA256.HashData(macKey, body)];
            });

        /// <summary>
        /// sqlcipher_vle_decrypt(value, key): fails when the HMAC does not match (wrong key or altered value).
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void Decrypt(IntPtr ctx, int argc, IntPtr* argv) =>
            Call(ctx, argc, argv, "sqlcipher_vle_decrypt", a =>
            {
                var (encryptionKey, macKey) = SplitKey(Bytes(a[1]));
                var data = Bytes(a[0]);
                if (data.Length < 1 + 16 + 16 + 32 || !CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(macKey, data[..^32]), data[^32..]))
                {
                    throw new CryptographicException("HMAC check failed");
                }

                using var aes = Aes.Create();
                aes.Key = encryptionKey;
                var plain = aes.DecryptCbc(data[17..^32], data[1..17]);
                return data[0] == SQLITE_TEXT ? Encoding.UTF8.GetString(plain) : plain;
            });

        /// <summary>
        /// A 64-byte key (what sqlcipher_vle_pbkdf2 gives the callers) is split into an AES-256 key and an
        /// HMAC key; any other length is first stretched with SHA-512.
        /// </summary>
        private static (byte[], byte[]) SplitKey(byte[] key)
        {
            var material = key.Length == 64 ? key : SHA512.HashData(key);
            return (material[..32], material[32..]);
        }

        private static HashAlgorithmName HashName(string algorithm, string prefix)
        {
            return algorithm.ToUpperInvariant().Replace(prefix, "") switch
            {
                "SHA512" => HashAlgorithmName.SHA512,
                "SHA256" => HashAlgorithmName.SHA256,
                "SHA1" => HashAlgorithmName.SHA1,
                _ => throw new ArgumentException($"unsupported algorithm {algorithm}")
            };
        }

        private static byte[] Bytes(IntPtr value)
        {
            var data = sqlite3_value_blob(value);
            return new ReadOnlySpan<byte>(data, sqlite3_value_bytes(value)).ToArray();
        }

        private static string Text(IntPtr value) => Encoding.UTF8.GetString(Bytes(value));

        /// <summary>
        /// A NULL argument gives a NULL result; an exception becomes the SQL error "name: message".
        /// </summary>
        private static void Call(IntPtr ctx, int argc, IntPtr* argv, string name, Func<IntPtr[], object> body)
        {
            try
            {
                var args = new IntPtr[argc];
                for (var i = 0; i < argc; i++)
                {
                    if (sqlite3_value_type(argv[i]) == SQLITE_NULL)
                    {
                        sqlite3_result_null(ctx);
                        return;
                    }
                    args[i] = argv[i];
                }

                var result = body(args);
                var text = result as string;
                var bytes = text != null ? Encoding.UTF8.GetBytes(text) : (byte[])result;
                fixed (byte* data = bytes.Length == 0 ? new byte[1] : bytes)
                {
                    if (text != null)
                        sqlite3_result_text(ctx, data, bytes.Length, Transient);
                    else
                        sqlite3_result_blob(ctx, data, bytes.Length, Transient);
                }
            }
            catch (Exception ex)
            {
                var message = Encoding.UTF8.GetBytes($"{name}: {ex.Message}");
                fixed (byte* data = message)
                {
                    sqlite3_result_error(ctx, data, message.Length);
                }
            }
        }
    }
}
