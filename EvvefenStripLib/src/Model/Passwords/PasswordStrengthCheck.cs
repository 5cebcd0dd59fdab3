using System;
using System.Linq;
using System.Text.RegularExpressions;
using Evvefen.StripLib.Extensions;
using Evvefen.StripLib.Properties;


namespace Evvefen.StripLib.Model.Passwords
{
    public class PasswordStrengthCheck
    {
        /// <summary>
        /// Returns empty, zero-score results for null or empty input, and no warning text.
        /// </summary>
        public PasswordWarningResults TestPasswordForWarnings(string enteredPassword)
        {
            PasswordWarningResults results = new PasswordWarningResults();

            if (String.IsNullOrEmpty(enteredPassword))
            {
                return results;
            }

            var enteredPasswordLength = enteredPassword.Length;

            var translation = Zxcvbn.Translation.English;
            // The culture is matched by English name. A culture whose name contains "France"
            // selects the French wordlist, while other French-speaking cultures get English.
            if (System.Globalization.CultureInfo.CurrentCulture.EnglishName.Contains("German"))
            {
                translation = Zxcvbn.Translation.German;
            }
            else if (System.Globalization.CultureInfo.CurrentCulture.EnglishName.Contains("France"))
            {
                translation = Zxcvbn.Translation.France;
            }

            var zxcvbn = new Zxcvbn.Zxcvbn(translation);
            var password = zxcvbn.EvaluatePassword(enteredPassword);

            //'MatchSequence' is a set of dictionary patterns and encode information for the password
            foreach (var currentMatchResults in password.MatchSequence)
            {
                if (currentMatchResults is Zxcvbn.Matcher.DictionaryMatch)
                {
                    //If we've matched an l33t result then we have to do special checking
                    var l33tMatch = currentMatchResults as Zxcvbn.Matcher.L33tDictionaryMatch;
                    if (l33tMatch != null)
                    {
                        //If the password is all numbers then don't process the l33t result as we'll get a message
                        //for the all numbers later in the code
                        if (enteredPassword.All(char.IsNumber))
                        {
                            continue;
                        }

                        string warning = l33tMatch.MatchedWord + " - (" + Resources.AlphanumericSubstitution + ")";
                        results.WordMatches.Add(warning);
                    }
                    else
                    {
                        //Some words match against 1 character in the dictionary so only record
                        //entries greater than one, otherwise we get lots of spurious warnings
                        var dictMatch = currentMatchResults as Zxcvbn.Matcher.DictionaryMatch;

                        if (dictMatch.MatchedWord.Length > 1)
                        {
                            results.WordMatches.Add(dictMatch.MatchedWord);
                        }
                    }
                }
                else if (currentMatchResults is Zxcvbn.Matcher.RepeatMatch)
                {
                    //Add the repeat character data to the object for warning text generation
                    var repeatMatch = currentMatchResults as Zxcvbn.Matcher.RepeatMatch;
                    // Takes the second character of the repeated token. A run covering i..j is
                    // j-i+1 characters long, for example i=2 and j=5 gives 4.
                    var repeatedCharData = new RepeatCharacterData(Convert.ToChar(repeatMatch.Token.Substring(1, 1)), repeatMatch.j - repeatMatch.i + 1);
                    results.RepeatedCharInfo.Add(repeatedCharData);
                }
            }

            //If the password is shorter than 5 characters set warning text and password score to 0
            //If the password is shorter than 7 characters set warning text and make password score a max of 1
            //If the password is short (7 .. 10) then set warning text and make password score a max of 2
            //If the password could be longer (11 .. 13) then set warning text and make password score a max of 3
            if (enteredPasswordLength < 5)
            {
                results.LengthWarning =  Resources.VeryShort ;
                results.AdjustedPasswordScore = 0;
            }
            else if (enteredPasswordLength < 7)
            {
                results.LengthWarning =  Resources.VeryShort ;
                results.AdjustedPasswordScore = Math.Min(password.Score, 1); ;
            }
            else if (enteredPasswordLength < 11)
            {
                results.LengthWarning =  Resources.Short ;
                results.AdjustedPasswordScore = Math.Min(password.Score, 2); ;
            }
            else if (enteredPasswordLength < 14)
            {
                results.LengthWarning =  Resources.CouldBeLonger ;
                results.AdjustedPasswordScore = Math.Min(password.Score, 3); ;
            }
            else
            {
                results.AdjustedPasswordScore = password.Score;
            }

            // Only ASCII digits count here, while char.IsNumber above also accepts other numeric
            // characters.
            Regex r = new Regex(@"^\d+$");
            results.PasswordIsAllNumeric = r.IsMatch(enteredPassword);

            //Calculate how many numbers, symbols and lower/upper case characters are in the password
            results.DifferentTypesofCharacterCount = 0;
            // The set is only ASCII punctuation. Characters such as underscore, slash, brackets
            // and non-ASCII symbols do not count toward a symbol type.
            Regex symbolRegex = new Regex(@"[$&+,:;=?@#|'<>.^*()%!-]", RegexOptions.IgnoreCase);
            if (symbolRegex.IsMatch(enteredPassword))
                results.DifferentTypesofCharacterCount++;

            if (enteredPassword.Any(char.IsUpper))
                results.DifferentTypesofCharacterCount++;

            if (enteredPassword.Any(char.IsLower))
                results.DifferentTypesofCharacterCount++;

            if (enteredPassword.Any(char.IsNumber))
                results.DifferentTypesofCharacterCount++;

            //For passwords that are guessable (100 guesses or less) and there are at least 3 different types of
            //characters then scale up password strength by one level
            if (password.Score <= 1 && enteredPasswordLength > 0 && results.DifferentTypesofCharacterCount > 2)
            {
                results.AdjustedPasswordScore++;
            }

            //If password is longer than 11 and has at least 3 different types of characters then scale up the password level by one level
            if (enteredPasswordLength > 11 && results.DifferentTypesofCharacterCount > 2)
            {
                results.AdjustedPasswordScore++;
            }

            //If password is all numbers then reset the password strength to a maximum of 1 if password length < 20 or a maximum of 2 if < 24
            if (results.PasswordIsAllNumeric)
            {
                if (enteredPasswordLength < 20)
                {
                    results.AdjustedPasswordScore = Math.Min(password.Score, 1);
                }
                else if (enteredPasswordLength < 24)
                {
                    results.AdjustedPasswordScore = Math.Min(password.Score, 2);
                }
                else
                {
                    results.AdjustedPasswordScore = Math.Min(password.Score, 3);
                }
            }

            //If password contains 1 type of character then reduce password strength
            if (results.DifferentTypesofCharacterCount == 1)
            {
                if (enteredPasswordLength < 12)
                {
                    results.AdjustedPasswordScore = Math.Min(password.Score, 1) ;
                }
                else if (enteredPasswordLength < 16)
                {
                    results.AdjustedPasswordScore = Math.Min(password.Score, 2);
                }
            }


            // Warnings are built only when the score is below 4.
            if (results.AdjustedPasswordScore < 4)
            {
                CreateWarningText(results);
            }

            return results;
        }

