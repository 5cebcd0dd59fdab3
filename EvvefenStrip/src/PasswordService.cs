using System.Linq;
using System.Text;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Diceware;
using Evvefen.StripLib.Model;
using Evvefen.StripLib.Security;

namespace Evvefen.Strip
{
    /// <summary>
    /// Generates passwords from cryptographically random choices. Each format is a character
    /// set; characters the user excludes, and optionally those easily confused with one another
    /// (such as l, 1 and I), are removed from it first. Website rules passwords contain at least
    /// one lower case letter, upper case letter, digit and symbol from the symbols most sites
    /// accept.
    /// </summary>
    public class PasswordService
    {
        private const string Lowercase = "abcdefghijklmnopqrstuvwxyz";
        private const string Uppercase = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private const string Digits = "0123456789";
        private const string Symbols = "!\"#$%&'()*+,-./:;<=>?@[\\]^_`{|}~";
        private const string WebsiteSymbols = "!#$%&*+-=?@^_";
        private const string Indistinguishable = "Il1|O0o`'\"";

        /// <summary>
        /// Fails when the length is not positive, when exclusions leave no characters, or when a
        /// website rules password is too short to hold one character of each kind.
        /// </summary>
        public Either<Error, string> Generate(PasswordFormatType type, int length, bool omitIndistinguishable, string exclude)
        {
            if (length <= 0)
            {
                return new Either<Error, string>(new Error("The password length must be at least 1."));
            }

            if (type == PasswordFormatType.Diceware)
            {
                return new Either<Error, string>(GenerateDiceware("Diceware.txt", length));
            }

            string Filter(string characters) => new string(characters
                .Where(c => !(exclude ?? string.Empty).Contains(c) && !(omitIndistinguishable && Indistinguishable.Contains(c)))
                .ToArray());

            var groups = type switch
            {
                PasswordFormatType.AlphaNumeric => new[] { Lowercase + Uppercase + Digits },
                PasswordFormatType.NumbersOnly => new[] { Digits },
                PasswordFormatType.UppercaseAscii => new[] { Uppercase },
                PasswordFormatType.LowercaseAscii => new[] { Lowercase },
                PasswordFormatType.Unicode => new[] { Lowercase + Uppercase + Digits + Symbols + LatinLetters() },
                PasswordFormatType.WebsiteRules => new[] { Lowercase, Uppercase, Digits, WebsiteSymbols },
                _ => new[] { Lowercase + Uppercase + Digits + Symbols }
            };
            groups = groups.Select(Filter).ToArray();

            if (groups.Any(g => g.Length == 0))
            {
                return new Either<Error, string>(new Error("The excluded characters leave none of a required kind to choose from."));
            }

            if (length < groups.Length)
            {
                return new Either<Error, string>(new Error($"The password must be at least {groups.Length} characters long."));
            }

            // One character from each group, the rest from all of them, then shuffled so the
            // required characters are not always in front.
            var all = string.Concat(groups);
            var password = groups.Select(Pick)
                .Concat(Enumerable.Range(0, length - groups.Length).Select(i => Pick(all)))
                .ToArray();
            for (var i = password.Length - 1; i > 0; i--)
            {
                var j = RandomHelper.RandomInt(i + 1);
                (password[i], password[j]) = (password[j], password[i]);
            }

            return new Either<Error, string>(new string(password));
        }

        /// <summary>
        /// Words separated by spaces from the given embedded word list.
        /// </summary>
        public string GenerateDiceware(string wordlistFile, int count)
        {
            return new Diceware(wordlistFile).GetPassword(count);
        }

        private static char Pick(string characters) => characters[RandomHelper.RandomInt(characters.Length)];

        /// <summary>
        /// Latin-1 and Latin Extended-A letters and signs, U+00A1 to U+017F, without the invisible
        /// soft hyphen.
        /// </summary>
        private static string LatinLetters()
        {
            var builder = new StringBuilder();
            for (var c = '\u00A1'; c <= '\u017F'; c++)
            {
                if (c != '\u00AD')
                {
                    builder.Append(c);
                }
            }

            return builder.ToString();
        }
    }
}
