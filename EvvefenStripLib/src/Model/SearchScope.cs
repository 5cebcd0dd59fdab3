/*
 * Bit flags choosing which kinds of data a search covers.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Evvefen.StripLib.Model
{
    [Flags]
    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public enum SearchScope
    {
        None = 0,
        Entries = 2,
        Fields = 4,
        Labels = 8,
        Attachments = 16,
        /// <summary>
        /// Combines to 2 | 4 | 16 = 22, leaving Labels out.
        /// </summary>
        Default = Entries | Fields | Attachments
    }
}
