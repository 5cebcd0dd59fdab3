using System.Globalization;

namespace Evvefen.StripLib.Core.Extensions
{
    public static class FormatExtensions
    {
        /// <summary>
        /// string.Format with the current culture, written after the template:
        /// Resources.XTemplate.FormatWith(a, b).
        /// </summary>
        public static string FormatWith(this string format, params object[] args)
        {
            return string.Format(CultureInfo.CurrentCulture, format, args);
        }
    }
}
