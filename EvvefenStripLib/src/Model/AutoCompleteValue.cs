/*
 * Pairs a display text with a value for autocomplete lists and supplies the filter that decides
 * whether an item matches typed text.
 */
using System;

namespace Evvefen.StripLib.Model
{
    public class AutoCompleteValue
    {
        public string Display { get; set; }
        public string Value { get; set; }

        /// <summary>
        /// The item must be an AutoCompleteValue. The match is a case-insensitive substring test on
        /// Display, so "ma" matches "Email", and a null or empty search matches nothing.
        /// </summary>
        public static bool IsAutoCompleteSuggestion(string search, object item)
        {
            var value = (AutoCompleteValue) item;
            return !string.IsNullOrEmpty(search) && value.Display.ToLower().Contains(search.ToLower());
        }

        public override string ToString()
        {
            return Display;
        }
    }
}
