/*
 * Converts a 32-byte key to 20 Diceware words and back. The key is read as four 64-bit numbers,
 * and each is written as five base-7776 digits, lowest first, where each digit is an index into
 * DicewareData.WORDS. GetKey reverses this after ValidateGroup has checked that each five-word
 * group names known words and fits in a ulong. Both results and failures travel in an Either with
 * a WordListError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using NLog;
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Diceware;

namespace Evvefen.StripLib.Model
{
    public class WordList
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// 7776 is 6^5, one digit per word. Five digits reach 7776^5, about 2.8e19, which is more
        /// than ulong.MaxValue (about 1.8e19), so groups must be validated.
        /// </summary>
        private ulong radix = 7776;

        /// <summary>
        /// Needs exactly 20 words. Every group of five is validated before any lookup, so the later
        /// Single calls only see words that ValidateGroup already found exactly once in the list.
        /// </summary>
        public Either<WordListError, byte[]> GetKey(string[] words)
        {
            const int subsets = 4;

            if (words == null)
                return Error<byte[]>(WordListError.InvalidSourceMaterial);

            if (words.Length != 20)
                return Error<byte[]>(WordListError.InvalidSourceMaterial);

            var indexArray = new ulong[words.Length];

            var wordList = DicewareData.WORDS;
            for (var i = 0; i < subsets; i++)
            {
                var subset = from x in words.Skip(i * 5).Take(5)
                    select x;

                var validationResult = ValidateGroup(subset.ToArray());
                if (validationResult.ErrorExists())
                {
                    return Error<byte[]>(validationResult.Error);
                }
            }

            for (var j = 0; j < words.Length; j++)
            {
                var word = words[j];

                var value = wordList.Select((w, i) => new {i, w})
                    .Where(t => string.CompareOrdinal(t.w, word) == 0)
                    .Select(t => t.i)
                    .Single();

                indexArray[j] = (ulong) value;
            }

            var rawKey = new byte[32];
            for (var i = 0; i < subsets; i++)
            {
                var subset = from x in indexArray.Skip(i * 5).Take(5)
                    select x;

                // Each group's ulong fills bytes i*8 to i*8+7 in the platform byte order of
                // BitConverter.GetBytes, which GetWords reads back with BitConverter.ToUInt64.
                Array.Copy(BitConverter.GetBytes(FromBase(subset.ToArray(), radix)), 0, rawKey, i * 8, 8);
            }

            return Result(rawKey);
        }

        /// <summary>
        /// Rejects null and non-32-byte input with distinct errors. Any exception while splitting
        /// the key or looking up words is logged and reported as InvalidSourceMaterial.
        /// </summary>
        public Either<WordListError, string[]> GetWords(byte[] rawKey)
        {
            if (rawKey == null)
                return Error<string[]>(WordListError.NullByteArray);

            if (rawKey.Length != 32)
                return Error<string[]>(WordListError.InvalidByteArrayLength);

            var compressedArray = new ulong[4];
            var indexList = new List<ulong>();
            var words = new List<string>();

            try
            {
                for (var i = 0; i < 4; i++)
                {
                    var ul = BitConverter.ToUInt64(new[]
                    {
                        rawKey[0 + 8 * i],
                        rawKey[1 + 8 * i],
                        rawKey[2 + 8 * i],
                        rawKey[3 + 8 * i],
                        rawKey[4 + 8 * i],
                        rawKey[5 + 8 * i],
                        rawKey[6 + 8 * i],
                        rawKey[7 + 8 * i]
                    }, 0);
                    compressedArray[i] = ul;
                }

                indexList.AddRange(ToBase(compressedArray[0], radix));
                indexList.AddRange(ToBase(compressedArray[1], radix));
                indexList.AddRange(ToBase(compressedArray[2], radix));
                indexList.AddRange(ToBase(compressedArray[3], radix));

                if (indexList.Count != 20)
                {
                    return Error<string[]>(WordListError.InvalidSourceMaterial);
                }

                var wordList = DicewareData.WORDS;
                foreach (var index in indexList)
                {
                    words.Add(wordList[index]);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Error mapping byte array to wordlist");
                return Error<string[]>(WordListError.InvalidSourceMaterial);
            }

            return Result(words.ToArray<string>());
        }

        /// <summary>
        /// Checks a group of exactly five words. Each word must match one list entry ordinally, or
        /// Single throws and the group is reported as InvalidGroup, and the weighted sum of index ×
        /// 7776^j must stay within ulong. Example: for the fifth word, 7776^4 is
        /// 3,656,158,440,062,976, and ulong.MaxValue divided by that is about 5045.4, so a fifth
        /// word with index 5046 or more always fails.
        /// </summary>
        public Either<WordListError, bool> ValidateGroup(string[] words)
        {
            ulong sum = 0;

            if (words == null)
                return Error<bool>(WordListError.InvalidSourceMaterial);

            if (words.Length != 5)
                return Error<bool>(WordListError.InvalidSourceMaterial);

            var wordList = DicewareData.WORDS;

            try
            {
                for (var j = 0; j < words.Length; j++)
                {
                    var word = words[j];

                    var index = (ulong) wordList.Select((w, i) => new {i, w})
                        .Where(t => string.CompareOrdinal(t.w, word) == 0)
                        .Select(t => t.i)
                        .Single();

                    var r = BigInteger.Pow(radix, j);
                    if (index != 0 && ulong.MaxValue / index < r)
                    {
                        return Error<bool>(WordListError.InvalidGroup);
                    }

                    var result = BigInteger.Multiply(r, index);
                    // This second check adds the earlier digits' running total, so a group can
                    // still fail when the multiplication alone fits.
                    if (BigInteger.Subtract(ulong.MaxValue, result) < sum)
                    {
                        return Error<bool>(WordListError.InvalidGroup);
                    }

                    sum += (ulong) result;
                }
            }
            catch (InvalidOperationException)
            {
                return Error<bool>(WordListError.InvalidGroup);
            }

            return Result(true);
        }

        /// <summary>
        /// Sums digit i times sourceRadix^i. Math.Pow returns a double, but the largest power used,
        /// 7776^4, is below 2^53, so the value is exact.
        /// </summary>
        private ulong FromBase(ulong[] subset, ulong sourceRadix)
        {
            ulong ul = 0;

            for (var i = 0; i < subset.Length; i++)
            {
                ul += (ulong) Math.Pow(sourceRadix, i) * subset[i];
            }

            return ul;
        }

        /// <summary>
        /// Emits digits lowest first and pads with zeros to five, so zero gives five zeros.
        /// Example: 7777 gives 1, 1, 0, 0, 0, and FromBase turns that back into 1 + 7776 = 7777.
        /// </summary>
        private IEnumerable<ulong> ToBase(ulong value, ulong sourceRadix)
        {
            var list = new List<ulong>();
            while (value != 0)
            {
                list.Add(value % sourceRadix);
                value /= radix;
            }

            if (list.Count != 5)
            {
                list.AddRange(Enumerable.Repeat<ulong>(0, 5 - list.Count).ToArray());
            }

            return list.ToArray();
        }

        private Either<WordListError, T> Result<T>(T item)
        {
            return new Either<WordListError, T>(item);
        }

        private Either<WordListError, T> Error<T>(WordListError error)
        {
            return new Either<WordListError, T>(error);
        }
    }
}
