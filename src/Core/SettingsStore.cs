/*
 * Keeps one shared Settings instance, loaded from the settings file on first access and written
 * back after normalising. When the file is missing or cannot be read, loading falls back to
 * defaults and moves an unreadable file aside with a .bad suffix. The normalised result is then
 * written back. Current, Save and Reload all take the same lock.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AspisGuard.Core {
    public class Settings {
        public bool RealTimeEnabled { get; set; }
        public bool AutoQuarantine { get; set; }
        public bool ScanArchives { get; set; }
        public bool ScheduledScanEnabled { get; set; }
        public int ScheduledScanHour { get; set; }
        public string Sensitivity { get; set; }
        public bool StartWithWindows { get; set; }
        public bool MinimizeToTray { get; set; }
        public bool Notifications { get; set; }
        public string UpdateUrl { get; set; }
        public string LastUpdate { get; set; }
        public string LastScheduledScan { get; set; }
        public List<string> Exclusions { get; set; }
        public List<string> CleanSelectedIds { get; set; }
        public bool CleanSelectionInitialized { get; set; }
        public Settings() {
            // By default real-time protection, auto-quarantine, archive scanning and a scheduled
            // scan at hour 3 are on, and sensitivity is Balanced.
            RealTimeEnabled = true; AutoQuarantine = true; ScanArchives = true; ScheduledScanEnabled = true;
            ScheduledScanHour = 3; Sensitivity = "Balanced"; StartWithWindows = false; MinimizeToTray = true;
            Notifications = true; UpdateUrl = string.Empty; LastUpdate = string.Empty; LastScheduledScan = string.Empty;
            Exclusions = new List<string>(); CleanSelectedIds = new List<string>(); CleanSelectionInitialized = false;
        }
    }

    public static class SettingsStore {
        private static readonly object Gate = new object();
        private static Settings current;

        public static Settings Current {
            // Callers get the shared object itself, so changes they make to it are what Save later
            // writes.
            get { lock (Gate) { if (current == null) current = LoadInternal(); return current; } }
        }

        public static void Save() {
            lock (Gate) {
                if (current == null) return;
                Normalize(current);
                try { JsonUtil.SaveAtomic(AppPaths.SettingsFile, current); }
                catch (Exception ex) { Log.Error("Failed to save settings", ex); }
            }
        }

        public static void Reload() { lock (Gate) { current = LoadInternal(); } }

        private static Settings LoadInternal() {
            Settings loaded = null;
            try {
                if (File.Exists(AppPaths.SettingsFile)) loaded = JsonUtil.Deserialize<Settings>(File.ReadAllText(AppPaths.SettingsFile));
            } catch (Exception ex) {
                Log.Error("Failed to load settings", ex);
                // The unreadable file is renamed to .bad, replacing any older one, so the defaults
                // written next do not overwrite it. Failures in this step are ignored.
                try { string bad = AppPaths.SettingsFile + ".bad"; if (File.Exists(bad)) File.Delete(bad); File.Move(AppPaths.SettingsFile, bad); } catch { }
            }
            if (loaded == null) loaded = new Settings();
            Normalize(loaded);
            try { JsonUtil.SaveAtomic(AppPaths.SettingsFile, loaded); } catch { }
            return loaded;
        }

        /// <summary>
        /// Replaces null strings and lists with empty ones and resets any Sensitivity other than
        /// Low, Balanced or High to Balanced. It also clamps the hour to 0 through 23, so 25
        /// becomes 23 and -1 becomes 0.
        /// </summary>
        private static void Normalize(Settings settings) {
            if (settings.Exclusions == null) settings.Exclusions = new List<string>();
            if (settings.CleanSelectedIds == null) settings.CleanSelectedIds = new List<string>();
            if (settings.UpdateUrl == null) settings.UpdateUrl = string.Empty;
            if (settings.LastUpdate == null) settings.LastUpdate = string.Empty;
            if (settings.LastScheduledScan == null) settings.LastScheduledScan = string.Empty;
            if (string.IsNullOrEmpty(settings.Sensitivity)) settings.Sensitivity = "Balanced";
            if (settings.Sensitivity != "Low" && settings.Sensitivity != "Balanced" && settings.Sensitivity != "High") settings.Sensitivity = "Balanced";
            if (settings.ScheduledScanHour < 0) settings.ScheduledScanHour = 0;
            if (settings.ScheduledScanHour > 23) settings.ScheduledScanHour = 23;
        }
    }
}
