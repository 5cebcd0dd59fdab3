/*
 * Holds shared string constants; Dot is the Unicode bullet character U+2022.
 */
namespace Evvefen.StripLib
{
    public static class ApplicationStrings
    {
        public const string Dot = "\u2022";
    }
}
