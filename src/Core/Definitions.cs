using System.Collections.Generic;

namespace AspisGuard.Core {
    /// <summary>An exact SHA-256 signature.</summary>
    public class HashSignature {
        public string Sha256 { get; set; }
        public string Name { get; set; }
        public string Severity { get; set; }
    }

    /// <summary>A byte pattern in hex, "?" marking a wildcard nibble.</summary>
    public class PatternSignature {
        public string Name { get; set; }
        public string Severity { get; set; }
        public string Hex { get; set; }
    }

    /// <summary>A pattern ready for matching: values pre-masked, one mask per byte.</summary>
    public class CompiledPattern {
        public string Name { get; set; }
        public string Severity { get; set; }
        public byte[] Values { get; set; }
        public byte[] Masks { get; set; }
        public bool HasExactFirstByte { get; set; }
        public byte FirstValue { get; set; }
    }

    /// <summary>The external definitions file.</summary>
    public class DefinitionsFile {
        public long Version { get; set; }
        public string Updated { get; set; }
        public List<HashSignature> Hashes { get; set; }
        public List<PatternSignature> Patterns { get; set; }
    }
}
