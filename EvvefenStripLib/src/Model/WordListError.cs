/*
 * Lists word-list processing errors, each tagged with a localized description taken from the
 * Resources entry of the same name.
 */
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Properties;

namespace Evvefen.StripLib.Model
{
    public enum WordListError
    {
        /// <summary>
        /// Because nameof is checked at compile time, a missing resource entry breaks the build
        /// instead of failing at lookup.
        /// </summary>
        [LocalizedDescription(nameof(Resources.InvalidSourceMaterial), typeof(Resources))]
        InvalidSourceMaterial,

        [LocalizedDescription(nameof(Resources.NullByteArray), typeof(Resources))]
        NullByteArray,

        [LocalizedDescription(nameof(Resources.InvalidByteArrayLength), typeof(Resources))]
        InvalidByteArrayLength,

        [LocalizedDescription(nameof(Resources.InvalidGroup), typeof(Resources))]
        InvalidGroup,
    }
}
