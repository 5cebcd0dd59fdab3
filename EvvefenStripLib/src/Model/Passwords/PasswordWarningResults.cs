/*
 * Holds the findings of a password strength check: matched words, repeated-character runs, a
 * length warning, scores, a count of character classes and the warning lines built from them.
 */
using System.Collections;
using System.Collections.Generic;

namespace Evvefen.StripLib.Model.Passwords
{
    public class PasswordWarningResults
    {
        /// <summary>
        /// Holds strings only; the warning builder iterates it as string and would fail on any
        /// other element type.
        /// </summary>
        public ArrayList WordMatches { get; set; }
        public List<RepeatCharacterData> RepeatedCharInfo { get; set; }
        public string LengthWarning { get; set; }
        public int Score { get; set; }
        public int AdjustedPasswordScore { get; set; }
        public bool PasswordIsAllNumeric { get; set; }
        public int DifferentTypesofCharacterCount { get; set; }
        public List<string> WarningText { get; set; }

        public PasswordWarningResults()
        {
            ResetPasswordWarningResults();
        }

        /// <summary>
        /// The constructor calls this, so no list is ever null. It assigns fresh lists rather than
        /// clearing the old ones, so references taken earlier keep their old contents.
        /// </summary>
        public void ResetPasswordWarningResults()
        {
            WordMatches = new ArrayList();
            RepeatedCharInfo = new List<RepeatCharacterData>();
            WarningText = new List<string>();
            LengthWarning = string.Empty;
            Score = 0;
            AdjustedPasswordScore = 0;
            PasswordIsAllNumeric = false;
            DifferentTypesofCharacterCount = 0;
        }
    }

    /// <summary>
    /// One repeated run of a character, e.g. "aaaa" gives 'a' with a count of 4.
    /// </summary>
    public class RepeatCharacterData
    {
        public char RepeatedCharacter { get; set; }
        public int RepeatedCharacterCount { get; set; }

        public RepeatCharacterData(char repeatedChar, int repeatCount)
        {
            RepeatedCharacter = repeatedChar;
            RepeatedCharacterCount = repeatCount;
        }
    }
}
