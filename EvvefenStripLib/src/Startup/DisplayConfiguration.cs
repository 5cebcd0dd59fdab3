/*
 * Carries one flag telling whether the welcome message should be shown.
 */
namespace Evvefen.StripLib.Startup
{
    public class DisplayConfiguration
    {
        public bool ShouldDisplayWelcomeMessage { get; set; }
    }
}
