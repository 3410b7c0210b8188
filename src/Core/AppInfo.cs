using System;

namespace AspisGuard.Core
{
    // AppInfo holds basic metadata about the application.
    public static class AppInfo
    {
        /// <summary>
        /// These are const, so their values are compiled into any assembly that uses them. Those
        /// assemblies must be rebuilt after a change.
        /// </summary>
        public const string Name = "AspisGuard";
        public const string Version = "1.0.0";
        public const string Tagline = "Security & PC Care";
    }
}
