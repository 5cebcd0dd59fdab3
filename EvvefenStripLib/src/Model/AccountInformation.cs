/*
 * Holds one sync account's type, name and icon data for display, and turns an assigned SyncResult
 * into ready-to-bind visuals: a glyph geometry, a brush and error fields. Within this class the
 * SyncResult setter is the only place those derived properties are set, so they stay in step with
 * the result only when results are assigned through it.
 */
using System.Windows.Media;
using Evvefen.StripLib.Core.Extensions;
using Evvefen.StripLib.Sync;

namespace Evvefen.StripLib.Model
{
    public class AccountInformation
    {
        /// <summary>
        /// Both brushes are created once per instance and reused for every result; the setter
        /// freezes whichever one it picks.
        /// </summary>
        private readonly SolidColorBrush CodebookBlue = new SolidColorBrush((Color) ColorConverter.ConvertFromString("#146A94"));
        private readonly SolidColorBrush ErrorRed = new SolidColorBrush((Color) ColorConverter.ConvertFromString("#800517"));
        private SyncResult syncResult;

        public SyncServiceType AccountType { get; set; }
        public string AccountName { get; set; }
        public string IconPathData { get; set; }
        public string AccountDisplay => string.Format(AccountType.ToLocalizedString() + ": " + AccountName);

        public SyncResult SyncResult
        {
            get { return syncResult; }
            set
            {
                syncResult = value;
                SyncResultGlyph = value.SyncResultType == SyncResultType.Success ? Geometry.Parse("M12,2A10,10 0 0,1 22,12A10,10 0 0,1 12,22A10,10 0 0,1 2,12A10,10 0 0,1 12,2M11,16.5L18,9.5L16.59,8.09L11,13.67L7.91,10.59L6.5,12L11,16.5Z") : Geometry.Parse("M11,15H13V17H11V15M11,7H13V13H11V7M12,2C6.47,2 2,6.5 2,12A10,10 0 0,0 12,22A10,10 0 0,0 22,12A10,10 0 0,0 12,2M12,20A8,8 0 0,1 4,12A8,8 0 0,1 12,4A8,8 0 0,1 20,12A8,8 0 0,1 12,20Z");
                SyncResultGlyphColor = value.SyncResultType == SyncResultType.Success ? CodebookBlue : ErrorRed;
                // Freezing makes the brush read-only, so WPF can share it across threads; freezing
                // an already frozen brush is harmless, so repeated assignments are fine.
                SyncResultGlyphColor.Freeze();
                // Only Error results read ErrorMessage.Value; a non-error result never touches
                // SyncResultErrorMessage.
                SyncResultHasError = value.SyncResultType == SyncResultType.Error;
                if (SyncResultHasError)
                {
                    SyncResultErrorMessage = value.ErrorMessage.Value;
                }
            }
        }

        public Geometry SyncResultGlyph { get; set; }
        public Brush SyncResultGlyphColor { get; set; }
        public bool SyncResultHasError { get; set; }
        public string SyncResultErrorMessage { get; set; }
    }
}
