/*
 * Selects the character set or scheme for generated passwords; Random is 0 and therefore the
 * default.
 */
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Properties;

namespace Evvefen.StripLib.Model
{
    public enum PasswordFormatType
    {
        Random,
        AlphaNumeric,
        NumbersOnly,
        UppercaseAscii,
        LowercaseAscii,
        Unicode,
        Diceware,
        WebsiteRules
    }
}
