using System;
using System.IO;

namespace AspisGuard.Core
{
    /// <summary>A single finding: a file (or entry inside an archive) judged suspicious.</summary>
    public class ThreatInfo
    {
        public string Path { get; set; }           // real path on disk
        public string ContainerPath { get; set; }  // archive path when the file is inside one
        public string Name { get; set; }           // display name
        public string Severity { get; set; }       // High / Medium / Low
        public int Score { get; set; }
        public string Reasons { get; set; }
        public string Sha256 { get; set; }
        public long Size { get; set; }
        public DateTime DetectedUtc { get; set; }
        public bool InsideArchive { get; set; }
        public bool FromStartup { get; set; }
        public bool Quarantined { get; set; }
        public string Source { get; set; }

        public ThreatInfo()
        {
            Path = string.Empty;
            ContainerPath = string.Empty;
            Name = string.Empty;
            Severity = "Medium";
            Reasons = string.Empty;
            Sha256 = string.Empty;
            DetectedUtc = DateTime.UtcNow;
            Source = "Scanner";
        }

        public string FileName
        {
            // Falls back to the raw path when it holds characters GetFileName rejects.
            get { try { return System.IO.Path.GetFileName(Path); } catch { return Path; } }
        }
    }

    /// <summary>Tunables handed to the analysis engine.</summary>
    public class ScanOptions
    {
        public string Sensitivity { get; set; }
        public bool ScanArchives { get; set; }
        public int MaxContentBytes { get; set; }

        public ScanOptions()
        {
            Sensitivity = "Balanced";
            ScanArchives = true;
            MaxContentBytes = 8 * 1024 * 1024;
        }

        /// <summary>Score threshold for the configured sensitivity.</summary>
        public int Threshold
        {
            get
            {
                // Lower threshold means more findings: High flags at score 30, Low only at 85; any
                // other value, including null, uses 55.
                if (Sensitivity == "High") return 30;
                if (Sensitivity == "Low") return 85;
                return 55;                               // Balanced default
            }
        }

        public static ScanOptions FromSettings()
        {
            Settings s = SettingsStore.Current;
            // MaxContentBytes is not taken from settings and keeps its 8 MiB default.
            return new ScanOptions { Sensitivity = s.Sensitivity, ScanArchives = s.ScanArchives };
        }
    }
}
