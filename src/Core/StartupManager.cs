/*
 * Lists, disables, enables and checks the programs that start at sign-in. GetEntries reads the two
 * Run keys and the two Startup folders as enabled items, then adds disabled items from a JSON
 * backup index whose ids no longer appear live. Disable records an item in that index before
 * removing its registry value, or moves its shortcut file into a backup folder. Enable reverses
 * this and drops the record. Every change to the backup index is made under one lock.
 * RunStartupGuard passes each enabled item's command to FileScanner and raises any findings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace AspisGuard.Core {
    /// <summary>A disabled startup item, as kept in startup-backup.json until it is enabled again.</summary>
    internal class StartupBackup {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Command { get; set; }
        public string Location { get; set; }
        /// <summary>
        /// "Registry" or "Folder"; it decides whether Enable rewrites a registry value or moves a
        /// file back.
        /// </summary>
        public string Source { get; set; }
        public string Hive { get; set; }
        public string KeyPath { get; set; }
        public string ValueName { get; set; }
        /// <summary>
        /// The RegistryValueKind name as text, so Enable can restore an ExpandString value as
        /// ExpandString.
        /// </summary>
        public string ValueKind { get; set; }
        public string FolderPath { get; set; }
        /// <summary>
        /// The moved file's path in the backup folder; it is used only for folder items.
        /// </summary>
        public string BackupFile { get; set; }
    }

    /// <summary>
    /// The programs that run at sign-in: the HKCU and HKLM Run keys and the user and common Startup
    /// folders. Disabling keeps a backup under AppPaths.Root, so an item can be put back as it was.
    /// </summary>
    public static class StartupManager {
        /// <summary>
        /// The Run key path, used under both HKCU and HKLM; together with the hive and the value
        /// name it forms a registry item's id.
        /// </summary>
        internal const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string RegistrySource = "Registry";
        private const string FolderSource = "Folder";
        /// <summary>
        /// Serialises reads and writes of the backup index and the changes made alongside them.
        /// </summary>
        private static readonly object Gate = new object();

        private static string BackupIndex { get { return Path.Combine(AppPaths.Root, "startup-backup.json"); } }
        private static string BackupFolder { get { return Path.Combine(AppPaths.Root, "StartupBackup"); } }

        /// <summary>Every startup item, enabled ones first, then those disabled and backed up.</summary>
        public static List<StartupEntry> GetEntries() {
            List<StartupEntry> entries = new List<StartupEntry>();
            AddRegistry(entries, "HKCU");
            AddRegistry(entries, "HKLM");
            AddFolder(entries, Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Startup folder");
            AddFolder(entries, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "Common Startup folder");
            List<StartupBackup> backups;
            lock (Gate) backups = LoadBackups();
            foreach (StartupBackup backup in backups) {
                // An item added again after it was disabled is listed once, as the live one.
                if (entries.Exists(e => e.Id == backup.Id)) continue;
                StartupEntry entry = new StartupEntry {
                    Id = backup.Id, Name = backup.Name ?? string.Empty, Command = backup.Command ?? string.Empty,
                    Location = backup.Location ?? string.Empty, Source = backup.Source ?? string.Empty, Enabled = false,
                    Hive = backup.Hive ?? string.Empty, KeyPath = backup.KeyPath ?? string.Empty,
                    ValueName = backup.ValueName ?? string.Empty, FolderPath = backup.FolderPath ?? string.Empty
                };
                // A disabled folder item now sits in the backup folder.
                SetFile(entry, entry.Source == FolderSource ? backup.BackupFile : ProgramPath(entry.Command));
                entries.Add(entry);
            }
            return entries;
        }

        /// <summary>Backs the item up under AppPaths.Root, then removes it from its Run key or Startup folder.</summary>
        public static bool Disable(StartupEntry entry, out string error) {
            error = string.Empty;
            if (entry == null) { error = "No startup item was given."; return false; }
            // Only enabled items can be disabled, which stops a second backup from overwriting the
            // first.
            if (!entry.Enabled) { error = entry.Name + " is already disabled."; return false; }
            StartupBackup backup = new StartupBackup {
                Id = entry.Id, Name = entry.Name, Command = entry.Command, Location = entry.Location, Source = entry.Source,
                Hive = entry.Hive, KeyPath = entry.KeyPath, ValueName = entry.ValueName, FolderPath = entry.FolderPath
            };
            lock (Gate) {
                List<StartupBackup> backups = LoadBackups();
                // Replaces any older backup with the same id, so the index holds at most one
                // record per item.
                backups.RemoveAll(b => b.Id == entry.Id);
                backups.Add(backup);
                try {
                    if (entry.Source == RegistrySource) {
                        using (RegistryKey key = OpenHive(entry.Hive).OpenSubKey(entry.KeyPath, true)) {
                            // Returns before SaveBackups, so the in-memory change to the list is
                            // never written.
                            if (key == null || key.GetValue(entry.ValueName) == null) { error = entry.Name + " is no longer in " + entry.Location + "."; return false; }
                            // The raw value and its kind are kept, so %VARIABLES% come back unexpanded.
                            backup.Command = Convert.ToString(key.GetValue(entry.ValueName, string.Empty, RegistryValueOptions.DoNotExpandEnvironmentNames));
                            backup.ValueKind = key.GetValueKind(entry.ValueName).ToString();
                            // The backup is written before the value goes, so a failure loses nothing.
                            SaveBackups(backups);
                            // If the value cannot be deleted, the backup added for it is withdrawn
                            // and saved again before the error goes on to the outer handler.
                            try { key.DeleteValue(entry.ValueName); } catch { backups.Remove(backup); SaveBackups(backups); throw; }
                        }
                    } else {
                        if (!File.Exists(entry.Command)) { error = "The file no longer exists: " + entry.Command; return false; }
                        Directory.CreateDirectory(BackupFolder);
                        // Eight hex characters of a new GUID are put in front of the file name, so
                        // two disabled items with the same name do not collide in the backup
                        // folder.
                        backup.BackupFile = Path.Combine(BackupFolder, Guid.NewGuid().ToString("N").Substring(0, 8) + "-" + Path.GetFileName(entry.Command));
                        File.Move(entry.Command, backup.BackupFile);
                        // If the index cannot be saved, the file is moved back, so it is never
                        // left in the backup folder unrecorded.
                        try { SaveBackups(backups); } catch { File.Move(backup.BackupFile, entry.Command); throw; }
                    }
                } catch (Exception ex) {
                    Log.Error("Could not disable startup item " + entry.Id, ex);
                    error = Describe(entry.Location, "disabled", ex);
                    return false;
                }
            }
            entry.Enabled = false;
            Log.Info("Disabled startup item " + entry.Id);
            return true;
        }

        /// <summary>Puts a disabled item back as it was and drops its backup.</summary>
        public static bool Enable(StartupEntry entry, out string error) {
            error = string.Empty;
            if (entry == null) { error = "No startup item was given."; return false; }
            lock (Gate) {
                List<StartupBackup> backups = LoadBackups();
                StartupBackup backup = backups.Find(b => b.Id == entry.Id);
                if (backup == null) { error = "No backup was found for " + entry.Name + "."; return false; }
                try {
                    if (backup.Source == RegistrySource) {
                        RegistryValueKind kind;
                        // A missing or unknown kind in older or edited backups falls back to a
                        // plain string value.
                        if (!Enum.TryParse(backup.ValueKind, out kind)) kind = RegistryValueKind.String;
                        // CreateSubKey opens the key, or creates it if it was removed in the
                        // meantime; SetValue overwrites any value of the same name.
                        using (RegistryKey key = OpenHive(backup.Hive).CreateSubKey(backup.KeyPath)) key.SetValue(backup.ValueName, backup.Command ?? string.Empty, kind);
                    } else {
                        // For folder items, Command is the original file path. An existing file
                        // there is not overwritten, and the backup is kept.
                        if (File.Exists(backup.Command)) { error = "A file named " + Path.GetFileName(backup.Command) + " is already in the " + backup.Location + "."; return false; }
                        if (!File.Exists(backup.BackupFile)) { error = "The backed-up file is missing: " + backup.BackupFile; return false; }
                        Directory.CreateDirectory(backup.FolderPath);
                        File.Move(backup.BackupFile, backup.Command);
                    }
                    // The backup is dropped only after the item is back in place.
                    backups.Remove(backup);
                    SaveBackups(backups);
                } catch (Exception ex) {
                    Log.Error("Could not enable startup item " + entry.Id, ex);
                    // Reports the location from the backup, since the caller's entry may carry
                    // only the id.
                    error = Describe(backup.Location, "enabled", ex);
                    return false;
                }
            }
            entry.Enabled = true;
            Log.Info("Enabled startup item " + entry.Id);
            return true;
        }

        /// <summary>
        /// Startup Guard: scores every enabled item's command, raises each finding through EventHub
        /// and returns them.
        /// </summary>
        public static List<ThreatInfo> RunStartupGuard() {
            List<ThreatInfo> findings = new List<ThreatInfo>();
            // Options are read once for the whole pass, not once per item.
            ScanOptions options = ScanOptions.FromSettings();
            foreach (StartupEntry entry in GetEntries()) {
                // Disabled items are skipped because they do not run at sign-in.
                if (!entry.Enabled) continue;
                ThreatInfo threat = FileScanner.AnalyzeStartupCommand(entry.Name, entry.Command, options);
                // A null result means FileScanner found nothing worth reporting for this command.
                if (threat == null) continue;
                findings.Add(threat);
                Log.Threat("Startup Guard: " + threat.Name + " in " + entry.Location + " " + entry.Name + ": " + threat.Reasons);
                EventHub.RaiseThreatDetected(threat);
            }
            return findings;
        }

        private static void AddRegistry(List<StartupEntry> entries, string hive) {
            try {
                // Opened read-only; a hive without a Run key adds nothing.
                using (RegistryKey key = OpenHive(hive).OpenSubKey(RunKey)) {
                    if (key == null) return;
                    foreach (string name in key.GetValueNames()) {
                        RegistryValueKind kind = key.GetValueKind(name);
                        // Only string and expandable-string values are taken; values of other
                        // kinds are not startup commands this code can parse.
                        if (kind != RegistryValueKind.String && kind != RegistryValueKind.ExpandString) continue;
                        // The raw text is kept with %VARIABLES% unexpanded; ProgramPath expands
                        // them only to find the program.
                        string command = Convert.ToString(key.GetValue(name, string.Empty, RegistryValueOptions.DoNotExpandEnvironmentNames));
                        StartupEntry entry = new StartupEntry {
                            Id = hive + "\\" + RunKey + "\\" + name, Name = name, Command = command, Location = hive + " Run",
                            Source = RegistrySource, Enabled = true, Hive = hive, KeyPath = RunKey, ValueName = name
                        };
                        SetFile(entry, ProgramPath(command));
                        entries.Add(entry);
                    }
                }
            } catch (Exception ex) { Log.Error("Could not read " + hive + " Run", ex); }
        }

        private static void AddFolder(List<StartupEntry> entries, string folder, string location) {
            // Mono has no Startup folders and returns an empty string for them.
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
            try {
                foreach (string file in Directory.GetFiles(folder)) {
                    // desktop.ini holds folder display settings, not a startup program, so it is
                    // not listed.
                    if (string.Equals(Path.GetFileName(file), "desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                    StartupEntry entry = new StartupEntry {
                        Id = file, Name = Path.GetFileNameWithoutExtension(file), Command = file, Location = location,
                        Source = FolderSource, Enabled = true, FolderPath = folder
                    };
                    SetFile(entry, file);
                    entries.Add(entry);
                }
            } catch (Exception ex) { Log.Error("Could not read the " + location, ex); }
        }

        /// <summary>Fills FilePath, FileExists and Publisher. A bare name is looked for in the system folder.</summary>
        private static void SetFile(StartupEntry entry, string path) {
            path = path ?? string.Empty;
            // Only a bare name that is not found as given, and has no slash or backslash, is
            // looked for in the system directory. Example: "notepad.exe" becomes the system
            // directory's notepad.exe if that file exists.
            if (path.Length > 0 && !File.Exists(path) && path.IndexOfAny(new[] { '\\', '/' }) < 0) {
                string inSystem = Path.Combine(Environment.SystemDirectory, path);
                if (File.Exists(inSystem)) path = inSystem;
            }
            entry.FilePath = path;
            entry.FileExists = path.Length > 0 && File.Exists(path);
            // Stays "Unknown" when the file is missing or its version info has no non-blank
            // company name.
            entry.Publisher = "Unknown";
            if (!entry.FileExists) return;
            try {
                string company = FileVersionInfo.GetVersionInfo(path).CompanyName;
                if (!string.IsNullOrEmpty(company) && company.Trim().Length > 0) entry.Publisher = company.Trim();
            } catch { }
        }

        /// <summary>
        /// The program a command starts: the quoted part, or else up to ".exe" when the first word is
        /// a path or the ".exe" comes before any space, or else up to the first space.
        /// </summary>
        internal static string ProgramPath(string command) {
            // Environment variables are expanded first, so %ProgramFiles% paths resolve before
            // splitting.
            string text = Environment.ExpandEnvironmentVariables(command ?? string.Empty).Trim();
            if (text.StartsWith("\"")) {
                int close = text.IndexOf('"', 1);
                // A missing closing quote takes everything after the opening quote.
                return close > 0 ? text.Substring(1, close - 1) : text.Substring(1);
            }
            int space = text.IndexOf(' ');
            int exe = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            // Example: C:\Program Files\App\app.exe --min. The first space follows "C:\Program",
            // which holds a backslash, so the result runs to ".exe" and keeps the space in the
            // path. For notepad.exe C:\x.txt, ".exe" comes before the space, giving "notepad.exe".
            if (exe >= 0 && (space < 0 || exe < space || text.Substring(0, space).IndexOf('\\') >= 0)) return text.Substring(0, exe + 4);
            // With no ".exe" the first word is taken; "rundll32 shell32.dll,Foo" gives "rundll32".
            return space < 0 ? text : text.Substring(0, space);
        }

        /// <summary>
        /// Any hive name other than "HKLM" opens HKCU, including an empty name read from an old
        /// backup.
        /// </summary>
        private static RegistryKey OpenHive(string hive) { return hive == "HKLM" ? Registry.LocalMachine : Registry.CurrentUser; }

        private static string Describe(string location, string action, Exception ex) {
            // Access errors usually mean an HKLM key or the Common Startup folder, which need
            // elevation, so they get a plain explanation instead of the exception text.
            if (ex is UnauthorizedAccessException || ex is SecurityException)
                return "The item could not be " + action + ": changing the " + location + " needs administrator rights.";
            return "The item could not be " + action + ": " + ex.Message;
        }

        /// <summary>
        /// A missing or unreadable backup index reads as empty; items disabled before then can no
        /// longer be enabled from here.
        /// </summary>
        private static List<StartupBackup> LoadBackups() { return JsonUtil.LoadOrNew<List<StartupBackup>>(BackupIndex, "Failed to read the startup backup"); }

        /// <summary>
        /// Saved atomically, so a failed save leaves the previous backup index whole.
        /// </summary>
        private static void SaveBackups(List<StartupBackup> backups) { JsonUtil.SaveAtomic(BackupIndex, backups); }
    }
}
