/*
 * Scores files, in-memory buffers and startup command lines for signs of malware and returns a
 * ThreatInfo when something is found, or null. ScanFile is the main path. It weighs the file name
 * and location, reads a sample of the contents, and checks the SHA-256 hash and the bytes against
 * SignatureDatabase. For risky types it then runs text heuristics and a PE header check, and it
 * opens .zip archives, whose entries go through ScanBuffer. A signature match returns at once with
 * score 100; heuristic findings collect in one FindingBuilder per scan and become a threat only
 * when its Score reaches ScanOptions.Threshold. The fields are read-only tables, precompiled
 * regexes and startup folders resolved once at type initialization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace AspisGuard.Core {
    public static class FileScanner {
        /// <summary>
        /// Extensions are compared with OrdinalIgnoreCase and include the leading dot, as
        /// Path.GetExtension returns them, so ".EXE" and ".exe" both match. Executables get the PE
        /// header check, but AnalyzeContent skips them because its heuristics run only for script
        /// and document types.
        /// </summary>
        private static readonly HashSet<string> ExecutableExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            ".exe", ".dll", ".sys", ".scr", ".com", ".pif", ".cpl", ".ocx", ".drv", ".msi", ".msp", ".mst", ".jar"
        };

        /// <summary>
        /// Script types, including .lnk and .url, count together with executables for the startup,
        /// temp-folder and hidden-file name checks, and their decoded text goes through
        /// AnalyzeContent.
        /// </summary>
        private static readonly HashSet<string> ScriptExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            ".bat", ".cmd", ".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".hta", ".lnk", ".url",
            ".reg", ".py", ".php", ".asp", ".aspx", ".jsp", ".sh", ".pl", ".rb"
        };

        /// <summary>
        /// Document types are risky, so they are sampled and hashed whatever their size, and their
        /// text is searched for macro, PowerShell and PDF action markers; they do not trigger the
        /// location checks in AnalyzeName.
        /// </summary>
        private static readonly HashSet<string> DocumentExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            ".doc", ".docm", ".dot", ".dotm", ".xls", ".xlsm", ".xlt", ".xltm", ".ppt", ".pptm", ".pot", ".potm",
            ".pdf", ".rtf", ".one", ".pub", ".html", ".htm", ".mht", ".svg", ".xml"
        };

        /// <summary>
        /// Only .zip is listed because ScanArchive reads archives with ZipArchive. This entry makes
        /// .zip files risky and is also the gate for archive scanning in ScanFile.
        /// </summary>
        private static readonly HashSet<string> ArchiveExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            ".zip"
        };

        /// <summary>
        /// Matched with EndsWith against the whole lowercased file name, so an appended suffix such
        /// as "report.docx.locked" is caught. The loop stops at the first match, so one name adds
        /// the ransom-extension weight only once.
        /// </summary>
        private static readonly string[] RansomExtensions = new string[] {
            ".locked", ".encrypted", ".crypto", ".wncry", ".wncryt", ".locky", ".cerber", ".zepto", ".ryk", ".ryuk",
            ".conti", ".lockbit", ".blacksuit", ".clop", ".revil", ".phobos", ".djvu", ".stop", ".maze", ".egregor",
            ".ragnarok", ".avdn", ".avos", ".benno", ".xxx", ".paym", ".zzzz", ".ecc", ".ezz", ".vault", ".kalash"
        };

        /// <summary>
        /// Compared for exact equality with each PE section name after the name is cut at its first
        /// zero byte and lowercased; entries without a leading dot match names stored that way.
        /// </summary>
        private static readonly string[] PackedSectionNames = new string[] {
            "upx0", "upx1", "upx2", ".aspack", ".adata", ".themida", ".vmp0", ".vmp1", ".enigma", ".petite",
            ".nsp0", ".nsp1", ".packed"
        };

        /// <summary>
        /// Anchored at the end of the name: a common data extension directly followed by a
        /// launchable one. So "invoice.pdf.exe" matches, while "invoice.exe.pdf" and "invoice.pdf"
        /// do not.
        /// </summary>
        private static readonly Regex DoubleExtensionRegex = new Regex(
            @"\.(pdf|docx?|xlsx?|pptx?|jpe?g|png|gif|txt|rtf|csv|mp3|mp4|avi|mkv|zip|rar|7z|iso|img|dwg|psd)\.(exe|scr|com|pif|bat|cmd|js|jse|vbs|vbe|ps1|lnk|hta)$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches a -enc or -encodedcommand switch followed by whitespace and at least 24 base64
        /// characters, wherever it appears, even without the word powershell nearby.
        /// </summary>
        private static readonly Regex EncodedPowerShellRegex = new Regex(
            "-(enc|encodedcommand)\\s+[a-z0-9+/=]{24,}",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Same switch, but preceded on the same line by powershell or pwsh within 100 characters;
        /// the lazy quantifier and the line-break exclusion keep a match within one line. Both
        /// regexes are tested together, so either one adds the single finding.
        /// </summary>
        private static readonly Regex PowerShellEncodedFullRegex = new Regex(
            "(powershell|pwsh)[^\\r\\n]{0,100}?-(enc|encodedcommand)\\s+[a-z0-9+/=]{24,}",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Computed once at type initialization; an empty array makes every startup-location test
        /// false.
        /// </summary>
        private static readonly string[] StartupFolders = BuildStartupFolders();

        /// <summary>
        /// Null or empty (a name with no extension) is never risky. Risky files are sampled and
        /// hashed regardless of size and get content analysis.
        /// </summary>
        public static bool IsRiskyExtension(string extension) {
            if (string.IsNullOrEmpty(extension)) {
                return false;
            }

            return ExecutableExtensions.Contains(extension) || ScriptExtensions.Contains(extension) ||
                DocumentExtensions.Contains(extension) || ArchiveExtensions.Contains(extension);
        }

        /// <summary>
        /// Narrower than IsRiskyExtension: documents and archives are left out, so only launchable
        /// files trigger the location-based name findings.
        /// </summary>
        public static bool IsExecutableOrScript(string extension) {
            return ExecutableExtensions.Contains(extension) || ScriptExtensions.Contains(extension);
        }

        /// <summary>
        /// Returns null when the file is missing, cannot be described by FileInfo, or scores below
        /// the threshold. Cancellation is checked between stages and inside reads, and
        /// OperationCanceledException reaches the caller; most other failures are swallowed so one
        /// bad file does not stop a scan.
        /// </summary>
        public static ThreatInfo ScanFile(string path, ScanOptions options, System.Threading.CancellationToken token) {
            // A null options object falls back to defaults so Threshold, MaxContentBytes and
            // ScanArchives can always be read.
            if (options == null) {
                options = new ScanOptions();
            }

            token.ThrowIfCancellationRequested();

            FileInfo info;
            // FileInfo can throw on malformed or overlong paths; such paths, and files that no
            // longer exist, count as nothing to report.
            try {
                info = new FileInfo(path);
                if (!info.Exists) {
                    return null;
                }
            } catch {
                return null;
            }

            string extension = Path.GetExtension(path);
            bool risky = IsRiskyExtension(extension);
            FindingBuilder builder = new FindingBuilder();

            // Name checks run first and feed the same builder as the content checks, so name and
            // content weights end up in one score. An error here drops only the name findings.
            try {
                AnalyzeName(path, info.Name, extension, info.Attributes, builder);
            } catch {
            }

            // Empty files skip reading and hashing entirely; only name findings can flag them, and
            // the hash is reported empty.
            if (info.Length == 0) {
                return FinishIfThreat(builder, path, path, false, string.Empty, 0, options, "Scanner");
            }

            // Size gates by example: a non-risky 1 MiB file is not sampled (over 512 KiB) but is
            // hashed from disk (not over 2 MiB). A non-risky 3 MiB file gets neither and can only
            // be flagged by its name. Risky files always get both.
            bool wantSample = risky || info.Length <= 512 * 1024;
            bool wantHash = risky || info.Length <= 2 * 1024 * 1024;

            byte[] sample = null;
            bool wholeFile = false;
            if (wantSample) {
                sample = ReadSample(path, info.Length, options.MaxContentBytes, token, out wholeFile);
            }

            string sha = string.Empty;
            if (wantHash) {
                token.ThrowIfCancellationRequested();
                try {
                    // The in-memory sample is hashed only when ReadSample confirms it holds the
                    // entire file at the length seen earlier. A head-and-tail sample would give a
                    // different hash, so in that case the file is hashed from disk.
                    if (sample != null && wholeFile) {
                        sha = HashUtil.Sha256Hex(sample, 0, sample.Length);
                    } else {
                        sha = HashUtil.Sha256File(path);
                    }
                } catch {
                    sha = string.Empty;
                }
            }

            // A known hash wins over everything else: it returns at once with score 100, ignoring
            // name findings and the threshold.
            if (!string.IsNullOrEmpty(sha)) {
                HashSignature hashMatch = SignatureDatabase.MatchHash(sha);
                if (hashMatch != null) {
                    return MakeSignatureThreat(path, path, false, hashMatch.Name, hashMatch.Severity, sha, info.Length, "Scanner");
                }
            }

            // The byte-pattern lookup runs on the sample of every sampled file, risky or not.
            // Heuristics on the decoded text and the PE header run only for risky extensions.
            if (sample != null && sample.Length > 0) {
                token.ThrowIfCancellationRequested();
                PatternSignature pattern = SignatureDatabase.MatchBytes(sample, 0, sample.Length);
                if (pattern != null) {
                    return MakeSignatureThreat(path, path, false, pattern.Name, pattern.Severity, sha, info.Length, "Scanner");
                }

                if (risky) {
                    string text = DecodeText(sample);
                    AnalyzeContent(text, extension, path, builder);
                    if (ExecutableExtensions.Contains(extension)) {
                        AnalyzePortableExecutable(sample, builder);
                    }
                }
            }

            // Archive scanning comes after the outer file's own checks and returns the first inner
            // threat found; the outer file's heuristic findings are then not reported.
            if (options.ScanArchives && ArchiveExtensions.Contains(extension)) {
                token.ThrowIfCancellationRequested();
                ThreatInfo archiveThreat = ScanArchive(path, extension, options, token);
                if (archiveThreat != null) {
                    return archiveThreat;
                }
            }

            // With no signature or archive hit, the accumulated heuristic score alone decides.
            return FinishIfThreat(builder, path, path, false, sha, info.Length, options, "Scanner");
        }

        /// <summary>
        /// Scans bytes already in memory, such as an extracted archive entry. displayPath names the
        /// item in reports, fileName supplies the extension, and containerPath is the file on disk.
        /// Unlike ScanFile, the whole buffer is hashed and pattern-matched with no size gate, and
        /// archives inside the buffer are not opened.
        /// </summary>
        public static ThreatInfo ScanBuffer(byte[] data, string displayPath, string fileName, string containerPath,
            bool insideArchive, ScanOptions options, System.Threading.CancellationToken token) {
            if (options == null) {
                options = new ScanOptions();
            }

            token.ThrowIfCancellationRequested();
            if (data == null) {
                data = new byte[0];
            }

            string extension = Path.GetExtension(fileName);
            bool risky = IsRiskyExtension(extension);
            FindingBuilder builder = new FindingBuilder();

            // A buffer has no real file attributes, so default attributes are passed and the
            // hidden-file test never fires.
            AnalyzeName(displayPath, fileName, extension, default(FileAttributes), builder);

            string sha = string.Empty;
            // An empty buffer gets no hash or content checks and can be flagged only by its name.
            if (data.Length > 0) {
                sha = HashUtil.Sha256Hex(data, 0, data.Length);
                HashSignature hashMatch = SignatureDatabase.MatchHash(sha);
                if (hashMatch != null) {
                    return MakeSignatureThreat(displayPath, containerPath, insideArchive, hashMatch.Name, hashMatch.Severity, sha, data.Length, "Archive");
                }

                PatternSignature pattern = SignatureDatabase.MatchBytes(data, 0, data.Length);
                if (pattern != null) {
                    return MakeSignatureThreat(displayPath, containerPath, insideArchive, pattern.Name, pattern.Severity, sha, data.Length, "Archive");
                }

                if (risky) {
                    string text = DecodeText(data);
                    AnalyzeContent(text, extension, displayPath, builder);
                    if (ExecutableExtensions.Contains(extension)) {
                        AnalyzePortableExecutable(data, builder);
                    }
                }
            }

            return FinishIfThreat(builder, displayPath, containerPath, insideArchive, sha, data.Length, options, "Archive");
        }

        /// <summary>
        /// Scores a startup entry's command line, not a file, and returns null for a null or empty
        /// command. The result's Size is the command's length in characters, and no hash is set.
        /// </summary>
        public static ThreatInfo AnalyzeStartupCommand(string name, string command, ScanOptions options) {
            if (string.IsNullOrEmpty(command)) {
                return null;
            }

            if (options == null) {
                options = new ScanOptions();
            }

            // AnalyzeCommandText expects lowercase text because all its search literals are
            // lowercase; its regexes ignore case anyway.
            string lower = command.ToLowerInvariant();
            FindingBuilder builder = new FindingBuilder();
            AnalyzeCommandText(lower, builder);

            // Same threshold rule as FinishIfThreat, but the threat name is fixed instead of
            // coming from ThreatName.
            if (builder.Score < options.Threshold) {
                return null;
            }

            return new ThreatInfo {
                Path = "Startup: " + (name ?? "item"),
                ContainerPath = string.Empty,
                Name = "Heur.Suspicious.StartupCommand",
                Score = builder.Score,
                Severity = SeverityFor(builder.Score),
                Reasons = string.Join(" | ", builder.Reasons.ToArray()),
                Size = command.Length,
                FromStartup = true,
                Source = "Startup Guard"
            };
        }

        /// <summary>
        /// Opens the archive read-only and scans entries in order through ScanBuffer, returning the
        /// first threat. Limits bound the work: at most 300 non-null entries are inspected, entries
        /// of zero size or over 16 MiB are skipped, and the loop stops once the declared sizes of
        /// entries taken add up to more than 64 MiB. Any failure other than cancellation, such as a
        /// corrupt archive, yields null.
        /// </summary>
        private static ThreatInfo ScanArchive(string path, string extension, ScanOptions options, System.Threading.CancellationToken token) {
            try {
                using (FileStream stream = OpenShared(path)) {
                    using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Read, false)) {
                        long totalBytes = 0;
                        int inspected = 0;
                        for (int i = 0; i < archive.Entries.Count && inspected < 300; i++) {
                            token.ThrowIfCancellationRequested();
                            ZipArchiveEntry entry = archive.Entries[i];
                            if (entry == null) {
                                continue;
                            }

                            // Skipped entries still count toward the 300, so empty entries and
                            // directory entries (which have an empty Name) use up the budget.
                            inspected++;
                            if (string.IsNullOrEmpty(entry.Name) || entry.Length <= 0 || entry.Length > 16 * 1024 * 1024) {
                                continue;
                            }

                            // Uses the declared uncompressed Length before anything is read. For
                            // example, 30 MiB entries are skipped outright as too large, while
                            // with five 15 MiB entries the loop stops at the fifth, when the total
                            // reaches 75 MiB.
                            totalBytes += entry.Length;
                            if (totalBytes > 64L * 1024 * 1024) {
                                break;
                            }

                            byte[] content;
                            try {
                                using (Stream entryStream = entry.Open()) {
                                    using (MemoryStream buffer = new MemoryStream((int)entry.Length)) {
                                        byte[] chunk = new byte[64 * 1024];
                                        int read;
                                        int totalRead = 0;
                                        // Reading stops at the declared length even if the stream
                                        // would yield more, so an entry cannot grow the buffer
                                        // past what was counted.
                                        int target = (int)Math.Min(entry.Length, 16L * 1024 * 1024);
                                        while (totalRead < target && (read = entryStream.Read(chunk, 0, Math.Min(chunk.Length, target - totalRead))) > 0) {
                                            buffer.Write(chunk, 0, read);
                                            totalRead += read;
                                            token.ThrowIfCancellationRequested();
                                        }
                                        content = buffer.ToArray();
                                    }
                                }
                            } catch {
                                continue;
                            }

                            // The "!" joins the archive path and the entry's path inside it to
                            // form the reported location, for example a.zip!docs/x.js.
                            string innerPath = path + "!" + entry.FullName;
                            ThreatInfo threat = ScanBuffer(content, innerPath, entry.FullName, path, true, options, token);
                            if (threat != null) {
                                return threat;
                            }
                        }
                    }
                }
            } catch (OperationCanceledException) {
                throw;
            } catch {
            }

            return null;
        }

        /// <summary>
        /// Signature hits always score 100. A null or empty signature name becomes
        /// Malware.Signature, and an empty container path falls back to the display path, as for a
        /// file on disk.
        /// </summary>
        private static ThreatInfo MakeSignatureThreat(string displayPath, string containerPath, bool insideArchive, string name, string severity,
            string sha, long size, string source) {
            return new ThreatInfo {
                Path = displayPath,
                ContainerPath = string.IsNullOrEmpty(containerPath) ? displayPath : containerPath,
                Name = string.IsNullOrEmpty(name) ? "Malware.Signature" : name,
                Severity = NormalizeSeverity(severity),
                Score = 100,
                Reasons = "Matched signature: " + (string.IsNullOrEmpty(name) ? "Malware.Signature" : name),
                Sha256 = sha == null ? string.Empty : sha,
                Size = size,
                InsideArchive = insideArchive,
                Source = source
            };
        }

        /// <summary>
        /// Turns the builder into a ThreatInfo only when Score meets options.Threshold. For
        /// example, a Score of 60 against a threshold of 50 gives a Medium threat, while against a
        /// threshold of 70 it gives null.
        /// </summary>
        private static ThreatInfo FinishIfThreat(FindingBuilder builder, string displayPath, string containerPath, bool insideArchive,
            string sha, long size, ScanOptions options, string source) {
            if (builder.Score < options.Threshold) {
                return null;
            }

            return new ThreatInfo {
                Path = displayPath,
                ContainerPath = string.IsNullOrEmpty(containerPath) ? displayPath : containerPath,
                Name = ThreatName(builder),
                Score = builder.Score,
                Severity = SeverityFor(builder.Score),
                Reasons = string.Join(" | ", builder.Reasons.ToArray()),
                Sha256 = sha == null ? string.Empty : sha,
                Size = size,
                InsideArchive = insideArchive,
                FromStartup = builder.Startup,
                Source = source
            };
        }

        /// <summary>
        /// Picks one name from the builder's flags in fixed priority: ransomware first, then
        /// script, shortcut, packed PE, double extension and startup. So a ransom note that also
        /// has a double extension is named Heur.Ransomware.
        /// </summary>
        private static string ThreatName(FindingBuilder builder) {
            if (builder.Ransom) {
                return "Heur.Ransomware";
            }
            if (builder.Script) {
                return "Heur.Suspicious.Script";
            }
            if (builder.Shortcut) {
                return "Heur.Suspicious.Shortcut";
            }
            if (builder.Packed) {
                return "Heur.Packed.PE";
            }
            if (builder.DoubleExtension) {
                return "Heur.DoubleExtension";
            }
            if (builder.Startup) {
                return "Heur.Suspicious.Startup";
            }
            return "Heur.Suspicious.File";
        }

        /// <summary>
        /// Score bands: 85 and up is High, 55 to 84 is Medium, below 55 is Low; for example, 60
        /// gives Medium.
        /// </summary>
        private static string SeverityFor(int score) {
            if (score >= 85) {
                return "High";
            }
            if (score >= 55) {
                return "Medium";
            }
            return "Low";
        }

        /// <summary>
        /// Maps a signature's severity to one of the three known values, ignoring case; null, empty
        /// or any other text becomes High.
        /// </summary>
        private static string NormalizeSeverity(string severity) {
            if (string.Equals(severity, "Low", StringComparison.OrdinalIgnoreCase)) {
                return "Low";
            }
            if (string.Equals(severity, "Medium", StringComparison.OrdinalIgnoreCase)) {
                return "Medium";
            }
            return "High";
        }

        /// <summary>
        /// These checks use only the name and location, so they work for files on disk and archive
        /// entries alike. Each hit passes a weight to FindingBuilder.Add and may set a flag read by
        /// ThreatName. The startup, temp and hidden-folder checks need an executable or script
        /// extension.
        /// </summary>
        private static void AnalyzeName(string fullPath, string fileName, string extension, FileAttributes attributes, FindingBuilder builder) {
            // Lowercased once so the ordinal suffix and substring tests in IsRansomNote match
            // regardless of case.
            string lowerName = (fileName ?? string.Empty).ToLowerInvariant();

            if (DoubleExtensionRegex.IsMatch(lowerName)) {
                builder.Add("double-extension", "File name uses a disguised double extension", 65);
                builder.DoubleExtension = true;
            }

            // Uses the unmodified name, since lowercasing does not change the code points being
            // looked for.
            if (ContainsDirectionOverride(fileName)) {
                builder.Add("unicode-override", "File name contains a Unicode direction override", 60);
            }

            if (IsRansomNote(lowerName)) {
                builder.Add("ransom-note", "File name matches a ransomware note pattern", 70);
                builder.Ransom = true;
            }

            foreach (string ransom in RansomExtensions) {
                if (lowerName.EndsWith(ransom, StringComparison.OrdinalIgnoreCase)) {
                    builder.Add("ransom-extension", "File uses a known ransomware extension", 55);
                    builder.Ransom = true;
                    break;
                }
            }

            // A launchable file in a startup folder also sets the Startup flag, which
            // FinishIfThreat copies into FromStartup.
            if (IsExecutableOrScript(extension) && IsStartupPath(fullPath)) {
                builder.Add("startup-item", "Executable or script starts automatically at sign-in", 25);
                builder.Startup = true;
            }

            if (IsExecutableOrScript(extension) && IsTemporaryPath(fullPath)) {
                builder.Add("temp-executable", "Executable or script is running from a temporary folder", 12);
            }

            // All three conditions are needed, and attributes come from the file system, so this
            // never fires for archive entries.
            if (IsExecutableOrScript(extension) && IsHidden(attributes) && IsUserContentPath(fullPath)) {
                builder.Add("hidden-user-executable", "Hidden executable or script in a user content folder", 12);
            }

            // .lnk is also a script extension, so a startup shortcut collects both the
            // startup-item and the startup-shortcut weights.
            if (string.Equals(extension, ".lnk", StringComparison.OrdinalIgnoreCase) && IsStartupPath(fullPath)) {
                builder.Add("startup-shortcut", "Startup shortcut will launch automatically", 12);
                builder.Shortcut = true;
            }
        }

        /// <summary>
        /// Precondition: text is lowercase, as DecodeText returns it, because every search literal
        /// is lowercase and string.Contains is ordinal. Only script and document types are
        /// searched; other extensions return with no findings. The checks are independent substring
        /// tests, so one file can collect many weights.
        /// </summary>
        private static void AnalyzeContent(string text, string extension, string displayPath, FindingBuilder builder) {
            if (string.IsNullOrEmpty(text)) {
                return;
            }

            bool scriptFile = ScriptExtensions.Contains(extension);
            bool documentFile = DocumentExtensions.Contains(extension);

            if (scriptFile || documentFile) {
                bool powerShellSeen = text.Contains("powershell") || text.Contains("pwsh");

                bool iexSeen = text.Contains("invoke-expression") || text.Contains("iex(") || text.Contains("iex ") ||
                    text.Contains("|iex") || text.Contains(";iex") || text.Contains("iex;");
                bool downloadSeen = text.Contains("downloadstring") || text.Contains("downloadfile") || text.Contains("downloaddata");
                bool base64Seen = text.Contains("frombase64string");
                bool shellSeen = text.Contains("wscript.shell");
                bool hiddenWindow = text.Contains("windowstyle") && text.Contains("hidden");
                bool bypassPolicy = text.Contains("bypass") || text.Contains("noprofile");

                // The download cradle and base64-exec findings exclude each other: a file with
                // IEX, a download call and FromBase64String gets only the cradle weight, though
                // ps-frombase64 below can still add its own.
                if ((iexSeen || text.Contains("invoke-expression")) && downloadSeen) {
                    builder.Add("ps-download-cradle", "PowerShell download-and-execute cradle", 85);
                    builder.Script = true;
                } else if (iexSeen && base64Seen) {
                    builder.Add("ps-base64-exec", "PowerShell executes base64-encoded code", 70);
                    builder.Script = true;
                }

                if (base64Seen && (powerShellSeen || iexSeen)) {
                    builder.Add("ps-frombase64", "Encoded command hidden with FromBase64String", 55);
                    builder.Script = true;
                }

                if (PowerShellEncodedFullRegex.IsMatch(text) || EncodedPowerShellRegex.IsMatch(text)) {
                    builder.Add("ps-encoded-command", "PowerShell encoded command line", 75);
                    builder.Script = true;
                }

                if (powerShellSeen && hiddenWindow && bypassPolicy) {
                    builder.Add("ps-hidden-bypass", "Hidden PowerShell execution with policy bypass", 45);
                    builder.Script = true;
                }

                if (text.Contains("mshta") && text.Contains("http")) {
                    builder.Add("mshta-remote", "MSHTA launches remote content", 60);
                    builder.Script = true;
                }

                if (text.Contains("rundll32") && (text.Contains("javascript:") || text.Contains("url.dll"))) {
                    builder.Add("rundll32-script", "Rundll32 executes script content", 80);
                    builder.Script = true;
                }

                if (text.Contains("regsvr32") && text.Contains("scrobj.dll")) {
                    builder.Add("regsvr32-scriptlet", "Regsvr32 loads a remote scriptlet", 70);
                    builder.Script = true;
                }

                if (text.Contains("certutil") && (text.Contains("-urlcache") || text.Contains("-decode"))) {
                    builder.Add("certutil-download", "Certutil used to download or decode a payload", 65);
                    builder.Script = true;
                }

                if (text.Contains("bitsadmin") && text.Contains("/transfer")) {
                    builder.Add("bitsadmin-transfer", "BITSAdmin transfers a remote payload", 65);
                    builder.Script = true;
                }

                // The base finding is added for any WScript.Shell reference; the two follow-ups
                // add weight only when the shell runs something or appears with PowerShell,
                // cmd.exe or a web address.
                if (shellSeen) {
                    builder.Add("wscript-shell", "Script creates a Windows Script Host shell", 20);
                    builder.Script = true;
                    if (text.Contains(".run")) {
                        builder.Add("wscript-run", "Windows Script Host launches another process", 25);
                    }
                    if (powerShellSeen || text.Contains("cmd.exe") || text.Contains("http")) {
                        builder.Add("wscript-launch", "Script host launches a shell or downloads content", 20);
                    }
                }

                if (text.Contains("createobject") && shellSeen) {
                    builder.Add("createobject-shell", "COM object creates a command shell", 20);
                }

                // Needs both an auto-run macro entry name and a shell call; either one alone adds
                // nothing.
                bool autoOpenMacro = text.Contains("autoopen") || text.Contains("document_open") || text.Contains("workbook_open");
                bool shellCommand = text.Contains("wscript.shell") || text.Contains("shell(") || text.Contains("shell \"") || text.Contains("shell\"");
                if (autoOpenMacro && shellCommand) {
                    builder.Add("macro-autoexec", "Document macro runs a command when opened", 75);
                    builder.Script = true;
                }

                if (text.Contains("activexobject") && text.Contains("eval(")) {
                    builder.Add("activex-eval", "ActiveX and dynamic code execution", 50);
                    builder.Script = true;
                }

                // These three backup and recovery tampering checks mark the file as ransomware for
                // naming, even with no ransom note or ransom extension.
                if (text.Contains("vssadmin") && text.Contains("delete") && text.Contains("shadows")) {
                    builder.Add("shadow-copy-delete", "Deletes volume shadow copies", 95);
                    builder.Ransom = true;
                }

                if (text.Contains("wbadmin") && text.Contains("delete") && text.Contains("catalog")) {
                    builder.Add("backup-catalog-delete", "Deletes the Windows backup catalog", 85);
                    builder.Ransom = true;
                }

                if (text.Contains("bcdedit") && text.Contains("recoveryenabled")) {
                    builder.Add("recovery-disable", "Disables Windows recovery", 80);
                    builder.Ransom = true;
                }

                if (text.Contains("schtasks") && text.Contains("/create") && (powerShellSeen || text.Contains("http") || text.Contains("mshta"))) {
                    builder.Add("scheduled-task-persistence", "Creates a scheduled task for a remote payload", 55);
                    builder.Script = true;
                }

                if (text.Contains("currentversion\\run") && (powerShellSeen || text.Contains("wscript") || text.Contains("mshta") || text.Contains("http"))) {
                    builder.Add("run-key-persistence", "Adds a downloader to the Run registry key", 55);
                    builder.Script = true;
                }

                if (text.Contains("invoke-webrequest") || text.Contains("start-bitstransfer")) {
                    builder.Add("download-command", "Downloads content from the network", 20);
                }

                if (text.Contains("net.webclient")) {
                    builder.Add("webclient", "Uses a .NET web client", 15);
                }

                // pdfScript keeps the weaker pdf-launch finding from stacking on top of
                // pdf-auto-javascript for the same PDF.
                bool pdfScript = false;
                if (string.Equals(extension, ".pdf", StringComparison.OrdinalIgnoreCase) && text.Contains("/openaction") && text.Contains("/js")) {
                    if (text.Contains("eval") || text.Contains("unescape") || text.Contains("launch")) {
                        builder.Add("pdf-auto-javascript", "PDF runs JavaScript automatically when opened", 60);
                        builder.Script = true;
                        pdfScript = true;
                    }
                }

                if (string.Equals(extension, ".pdf", StringComparison.OrdinalIgnoreCase) && !pdfScript && text.Contains("/launch") && text.Contains("/openaction")) {
                    builder.Add("pdf-launch", "PDF launches an external action when opened", 40);
                }

                // The shortcut flag depends on the score so far, which includes name findings
                // added earlier to this builder; a .lnk scoring under 30 is not marked as a
                // shortcut here.
                if (string.Equals(extension, ".lnk", StringComparison.OrdinalIgnoreCase) && builder.Score >= 30) {
                    builder.Shortcut = true;
                }

                // The web shell check applies only to server-side script types and needs both a
                // request parameter source and an eval or execute call.
                string serverExtension = extension.ToLowerInvariant();
                if (serverExtension == ".php" || serverExtension == ".asp" || serverExtension == ".aspx" || serverExtension == ".jsp") {
                    bool webParam = text.Contains("$_post") || text.Contains("$_get") || text.Contains("$_request") || text.Contains("request.getparameter");
                    bool evalSeen = text.Contains("eval(") || text.Contains("execute(");
                    if (evalSeen && webParam) {
                        builder.Add("webshell", "Server script accepts and executes request code", 65);
                        builder.Script = true;
                    }
                }
            }
        }

        /// <summary>
        /// Command-line counterpart of the content checks, with its own weights. It sets no flags
        /// and expects lowercase input. Unlike AnalyzeContent, it also accepts " -w " as the
        /// window-style switch.
        /// </summary>
        private static void AnalyzeCommandText(string lower, FindingBuilder builder) {
            if (PowerShellEncodedFullRegex.IsMatch(lower) || EncodedPowerShellRegex.IsMatch(lower)) {
                builder.Add("cmd-encoded", "Encoded PowerShell command", 75);
            }
            if (lower.Contains("powershell") && (lower.Contains("windowstyle") || lower.Contains(" -w ")) && lower.Contains("hidden")) {
                builder.Add("cmd-hidden", "Hidden PowerShell execution", 40);
            }
            if (lower.Contains("mshta") && lower.Contains("http")) {
                builder.Add("cmd-mshta", "MSHTA remote launch", 60);
            }
            if (lower.Contains("rundll32") && lower.Contains("javascript:")) {
                builder.Add("cmd-rundll", "Rundll32 script execution", 80);
            }
            if (lower.Contains("regsvr32") && lower.Contains("scrobj.dll")) {
                builder.Add("cmd-regsvr", "Regsvr32 scriptlet execution", 70);
            }
            if (lower.Contains("certutil") && lower.Contains("urlcache")) {
                builder.Add("cmd-certutil", "Certutil download", 65);
            }
            if (lower.Contains("wscript") && (lower.Contains("temp") || lower.Contains("appdata"))) {
                builder.Add("cmd-wscript-temp", "Script host launches a file from a temporary location", 35);
            }
        }

        /// <summary>
        /// Walks the PE/COFF headers in the sample: the DOS MZ signature, the PE offset at 0x3C,
        /// the PE signature, then the section count and optional-header size from the file header.
        /// It then reads the entry point RVA from the optional header and each 40-byte section
        /// header. Any inconsistency returns silently, and exceptions from out-of-range reads are
        /// swallowed, so malformed files add no findings.
        /// </summary>
        private static void AnalyzePortableExecutable(byte[] data, FindingBuilder builder) {
            try {
                if (data.Length < 256 || data[0] != 0x4D || data[1] != 0x5A) {
                    return;
                }

                int peOffset = BitConverter.ToInt32(data, 0x3C);
                // The offset must leave room for the 4-byte signature and the 20-byte file header
                // before the data ends.
                if (peOffset <= 0 || peOffset + 24 >= data.Length) {
                    return;
                }

                if (data[peOffset] != 0x50 || data[peOffset + 1] != 0x45 || data[peOffset + 2] != 0x00 || data[peOffset + 3] != 0x00) {
                    return;
                }

                int sectionCount = BitConverter.ToUInt16(data, peOffset + 6);
                int optionalSize = BitConverter.ToUInt16(data, peOffset + 20);
                int optionalOffset = peOffset + 24;
                // A count of zero or above 96 is treated as an unusable header.
                if (sectionCount <= 0 || sectionCount > 96) {
                    return;
                }

                // Ensures the whole section table lies inside the buffer, so the per-section reads
                // below stay in range.
                if (optionalOffset + optionalSize + sectionCount * 40 > data.Length) {
                    return;
                }

                uint entryPoint = BitConverter.ToUInt32(data, optionalOffset + 16);
                int sectionTable = optionalOffset + optionalSize;
                int matchedPackers = 0;
                bool entryInSection = false;

                for (int i = 0; i < sectionCount; i++) {
                    int entry = sectionTable + i * 40;
                    // Section names are up to 8 bytes long and end at the first zero byte; each
                    // byte is cast straight to a char.
                    StringBuilder nameBuilder = new StringBuilder(8);
                    for (int j = 0; j < 8; j++) {
                        byte value = data[entry + j];
                        if (value == 0) {
                            break;
                        }
                        nameBuilder.Append((char)value);
                    }
                    string name = nameBuilder.ToString().ToLowerInvariant();

                    uint virtualSize = BitConverter.ToUInt32(data, entry + 8);
                    uint virtualAddress = BitConverter.ToUInt32(data, entry + 12);
                    uint rawSize = BitConverter.ToUInt32(data, entry + 16);

                    for (int j = 0; j < PackedSectionNames.Length; j++) {
                        if (name == PackedSectionNames[j]) {
                            matchedPackers++;
                            break;
                        }
                    }

                    // The larger of the virtual and raw sizes is taken as the section's extent, so
                    // the entry point counts as inside if either size covers it.
                    uint span = Math.Max(virtualSize, rawSize);
                    if (entryPoint >= virtualAddress && entryPoint < virtualAddress + span) {
                        entryInSection = true;
                    }
                }

                if (matchedPackers > 0) {
                    // The weight is 40 when two or more sections carry listed packer names,
                    // otherwise 30.
                    builder.Add("packed-sections", "Executable uses known packer section names", matchedPackers > 1 ? 40 : 30);
                    builder.Packed = true;
                }

                // A zero entry point is not tested against the sections.
                if (entryPoint != 0 && !entryInSection) {
                    builder.Add("entry-outside-section", "Executable entry point is outside all sections", 25);
                }
            } catch {
            }
        }

        /// <summary>
        /// Turns bytes into lowercase text for the substring checks, decoding at most the first 3
        /// MiB. UTF-16LE is chosen on an FF FE byte order mark, or when more than one in eight of
        /// the odd-position bytes in the first 4 KiB are zero. Otherwise ASCII is used, which turns
        /// bytes above 0x7F into '?'. Example: 4096 bytes give 2048 odd positions and a threshold
        /// of 512 zeros.
        /// </summary>
        private static string DecodeText(byte[] data) {
            if (data == null || data.Length == 0) {
                return string.Empty;
            }

            int length = Math.Min(data.Length, 3 * 1024 * 1024);
            bool likelyUtf16 = false;
            // Buffers of 4 bytes or fewer are always decoded as ASCII.
            if (length > 4) {
                if (data[0] == 0xFF && data[1] == 0xFE) {
                    likelyUtf16 = true;
                } else {
                    int zeros = 0;
                    int sample = Math.Min(length, 4096);
                    for (int i = 1; i < sample; i += 2) {
                        if (data[i] == 0) {
                            zeros++;
                        }
                    }
                    if (zeros > sample / 8) {
                        likelyUtf16 = true;
                    }
                }
            }

            Encoding encoding = likelyUtf16 ? Encoding.Unicode : Encoding.ASCII;
            string text = encoding.GetString(data, 0, length);
            return text.ToLowerInvariant();
        }

        /// <summary>
        /// Reads at most maxBytes from the file: files no larger than that are read completely,
        /// larger ones yield a head and tail sample. wholeFile is true only when every byte was
        /// read and the length matches the size seen before opening. Returns null for an empty file
        /// or any error except cancellation, which is rethrown.
        /// </summary>
        private static byte[] ReadSample(string path, long expectedLength, int maxBytes, System.Threading.CancellationToken token, out bool wholeFile) {
            wholeFile = false;

            try {
                using (FileStream stream = OpenShared(path)) {
                    long length = stream.Length;
                    if (length <= 0) {
                        return null;
                    }

                    if (length <= maxBytes) {
                        byte[] data = new byte[(int)length];
                        int offset = 0;
                        while (offset < data.Length) {
                            token.ThrowIfCancellationRequested();
                            int read = stream.Read(data, offset, data.Length - offset);
                            if (read <= 0) {
                                break;
                            }
                            offset += read;
                        }

                        // A length change between FileInfo and opening, or a short read, clears
                        // wholeFile, so the caller hashes from disk instead of trusting the
                        // sample.
                        wholeFile = offset == data.Length && length == expectedLength;
                        if (offset == data.Length) {
                            return data;
                        }

                        // A short read returns a trimmed copy, so callers never see trailing zero
                        // padding.
                        byte[] exact = new byte[offset];
                        Array.Copy(data, exact, offset);
                        return exact;
                    }

                    // Five eighths of the budget go to the start of the file and the rest to the
                    // end. For example, maxBytes of 800 gives a 500-byte head and a 300-byte tail.
                    // The result is the head followed directly by the tail, not one contiguous
                    // region of the file.
                    int headSize = maxBytes * 5 / 8;
                    int tailSize = maxBytes - headSize;
                    byte[] buffer = new byte[maxBytes];

                    int headRead = 0;
                    while (headRead < headSize) {
                        token.ThrowIfCancellationRequested();
                        int read = stream.Read(buffer, headRead, headSize - headRead);
                        if (read <= 0) {
                            break;
                        }
                        headRead += read;
                    }

                    if (length > tailSize) {
                        stream.Seek(-tailSize, SeekOrigin.End);
                        int tailRead = 0;
                        while (tailRead < tailSize) {
                            token.ThrowIfCancellationRequested();
                            int read = stream.Read(buffer, headSize + tailRead, tailSize - tailRead);
                            if (read <= 0) {
                                break;
                            }
                            tailRead += read;
                        }

                        if (headRead + tailRead != maxBytes) {
                            byte[] partial = new byte[headRead + tailRead];
                            Array.Copy(buffer, partial, partial.Length);
                            return partial;
                        }
                    }

                    return buffer;
                }
            } catch (OperationCanceledException) {
                throw;
            } catch {
                return null;
            }
        }

        /// <summary>
        /// Opens for reading while letting other processes keep the file open for reading, writing
        /// or deletion. Up to three attempts are made; each IOException, such as a sharing
        /// violation, is followed by a 120 ms pause, and after the third the last one is rethrown.
        /// Exceptions of other types, such as access denied, propagate on the first attempt.
        /// </summary>
        private static FileStream OpenShared(string path) {
            IOException lastError = null;
            for (int attempt = 0; attempt < 3; attempt++) {
                try {
                    return new FileStream(path, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete,
                        128 * 1024, FileOptions.SequentialScan);
                } catch (IOException ex) {
                    lastError = ex;
                    System.Threading.Thread.Sleep(120);
                }
            }

            if (lastError != null) {
                throw lastError;
            }
            throw new IOException("Unable to open file");
        }

        /// <summary>
        /// Flags five Unicode bidirectional override and isolate control characters, which can make
        /// a name display its characters in a different order than they are stored.
        /// </summary>
        private static bool ContainsDirectionOverride(string fileName) {
            if (string.IsNullOrEmpty(fileName)) {
                return false;
            }

            for (int i = 0; i < fileName.Length; i++) {
                char value = fileName[i];
                if (value == 0x202E || value == 0x202D || value == 0x2066 || value == 0x2067 || value == 0x2068) {
                    return true;
                }
            }
            return false;
        }

        private static bool IsHidden(FileAttributes attributes) {
            return (attributes & FileAttributes.Hidden) == FileAttributes.Hidden;
        }

        /// <summary>
        /// Precondition: lowerName is lowercase, since the ordinal tests use lowercase literals.
        /// Only .txt, .html and .htm names qualify. For example, "how_to_decrypt.txt" matches
        /// through "decrypt" plus "how", while "how_to_decrypt.pdf" does not.
        /// </summary>
        private static bool IsRansomNote(string lowerName) {
            if (lowerName.EndsWith(".txt", StringComparison.Ordinal) ||
                lowerName.EndsWith(".html", StringComparison.Ordinal) ||
                lowerName.EndsWith(".htm", StringComparison.Ordinal)) {
                if (lowerName.Contains("decrypt") && (lowerName.Contains("readme") || lowerName.Contains("how") || lowerName.Contains("instruction"))) {
                    return true;
                }
                if (lowerName.Contains("recover") && lowerName.Contains("files")) {
                    return true;
                }
                if (lowerName.Contains("restore") && lowerName.Contains("files")) {
                    return true;
                }
                if (lowerName.Contains("your_files") && lowerName.Contains("encrypted")) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Collects the per-user and all-users Startup folders, skipping any that cannot be
        /// resolved, so the result may be empty.
        /// </summary>
        private static string[] BuildStartupFolders() {
            List<string> folders = new List<string>();
            try {
                string userStartup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
                if (!string.IsNullOrEmpty(userStartup)) {
                    folders.Add(userStartup);
                }
            } catch {
            }
            try {
                string commonStartup = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup);
                if (!string.IsNullOrEmpty(commonStartup)) {
                    folders.Add(commonStartup);
                }
            } catch {
            }
            return folders.ToArray();
        }

        private static bool IsStartupPath(string path) {
            return IsUnderAny(path, StartupFolders);
        }

        /// <summary>
        /// Covers the user's temp path and the Windows Temp folder; a lookup error means the path
        /// is not temporary.
        /// </summary>
        private static bool IsTemporaryPath(string path) {
            if (string.IsNullOrEmpty(path)) {
                return false;
            }
            try {
                string temp = Path.GetTempPath();
                string windowsTemp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp");
                return IsUnder(path, temp) || IsUnder(path, windowsTemp);
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Treats Desktop, the profile's Downloads folder and Documents as user content. Downloads
        /// is built from the profile path rather than looked up.
        /// </summary>
        private static bool IsUserContentPath(string path) {
            if (string.IsNullOrEmpty(path)) {
                return false;
            }
            try {
                string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                string downloads = Path.Combine(profile, "Downloads");
                string documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                return IsUnder(path, desktop) || IsUnder(path, downloads) || IsUnder(path, documents);
            } catch {
                return false;
            }
        }

        private static bool IsUnderAny(string path, string[] folders) {
            for (int i = 0; i < folders.Length; i++) {
                if (IsUnder(path, folders[i])) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Both paths are made absolute, and the folder gets exactly one trailing separator before
        /// a case-insensitive prefix test. So C:\Temp2\x.exe is not under C:\Temp, and a folder is
        /// not under itself. Invalid paths return false.
        /// </summary>
        public static bool IsUnder(string path, string folder) {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(folder)) {
                return false;
            }

            try {
                string full = Path.GetFullPath(path);
                string prefix = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                    Path.DirectorySeparatorChar;
                return full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
            } catch {
                return false;
            }
        }
    }
}
