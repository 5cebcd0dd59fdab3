/*
 * Converts between bytes and base-32 text with a 32-character alphabet, at 5 bits per character. A
 * single static instance holds the alphabet, its character-to-value map, and the bit width and
 * mask derived from its length; Encode and Decode both delegate to that instance. Encoding pads
 * with '=' up to a multiple of eight characters. Decoding accepts lower case, spaces, "-"
 * separators and trailing padding.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Evvefen.StripLib.Text
{
  /// <summary>
  /// RFC 4648 implementation
  /// </summary>
  public class Base32
  {
    static readonly Base32 instance = new Base32("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567");
    readonly string alphabet;
    readonly char[] digits;
    readonly int mask;
    readonly int shift;
    readonly Dictionary<char, int> charMap;
    private const string Separator = "-";

    protected Base32(string alphabet)
    {
      this.alphabet = alphabet;
      digits = this.alphabet.ToCharArray();
      // Mask and shift assume the alphabet length is a power of two: 32 gives mask 31 and shift 5.
      this.mask = digits.Length - 1;
      this.shift = NumberOfTrailingZeros(this.digits.Length);
      this.charMap = new Dictionary<char, int>();
      for (int i = 0; i < digits.Length; i++)
      {
        this.charMap.Add(digits[i], i);
      }
    }

    public static Base32 Instance
    {
      get
      {
        return instance;
      }
    }

    public byte[] Decode(string value)
    {
      return Instance.DecodeInternal(value);
    }

    public string Encode(byte[] value)
    {
      return Instance.EncodeInternal(value);
    }

    private byte[] DecodeInternal(string value)
    {
      Regex regex = new Regex("[=]*$");
      if (string.IsNullOrEmpty(value))
      {
        return new byte[0];
      }
      value = value.Trim().Replace(Separator, "").Replace(" ", "").ToUpper();
      value = regex.Replace(value, "");
      if (value.Length == 0)
      {
        return new byte[0];
      }
      // Each character carries shift bits, and trailing bits that do not fill a byte are dropped:
      // two characters give 2 * 5 / 8 = 1 byte.
      byte[] result = new byte[value.Length * this.shift / 8];
      int buffer = 0;
      int index = 0;
      int bitsLeft = 0;
      char[] chars = value.ToCharArray();
      foreach (char c in chars)
      {
        if (!this.charMap.ContainsKey(c))
        {
          // Any character outside the alphabet, including padding left in the middle of the text,
          // aborts the whole decode.
          throw new DecodingException("Illegal character: " + c);
        }
        // Appends the character's bits below the buffered ones, and emits a byte from the top
        // eight pending bits whenever eight or more are pending.
        buffer <<= this.shift;
        buffer |= (this.charMap[c] & this.mask);
        bitsLeft += this.shift;
        if (bitsLeft >= 8)
        {
          result[index++] = (byte)(buffer >> (bitsLeft - 8));
          bitsLeft -= 8;
        }
      }
      return result;
    }

    private string EncodeInternal(byte[] value, bool addPadding = true)
    {
      if (value.Length == 0)
      {
        return string.Empty;
      }
      if (value.Length >= 268435456)
      {
        throw new ArgumentException();
      }
      StringBuilder stringBuilder =
          new StringBuilder((value.Length * 8 + this.shift - 1) / this.shift);
      int buffer = value[0];
      int next = 1;
      // Worked through one byte with shift 5: the top 5 bits become the first character, leaving
      // 3. With no more input, those 3 are shifted left by 2 to make a second 5-bit character, and
      // the loop ends.
      for (int bitsLeft = 8; bitsLeft > 0 || next < value.Length;)
      {
        if (bitsLeft < this.shift)
        {
          if (next < value.Length)
          {
            buffer <<= 8;
            buffer |= (value[next++] & 0xFF);
            bitsLeft += 8;
          }
          else
          {
            int pad = this.shift - bitsLeft;
            buffer <<= pad;
            bitsLeft += pad;
          }
        }
        int index = this.mask & (buffer >> (bitsLeft - this.shift));
        bitsLeft -= this.shift;
        stringBuilder.Append(this.digits[index]);
      }

      if (addPadding)
      {
        // Pads to a multiple of eight characters: the one-byte example gives 8 - 2 = 6 '=' signs,
        // and a length already divisible by eight gets none.
        int paddingAmount = 8 - stringBuilder.Length % 8;
        if (paddingAmount > 0)
        {
          stringBuilder.Append(new string('=', paddingAmount == 8 ? 0 : paddingAmount));
        }
      }

      return stringBuilder.ToString();
    }

    /// <summary>
    /// Counts the zero bits below the lowest set bit, so 32 gives 5; an input of zero returns 32.
    /// </summary>
    private static int NumberOfTrailingZeros(int n)
    {
      int bit = 1;
      for (int count = 0; count < 32; count++, bit <<= 1)
      {
        if ((n & bit) != 0)
        {
          return count;
        }
      }
      return 32;
    }
  }

  public class DecodingException : Exception
  {
    public DecodingException(string message) : base(message)
    {
    }
  }
}
