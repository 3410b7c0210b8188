using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace AspisGuard.Core {
    /// <summary>
    /// "Start with Windows": AspisGuard's own value in the HKCU Run key, holding the quoted path of
    /// the running program.
    /// </summary>
    public static class StartupRegistrar {
        public static bool IsEnabled() {
            try {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(StartupManager.RunKey)) return key != null && key.GetValue(AppInfo.Name) != null;
            } catch (Exception ex) {
                Log.Error("Could not read the Run key", ex);
                return false;
            }
        }

        /// <summary>Adds or removes the value; false when the registry cannot be written.</summary>
        public static bool SetEnabled(bool enabled) {
            try {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(StartupManager.RunKey)) {
                    if (enabled) key.SetValue(AppInfo.Name, "\"" + ExePath() + "\"");
                    else key.DeleteValue(AppInfo.Name, false);
                }
                Log.Info(enabled ? "Start with Windows turned on" : "Start with Windows turned off");
                return true;
            } catch (Exception ex) {
                Log.Error("Could not update the Run key", ex);
                return false;
            }
        }

        /// <summary>
        /// The entry assembly's file; without one (as under some test runners) AspisGuard.exe beside
        /// the loaded assemblies.
        /// </summary>
        private static string ExePath() {
            Assembly entry = Assembly.GetEntryAssembly();
            if (entry != null && !string.IsNullOrEmpty(entry.Location)) return entry.Location;
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppInfo.Name + ".exe");
        }
    }
}
