namespace Evvefen.StripLib.Core
{
    /// <summary>
    /// An installed feature as listed in the About window: its text and its icon as path data.
    /// </summary>
    public class InstallFeature
    {
        public string Description { get; set; }

        public string IconPathData { get; set; }
    }
}
