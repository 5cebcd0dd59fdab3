using System.Linq;
using System.Reflection;

namespace Evvefen.Strip
{
    /// <summary>
    /// Facts fixed when the application was built.
    /// </summary>
    public static class BuildConfig
    {
        /// <summary>
        /// The commit the build came from. The SDK appends it to the informational version as
        /// "+sha" when building from a git checkout; empty when it was built elsewhere.
        /// </summary>
        public static string GitCommit { get; } =
            typeof(BuildConfig).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                .Split('+').Skip(1).FirstOrDefault() ?? string.Empty;
    }
}
