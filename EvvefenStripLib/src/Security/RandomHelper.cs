namespace Evvefen.StripLib.Security
{
    using System;
    using System.Security.Cryptography;

    /// <summary>
    /// Describes a helper class for generating cryptogrphic randome values
    /// </summary>
    public class RandomHelper
    {
        /// <summary>
        /// Staic random number generator
        /// </summary>
        private static readonly RNGCryptoServiceProvider Rng = new RNGCryptoServiceProvider();

        /// <summary>
        /// Generates a random integer
        /// </summary>
        /// <param name="max">Max value</param>
        /// <returns>Returns the random integer</returns>
        public static int RandomInt(int max)
        {
            if (max <= 0)
            {
                // A max of 0 would divide by zero in the modulo, and negatives have no valid
                // range.
                throw new ArgumentOutOfRangeException("max");
            }

            int random;
            byte[] bytes = new byte[4];
            do
            {
                Rng.GetBytes(bytes);
                random = BitConverter.ToInt32(bytes, 0);
            }
            while (IsBiasedForMax(int.MaxValue, random, max));

            // Result lies in 0 to max - 1.
            return random % max;
        }

        /// <summary>
        /// Generates a random integer using biased algorithm
        /// </summary>
        /// <param name="max">Max value</param>
        /// <returns>Returns the random integer</returns>
        public static int RandomIntWithBias(int max)
        {
            if (max <= 0)
            {
                throw new ArgumentOutOfRangeException("max");
            }

            byte[] bytes = new byte[4];
            int value;
            do
            {
                Rng.GetBytes(bytes);
                value = BitConverter.ToInt32(bytes, 0);
            }
            while (value < 0);

            return value % max;
        }

        /// <summary>
        /// Generates a random byte
        /// </summary>
        /// <param name="max">Max value</param>
        /// <returns>Returns the random byte</returns>
        public static byte RandomByte(byte max)
        {
            if (max <= 0)
            {
                throw new ArgumentOutOfRangeException("max");
            }

            byte random;
            byte[] bytes = new byte[1];
            do
            {
                Rng.GetBytes(bytes);
                random = bytes[0];
            }
            while (IsBiasedForMax(byte.MaxValue, random, max));

            return (byte)(random % max);
        }

        /// <summary>
        /// Generates a random byte using biased algorithm
        /// </summary>
        /// <param name="max">Max value</param>
        /// <returns>Returns the random byte</returns>
        public static byte RandomByteWithBias(byte max)
        {
            if (max <= 0)
            {
                throw new ArgumentOutOfRangeException("max");
            }

            byte[] bytes = new byte[1];
            Rng.GetBytes(bytes);
            // With max 100, remainders 0 to 54 occur three times in 0 to 255 and the rest only
            // twice.
            return (byte)(bytes[0] % max);
        }

        /// <summary>
        /// Determines if we stepped over the max multiple boundary
        /// </summary>
        /// <param name="typeMax">Type max</param>
        /// <param name="randomNumber">Random number</param>
        /// <param name="max">Max value</param>
        /// <returns>Returns true if boundry is stepped over, false otherwise</returns>
        private static bool IsBiasedForMax(int typeMax, int randomNumber, int max)
        {
            // Integer division rounds down, giving the largest multiple of max that is not above
            // typeMax.
            int maxMultiple = (typeMax / max) * max;
            return randomNumber < 0 || randomNumber >= maxMultiple;
        }
    }
}
