/*
 * Loads a tab-separated word list embedded in the assembly into a map from key to word, then
 * builds passphrases by rolling five dice for each word and looking up the five-digit key. The
 * list is loaded in the constructor, so every roll and lookup afterwards works on that one map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Evvefen.StripLib.Security;

namespace Evvefen.StripLib.Diceware
{
    public class Diceware
    {
        private readonly Dictionary<string, string> _wordlist = new Dictionary<string, string>();
        public Diceware() : this("Diceware.txt")
        {
        }

        public Diceware(string file)
        {
            _wordlist = GetWordList(file);
        }

        /// <summary>
        /// The resource name is resolved relative to the Diceware type's namespace. Each line is
        /// split on tab into key and word, so a line without a tab throws at split[1], and a
        /// repeated key makes Add throw.
        /// </summary>
        private static Dictionary<string, string> GetWordList(string file)
        {
            var output = new Dictionary<string, string>();

            using (var reader =
                new StreamReader(typeof(Diceware).Assembly.GetManifestResourceStream(typeof(Diceware), file)))
            {
                string line;
                
                while ((line = reader.ReadLine()) != null)
                {
                    var split = line.Split('\t');

                    output.Add(split[0], split[1]);
                }
            }
            
            return output;
        }

        public int Roll()
        {
            // Adds one to the helper's result, so a result from 0 to 5 becomes a die face from 1
            // to 6.
            return RandomHelper.RandomInt(6) + 1;
        }

        /// <summary>
        /// Concatenates five rolls, for example 3, 1, 6, 2, 5 gives "31625", which is the key
        /// format GetPassword looks up.
        /// </summary>
        public string Roll5()
        {
            return string.Format("{0}{1}{2}{3}{4}",
            Roll(), Roll(), Roll(), Roll(), Roll());
        }
        
        /// <summary>
        /// Words are joined by single spaces, and n of zero or less returns an empty string. A
        /// rolled key missing from the list throws KeyNotFoundException.
        /// </summary>
        public string GetPassword(int n)
        {
            var builder = new StringBuilder();

            for (var i=0; i<n; i++)
            {
                if (0 != i)
                    builder.Append(" ");

                builder.Append(_wordlist[Roll5()]);
            }

            return builder.ToString();
        }

        public string[] GetAllWords()
        {
            return _wordlist.Values.ToArray();
        }
        
        public string FindKeyFromWord(string word)
        {
            // SingleOrDefault throws if two keys share the word, and no match yields a default
            // pair whose Key is null.
            return _wordlist.SingleOrDefault(kvp => string.CompareOrdinal(kvp.Value, word) == 0).Key;
        }
    }
}
