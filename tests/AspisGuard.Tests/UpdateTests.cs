/*
 * Tests the definitions update path: importing a local definitions.json, fetching one over HTTPS
 * from a local feed process, and rejecting bad input. All three tests share process-wide
 * SignatureDatabase and SettingsStore state. xUnit creates a new instance for each test, so
 * Dispose stops only a feed that the same test started through StartFeed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using AspisGuard.Core;
using Xunit;

namespace AspisGuard.Tests
{
    /// <summary>Definitions import and HTTPS update; versions sit above whatever is installed.</summary>
    public class UpdateTests : IDisposable
    {
        /// <summary>
        /// Only StartFeed sets this field. It stays null in the other tests, so Dispose returns at
        /// once.
        /// </summary>
        private Process feed;

        [Fact]
        public void ImportedHashFindsFileWithThoseBytes()
        {
            string root = Scratch.NewFolder("import");
            // 4096 random bytes are asserted clean first, so the later hit can only come from the
            // imported hash.
            byte[] bytes = new byte[4096];
            new Random().NextBytes(bytes);
            string sample = Path.Combine(root, "sample.bin");
            File.WriteAllBytes(sample, bytes);
            Assert.Null(FileScanner.ScanFile(sample, null, CancellationToken.None));

            string sha = HashUtil.Sha256Hex(bytes, 0, bytes.Length);
            // A version five above the current one makes the import count as newer.
            UpdateResult result = UpdateService.ImportFromFile(WriteDefinitions(root, SignatureDatabase.Version + 5, sha));
            Assert.True(result.Success, result.Message);
            ThreatInfo threat = FileScanner.ScanFile(sample, null, CancellationToken.None);
            // The null-conditional lets a missed detection fail this assert, rather than throwing
            // NullReferenceException.
            Assert.Equal("Test.Update", threat?.Name);
            Assert.Equal(sha, threat.Sha256);
        }

        [Fact]
        public void CheckInstallsNewerFeedThenReportsUpToDate()
        {
            string folder = Scratch.NewFolder("feed");
            long version = SignatureDatabase.Version + 10;
            // Sixty-four 'a' characters have the shape of a SHA-256 hex digest, so the file passes
            // hash validation.
            WriteDefinitions(folder, version, new string('a', 64));
            string url = "https://localhost:" + StartFeed(folder) + "/definitions.json";
            // LastUpdate is cleared so that the later NotEqual proves the check wrote it.
            SettingsStore.Current.LastUpdate = string.Empty;

            UpdateResult first = UpdateService.CheckForUpdates(url);
            Assert.True(first.Success, first.Message);
            Assert.Equal(version, SignatureDatabase.Version);
            Assert.NotEqual(string.Empty, SettingsStore.Current.LastUpdate);
            // The second check sees the version just installed, so it should succeed and report
            // "up to date".
            UpdateResult second = UpdateService.CheckForUpdates(url);
            Assert.True(second.Success, second.Message);
            Assert.Contains("up to date", second.Message);
        }

        [Fact]
        public void RefusesPlainHttpAndFilesWithoutValidEntries()
        {
            long before = SignatureDatabase.Version;
            Assert.Contains("https://", UpdateService.CheckForUpdates("http://localhost/definitions.json").Message);
            string root = Scratch.NewFolder("bad");
            // The entry's hash is not valid. After this, a file with malformed JSON must also be
            // rejected, and the version must be unchanged after both.
            string bad = WriteDefinitions(root, before + 20, "not-a-hash");
            Assert.False(UpdateService.ImportFromFile(bad).Success);
            File.WriteAllText(bad, "{ not json");
            Assert.False(UpdateService.ImportFromFile(bad).Success);
            Assert.Equal(before, SignatureDatabase.Version);
        }

        public void Dispose()
        {
            if (feed == null) return;
            // Kill runs only while the process is still running. WaitForExit then lets it finish
            // before its handle is disposed.
            if (!feed.HasExited) feed.Kill();
            feed.WaitForExit();
            feed.Dispose();
        }

        private static string WriteDefinitions(string folder, long version, string sha)
        {
            string path = Path.Combine(folder, "definitions.json");
            JsonUtil.SaveAtomic(path, new DefinitionsFile
            {
                Version = version,
                Hashes = new List<HashSignature> { new HashSignature { Sha256 = sha, Name = "Test.Update", Severity = "High" } },
                Patterns = new List<PatternSignature> { new PatternSignature { Name = "Test.Bad", Hex = "4D5" } }
            });
            return path;
        }

        /// <summary>Starts stubs/feed_server.py (on PATH in test.sh) and trusts its certificate.</summary>
        private int StartFeed(string folder)
        {
            string certs = Scratch.NewFolder("feed-cert");
            // Passes the folder, port 0 and the certificate folder, then takes the port in use
            // from the first line the server prints.
            feed = Process.Start(new ProcessStartInfo("feed_server.py", "\"" + folder + "\" 0 \"" + certs + "\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true
            });
            int port = int.Parse(feed.StandardOutput.ReadLine());
            using (Process sync = Process.Start(new ProcessStartInfo("cert-sync", "--user \"" + Path.Combine(certs, "cert.pem") + "\"")
            {
                UseShellExecute = false, RedirectStandardOutput = true
            }))
            {
                // Reading all output before WaitForExit keeps a full output pipe from blocking the
                // child. A nonzero exit code fails the test before any HTTPS request is made.
                sync.StandardOutput.ReadToEnd();
                sync.WaitForExit();
                Assert.Equal(0, sync.ExitCode);
            }
            return port;
        }
    }
}
