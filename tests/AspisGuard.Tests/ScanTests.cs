/*
 * Runs one end-to-end custom scan over a folder that mixes signature, script and archive threats
 * with a clean file and an excluded subfolder. The scan expects exactly three findings. Scratch
 * supplies unique temp folders that the other test classes use as well.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using AspisGuard.Core;
using Xunit;

namespace AspisGuard.Tests
{
    public class ScanTests
    {
        /// <summary>
        /// This is the standard antivirus test string. It is internal so that RuleTests can write
        /// the same sample.
        /// </summary>
        internal const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

        [Fact]
        public void CustomScanFindsSignatureScriptAndArchiveThreatsButNotCleanOrExcludedFiles()
        {
            string root = Scratch.NewFolder("scan");
            File.WriteAllText(Path.Combine(root, "eicar.com"), Eicar);
            File.WriteAllText(Path.Combine(root, "cradle.ps1"), "IEX (New-Object Net.WebClient).DownloadString('http://example.test/a.ps1'); Invoke-Expression $x; -EncodedCommand SQBFAFgA");
            // The inner entry ends in .txt, so the archive finding cannot rest on the entry's
            // extension.
            using (ZipArchive zip = ZipFile.Open(Path.Combine(root, "bundle.zip"), ZipArchiveMode.Create))
                using (StreamWriter w = new StreamWriter(zip.CreateEntry("inner.txt").Open())) w.Write(Eicar);
            File.WriteAllText(Path.Combine(root, "notes.txt"), "shopping list: milk, bread");
            string excluded = Directory.CreateDirectory(Path.Combine(root, "excluded")).FullName;
            File.WriteAllText(Path.Combine(excluded, "eicar2.com"), Eicar);
            SettingsStore.Current.Exclusions.Clear();
            // The same EICAR text inside this folder must not be reported once the folder is
            // excluded.
            SettingsStore.Current.Exclusions.Add(excluded);
            try
            {
                ScanSummary summary = ScanEngine.Run(ScanKind.Custom, new[] { root }, new ScanOptions(), null, CancellationToken.None);
                // Archive findings are named by their container, so the zip itself appears in the
                // list. Sorting the names makes the comparison independent of scan order.
                string[] found = summary.Threats.Select(t => Path.GetFileName(t.InsideArchive ? t.ContainerPath : t.Path)).OrderBy(n => n).ToArray();
                Assert.Equal(new[] { "bundle.zip", "cradle.ps1", "eicar.com" }, found);
            }
            finally { SettingsStore.Current.Exclusions.Clear(); }
        }
    }

    internal static class Scratch
    {
        /// <summary>A new empty folder under the scratch TMPDIR that test.sh sets.</summary>
        public static string NewFolder(string name)
        {
            // Eight GUID hex characters keep parallel or repeated tests from sharing a folder.
            string path = Path.Combine(Path.GetTempPath(), name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
