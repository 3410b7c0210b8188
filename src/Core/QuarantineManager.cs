/*
 * Keeps suspicious files in an encrypted vault under AppPaths.Quarantine and can put them back.
 * Quarantine reads a file, writes an AES-encrypted copy named by a new id, deletes the original,
 * then adds an entry to a JSON index. Restore, Delete and DeleteAll look entries up in that index
 * by id. Every index load, change and save happens under one lock, so concurrent callers do not
 * overwrite each other's changes. A single random key, created on first use and stored protected
 * by ProtectedData beside the data folder, encrypts every item.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace AspisGuard.Core {
    /// <summary>One item in the quarantine vault.</summary>
    public class QuarantineEntry {
        /// <summary>
        /// A new GUID in "N" form (32 hex digits); it also names the item's .vault file.
        /// </summary>
        public string Id { get; set; }
        public string ThreatName { get; set; }
        /// <summary>
        /// Where Restore writes the file back. For a threat found inside an archive, this is the
        /// archive's path.
        /// </summary>
        public string OriginalPath { get; set; }
        public string Severity { get; set; }
        public string Reasons { get; set; }
        public string Sha256 { get; set; }
        /// <summary>
        /// The size of the original file, not of the encrypted copy, which is larger by the IV and
        /// padding.
        /// </summary>
        public long Size { get; set; }
        /// <summary>
        /// Stored in the round-trip "o" format, whose fixed width makes ordinal string order match
        /// time order; GetAll sorts on it.
        /// </summary>
        public string QuarantinedUtc { get; set; }
        /// <summary>
        /// The defaults give every string a non-null value, and give Severity "Medium" to index
        /// entries that lack the field.
        /// </summary>
        public QuarantineEntry() { Id = string.Empty; ThreatName = string.Empty; OriginalPath = string.Empty; Severity = "Medium"; Reasons = string.Empty; Sha256 = string.Empty; QuarantinedUtc = string.Empty; }
    }

    /// <summary>
    /// The quarantine vault: each file is encrypted with AES-256 (a random IV per item) under a
    /// random key that is kept in the data folder, protected by ProtectedData at machine scope.
    /// </summary>
    public static class QuarantineManager {
        /// <summary>
        /// Guards every load-modify-save of the index and the vault file operations tied to it.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Extra bytes passed to ProtectedData with the key; the key file can only be unprotected
        /// with these same bytes, so every vault item depends on them.
        /// </summary>
        private static readonly byte[] Entropy = { 0x41, 0x73, 0x70, 0x69, 0x73, 0x56, 0x61, 0x75, 0x6c, 0x74 };

        private static string IndexFile { get { return Path.Combine(AppPaths.Quarantine, "index.json"); } }
        private static string KeyFile { get { return Path.Combine(AppPaths.Root, "vault.key"); } }
        private static string ItemFile(string id) { return Path.Combine(AppPaths.Quarantine, id + ".vault"); }

        /// <summary>
        /// The steps run in this order on purpose: the encrypted copy is written before the source
        /// is deleted, so a failure never loses the file. If the source cannot be deleted, the copy
        /// is removed again and the file stays where it was.
        /// </summary>
        public static bool Quarantine(ThreatInfo threat, out string message) {
            message = string.Empty;
            if (threat == null) { message = "No threat was given."; return false; }
            // A threat inside an archive takes the whole archive into the vault.
            string source = threat.InsideArchive && !string.IsNullOrEmpty(threat.ContainerPath) ? threat.ContainerPath : threat.Path;
            if (!File.Exists(source)) { message = "The file no longer exists: " + source; return false; }
            lock (Gate) {
                string id = Guid.NewGuid().ToString("N");
                byte[] data;
                try {
                    data = File.ReadAllBytes(source);
                    File.WriteAllBytes(ItemFile(id), Encrypt(data));
                } catch (Exception ex) {
                    Log.Error("Quarantine failed for " + source, ex);
                    message = "The file could not be moved into the vault: " + ex.Message;
                    // Removes a partly written vault file, so a failed quarantine leaves no
                    // orphaned item without an index entry.
                    TryDelete(ItemFile(id));
                    return false;
                }
                try {
                    File.SetAttributes(source, FileAttributes.Normal);
                    File.Delete(source);
                } catch (Exception ex) {
                    // Without this, the item would stay in the vault with no index entry while the
                    // original was still in place.
                    TryDelete(ItemFile(id));
                    message = "The file is in use or protected and could not be removed: " + ex.Message;
                    return false;
                }
                List<QuarantineEntry> entries = LoadIndex();
                entries.Add(new QuarantineEntry {
                    Id = id,
                    ThreatName = threat.Name,
                    OriginalPath = source,
                    Severity = threat.Severity,
                    Reasons = threat.Reasons,
                    Sha256 = string.IsNullOrEmpty(threat.Sha256) ? HashUtil.Sha256Hex(data, 0, data.Length) : threat.Sha256,
                    Size = data.Length,
                    QuarantinedUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
                });
                SaveIndex(entries);
            }
            // Logging, statistics and the change event run after the lock is released, so handlers
            // can call back into this class.
            Log.Info("Quarantined " + threat.Name + " from " + source);
            StatsStore.RecordQuarantined();
            EventHub.RaiseQuarantineChanged();
            message = "Moved to quarantine.";
            return true;
        }

        /// <summary>All entries, newest first.</summary>
        public static List<QuarantineEntry> GetAll() {
            List<QuarantineEntry> entries;
            lock (Gate) entries = LoadIndex();
            // Descending order: the arguments are swapped, b before a, so the newest entry comes
            // first.
            entries.Sort((a, b) => string.CompareOrdinal(b.QuarantinedUtc, a.QuarantinedUtc));
            return entries;
        }

        public static long TotalSize {
            // Sums the stored original sizes through GetAll, so it reads the index once per call.
            get { long total = 0; foreach (QuarantineEntry entry in GetAll()) total += entry.Size; return total; }
        }

        /// <summary>
        /// Decrypts an item back to where it came from; when a file already stands there, it is
        /// restored beside it under a new name.
        /// </summary>
        public static bool Restore(string id, out string restoredPath, out string error) {
            restoredPath = string.Empty;
            error = string.Empty;
            lock (Gate) {
                List<QuarantineEntry> entries = LoadIndex();
                QuarantineEntry entry = entries.Find(e => e.Id == id);
                if (entry == null) { error = "The item is no longer in quarantine."; return false; }
                try {
                    byte[] data = Decrypt(File.ReadAllBytes(ItemFile(id)));
                    string target = entry.OriginalPath;
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Each candidate name is built from the original path, not from the last
                    // candidate. Example: with report.pdf taken, it tries "report (restored
                    // 1).pdf", then "report (restored 2).pdf", and so on.
                    for (int n = 1; File.Exists(target); n++)
                        target = Path.Combine(Path.GetDirectoryName(entry.OriginalPath), Path.GetFileNameWithoutExtension(entry.OriginalPath) + " (restored " + n + ")" + Path.GetExtension(entry.OriginalPath));
                    File.WriteAllBytes(target, data);
                    // The vault copy is deleted only after the restored file has been written.
                    File.Delete(ItemFile(id));
                    entries.Remove(entry);
                    SaveIndex(entries);
                    restoredPath = target;
                } catch (Exception ex) {
                    // A missing or damaged vault file lands here: reading or decrypting throws,
                    // and the entry stays in the index.
                    Log.Error("Restore failed for " + entry.OriginalPath, ex);
                    error = "The file could not be restored: " + ex.Message;
                    return false;
                }
            }
            Log.Info("Restored " + restoredPath);
            EventHub.RaiseQuarantineChanged();
            return true;
        }

        public static bool Delete(string id, out string error) {
            error = string.Empty;
            lock (Gate) {
                List<QuarantineEntry> entries = LoadIndex();
                QuarantineEntry entry = entries.Find(e => e.Id == id);
                if (entry == null) { error = "The item is no longer in quarantine."; return false; }
                // A vault file that is already missing is not an error; the entry is still removed
                // from the index.
                try { if (File.Exists(ItemFile(id))) File.Delete(ItemFile(id)); }
                catch (Exception ex) { error = "The quarantined copy could not be deleted: " + ex.Message; return false; }
                entries.Remove(entry);
                SaveIndex(entries);
            }
            EventHub.RaiseQuarantineChanged();
            return true;
        }

        /// <summary>Deletes every item; returns how many were removed and counts the failures.</summary>
        public static int DeleteAll(out int failed) {
            failed = 0;
            int removed = 0;
            lock (Gate) {
                List<QuarantineEntry> entries = LoadIndex();
                List<QuarantineEntry> kept = new List<QuarantineEntry>();
                foreach (QuarantineEntry entry in entries) {
                    // An entry counts as removed even when its vault file was already gone. Only
                    // entries whose deletion threw are kept in the index.
                    try { if (File.Exists(ItemFile(entry.Id))) File.Delete(ItemFile(entry.Id)); removed++; }
                    catch { failed++; kept.Add(entry); }
                }
                SaveIndex(kept);
            }
            EventHub.RaiseQuarantineChanged();
            return removed;
        }

        /// <summary>
        /// A missing or unreadable index gives an empty list, so the vault then looks empty.
        /// </summary>
        private static List<QuarantineEntry> LoadIndex() { return JsonUtil.LoadOrNew<List<QuarantineEntry>>(IndexFile, "Failed to read the quarantine index"); }

        /// <summary>
        /// Written through a temporary file and a replace, so a failed write leaves the previous
        /// index whole.
        /// </summary>
        private static void SaveIndex(List<QuarantineEntry> entries) { JsonUtil.SaveAtomic(IndexFile, entries); }

        private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }

        /// <summary>
        /// On first use, 32 random bytes (an AES-256 key) are created and saved protected at
        /// LocalMachine scope: any account on this machine can unprotect them, but the saved bytes
        /// are of no use on another machine. If the key file is lost, every existing item can no
        /// longer be decrypted.
        /// </summary>
        private static byte[] GetKey() {
            if (File.Exists(KeyFile)) return ProtectedData.Unprotect(File.ReadAllBytes(KeyFile), Entropy, DataProtectionScope.LocalMachine);
            byte[] key = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(key);
            File.WriteAllBytes(KeyFile, ProtectedData.Protect(key, Entropy, DataProtectionScope.LocalMachine));
            return key;
        }

        /// <summary>
        /// Stored layout: the 16-byte IV, then the ciphertext. The CryptoStream is disposed before
        /// ToArray so its final padded block is written. Example: a 100-byte file becomes 16 + 112
        /// = 128 bytes.
        /// </summary>
        private static byte[] Encrypt(byte[] data) {
            using (Aes aes = Aes.Create()) {
                aes.KeySize = 256;
                aes.Key = GetKey();
                aes.GenerateIV();
                using (MemoryStream output = new MemoryStream()) {
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (CryptoStream crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write)) crypto.Write(data, 0, data.Length);
                    return output.ToArray();
                }
            }
        }

        /// <summary>
        /// Reads back the layout Encrypt writes: the first 16 bytes are the IV and the rest is
        /// decrypted in one call. Data that does not match throws, and Restore catches it.
        /// </summary>
        private static byte[] Decrypt(byte[] stored) {
            using (Aes aes = Aes.Create()) {
                aes.KeySize = 256;
                aes.Key = GetKey();
                byte[] iv = new byte[16];
                Array.Copy(stored, iv, 16);
                aes.IV = iv;
                using (ICryptoTransform decryptor = aes.CreateDecryptor()) return decryptor.TransformFinalBlock(stored, 16, stored.Length - 16);
            }
        }
    }
}
