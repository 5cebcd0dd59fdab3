using System;
using System.ComponentModel;
using System.Reflection;

namespace Evvefen.StripLib.Core.Extensions
{
    public static class EnumExtensions
    {
        /// <summary>
        /// The member's [LocalizedDescription] (or [Description]) text in the current UI culture;
        /// the member name when it has none, and the number for a value that is not a member.
        /// </summary>
        public static string ToLocalizedString(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
        }
    }
}
