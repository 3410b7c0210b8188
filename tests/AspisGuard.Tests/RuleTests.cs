/*
 * Exercises three groups of scanner rules: heuristic verdicts under three sensitivity levels,
 * wildcard folder exclusions in a custom scan, and quarantine of a whole archive. Each test calls
 * the static entry points of AspisGuard.Core directly. Samples go into freshly named folders so
 * runs do not collide. The exclusion test edits the process-wide SettingsStore.Current exclusion
 * list, so it clears that list both before the scan and in a finally block.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using AspisGuard.Core;
using Xunit;

namespace AspisGuard.Tests
{
    public class RuleTests
    {
        /// <summary>
        /// The six hex characters from a new GUID give each call a distinct folder. The folder is
        /// created before its path is returned, so callers can write into it at once.
        /// </summary>
        private static string UserFolder(string name)
        {
            // Under HOME rather than TMPDIR, so the temporary-folder rule adds no points.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), name + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(path);
            return path;
        }

        [Fact]
        public void SensitivityThresholdsDecideWhichHeuristicFindingsAreThreats()
        {
            string folder = UserFolder("rules");
            string hidden = Path.Combine(folder, "hidden.ps1");
            File.WriteAllText(hidden, "powershell -windowstyle hidden -noprofile -file job.ps1");
            string encoded = Path.Combine(folder, "encoded.ps1");
            File.WriteAllText(encoded, "powershell -enc SQBFAFgAIAAoAE4AZQB3AC0ATwBiAGoAZQBjAHQAKQA=");
            // The content is a harmless word, so only the two-extension file name can produce the
            // Heur.DoubleExtension finding.
            string disguised = Path.Combine(folder, "invoice.pdf.exe");
            File.WriteAllText(disguised, "hello");
            // The extension is upper case and the body evals posted input; the test requires only
            // a non-null result, not a particular name.
            string webshell = Path.Combine(folder, "upload.PHP");
            File.WriteAllText(webshell, "<?php eval($_POST['c']); ?>");
            // The balanced options have no Sensitivity set, so these asserts also fix what the
            // default level reports.
            ScanOptions low = new ScanOptions { Sensitivity = "Low" }, balanced = new ScanOptions(), high = new ScanOptions { Sensitivity = "High" };

            Assert.Null(FileScanner.ScanFile(hidden, balanced, CancellationToken.None));
            ThreatInfo hiddenThreat = FileScanner.ScanFile(hidden, high, CancellationToken.None);
            Assert.Equal(new[] { "Heur.Suspicious.Script", "Low" }, new[] { hiddenThreat.Name, hiddenThreat.Severity });

            Assert.Null(FileScanner.ScanFile(encoded, low, CancellationToken.None));
            ThreatInfo encodedThreat = FileScanner.ScanFile(encoded, balanced, CancellationToken.None);
            Assert.Equal(new[] { "Heur.Suspicious.Script", "Medium" }, new[] { encodedThreat.Name, encodedThreat.Severity });

            Assert.Equal("Heur.DoubleExtension", FileScanner.ScanFile(disguised, balanced, CancellationToken.None).Name);
            Assert.NotNull(FileScanner.ScanFile(webshell, balanced, CancellationToken.None));
        }

        [Fact]
        public void WildcardExclusionSkipsMatchingFoldersOnly()
        {
            string root = UserFolder("exclude");
            foreach (string sub in new[] { "skipme", "keep" })
                File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(root, sub)).FullName, "eicar.com"), ScanTests.Eicar);
            SettingsStore.Current.Exclusions.Clear();
            // Each ? matches one character, so "skip??" covers "skipme" but not "keep".
            SettingsStore.Current.Exclusions.Add(Path.Combine(root, "skip??"));
            try
            {
                // The excluded folder's file is also named as a target of its own.
                ScanSummary summary = ScanEngine.Run(ScanKind.Custom, new[] { root, Path.Combine(root, "skipme", "eicar.com") }, null, null, CancellationToken.None);
                // Only the keep copy may be reported, which proves the exclusion also covers the
                // file passed as its own target.
                Assert.Equal(new[] { Path.Combine(root, "keep", "eicar.com") }, summary.Threats.Select(t => t.Path).ToArray());
            }
            finally { SettingsStore.Current.Exclusions.Clear(); }
        }

        [Fact]
        public void VaultTakesWholeArchivesAndReportsMissingItems()
        {
            string zipPath = Path.Combine(Scratch.NewFolder("vault-zip"), "bundle.zip");
            using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                using (StreamWriter w = new StreamWriter(zip.CreateEntry("inner.com").Open())) w.Write(ScanTests.Eicar);
            ThreatInfo threat = FileScanner.ScanFile(zipPath, null, CancellationToken.None);
            // The EICAR text sits in the zip's only entry, so the finding must come from inside
            // the archive.
            Assert.True(threat.InsideArchive);

            string message, error;
            Assert.True(QuarantineManager.Quarantine(threat, out message), message);
            // The whole zip leaves its original path, not just the entry.
            Assert.False(File.Exists(zipPath));
            Assert.Contains(QuarantineManager.GetAll(), e => e.OriginalPath == zipPath);
            // The same threat is quarantined a second time after its file is gone, so the call
            // must fail and explain why.
            Assert.False(QuarantineManager.Quarantine(threat, out message));
            Assert.NotEmpty(message);
            Assert.False(QuarantineManager.Delete("no-such-item", out error));
            Assert.NotEmpty(error);

            int failed;
            // The count is checked as at least one because other tests may also have left items in
            // the shared vault. After DeleteAll, both the listing and TotalSize must be empty.
            Assert.True(QuarantineManager.DeleteAll(out failed) >= 1);
            Assert.Equal(0, failed);
            Assert.Empty(QuarantineManager.GetAll());
            Assert.Equal(0, QuarantineManager.TotalSize);
        }
    }
}
