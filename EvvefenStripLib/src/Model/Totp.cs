/*
 * Generates six-digit time-based one-time codes from a Base32 secret. The constructor accepts
 * either the bare secret or a URI that carries it in a secret query parameter. Generate takes the
 * clock's step counter, computes HMAC-SHA1 with the decoded secret, applies the standard dynamic
 * truncation and zero-pads the result. If the secret cannot be decoded, Generate returns an empty
 * string instead of throwing.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Web;
using Evvefen.StripLib.Text;

namespace Evvefen.StripLib.Model
{
    public class Totp
    {
        private readonly string secret;
        private readonly TotpClock clock;

        private const int DigitsPowerIndex = 6;

        private static readonly int[] digitsPower = new int[] { 1, 10, 100, 1000, 10000, 100000, 1000000, 10000000, 100000000 };

        public Totp(string secret, TotpClock clock)
        {
            this.secret = ParseSecret(secret);
            this.clock = clock;
        }

        public string Generate()
        {
            string result = string.Empty;

            try
            {
                var hash = Hash(clock.GetCurrentValue());

                // The low four bits of the last byte pick an offset from 0 to 15, so offset+3
                // stays inside the 20-byte SHA-1 hash. Masking the top bit keeps the 31-bit value
                // non-negative.
                var offset = hash[hash.Length - 1] & 0xf;

                var binary = ((hash[offset] & 0x7f) << 24)
                             | ((hash[offset + 1] & 0xff) << 16)
                             | ((hash[offset + 2] & 0xff) << 8)
                             | (hash[offset + 3] & 0xff);

                // For example, 1234004321 % 1000000 = 4321, which is padded to "004321".
                result = LeftPadding(binary % digitsPower[DigitsPowerIndex]);
            }
            catch (DecodingException)
            {
            }

            return result;
        }

        public static bool ValidateSecret(string value)
        {
            var result = false;

            try
            {
                // True only when the value is non-empty and decodes to at least one byte; a
                // decoding failure gives false.
                result = !string.IsNullOrEmpty(value)
                         && Base32.Instance.Decode(value).Length > 0;
            }
            catch (DecodingException)
            {
            }

            return result;
        }

        public static string ParseSecret(string value)
        {
            // Check if the string is a OTP URI
            if (value.Contains("://") && Uri.TryCreate(value, UriKind.Absolute, out var uri))
            {
                // Returns null when the URI has no secret parameter; strings without :// pass
                // through unchanged.
                var queryString = HttpUtility.ParseQueryString(uri.Query);
                return queryString.Get("secret");
            }

            return value;
        }

        private byte[] Hash(long interval)
        {
            using (var hmacSha1 = new HMACSHA1(Base32.Instance.Decode(secret)))
            {
                // The counter becomes 8 big-endian bytes on any host, because HostToNetworkOrder
                // and BitConverter cancel out the host's byte order.
                return hmacSha1.ComputeHash(BitConverter.GetBytes(IPAddress.HostToNetworkOrder(interval)));
            }
        }

        private string LeftPadding(int otp)
        {
            return otp.ToString("D" + DigitsPowerIndex);
        }
    }
}
