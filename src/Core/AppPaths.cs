using System;
using System.IO;

namespace AspisGuard.Core {
    /// <summary>
    /// Where AspisGuard keeps its data: a folder under the user's local application data. Folders
    /// are created when first asked for.
    /// </summary>
    public static class AppPaths {
        public static string Root { get { return Ensure(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppInfo.Name)); } }
        public static string SettingsFile { get { return Path.Combine(Root, "settings.json"); } }
        public static string ExternalDefinitions { get { return Path.Combine(Root, "definitions.json"); } }
        public static string Quarantine { get { return Ensure(Path.Combine(Root, "Quarantine")); } }
        public static string Logs { get { return Ensure(Path.Combine(Root, "Logs")); } }

        private static string Ensure(string folder) {
            try { Directory.CreateDirectory(folder); } catch { }
            return folder;
        }
    }
}
