/*
 * Keeps the dashboard totals in one shared Stats object, loaded lazily from stats.json under
 * AppPaths.Root and rewritten after every change. Each Record method funnels through Update, which
 * applies its change under a lock, saves the file, and then raises the stats-changed event outside
 * the lock. Current hands out the shared instance itself, so a caller holding it sees later
 * updates in place.
 */
using System;
using System.Globalization;
using System.IO;

namespace AspisGuard.Core {
    /// <summary>Running totals shown on the dashboard.</summary>
    public class Stats {
        public long TotalScans { get; set; }
        public long FilesScanned { get; set; }
        public long ThreatsFound { get; set; }
        public long ThreatsQuarantined { get; set; }
        public long JunkCleanedBytes { get; set; }
        public string LastScanUtc { get; set; }
        public string LastScanKind { get; set; }
        public int LastScanThreats { get; set; }
        public long LastScanMilliseconds { get; set; }
        /// <summary>
        /// The last-scan text fields start empty rather than null when no scan has been recorded.
        /// </summary>
        public Stats() { LastScanUtc = string.Empty; LastScanKind = string.Empty; }
    }

    public static class StatsStore {
        private static readonly object Gate = new object();
        private static Stats current;

        private static string FilePath { get { return Path.Combine(AppPaths.Root, "stats.json"); } }

        public static Stats Current {
            get {
                lock (Gate) {
                    // Loaded only on first access; every later read returns the same cached
                    // instance.
                    if (current == null) current = JsonUtil.LoadOrNew<Stats>(FilePath, "Failed to load stats");
                    return current;
                }
            }
        }

        public static void RecordScan(string kind, long files, int threats, long milliseconds) {
            Update(s => {
                s.TotalScans++;
                s.FilesScanned += files;
                s.ThreatsFound += threats;
                // Stored as an invariant round-trip UTC string rather than as a DateTime.
                s.LastScanUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                s.LastScanKind = kind ?? string.Empty;
                s.LastScanThreats = threats;
                s.LastScanMilliseconds = milliseconds;
            });
        }

        public static void RecordQuarantined() { Update(s => s.ThreatsQuarantined++); }

        public static void RecordJunkCleaned(long bytes) { Update(s => s.JunkCleanedBytes += bytes); }

        private static void Update(Action<Stats> change) {
            lock (Gate) {
                // Current takes Gate again, which is allowed because the lock is re-entrant on the
                // same thread. Going through Current also ensures that current is loaded before it
                // is saved below.
                change(Current);
                // A failed save is only logged, and the in-memory totals keep the change.
                try { JsonUtil.SaveAtomic(FilePath, current); } catch (Exception ex) { Log.Error("Failed to save stats", ex); }
            }
            // Raised after the lock is released, so handlers that read Current do not run while
            // Gate is held.
            EventHub.RaiseStatsChanged();
        }
    }
}
