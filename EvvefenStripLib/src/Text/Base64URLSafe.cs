/*
 * Base64 with "-" and "_" in place of "+" and "/" and no '=' padding. Decode maps the characters
 * back and restores the padding from the length remainder: two '=' signs for a remainder of 2, one
 * for 3.
 */
using System;

namespace Evvefen.StripLib.Text
{
  public class Base64URLSafe
  {
    readonly char[] padding = { '=' };

    public string Encode(byte[] value)
    {
      return Convert.ToBase64String(value).TrimEnd(padding).Replace('+', '-').Replace('/', '_');
    }

    public byte[] Decode(string value)
    {
      string convertible = value.Replace('_', '/').Replace('-', '+');
      switch (value.Length % 4)
      {
      case 2:
        convertible += "==";
        break;
      case 3:
        convertible += "=";
        break;
      default:
        break;
      }
      return Convert.FromBase64String(convertible);
    }
  }
}
