/*
 * Holds the signature set used to flag content: exact SHA-256 digests and byte patterns with
 * nibble wildcards, filled lazily on first use and rebuilt by Reload. Every public accessor and
 * matcher first calls EnsureLoaded, which seeds the built-in hash when both collections are empty
 * and then merges the definitions file. All access to the shared collections happens under one
 * lock. HashUtil produces the lowercase hex digests that MatchHash looks up. EventHub fans out
 * notifications, and Reload raises DefinitionsChanged after the set is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AspisGuard.Core
{
    /// <summary>
    /// Offline signature database: exact SHA-256 hashes plus byte patterns with wildcards.
    /// A small built-in set (including the standard EICAR test string) always works; additional
    /// or updated signatures are loaded from the external definitions file.
    /// </summary>
    public static class SignatureDatabase
    {
        // Bump this when built-in signatures change so updated installs get refreshed definitions.
        private const long BuiltInVersion = 2026102601L;
        private const string BuiltInUpdated = "2026-10-26T00:00:00Z";

        /// <summary>
        /// Guards Hashes, Patterns, the version fields and the counters; loading itself also runs
        /// while holding it.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Keyed case-insensitively, so an uppercase digest finds a lowercase key. An existing
        /// digest is never replaced, so the first entry wins, and built-ins are added before the
        /// file.
        /// </summary>
        private static readonly Dictionary<string, HashSignature> Hashes = new Dictionary<string, HashSignature>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Kept in insertion order, and MatchBytes reports the first pattern in this order that
        /// hits, so earlier definitions take priority; duplicates are not removed.
        /// </summary>
        private static readonly List<CompiledPattern> Patterns = new List<CompiledPattern>();
        /// <summary>
        /// Set only after the built-ins and the file have been processed, even when reading the
        /// file failed.
        /// </summary>
        private static bool loaded;
        /// <summary>
        /// Starts at the built-in version and can only be raised by the definitions file, never
        /// lowered.
        /// </summary>
        private static long version;
        private static string updated = string.Empty;
        /// <summary>
        /// Count entries taken from the file; reset only by Reload and used just for the log line.
        /// </summary>
        private static int externalHashes;
        private static int externalPatterns;

        /// <summary>
        /// Each getter loads first, so callers never see the empty pre-load state.
        /// </summary>
        public static long Version { get { EnsureLoaded(); lock (Gate) return version; } }
        public static string Updated { get { EnsureLoaded(); lock (Gate) return updated; } }
        public static int HashCount { get { EnsureLoaded(); lock (Gate) return Hashes.Count; } }
        public static int PatternCount { get { EnsureLoaded(); lock (Gate) return Patterns.Count; } }

        public static string Summary
        {
            get
            {
                EnsureLoaded();
                lock (Gate)
                {
                    // With one hash and no patterns this reads "v" plus the version, then "1 hash,
                    // 0 patterns".
                    return "v" + version.ToString(CultureInfo.InvariantCulture) + " - " +
                           Hashes.Count + (Hashes.Count == 1 ? " hash, " : " hashes, ") +
                           Patterns.Count + (Patterns.Count == 1 ? " pattern" : " patterns");
                }
            }
        }

        /// <summary>Re-reads built-in signatures and the external definitions file.</summary>
        public static void Reload()
        {
            // Resets to the built-in state under the lock; emptying both collections is what makes
            // EnsureLoaded re-add the built-in hash.
            lock (Gate)
            {
                loaded = false;
                Hashes.Clear();
                Patterns.Clear();
                version = BuiltInVersion;
                updated = BuiltInUpdated;
                externalHashes = 0;
                externalPatterns = 0;
            }
            // Loading runs after the lock is released. If the definitions file fails, the
            // built-ins remain and the event is still raised.
            EnsureLoaded();
            EventHub.RaiseDefinitionsChanged();
        }

        /// <summary>Exact-match lookup for a hex SHA-256.</summary>
        public static HashSignature MatchHash(string sha256)
        {
            // Null or empty returns null without loading. The string is not trimmed, so a digest
            // with surrounding whitespace does not match.
            if (string.IsNullOrEmpty(sha256)) return null;
            EnsureLoaded();
            lock (Gate)
            {
                HashSignature signature;
                if (Hashes.TryGetValue(sha256, out signature)) return signature;
            }
            return null;
        }

        public static HashSignature MatchHash(byte[] data)
        {
            // An empty array returns null instead of looking up the digest of empty input.
            if (data == null || data.Length == 0) return null;
            return MatchHash(HashUtil.Sha256Hex(data, 0, data.Length));
        }

        /// <summary>Finds the first byte pattern that matches inside data[offset..offset+count).</summary>
        public static PatternSignature MatchBytes(byte[] data, int offset, int count)
        {
            if (data == null || count <= 0) return null;
            EnsureLoaded();
            // Clamps the window to the array. A negative offset becomes 0 with count unchanged,
            // and a window running past the end is shortened: for a 10-byte array, offset 6 and
            // count 8 give count 4, while offset 12 gives count -2 and returns null.
            if (offset < 0) offset = 0;
            if (offset + count > data.Length) count = data.Length - offset;
            if (count <= 0) return null;

            lock (Gate)
            {
                for (int p = 0; p < Patterns.Count; p++)
                {
                    CompiledPattern pattern = Patterns[p];
                    // Last start index where the whole pattern still fits: a 4-byte pattern over
                    // offset 0 and count 10 gives 6. A pattern longer than the window makes last
                    // smaller than offset, so it is skipped.
                    int last = offset + count - pattern.Values.Length;
                    for (int start = offset; start <= last; start++)
                    {
                        // Cheap pre-check, used only when the first byte has no wildcard nibble,
                        // that skips the inner loop at most positions.
                        if (pattern.HasExactFirstByte && data[start] != pattern.FirstValue) continue;
                        bool match = true;
                        for (int i = 0; i < pattern.Values.Length; i++)
                        {
                            // Masks zero out wildcard nibbles before comparing. For pattern 4D 5A
                            // ?? 00 the masks are FF FF 00 FF, so any third byte is accepted.
                            if ((data[start + i] & pattern.Masks[i]) != pattern.Values[i]) { match = false; break; }
                        }
                        if (match)
                        {
                            // Hex is left empty, so callers get only the name and severity of the
                            // hit.
                            return new PatternSignature { Name = pattern.Name, Severity = pattern.Severity, Hex = string.Empty };
                        }
                    }
                }
            }
            return null;
        }

        private static void EnsureLoaded()
        {
            // Fast path without the lock. The check is repeated inside the lock so concurrent
            // first callers load only once.
            if (loaded) return;
            lock (Gate)
            {
                if (loaded) return;
                // Built-ins are seeded only into an empty set, which is the state at first use and
                // right after Reload.
                if (Hashes.Count == 0 && Patterns.Count == 0)
                {
                    version = BuiltInVersion;
                    updated = BuiltInUpdated;
                    AddBuiltInHashes();
                }
                LoadExternal();
                loaded = true;
            }
        }

        private static void AddBuiltInHashes()
        {
            // Well-known test artifacts so you can verify detection without real malware.
            // EICAR standard antivirus test file.
            AddHash("275a021bbfb6489e54d471899f7db9d1663fc695ec2fe2a2c4538aabf651fd0f",
                    "EICAR-Test-File", "High");
        }

        private static void LoadExternal()
        {
            try
            {
                // A missing file is not an error; only the built-ins remain.
                if (!File.Exists(AppPaths.ExternalDefinitions)) return;
                string json = File.ReadAllText(AppPaths.ExternalDefinitions);
                DefinitionsFile file = JsonUtil.Deserialize<DefinitionsFile>(json);
                if (file == null) return;

                // Version only moves upward, while Updated is taken from the file whenever
                // present, whatever its version.
                if (file.Version > version) version = file.Version;
                if (!string.IsNullOrEmpty(file.Updated)) updated = file.Updated;

                if (file.Hashes != null)
                {
                    // Caps by list position, so skipped entries still use up the 200000 slots. The
                    // untrimmed value must already be 64 hex digits, and duplicates rejected by
                    // AddHash are not counted.
                    for (int i = 0; i < file.Hashes.Count && i < 200000; i++)
                    {
                        HashSignature sig = file.Hashes[i];
                        if (sig == null || string.IsNullOrEmpty(sig.Sha256)) continue;
                        if (!IsSha256(sig.Sha256)) continue;
                        if (AddHash(sig.Sha256, CleanName(sig.Name), CleanSeverity(sig.Severity))) externalHashes++;
                    }
                }
                if (file.Patterns != null)
                {
                    // Reads up to 5000 list positions. Patterns that fail to compile are dropped,
                    // and identical patterns are all kept.
                    for (int i = 0; i < file.Patterns.Count && i < 5000; i++)
                    {
                        PatternSignature sig = file.Patterns[i];
                        if (sig == null || string.IsNullOrEmpty(sig.Hex)) continue;
                        CompiledPattern pattern = CompilePattern(CleanName(sig.Name), CleanSeverity(sig.Severity), sig.Hex);
                        if (pattern == null) continue;
                        Patterns.Add(pattern);
                        externalPatterns++;
                    }
                }
                Log.Info("Loaded external definitions: " + externalHashes + " hashes, " + externalPatterns + " patterns, version " + version);
            }
            catch (Exception ex)
            {
                // Entries added before the failure stay loaded, and EnsureLoaded still marks
                // loading finished.
                Log.Error("Failed to load external definitions", ex);
            }
        }

        private static bool AddHash(string sha, string name, string severity)
        {
            // Trims, validates and keeps only the first entry for a digest, returning whether a
            // new entry was stored.
            sha = (sha ?? string.Empty).Trim();
            if (!IsSha256(sha)) return false;
            if (Hashes.ContainsKey(sha)) return false;
            HashSignature signature = new HashSignature();
            signature.Sha256 = sha;
            signature.Name = CleanName(name);
            signature.Severity = CleanSeverity(severity);
            Hashes[sha] = signature;
            return true;
        }

        internal static CompiledPattern CompilePattern(string name, string severity, string hex)
        {
            try
            {
                // Spaces and dashes act as separators, so "4D 5A" and "4D-5A" compile the same.
                // The text must be non-empty, of even length and at most 8192 characters, which is
                // 4096 bytes.
                string cleaned = (hex ?? string.Empty).Replace(" ", string.Empty).Replace("-", string.Empty);
                if (cleaned.Length == 0 || cleaned.Length % 2 != 0) return null;
                if (cleaned.Length > 8192) return null;
                int byteCount = cleaned.Length / 2;
                byte[] values = new byte[byteCount];
                byte[] masks = new byte[byteCount];
                for (int i = 0; i < byteCount; i++)
                {
                    char c1 = cleaned[i * 2];
                    char c2 = cleaned[i * 2 + 1];
                    byte v = 0;
                    byte m = 0;
                    // Each '?' makes one nibble a wildcard by leaving its mask bits zero. "4?"
                    // gives value 0x40 and mask 0xF0, matching bytes 0x40 through 0x4F.
                    if (c1 != '?')
                    {
                        int n1 = HexValue(c1);
                        // Any character that is neither a hex digit nor '?' rejects the whole
                        // pattern.
                        if (n1 < 0) return null;
                        v |= (byte)(n1 << 4);
                        m |= 0xF0;
                    }
                    if (c2 != '?')
                    {
                        int n2 = HexValue(c2);
                        if (n2 < 0) return null;
                        v |= (byte)n2;
                        m |= 0x0F;
                    }
                    values[i] = (byte)(v & m);
                    masks[i] = m;
                }
                // HasExactFirstByte enables the first-byte skip in MatchBytes. A pattern made only
                // of wildcards matches at every position of a window long enough to hold it.
                return new CompiledPattern
                {
                    Name = CleanName(name),
                    Severity = CleanSeverity(severity),
                    Values = values,
                    Masks = masks,
                    HasExactFirstByte = masks[0] == 0xFF,
                    FirstValue = values[0]
                };
            }
            catch
            {
                return null;
            }
        }

        private static int HexValue(char c)
        {
            // Returns the nibble value 0 to 15, or -1 for anything that is not a hex digit.
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }

        public static bool IsSha256(string value)
        {
            // True only for exactly 64 hex digits in either case. No trimming or prefix is
            // accepted.
            if (value == null || value.Length != 64) return false;
            for (int i = 0; i < value.Length; i++)
            {
                if (HexValue(value[i]) < 0) return false;
            }
            return true;
        }

        private static string CleanName(string name)
        {
            // Empty input gets a placeholder. Otherwise the name is trimmed and cut to 120
            // characters, so a name of only spaces ends up empty.
            if (string.IsNullOrEmpty(name)) return "Unnamed.Signature";
            name = name.Trim();
            if (name.Length > 120) name = name.Substring(0, 120);
            return name;
        }

        private static string CleanSeverity(string severity)
        {
            // Maps case-insensitively to Low, Medium or High, and anything else becomes High.
            // There is no trim, so " Low" becomes High.
            if (string.IsNullOrEmpty(severity)) return "High";
            if (string.Equals(severity, "Low", StringComparison.OrdinalIgnoreCase)) return "Low";
            if (string.Equals(severity, "Medium", StringComparison.OrdinalIgnoreCase)) return "Medium";
            if (string.Equals(severity, "High", StringComparison.OrdinalIgnoreCase)) return "High";
            return "High";
        }
    }

    /// <summary>Thread-friendly hashing helpers.</summary>
    public static class HashUtil
    {
        public static string Sha256Hex(byte[] data, int offset, int count)
        {
            // Produces lowercase hex, two characters per byte and 64 in total, matching the form
            // of the stored keys.
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(data, offset, count);
                StringBuilder hex = new StringBuilder(64);
                for (int i = 0; i < hash.Length; i++)
                {
                    hex.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                }
                return hex.ToString();
            }
        }

        public static string Sha256File(string path)
        {
            // ReadWrite and Delete sharing lets the file be hashed while other handles have it
            // open for writing or deletion. Open and read errors propagate to the caller.
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 128 * 1024, FileOptions.SequentialScan))
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(stream);
                StringBuilder hex = new StringBuilder(64);
                for (int i = 0; i < hash.Length; i++)
                {
                    hex.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                }
                return hex.ToString();
            }
        }
    }

    /// <summary>Central notifications; a failing subscriber does not stop the others.</summary>
    public static class EventHub
    {
        public static event Action StatsChanged;
        public static event Action QuarantineChanged;
        public static event Action ProtectionChanged;
        public static event Action DefinitionsChanged;
        public static event Action<ThreatInfo> ThreatDetected;
        public static event Action<ScanSummary> ScanCompleted;

        public static void RaiseStatsChanged() { Invoke(StatsChanged); }
        public static void RaiseQuarantineChanged() { Invoke(QuarantineChanged); }
        public static void RaiseProtectionChanged() { Invoke(ProtectionChanged); }
        public static void RaiseDefinitionsChanged() { Invoke(DefinitionsChanged); }

        public static void RaiseThreatDetected(ThreatInfo threat)
        {
            // Copies the delegate first so an unsubscribe on another thread cannot null it between
            // the check and the loop. Each subscriber gets its own try, so a throwing one is
            // silenced and later ones still run.
            Action<ThreatInfo> handler = ThreatDetected;
            if (handler == null) return;
            foreach (Delegate d in handler.GetInvocationList())
            {
                Action<ThreatInfo> single = (Action<ThreatInfo>)d;
                try { single(threat); } catch { }
            }
        }

        public static void RaiseScanCompleted(ScanSummary summary)
        {
            Action<ScanSummary> handler = ScanCompleted;
            if (handler == null) return;
            foreach (Delegate d in handler.GetInvocationList())
            {
                Action<ScanSummary> single = (Action<ScanSummary>)d;
                try { single(summary); } catch { }
            }
        }

        private static void Invoke(Action handler)
        {
            // Shared by the parameterless events, with the same per-subscriber isolation as the
            // typed raisers; subscribers run in invocation-list order.
            if (handler == null) return;
            foreach (Delegate d in handler.GetInvocationList())
            {
                Action single = (Action)d;
                try { single(); } catch { }
            }
        }
    }
}