        /// <summary>
        /// Appends warnings in fixed order: length, all-numeric, word matches, repeats, then
        /// character variety. Each list gets a header line before its first "* " item.
        /// </summary>
        public void CreateWarningText(PasswordWarningResults passwordWarningResults)
        {
            if (passwordWarningResults.LengthWarning != string.Empty)
            {
                passwordWarningResults.WarningText.Add(passwordWarningResults.LengthWarning );
            }

            if (passwordWarningResults.PasswordIsAllNumeric)
            {
                passwordWarningResults.WarningText.Add(Resources.AllNumbersCouldBeEasilyGuessed );
            }

            bool isFirstWarning = true;
            foreach (string w in passwordWarningResults.WordMatches)
            {
                if (isFirstWarning)
                {
                    passwordWarningResults.WarningText.Add(Resources.MatchesCommonWordsColon);
                }

                passwordWarningResults.WarningText.Add("* " + w);
                isFirstWarning = false;
            }

            isFirstWarning = true;
            foreach (RepeatCharacterData repeatCharData in passwordWarningResults.RepeatedCharInfo)
            {
                if (isFirstWarning)
                {
                    passwordWarningResults.WarningText.Add(Resources.RepeatedCharacterColon );
                }
                var repeatMessage = string.Format(Resources.RepeatedCharacterMessageTemplate, repeatCharData.RepeatedCharacter, repeatCharData.RepeatedCharacterCount);
                passwordWarningResults.WarningText.Add("* " + repeatMessage);
                isFirstWarning = false;
            }

            if (passwordWarningResults.DifferentTypesofCharacterCount < 3)
            {
                var charactersMessage = passwordWarningResults.DifferentTypesofCharacterCount == 1
                                            ? Resources.OnlyContainsOneTypeOfCharacter
                                            : string.Format(Resources.OnlyContainsXTypeOfCharactersTemplate,
                                                passwordWarningResults.DifferentTypesofCharacterCount);
                passwordWarningResults.WarningText.Add(charactersMessage);
            }
        }
    }
}
