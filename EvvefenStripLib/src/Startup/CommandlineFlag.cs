/*
 * Flag names for the command line, covering theme, debug mode, skipping login, including the local
 * channel, the Codebook Cloud URL, minimum log level and culture.
 */
namespace Evvefen.StripLib.Startup
{
    public static class CommandlineFlag
    {
        public const string Theme = "theme";
        public const string Debug = "debug";
        public const string NoLogin = "no-login";
        public const string IncludeLocalChannel = "include-local-channel";
        public const string CodebookCloudUrl = "codebook-cloud-url";
        public const string MinLogLevel = "min-log-level";
        public const string Culture = "culture";
    }
}
