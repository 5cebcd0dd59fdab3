using System.Security.Cryptography;

namespace Evvefen.StripLib.Extensions
{
    public static class ByteArrayExtensions
    {
        /// <summary>
        /// Compares in time that does not depend on where the arrays differ, so a MAC check leaks
        /// no timing. Null or different lengths are never equal.
        /// </summary>
        public static bool ConstantArraysEqual(this byte[] first, byte[] second)
        {
            return first != null && second != null && CryptographicOperations.FixedTimeEquals(first, second);
        }
    }
}
