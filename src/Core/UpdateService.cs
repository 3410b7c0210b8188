/*
 * Fetches definitions JSON over HTTPS or reads it from a local file, then hands it to Install.
 * Install parses and checks the JSON before saving it as the external definitions file and
 * reloading SignatureDatabase. Every outcome, including a failure, comes back as an UpdateResult
 * message instead of an exception. A lock serialises the version check, save and reload, so two
 * installs cannot interleave, and each successful result stamps Settings.LastUpdate.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;

namespace AspisGuard.Core {
    /// <summary>The outcome of a definitions update or import, shown as-is in Settings.</summary>
    public class UpdateResult {
        public bool Success { get; private set; }
        public string Message { get; private set; }

        public UpdateResult(bool success, string message) { Success = success; Message = message; }
    }

    /// <summary>
    /// Installs external definitions from an HTTPS feed or a local file. Both paths validate the
    /// JSON first, so a broken download never replaces working definitions.
    /// </summary>
    public static class UpdateService {
        /// <summary>
        /// Thirty seconds, applied both to getting the response and to each read of the response
        /// stream.
        /// </summary>
        private const int TimeoutMilliseconds = 30000;
        private static readonly object Gate = new object();

        public static UpdateResult CheckForUpdates(string url) {
            // A null URL is treated as empty, and surrounding whitespace is trimmed before the
            // checks.
            url = (url ?? string.Empty).Trim();
            if (url.Length == 0) return new UpdateResult(false, "No update URL configured. Enter an HTTPS definitions URL first.");
            if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return new UpdateResult(false, "Refused: the update URL must start with https://.");
            string json;
            try {
                // The OR adds TLS 1.2 to the process-wide protocol set and keeps any protocols
                // already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Timeout = TimeoutMilliseconds;
                request.ReadWriteTimeout = TimeoutMilliseconds;
                request.UserAgent = AppInfo.Name + "/" + AppInfo.Version;
                using (WebResponse response = request.GetResponse()) {
                    // The body is decoded as UTF-8, whatever encoding the response headers
                    // declare.
                    using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) json = reader.ReadToEnd();
                }
            } catch (Exception ex) {
                Log.Error("Definitions update from " + url + " failed", ex);
                // GetBaseException reports the innermost cause, such as the socket or TLS error,
                // rather than a wrapping exception.
                return new UpdateResult(false, "Update check failed: " + ex.GetBaseException().Message);
            }
            // A download replaces the installed definitions only when its version is newer.
            return Install(json, true);
        }

        public static UpdateResult ImportFromFile(string path) {
            string json;
            // A read failure is returned as a message and is not logged.
            try { json = File.ReadAllText(path); } catch (Exception ex) { return new UpdateResult(false, "Cannot read the definitions file: " + ex.Message); }
            // A manual import installs even when its version is not above the installed one.
            return Install(json, false);
        }

        /// <summary>
        /// Validates definitions JSON and installs it as AppPaths.ExternalDefinitions. With
        /// onlyIfNewer, a version not above the installed one leaves the file alone.
        /// </summary>
        private static UpdateResult Install(string json, bool onlyIfNewer) {
            DefinitionsFile file;
            // Any parse exception becomes null, so malformed JSON takes the same refusal path as a
            // file with no usable entry.
            try { file = JsonUtil.Deserialize<DefinitionsFile>(json); } catch { file = null; }
            if (file == null || !HasValidEntry(file)) return new UpdateResult(false, "Refused: not a definitions file with a valid hash or pattern.");
            string message;
            lock (Gate) {
                try {
                    // For example, with version 5 installed, a download of version 5 reports "up
                    // to date" and writes nothing, while version 6 is saved and reloaded.
                    if (onlyIfNewer && file.Version <= SignatureDatabase.Version) {
                        message = "Definitions are up to date: " + SignatureDatabase.Summary;
                    } else {
                        // The file is written before Reload so that the reload reads the new
                        // definitions.
                        JsonUtil.SaveAtomic(AppPaths.ExternalDefinitions, file);
                        SignatureDatabase.Reload();
                        message = "Definitions installed: " + SignatureDatabase.Summary;
                        Log.Info(message);
                    }
                } catch (Exception ex) {
                    Log.Error("Installing definitions failed", ex);
                    // On failure, LastUpdate is left unchanged.
                    return new UpdateResult(false, "Installing definitions failed: " + ex.Message);
                }
            }
            // This is also stamped for the "up to date" outcome, because the check itself
            // succeeded.
            SettingsStore.Current.LastUpdate = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            SettingsStore.Save();
            return new UpdateResult(true, message);
        }

        /// <summary>
        /// One usable hash or compilable pattern is enough for the file to pass; the other entries
        /// may still be invalid.
        /// </summary>
        private static bool HasValidEntry(DefinitionsFile file) {
            if (file.Hashes != null) {
                foreach (HashSignature sig in file.Hashes) if (sig != null && SignatureDatabase.IsSha256(sig.Sha256)) return true;
            }
            if (file.Patterns != null) {
                foreach (PatternSignature sig in file.Patterns) if (sig != null && SignatureDatabase.CompilePattern(sig.Name, sig.Severity, sig.Hex) != null) return true;
            }
            return false;
        }
    }
}
