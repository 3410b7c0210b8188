/*
 * Watches a set of user, temp and startup folders for files that are created, changed or renamed,
 * and scans those files in the background. Watcher events filter each path by extension and
 * location, then push it into a bounded queue with no duplicates, under one lock. A timer takes up
 * to 30 paths per tick. It skips excluded files and files scanned recently, scans the rest, and
 * quarantines or reports each threat it finds. Start must run before events are accepted. Stop
 * clears all queued and recent state, and Dispose stops the shield and blocks any later Start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace AspisGuard.Core {
    public class RealTimeProtection : IDisposable {
        /// <summary>
        /// Guards the queue, its set, the recent-scan map and the running flag. These are touched
        /// from watcher threads, timer threads and callers of Start and Stop.
        /// </summary>
        private readonly object Gate = new object();
        private readonly List<FileSystemWatcher> Watchers = new List<FileSystemWatcher>();
        /// <summary>
        /// Pending keeps arrival order for the timer, and PendingSet mirrors it so the duplicate
        /// check is a set lookup. Every add, remove and clear touches both, and any change here
        /// must keep them in step.
        /// </summary>
        private readonly Queue<string> Pending = new Queue<string>();
        private readonly HashSet<string> PendingSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps each path to the UTC time of its last scan attempt, which holds back a repeat scan
        /// within 10 seconds. It is cleared on Start and Stop, and pruned once it passes 4000
        /// entries.
        /// </summary>
        private readonly Dictionary<string, DateTime> Recent = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private System.Threading.Timer timer;
        /// <summary>
        /// Set to 1 while a tick is processing. A tick that fires while the previous one is still
        /// scanning returns at once instead of running alongside it.
        /// </summary>
        private int processing;
        private bool running;
        private bool disposed;

        public bool IsRunning { get { lock (Gate) { return running; } } }

        public void Start() {
            lock (Gate) {
                // A disposed instance never starts again, and a second Start while running does
                // nothing, so watchers are not doubled.
                if (disposed || running) return;
                running = true;
                Pending.Clear(); PendingSet.Clear(); Recent.Clear();
                foreach (string folder in GetWatchFolders()) {
                    // A folder that cannot be watched is logged and skipped, and the shield still
                    // starts with the rest.
                    try {
                        FileSystemWatcher watcher = new FileSystemWatcher(folder);
                        watcher.IncludeSubdirectories = true;
                        watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime;
                        watcher.Created += OnChanged; watcher.Changed += OnChanged; watcher.Renamed += OnRenamed; watcher.Error += OnError;
                        watcher.EnableRaisingEvents = true;
                        Watchers.Add(watcher);
                    } catch (Exception ex) { Log.Warn("Unable to watch " + folder + ": " + ex.Message); }
                }
                // The first tick fires 1.2 seconds after Start and then every 1.2 seconds. Because
                // each tick takes at most 30 paths, a full queue of 500 needs 17 ticks to drain.
                timer = new System.Threading.Timer(ProcessQueue, null, 1200, 1200);
                Log.Info("File Shield started, watching " + Watchers.Count + " folders");
            }
        }

        public void Stop() {
            lock (Gate) {
                if (!running) return;
                running = false;
                // The timer and watchers are disposed under the lock, so no new paths are queued
                // afterwards. A tick already running sees IsRunning false and stops between files.
                if (timer != null) { timer.Dispose(); timer = null; }
                for (int i = 0; i < Watchers.Count; i++) { try { Watchers[i].EnableRaisingEvents = false; Watchers[i].Dispose(); } catch { } }
                Watchers.Clear(); Pending.Clear(); PendingSet.Clear(); Recent.Clear();
                Log.Info("File Shield stopped");
            }
            // Raised after the lock is released, so subscribers do not run while Gate is held.
            EventHub.RaiseProtectionChanged();
        }

        private void OnChanged(object sender, FileSystemEventArgs e) { Enqueue(e.FullPath); }
        private void OnRenamed(object sender, RenamedEventArgs e) { Enqueue(e.FullPath); }
        private void OnError(object sender, ErrorEventArgs e) { Log.Warn("File Shield watcher error: " + e.GetException().Message); }

        /// <summary>
        /// Cheap filters run before the lock is taken: empty paths, extensions FileScanner does not
        /// treat as risky, and anything under the application root are dropped. With 500 paths
        /// already waiting, the oldest is discarded to make room, so a flood of events keeps the
        /// newest files.
        /// </summary>
        private void Enqueue(string path) {
            if (string.IsNullOrEmpty(path)) return;
            string extension = Path.GetExtension(path);
            if (!FileScanner.IsRiskyExtension(extension)) return;
            if (FileScanner.IsUnder(path, AppPaths.Root)) return;
            lock (Gate) {
                // Events that arrive after Stop are ignored rather than refilling the queue.
                if (!running) return;
                if (PendingSet.Contains(path)) return;
                if (Pending.Count >= 500) {
                    string oldest = Pending.Dequeue();
                    PendingSet.Remove(oldest);
                }
                Pending.Enqueue(path);
                PendingSet.Add(path);
            }
        }

        /// <summary>
        /// Moves up to 30 paths out of the queue under the lock, then scans them without holding
        /// it, so watcher events can keep queuing during slow scans. Settings, options and
        /// exclusions are read once per batch, so a settings change takes effect from the next
        /// tick.
        /// </summary>
        private void ProcessQueue(object state) {
            if (Interlocked.Exchange(ref processing, 1) == 1) return;
            try {
                // A tick that fires after Stop throws away whatever is still queued.
                if (!IsRunning) { ClearQueue(); return; }
                List<string> batch = new List<string>();
                lock (Gate) {
                    while (Pending.Count > 0 && batch.Count < 30) {
                        string item = Pending.Dequeue();
                        PendingSet.Remove(item);
                        batch.Add(item);
                    }
                }
                if (batch.Count == 0) return;

                Settings settings = SettingsStore.Current;
                ScanOptions options = ScanOptions.FromSettings();
                ExclusionMatcher exclusions = new ExclusionMatcher(settings.Exclusions);
                exclusions.AddPrefix(AppPaths.Root);
                // One timestamp serves the whole batch, both for the 10-second hold and for
                // pruning. For example, a file last scanned at second 0 and met again in a batch
                // starting at second 7 is 7 seconds old, so it goes back into the queue.
                DateTime now = DateTime.UtcNow;
                for (int i = 0; i < batch.Count; i++) {
                    if (!IsRunning) break;
                    string path = batch[i];
                    if (exclusions.IsExcluded(path)) continue;
                    lock (Gate) {
                        DateTime seen;
                        // A path scanned less than 10 seconds ago waits in the queue until then,
                        // since one save usually raises several Created and Changed events and the
                        // file may still be being written.
                        if (Recent.TryGetValue(path, out seen) && (now - seen).TotalSeconds < 10) { Enqueue(path); continue; }
                    }
                    try {
                        FileInfo info = new FileInfo(path);
                        // Missing or empty files are skipped without being marked recent, so a
                        // file created empty and filled later is still scanned when its next event
                        // arrives.
                        if (!info.Exists || info.Length == 0) continue;
                        ThreatInfo threat = FileScanner.ScanFile(path, options, CancellationToken.None);
                        MarkRecent(path);
                        if (threat == null) continue;
                        threat.Source = "File Shield";
                        // With auto-quarantine on, the threat is raised to listeners whether or
                        // not quarantine succeeds. Only the Quarantined flag and the log line
                        // differ.
                        if (settings.AutoQuarantine) {
                            string message;
                            if (QuarantineManager.Quarantine(threat, out message)) {
                                threat.Quarantined = true;
                                Log.Threat("File Shield quarantined " + threat.Name + " at " + threat.Path);
                                EventHub.RaiseThreatDetected(threat);
                            } else {
                                Log.Warn("File Shield detected " + threat.Name + " at " + threat.Path + " but could not quarantine: " + message);
                                EventHub.RaiseThreatDetected(threat);
                            }
                        } else {
                            Log.Threat("File Shield detected " + threat.Name + " at " + threat.Path);
                            EventHub.RaiseThreatDetected(threat);
                        }
                    } catch (Exception ex) {
                        Log.Warn("File Shield scan failed for " + path + ": " + ex.Message);
                        // Failed scans are marked too, so further events for that file within 10
                        // seconds are held back rather than retried on every tick.
                        MarkRecent(path);
                    }
                }
                lock (Gate) {
                    // Stale keys are collected first and removed afterwards, because a Dictionary
                    // cannot change while it is being enumerated.
                    if (Recent.Count > 4000) {
                        List<string> stale = new List<string>();
                        foreach (KeyValuePair<string, DateTime> pair in Recent) if ((now - pair.Value).TotalMinutes > 5) stale.Add(pair.Key);
                        for (int i = 0; i < stale.Count; i++) Recent.Remove(stale[i]);
                    }
                }
            } catch (Exception ex) {
                Log.Error("File Shield processing error", ex);
            } finally {
                // Reset in finally, so an exception in one tick cannot lock out every later tick.
                Interlocked.Exchange(ref processing, 0);
            }
        }

        private void MarkRecent(string path) {
            lock (Gate) { Recent[path] = DateTime.UtcNow; }
        }

        private void ClearQueue() {
            lock (Gate) { Pending.Clear(); PendingSet.Clear(); }
        }

        private static IEnumerable<string> GetWatchFolders() {
            List<string> folders = new List<string>();
            Add(folders, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            Add(folders, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
            Add(folders, Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            Add(folders, Path.GetTempPath());
            Add(folders, Environment.GetFolderPath(Environment.SpecialFolder.Startup));
            Add(folders, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup));
            return folders;
        }

        /// <summary>
        /// Keeps only folders that exist, made absolute and compared without case, so two special
        /// folders that resolve to one place give a single watcher. Any exception while checking a
        /// folder just leaves it out.
        /// </summary>
        private static void Add(List<string> folders, string path) {
            if (string.IsNullOrEmpty(path)) return;
            try { if (!Directory.Exists(path)) return; string full = Path.GetFullPath(path);
                for (int i = 0; i < folders.Count; i++) if (string.Equals(folders[i], full, StringComparison.OrdinalIgnoreCase)) return;
                folders.Add(full);
            } catch { }
        }

        public void Dispose() {
            // disposed is set before Stop, so any Start after this point returns without
            // restarting the shield. Stop returns at once if the shield is already stopped.
            lock (Gate) { if (disposed) return; disposed = true; }
            Stop();
        }
    }
}
