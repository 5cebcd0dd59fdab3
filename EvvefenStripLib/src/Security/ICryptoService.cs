/*
 * Encrypts or decrypts with an IV and key, derives keys from a key, salt and iteration count, and
 * computes HMACs.
 */
using System.Security.Cryptography;
using Evvefen.StripLib.Core;

namespace Evvefen.StripLib.Security
{
    public interface ICryptoService
    {
        byte[] Cipher(CipherOperation operation, byte[] iv, byte[] material, byte[] encryptionKey);
        byte[] ComputeDerivedKey(byte[] key, byte[] salt, int iterations);
        byte[] ComputeHMAC(byte[] hmacKey, byte[] source);
    }
}
