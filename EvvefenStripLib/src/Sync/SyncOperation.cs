/*
 * Kinds of sync operation, each with localized text from the Resources entry named after it.
 */
using Evvefen.StripLib.Core;
using Evvefen.StripLib.Properties;

namespace Evvefen.StripLib.Sync
{
    public enum SyncOperation
    {
        /// <summary>
        /// Numbering starts at 1, so default(SyncOperation) is 0 and matches no member.
        /// </summary>
        [LocalizedDescription(nameof(Resources.Sync), typeof(Resources))]
        Sync = 1,
        [LocalizedDescription(nameof(Resources.Overwrite), typeof(Resources))]
        Overwrite = 2,
        [LocalizedDescription(nameof(Resources.Restore), typeof(Resources))]
        Restore = 3,
        [LocalizedDescription(nameof(Resources.Merge), typeof(Resources))]
        Merge = 4
    }
}
