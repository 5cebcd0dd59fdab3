using System.Globalization;

namespace Evvefen.StripLib.Core
{
    /// <summary>
    /// Texts for showing values to a person.
    /// </summary>
    public static class Displayable
    {
        private static readonly string[] SizeUnits = { "bytes", "KB", "MB", "GB", "TB" };

        /// <summary>
        /// A byte count in the largest unit (1024 based) that keeps the number at 1 or more, with
        /// one decimal above bytes: 512 gives "512 bytes" and 1536 gives "1.5 KB".
        /// </summary>
        public static string GetFileSize(long bytes)
        {
            double size = bytes;
            var unit = 0;
            while (System.Math.Abs(size) >= 1024 && unit < SizeUnits.Length - 1)
            {
                size /= 1024;
                unit++;
            }

            return unit == 0
                ? string.Format(CultureInfo.CurrentCulture, "{0} {1}", bytes, SizeUnits[0])
                : string.Format(CultureInfo.CurrentCulture, "{0:0.#} {1}", size, SizeUnits[unit]);
        }
    }
}
