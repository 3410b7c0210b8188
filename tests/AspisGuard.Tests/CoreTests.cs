/*
 * Checks the core engine: external definitions loaded by SignatureDatabase.Reload, quarantine and
 * restore, the file shield on a download, and how SettingsStore handles bad files. Tests that
 * write shared files (definitions, settings) delete them in finally and reload, so the built-in
 * state returns for later tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using AspisGuard.Core;
using Xunit;

namespace AspisGuard.Tests
{
    public class CoreTests
    {
        [Fact]
        public void ExternalHashAndWildcardPatternAreMatchedAfterReload()
        {
            // The random Guid makes these bytes unique, so only the external hash entry can match
            // them.
            byte[] hashed = Encoding.ASCII.GetBytes("external hash sample " + Guid.NewGuid());
            string sha = HashUtil.Sha256Hex(hashed, 0, hashed.Length);
            // The external file carries a version one above the built-in one and one hash and one
            // pattern entry. The test relies on Reload picking up both.
            File.WriteAllText(AppPaths.ExternalDefinitions,
                "{\"Version\":" + (SignatureDatabase.Version + 1) + ",\"Updated\":\"2026-11-01T00:00:00Z\"," +
                "\"Hashes\":[{\"Sha256\":\"" + sha + "\",\"Name\":\"Test.Hash\",\"Severity\":\"Low\"}]," +
                "\"Patterns\":[{\"Name\":\"Test.Pattern\",\"Severity\":\"Medium\",\"Hex\":\"DE AD ?F BE EF\"}]}");
            try
            {
                SignatureDatabase.Reload();
                string folder = Scratch.NewFolder("defs");
                string hashedFile = Path.Combine(folder, "a.bin");
                File.WriteAllBytes(hashedFile, hashed);
                string patternFile = Path.Combine(folder, "b.bin");
                // In "?F" only the low nibble is fixed, so 0x3F matches. The near miss below
                // differs only in that byte (0x3E) and must not be detected.
                File.WriteAllBytes(patternFile, new byte[] { 1, 2, 0xDE, 0xAD, 0x3F, 0xBE, 0xEF, 9 });
                string nearMiss = Path.Combine(folder, "c.bin");
                File.WriteAllBytes(nearMiss, new byte[] { 1, 2, 0xDE, 0xAD, 0x3E, 0xBE, 0xEF, 9 });

                Assert.Equal("Test.Hash", FileScanner.ScanFile(hashedFile, null, CancellationToken.None).Name);
                Assert.Equal("Test.Pattern", FileScanner.ScanFile(patternFile, null, CancellationToken.None).Name);
                Assert.Null(FileScanner.ScanFile(nearMiss, null, CancellationToken.None));
            }
            finally
            {
                // Removes the external file and reloads so later tests see the built-in
                // definitions only.
                File.Delete(AppPaths.ExternalDefinitions);
                SignatureDatabase.Reload();
            }
        }

        [Fact]
        public void QuarantineEncryptsAndRestoreGivesBackTheSameBytes()
        {
            string folder = Scratch.NewFolder("vault");
            string path = Path.Combine(folder, "eicar.com");
            File.WriteAllText(path, ScanTests.Eicar);
            byte[] original = File.ReadAllBytes(path);
            ThreatInfo threat = FileScanner.ScanFile(path, null, CancellationToken.None);
            long quarantinedBefore = StatsStore.Current.ThreatsQuarantined;

            string message;
            // The message out parameter becomes the assertion text if quarantining fails.
            Assert.True(QuarantineManager.Quarantine(threat, out message), message);
            Assert.False(File.Exists(path));
            Assert.Equal(quarantinedBefore + 1, StatsStore.Current.ThreatsQuarantined);
            QuarantineEntry entry = QuarantineManager.GetAll().First(e => e.OriginalPath == path);
            byte[] stored = File.ReadAllBytes(Path.Combine(AppPaths.Quarantine, entry.Id + ".vault"));
            // The vault file, named by entry id, must not contain the sample's plain text, so what
            // it stores is not the raw bytes.
            Assert.DoesNotContain("EICAR", Encoding.ASCII.GetString(stored));

            // A file that took the original's place is kept; the restore goes beside it.
            File.WriteAllText(path, "newer file");
            string restored, error;
            Assert.True(QuarantineManager.Restore(entry.Id, out restored, out error), error);
            // Restore writes to a new path, so the file now at the original path is left alone.
            Assert.NotEqual(path, restored);
            Assert.Equal(original, File.ReadAllBytes(restored));
            Assert.Equal("newer file", File.ReadAllText(path));
            // A restored entry leaves the list, and restoring the same id again fails.
            Assert.DoesNotContain(QuarantineManager.GetAll(), e => e.Id == entry.Id);
            Assert.False(QuarantineManager.Restore(entry.Id, out restored, out error));
        }

        [Fact]
        public void FileShieldQuarantinesARiskyDownload()
        {
            string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(downloads);
            string path = Path.Combine(downloads, "setup-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".com");
            ThreatInfo seen = null;
            ManualResetEventSlim detected = new ManualResetEventSlim();
            // Only events for this path count, because EventHub is static and other detections may
            // arrive.
            Action<ThreatInfo> handler = t => { if (t.Path == path) { seen = t; detected.Set(); } };
            EventHub.ThreatDetected += handler;
            using (RealTimeProtection shield = new RealTimeProtection())
            {
                try
                {
                    shield.Start();
                    // The download starts clean and is scanned; its finished content comes within 10 s.
                    File.WriteAllText(path, "partial");
                    // The pause lets the shield scan the clean first version before the content
                    // changes.
                    Thread.Sleep(3000);
                    File.WriteAllText(path, ScanTests.Eicar);
                    // Waits up to 20 s. The shield must quarantine the file and mark the event's
                    // source as File Shield.
                    Assert.True(detected.Wait(TimeSpan.FromSeconds(20)), "File Shield raised no threat");
                    Assert.True(seen.Quarantined);
                    Assert.Equal("File Shield", seen.Source);
                    Assert.False(File.Exists(path));
                }
                finally { EventHub.ThreatDetected -= handler; }
            }
        }

        [Fact]
        public void SettingsStoreNormalisesBadValuesAndSetsABrokenFileAside()
        {
            try
            {
                // Each field is invalid in a different way: the unknown sensitivity becomes
                // Balanced, hour 30 is clamped to 23, and the null exclusions become a non-null
                // list, while the valid false for MinimizeToTray is kept.
                File.WriteAllText(AppPaths.SettingsFile, "{\"Sensitivity\":\"Extreme\",\"ScheduledScanHour\":30,\"Exclusions\":null,\"MinimizeToTray\":false}");
                SettingsStore.Reload();
                Assert.Equal("Balanced", SettingsStore.Current.Sensitivity);
                Assert.Equal(23, SettingsStore.Current.ScheduledScanHour);
                Assert.NotNull(SettingsStore.Current.Exclusions);
                Assert.False(SettingsStore.Current.MinimizeToTray);

                // Unparseable JSON is copied to a .bad file, defaults are loaded, and the settings
                // file is rewritten with them, so MinimizeToTray is back to true.
                File.WriteAllText(AppPaths.SettingsFile, "{ not json");
                SettingsStore.Reload();
                Assert.Equal("{ not json", File.ReadAllText(AppPaths.SettingsFile + ".bad"));
                Assert.True(SettingsStore.Current.MinimizeToTray);
                Assert.Contains("\"MinimizeToTray\":true", File.ReadAllText(AppPaths.SettingsFile));
            }
            finally
            {
                // Deleting the file and reloading leaves default settings for later tests.
                File.Delete(AppPaths.SettingsFile);
                SettingsStore.Reload();
            }
        }
    }
}
