/*
 * Measures and deletes disposable files for a PC Cleaner. GetCategories builds a fixed list of
 * five folder areas plus the Recycle Bin, and Analyze and Clean narrow that list to the ids they
 * receive through Selected. A folder area is walked by Collect, and the Recycle Bin is handled by
 * the Windows shell. Analyze only adds up sizes and counts. Clean deletes the collected files,
 * then removes the subfolders Collect listed that are left empty, and it reports its totals to
 * StatsStore and the log even when cancellation stops it partway.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace AspisGuard.Core {
    /// <summary>
    /// One area the PC Cleaner measures and empties: the files matching Pattern under Folder, or
    /// the Recycle Bin. An empty Folder (a system folder this platform lacks) measures 0.
    /// </summary>
    public class CleanerCategory {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Left empty when the special folder it is built from is unavailable; Collect then returns
        /// no files, so the category measures and frees nothing.
        /// </summary>
        public string Folder { get; set; }
        public string Pattern { get; set; }
        /// <summary>
        /// When true, Folder and Pattern are not used; the shell's Recycle Bin query and empty
        /// calls decide the numbers instead.
        /// </summary>
        public bool RecycleBin { get; set; }
    }

    /// <summary>
    /// CategoryId holds the Id of the CleanerCategory it measures, so a caller can match results
    /// back to GetCategories.
    /// </summary>
    public class CleanerCategoryResult {
        public string CategoryId { get; set; }
        public long Bytes { get; set; }
        public int Files { get; set; }
    }

    /// <summary>
    /// Failed counts folder files whose deletion threw, plus one for each failed attempt to empty
    /// the Recycle Bin.
    /// </summary>
    public class CleanupResult {
        public long BytesFreed { get; set; }
        public int FilesDeleted { get; set; }
        public int Failed { get; set; }
    }

    public static class CleanerEngine {
        private const string RecycleBinId = "recycle-bin";
        /// <summary>
        /// These flags are OR-ed together in EmptyRecycleBin so the shell empties the bin without a
        /// confirmation dialog, a progress window or a sound.
        /// </summary>
        private const uint SHERB_NOCONFIRMATION = 0x1;
        private const uint SHERB_NOPROGRESSUI = 0x2;
        private const uint SHERB_NOSOUND = 0x4;

        /// <summary>
        /// Mirrors the shell's query structure; cbSize must be set to the marshalled size before
        /// each call, which QueryRecycleBin does.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SHQUERYRBINFO {
            public int cbSize;
            public long i64Size;
            public long i64NumItems;
        }

        /// <summary>
        /// Both shell calls are made with a null root path, so they act on the Recycle Bins of all
        /// drives rather than one drive.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHQueryRecycleBinW")]
        private static extern int SHQueryRecycleBin(string pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHEmptyRecycleBinW")]
        private static extern int SHEmptyRecycleBin(IntPtr hwnd, string pszRootPath, uint dwFlags);

        /// <summary>
        /// Builds a new list on every call. Each folder goes through Under, so a special folder
        /// that resolves to an empty string gives an empty Folder rather than a path relative to
        /// the working directory.
        /// </summary>
        public static List<CleanerCategory> GetCategories() {
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return new List<CleanerCategory> {
                new CleanerCategory { Id = "user-temp", Name = "Temporary files", Description = "Files programs left in your temporary folder", Folder = Path.GetTempPath(), Pattern = "*" },
                new CleanerCategory { Id = "windows-temp", Name = "Windows temporary files", Description = "Temporary files in the Windows folder", Folder = Under(windows, "Temp"), Pattern = "*" },
                new CleanerCategory { Id = "windows-update", Name = "Windows Update cache", Description = "Update packages Windows Update has already downloaded", Folder = Under(windows, Path.Combine("SoftwareDistribution", "Download")), Pattern = "*" },
                new CleanerCategory { Id = "thumbnails", Name = "Thumbnail cache", Description = "Picture previews that Explorer rebuilds when needed", Folder = Under(local, Path.Combine("Microsoft", "Windows", "Explorer")), Pattern = "thumbcache_*.db" },
                new CleanerCategory { Id = "crash-dumps", Name = "Crash dumps", Description = "Memory dumps saved when programs crashed", Folder = Under(local, "CrashDumps"), Pattern = "*" },
                new CleanerCategory { Id = RecycleBinId, Name = "Recycle Bin", Description = "Deleted files still kept in the Recycle Bin", Folder = string.Empty, Pattern = string.Empty, RecycleBin = true }
            };
        }

        /// <summary>Every category but the Recycle Bin, whose files the user may still want back.</summary>
        public static IEnumerable<string> DefaultSelectedIds() {
            // Lazy: categories are read only as the caller enumerates, and the Recycle Bin's id is
            // never yielded.
            foreach (CleanerCategory category in GetCategories())
                if (!category.RecycleBin) yield return category.Id;
        }

        /// <summary>
        /// Unknown ids are ignored, and results come in GetCategories order rather than the order
        /// of ids. A category whose folder is missing still gets a result with 0 bytes and 0 files.
        /// </summary>
        public static List<CleanerCategoryResult> Analyze(List<string> ids, CancellationToken token) {
            List<CleanerCategoryResult> results = new List<CleanerCategoryResult>();
            foreach (CleanerCategory category in Selected(ids)) {
                token.ThrowIfCancellationRequested();
                CleanerCategoryResult result = new CleanerCategoryResult { CategoryId = category.Id };
                if (category.RecycleBin) {
                    SHQUERYRBINFO info;
                    // If the shell query fails, the Recycle Bin result stays at 0 bytes and 0
                    // files instead of raising an error.
                    if (QueryRecycleBin(out info)) { result.Bytes = info.i64Size; result.Files = (int)info.i64NumItems; }
                } else {
                    foreach (FileInfo file in Collect(category, null, token)) {
                        // A file whose length cannot be read, for instance because it vanished
                        // after listing, is counted in neither total.
                        try { result.Bytes += file.Length; result.Files++; } catch { }
                    }
                }
                results.Add(result);
            }
            return results;
        }

        /// <summary>
        /// Deletes the selected categories' files, skipping (and counting as failed) those in use
        /// or denied. Subfolders left empty go; each category's own folder stays.
        /// </summary>
        public static CleanupResult Clean(List<string> ids, IntPtr ownerWindow, CancellationToken token) {
            // The result is created outside the try so the finally block can log and record
            // whatever was freed before a cancellation exception.
            CleanupResult result = new CleanupResult();
            try {
                foreach (CleanerCategory category in Selected(ids)) {
                    token.ThrowIfCancellationRequested();
                    if (category.RecycleBin) { EmptyRecycleBin(ownerWindow, result); continue; }
                    // Filled by Collect in walk order, so every folder appears before the folders
                    // inside it.
                    List<string> subfolders = new List<string>();
                    foreach (FileInfo file in Collect(category, subfolders, token)) {
                        token.ThrowIfCancellationRequested();
                        try {
                            // The length is read first because the file is gone after the delete
                            // and could no longer be measured.
                            long length = file.Length;
                            // Clearing attributes such as read-only lets File.Delete remove files
                            // it would otherwise refuse.
                            File.SetAttributes(file.FullName, FileAttributes.Normal);
                            File.Delete(file.FullName);
                            result.BytesFreed += length;
                            result.FilesDeleted++;
                        } catch { result.Failed++; }
                    }
                    // Deepest first, so a folder's emptied children are gone before it is tried;
                    // a folder that still holds something is left alone.
                    for (int i = subfolders.Count - 1; i >= 0; i--) {
                        // Only the subfolders Collect listed are tried, never the category's own
                        // folder. A folder that cannot be read or deleted is quietly left in
                        // place.
                        try { if (Directory.GetFileSystemEntries(subfolders[i]).Length == 0) Directory.Delete(subfolders[i]); } catch { }
                    }
                }
            } finally {
                // What was freed before a Stop still counts.
                if (result.BytesFreed > 0) StatsStore.RecordJunkCleaned(result.BytesFreed);
                // Logs the ids exactly as passed, including ones that matched no category. It also
                // runs after a cancellation, showing the partial totals.
                Log.Info("Cleanup: categories=" + string.Join(",", ids) + ", files=" + result.FilesDeleted + ", bytes=" + result.BytesFreed + ", failed=" + result.Failed);
            }
            return result;
        }

        private static List<CleanerCategory> Selected(List<string> ids) {
            // Matching ignores case, and duplicate ids collapse into one, so no category is
            // processed twice.
            HashSet<string> wanted = new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase);
            return GetCategories().FindAll(c => wanted.Contains(c.Id));
        }

        /// <summary>
        /// Returns an empty path when the root is empty, so a missing special folder leads to an
        /// empty Folder rather than a relative path.
        /// </summary>
        private static string Under(string root, string path) { return string.IsNullOrEmpty(root) ? string.Empty : Path.Combine(root, path); }

        /// <summary>
        /// The files matching the category's pattern anywhere under its folder; subfolders, when
        /// asked for, are added in walk order (parents before children). Unreadable folders and
        /// links to folders are skipped.
        /// </summary>
        private static List<FileInfo> Collect(CleanerCategory category, List<string> subfolders, CancellationToken token) {
            // Walks depth-first with an explicit stack. The pattern filters only files; every
            // subfolder is descended into whatever its name.
            List<FileInfo> files = new List<FileInfo>();
            if (string.IsNullOrEmpty(category.Folder) || !Directory.Exists(category.Folder)) return files;
            Stack<DirectoryInfo> directories = new Stack<DirectoryInfo>();
            directories.Push(new DirectoryInfo(category.Folder));
            while (directories.Count > 0) {
                token.ThrowIfCancellationRequested();
                DirectoryInfo directory = directories.Pop();
                try {
                    files.AddRange(directory.GetFiles(category.Pattern));
                    foreach (DirectoryInfo child in directory.GetDirectories()) {
                        // Junctions and symbolic links to folders are neither walked nor listed,
                        // so the walk stays inside the category's folder and cannot loop.
                        if ((child.Attributes & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint) continue;
                        directories.Push(child);
                        // A child is listed when its parent is opened, which is before its own
                        // children are found. Example: A holds B and C, and C holds D; the list
                        // becomes B, C, C\D, and Clean tries C\D, C, B.
                        if (subfolders != null) subfolders.Add(child.FullName);
                    }
                } catch { }
            }
            return files;
        }

        private static bool QueryRecycleBin(out SHQUERYRBINFO info) {
            // The shell rejects the structure unless cbSize matches its marshalled size, so it is
            // set before the call.
            info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf(typeof(SHQUERYRBINFO)) };
            // A return of 0 means success; any other HRESULT, or a failed native call, is reported
            // as false.
            try { return SHQueryRecycleBin(null, ref info) == 0; }
            catch (Exception ex) { Log.Error("Recycle Bin query failed", ex); return false; }
        }

        private static void EmptyRecycleBin(IntPtr ownerWindow, CleanupResult result) {
            SHQUERYRBINFO info;
            // The shell reports an error for emptying a bin that is already empty, so that is
            // not tried.
            if (!QueryRecycleBin(out info) || info.i64NumItems == 0) return;
            int hr;
            try { hr = SHEmptyRecycleBin(ownerWindow, null, SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND); }
            catch (Exception ex) { Log.Error("Emptying the Recycle Bin failed", ex); result.Failed++; return; }
            // HRESULTs are negative as ints; "X8" prints the full 32-bit pattern as eight hex
            // digits.
            if (hr != 0) { Log.Warn("Emptying the Recycle Bin failed: HRESULT 0x" + hr.ToString("X8")); result.Failed++; return; }
            // The freed totals come from the query made before emptying, because the bin reports
            // nothing once it has been emptied.
            result.BytesFreed += info.i64Size;
            result.FilesDeleted += (int)info.i64NumItems;
        }
    }
}
