/*
 * Runs on-demand scans. It builds a target list for the scan kind, walks files and folders
 * depth-first with an explicit stack, scans each file, and collects threats, counts and errors
 * into a summary. ExclusionMatcher turns user exclusions into folder prefixes and wildcard
 * patterns, and the walk checks it before each target and directory entry. Progress is sent as
 * fresh ScanProgress copies: throttled during the walk and sent unconditionally at the start and
 * the end. Cancellation stops the walk, but a summary is still recorded, logged, raised as an
 * event and returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace AspisGuard.Core {
    /// <summary>
    /// The engine keeps one mutable instance and reports copies of it, so an object a receiver
    /// already holds does not change later.
    /// </summary>
    public class ScanProgress {
        public long FilesScanned { get; set; }
        public int ThreatsFound { get; set; }
        public long BytesScanned { get; set; }
        public string CurrentPath { get; set; }
        public string Phase { get; set; }
        public TimeSpan Elapsed { get; set; }
        public ScanProgress() { CurrentPath = string.Empty; Phase = string.Empty; }
    }

    /// <summary>
    /// CompletedUtc is set at construction and overwritten when the scan ends.
    /// </summary>
    public class ScanSummary {
        public ScanKind Kind { get; set; }
        public List<ThreatInfo> Threats { get; set; }
        public List<string> Targets { get; set; }
        public long FilesScanned { get; set; }
        public long BytesScanned { get; set; }
        public int Errors { get; set; }
        public bool Cancelled { get; set; }
        public TimeSpan Duration { get; set; }
        public DateTime CompletedUtc { get; set; }
        public ScanSummary() { Threats = new List<ThreatInfo>(); Targets = new List<string>(); CompletedUtc = DateTime.UtcNow; }
    }

    /// <summary>
    /// Plain exclusion entries become folder prefixes. Entries containing * or ? become anchored
    /// regexes that match either the whole path or a folder above it.
    /// </summary>
    internal class ExclusionMatcher {
        private readonly List<string> prefixes = new List<string>();
        private readonly List<Regex> patterns = new List<Regex>();
        public ExclusionMatcher(IEnumerable<string> exclusions) {
            if (exclusions == null) return;
            foreach (string item in exclusions) {
                if (string.IsNullOrEmpty(item)) continue;
                // Surrounding spaces and quotes are removed and variables such as %TEMP% are
                // expanded before the path is made absolute. Entries that cannot be made absolute
                // are dropped.
                string value = Environment.ExpandEnvironmentVariables(item.Trim().Trim('"'));
                if (value.Length == 0) continue;
                try { value = Path.GetFullPath(value); } catch { continue; }
                value = TrimEnd(value);
                if (value.IndexOf('*') >= 0 || value.IndexOf('?') >= 0) {
                    // Escaping turns * and ? into \* and \?, which are then turned back into
                    // wildcards. Because .* also crosses separators, C:\Logs\*.tmp matches both
                    // C:\Logs\a.tmp and C:\Logs\sub\b.tmp.
                    string escaped = Regex.Escape(value).Replace("\\*", ".*").Replace("\\?", ".");
                    try {
                        // The trailing group makes the match end at a separator or at the end of
                        // the path. So C:\Temp\a? matches C:\Temp\ab and C:\Temp\ab\x but not
                        // C:\Temp\abc. Patterns that fail to compile are dropped.
                        patterns.Add(new Regex("^(?:" + escaped + ")(?:" + Regex.Escape(Path.DirectorySeparatorChar.ToString()) + "|$)",
                            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant));
                    } catch { }
                } else prefixes.Add(value);
            }
        }
        public void AddPrefix(string path) {
            if (string.IsNullOrEmpty(path)) return;
            try { prefixes.Add(TrimEnd(Path.GetFullPath(path))); } catch { }
        }
        /// <summary>
        /// A prefix matches only when the path equals it or continues with a separator, so C:\Temp
        /// excludes C:\Temp\x.exe but not C:\Temp2\x.exe. A path that cannot be made absolute
        /// counts as not excluded.
        /// </summary>
        public bool IsExcluded(string path) {
            if (string.IsNullOrEmpty(path)) return false;
            string full; try { full = Path.GetFullPath(path); } catch { return false; }
            for (int i = 0; i < prefixes.Count; i++) {
                string prefix = prefixes[i];
                if (full.Equals(prefix, StringComparison.OrdinalIgnoreCase)) return true;
                if (full.StartsWith(prefix + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return true;
            }
            for (int i = 0; i < patterns.Count; i++) if (patterns[i].IsMatch(full)) return true;
            return false;
        }
        /// <summary>
        /// Trailing separators are removed, so prefix plus separator never doubles the separator. A
        /// drive root C:\ becomes C:, which still covers everything on that drive.
        /// </summary>
        private static string TrimEnd(string path) { return path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
    }

    public static class ScanEngine {
        /// <summary>
        /// Runs synchronously on the caller's thread. File targets are scanned at once, while
        /// folder targets go on the stack and are expanded afterwards. Failures reading attributes
        /// or listing a folder add to errors instead of stopping the walk. Cancellation is caught
        /// here so the summary is still completed.
        /// </summary>
        public static ScanSummary Run(ScanKind kind, IList<string> customPaths, ScanOptions options, IProgress<ScanProgress> progress, CancellationToken token) {
            if (options == null) options = ScanOptions.FromSettings();
            Stopwatch stopwatch = Stopwatch.StartNew();
            ScanSummary summary = new ScanSummary(); summary.Kind = kind;
            List<string> targets = BuildTargets(kind, customPaths); summary.Targets = targets;
            ExclusionMatcher exclusions = new ExclusionMatcher(SettingsStore.Current.Exclusions);
            exclusions.AddPrefix(AppPaths.Root);
            summary.FilesScanned = 0;
            ScanProgress state = new ScanProgress(); state.Phase = "Preparing";
            Report(progress, state, stopwatch, true);
            long bytes = 0L;
            int errors = 0;
            // MinValue makes the first file report immediately, because any interval since then
            // exceeds the 180 ms throttle.
            DateTime lastReport = DateTime.MinValue;
            Stack<string> directories = new Stack<string>();
            try {
                for (int i = 0; i < targets.Count; i++) {
                    token.ThrowIfCancellationRequested();
                    string target = targets[i];
                    if (string.IsNullOrEmpty(target) || exclusions.IsExcluded(target)) continue;
                    try {
                        FileAttributes attributes = File.GetAttributes(target);
                        if ((attributes & FileAttributes.Directory) == FileAttributes.Directory) directories.Push(target);
                        else ScanOneFile(target, options, token, summary, progress, state, stopwatch, exclusions, ref bytes, ref errors, ref lastReport);
                    } catch (OperationCanceledException) { throw; }
                    catch { errors++; }
                }
                while (directories.Count > 0) {
                    token.ThrowIfCancellationRequested();
                    string directory = directories.Pop();
                    string[] entries;
                    try { entries = Directory.GetFileSystemEntries(directory); }
                    catch { errors++; continue; }
                    for (int i = 0; i < entries.Length; i++) {
                        token.ThrowIfCancellationRequested();
                        string entry = entries[i];
                        if (exclusions.IsExcluded(entry)) continue;
                        FileAttributes attributes;
                        try { attributes = File.GetAttributes(entry); }
                        catch { errors++; continue; }
                        if ((attributes & FileAttributes.Directory) == FileAttributes.Directory) {
                            // Reparse points such as junctions and symbolic links are not entered,
                            // so the walk cannot loop through them. Files reachable only through
                            // them are not scanned.
                            if ((attributes & FileAttributes.ReparsePoint) != FileAttributes.ReparsePoint && !ShouldSkipSystemDirectory(entry, kind)) directories.Push(entry);
                        } else ScanOneFile(entry, options, token, summary, progress, state, stopwatch, exclusions, ref bytes, ref errors, ref lastReport);
                    }
                }
            } catch (OperationCanceledException) { summary.Cancelled = true; }
            // FilesScanned comes from the progress state, which counts each file passed to
            // ScanOneFile, including files whose scan failed.
            summary.FilesScanned = state.FilesScanned; summary.BytesScanned = bytes; summary.Errors = errors;
            summary.Duration = stopwatch.Elapsed; summary.CompletedUtc = DateTime.UtcNow;
            // A failure while recording statistics leaves the returned summary unaffected.
            try { StatsStore.RecordScan(kind.ToString(), summary.FilesScanned, summary.Threats.Count, (long)summary.Duration.TotalMilliseconds); } catch { }
            state.ThreatsFound = summary.Threats.Count;
            state.Phase = summary.Cancelled ? "Cancelled" : "Completed"; state.Elapsed = stopwatch.Elapsed;
            Report(progress, state, stopwatch, true);
            Log.Info("Scan completed: " + kind + ", files=" + summary.FilesScanned + ", threats=" + summary.Threats.Count + ", errors=" + summary.Errors + ", duration=" + summary.Duration.TotalSeconds.ToString("0.0") + "s, cancelled=" + summary.Cancelled);
            EventHub.RaiseScanCompleted(summary);
            return summary;
        }

        /// <summary>
        /// The file is counted before it is scanned. Its size is added even if the scan then fails,
        /// and a missing file adds 0 bytes. Cancellation is rethrown to end the walk, while any
        /// other failure only increases errors.
        /// </summary>
        private static void ScanOneFile(string path, ScanOptions options, CancellationToken token, ScanSummary summary, IProgress<ScanProgress> progress, ScanProgress state, Stopwatch stopwatch, ExclusionMatcher exclusions, ref long bytes, ref int errors, ref DateTime lastReport) {
            token.ThrowIfCancellationRequested();
            state.FilesScanned++;
            state.CurrentPath = path;
            state.Phase = "Scanning";
            state.Elapsed = stopwatch.Elapsed;
            try {
                FileInfo info = new FileInfo(path);
                long length = info.Exists ? info.Length : 0;
                bytes += length;
                state.BytesScanned = bytes;
                ThreatInfo threat = FileScanner.ScanFile(path, options, token);
                if (threat != null) {
                    summary.Threats.Add(threat);
                    state.ThreatsFound = summary.Threats.Count;
                    Log.Threat(threat.Severity + " " + threat.Name + " at " + threat.Path + " (" + threat.Reasons + ")");
                }
            } catch (OperationCanceledException) { throw; }
            catch { errors++; }
            DateTime now = DateTime.UtcNow;
            // With no threats so far, progress goes out at most once per 180 ms. For example,
            // files at 0, 100 and 200 ms report at 0 and 200. Once a threat has been found, every
            // file reports.
            if (summary.Threats.Count > 0 || (now - lastReport).TotalMilliseconds >= 180) {
                state.Elapsed = stopwatch.Elapsed;
                Report(progress, state, stopwatch, false);
                lastReport = now;
            }
        }

        /// <summary>
        /// Builds a new copy with a fresh Elapsed on each call, so receivers never share the
        /// mutable state object.
        /// </summary>
        private static void Report(IProgress<ScanProgress> progress, ScanProgress state, Stopwatch stopwatch, bool force) {
            if (progress == null) return;
            ScanProgress copy = new ScanProgress();
            copy.FilesScanned = state.FilesScanned;
            copy.ThreatsFound = state.ThreatsFound;
            copy.BytesScanned = state.BytesScanned;
            copy.CurrentPath = state.CurrentPath;
            copy.Phase = state.Phase;
            copy.Elapsed = stopwatch.Elapsed;
            progress.Report(copy);
        }

        /// <summary>
        /// Custom scans keep the given paths that exist now, and Full scans use the root of every
        /// fixed drive that is ready. Any other kind gets a fixed list of desktop, documents,
        /// downloads, startup and temp folders, which is then deduplicated.
        /// </summary>
        private static List<string> BuildTargets(ScanKind kind, IList<string> customPaths) {
            List<string> targets = new List<string>();
            if (kind == ScanKind.Custom) {
                if (customPaths != null) {
                    foreach (string path in customPaths) {
                        if (string.IsNullOrEmpty(path)) continue;
                        if (Directory.Exists(path) || File.Exists(path)) targets.Add(path);
                    }
                }
                return targets;
            }
            if (kind == ScanKind.Full) {
                try {
                    foreach (DriveInfo drive in DriveInfo.GetDrives()) {
                        try { if (drive.DriveType == DriveType.Fixed && drive.IsReady) targets.Add(drive.RootDirectory.FullName); }
                        catch { }
                    }
                } catch { }
                return targets;
            }
            AddIfExists(targets, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            AddIfExists(targets, Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            string userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(userProfile)) AddIfExists(targets, Path.Combine(userProfile, "Downloads"));
            AddIfExists(targets, Environment.GetFolderPath(Environment.SpecialFolder.Startup));
            AddIfExists(targets, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup));
            AddIfExists(targets, Path.GetTempPath());
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (!string.IsNullOrEmpty(windows)) AddIfExists(targets, Path.Combine(windows, "Temp"));
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            if (!string.IsNullOrEmpty(appData)) AddIfExists(targets, Path.Combine(appData, "Microsoft\\Windows\\Start Menu\\Programs\\Startup"));
            string commonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (!string.IsNullOrEmpty(commonData)) AddIfExists(targets, Path.Combine(commonData, "Microsoft\\Windows\\Start Menu\\Programs\\Startup"));
            List<string> deduped = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Targets are deduplicated without case, since two special folders may resolve to the
            // same path or lie inside one another (under Mono, Personal is the home folder).
            foreach (string target in targets) if (seen.Add(target) && !targets.Exists(t => t != target && FileScanner.IsUnder(target, t))) deduped.Add(target);
            return deduped;
        }

        private static void AddIfExists(List<string> targets, string path) {
            if (string.IsNullOrEmpty(path)) return;
            try { if (Directory.Exists(path) || File.Exists(path)) targets.Add(path); } catch { }
        }

        /// <summary>
        /// Only Full scans are pruned. They skip the application root, several Windows component
        /// folders, and any folder named System Volume Information, $Recycle.Bin, Recovery or
        /// Config.Msi at any depth.
        /// </summary>
        private static bool ShouldSkipSystemDirectory(string path, ScanKind kind) {
            if (kind != ScanKind.Full) return false;
            if (FileScanner.IsUnder(path, AppPaths.Root)) return true;
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (!string.IsNullOrEmpty(windows)) {
                if (FileScanner.IsUnder(path, Path.Combine(windows, "WinSxS"))) return true;
                if (FileScanner.IsUnder(path, Path.Combine(windows, "Installer"))) return true;
                if (FileScanner.IsUnder(path, Path.Combine(windows, "servicing"))) return true;
                if (FileScanner.IsUnder(path, Path.Combine(windows, "System32\\DriverStore"))) return true;
                if (FileScanner.IsUnder(path, Path.Combine(windows, "CSC"))) return true;
            }
            // The trailing separator is trimmed so that GetFileName returns the folder's own name
            // rather than an empty string.
            string name = Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar));
            if (string.Equals(name, "System Volume Information", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(name, "$Recycle.Bin", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(name, "Recovery", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(name, "Config.Msi", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
