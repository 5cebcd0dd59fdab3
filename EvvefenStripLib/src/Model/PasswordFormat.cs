/*
 * Pairs a display name with a PasswordFormatType; the constructor sets both, and both stay
 * publicly settable.
 */
using System;

namespace Evvefen.StripLib.Model
{
    public class PasswordFormat
    {
        public PasswordFormat(string name, PasswordFormatType type)
        {
            Name = name;
            Type = type;
        }

        public string Name { get; set; }
        public PasswordFormatType Type { get; set; }
    }
}
