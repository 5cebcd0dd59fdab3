/*
 * Finds the first position in a string whose character is not in a given set, optionally starting
 * from an index.
 */
using System.Linq;

namespace Evvefen.StripLib.Extensions
{
    public static class StringExtensions
    {
        public static int IndexOfAnyBut(this string value, char[] searchChars)
        {
            return IndexOfAnyBut(value, searchChars, 0);
        }

        /// <summary>
        /// Returns -1 for a null or empty string, a null or empty set, or when every checked
        /// character is in the set; for "  ab" with {' '} it returns 2.
        /// </summary>
        public static int IndexOfAnyBut(this string value, char[] searchChars, int startIndex)
        {
            if (string.IsNullOrEmpty(value) || searchChars == null || searchChars.Length == 0)
            {
                return -1;
            }

            for (int i = startIndex; i < value.Length; i++)
            {
                char c = value[i];
                if (!searchChars.Any(s => s == c))
                {
                    return i;
                }
            }

            return -1;
        }
    }
}
