/*
 * Fixed product names and heartbeat interval, plus a version string read from assembly metadata
 * with fallbacks down to "0.0.0".
 */
using System.Reflection;

namespace ElraVel.Core
{
    public static class AppConstants
    {
        public const string BrandName = "Mellavo";
        public const string AppName = "ElraVel";
        /// <summary>
        /// Both titles are literals, not built from BrandName and AppName, so a rename must edit
        /// them too.
        /// </summary>
        public const string AppTitle = "Mellavo ElraVel";
        public const string MainFormTitle = "Mellavo ElraVel - Enterprise Remote Control";

        /// <summary>Build version with any SemVer metadata (the "+sha" in 1.1.6+abc1234) stripped.</summary>
        public static readonly string AppVersion =
            (Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
             .Split('+')[0])
            ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";

        public const int HeartbeatIntervalMs = 30000;
    }
}
