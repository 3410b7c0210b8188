/*
 * Checks CleanerEngine against real folders: measuring and cleaning the user temp folder,
 * measuring and emptying a Trash layout built under XDG_DATA_HOME, and a cancelled analysis. Each
 * category is found by its properties rather than a fixed id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AspisGuard.Core;
using Xunit;

namespace AspisGuard.Tests
{
    public class CleanerTests
    {
        /// <summary>
        /// First throws if no category matches, so a missing category fails the test at this point.
        /// </summary>
        private static string IdWhere(Func<CleanerCategory, bool> match) { return CleanerEngine.GetCategories().First(match).Id; }

        [Fact]
        public void UserTempIsMeasuredAndCleanedKeepingTheTempFolder()
        {
            string id = IdWhere(c => c.Folder == Path.GetTempPath());
            Assert.Contains(id, CleanerEngine.DefaultSelectedIds());
            // The last assertions expect this folder to be gone after cleaning the temp category,
            // so it has to lie under the temp folder.
            string root = Scratch.NewFolder("cleaner");
            string nested = Directory.CreateDirectory(Path.Combine(root, "nested")).FullName;
            File.WriteAllBytes(Path.Combine(root, "a.tmp"), new byte[1000]);
            File.WriteAllBytes(Path.Combine(nested, "b.log"), new byte[2345]);

            CleanerCategoryResult analyzed = CleanerEngine.Analyze(new List<string> { id }, CancellationToken.None).Single();
            // These are lower bounds because the temp folder can hold other files besides the 1000
            // + 2345 = 3345 bytes written here.
            Assert.True(analyzed.Bytes >= 3345 && analyzed.Files >= 2);

            long before = StatsStore.Current.JunkCleanedBytes;
            CleanupResult cleaned = CleanerEngine.Clean(new List<string> { id }, IntPtr.Zero, CancellationToken.None);
            Assert.True(cleaned.BytesFreed >= 3345 && cleaned.FilesDeleted >= 2);
            // The stats counter must rise by exactly the bytes reported freed.
            Assert.Equal(before + cleaned.BytesFreed, StatsStore.Current.JunkCleanedBytes);
            // The contents are removed but the temp folder itself stays.
            Assert.False(Directory.Exists(root));
            Assert.True(Directory.Exists(Path.GetTempPath()));
        }

        [Fact]
        public void RecycleBinIsMeasuredAndEmptiedThroughTheShell()
        {
            string id = IdWhere(c => c.RecycleBin);
            Assert.DoesNotContain(id, CleanerEngine.DefaultSelectedIds());
            // A Trash folder with a files part for the data and an info part holding one
            // .trashinfo record per top-level item.
            string trash = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "Trash");
            string files = Directory.CreateDirectory(Path.Combine(trash, "files")).FullName;
            string info = Directory.CreateDirectory(Path.Combine(trash, "info")).FullName;
            File.WriteAllBytes(Path.Combine(files, "report.doc"), new byte[700]);
            Directory.CreateDirectory(Path.Combine(files, "photos"));
            File.WriteAllBytes(Path.Combine(files, "photos", "p1.jpg"), new byte[300]);
            File.WriteAllBytes(Path.Combine(files, "photos", "p2.jpg"), new byte[24]);
            foreach (string name in new[] { "report.doc", "photos" })
                File.WriteAllText(Path.Combine(info, name + ".trashinfo"), "[Trash Info]\nPath=/home/user/" + name + "\nDeletionDate=2024-01-01T10:00:00\n");

            CleanerCategoryResult analyzed = CleanerEngine.Analyze(new List<string> { id }, CancellationToken.None).Single();
            // 700 + 300 + 24 = 1024 bytes. Files counts the two top-level items, report.doc and
            // the photos folder, not the three files inside them.
            Assert.Equal(1024, analyzed.Bytes);
            Assert.Equal(2, analyzed.Files);

            CleanupResult cleaned = CleanerEngine.Clean(new List<string> { id }, IntPtr.Zero, CancellationToken.None);
            Assert.Equal(1024, cleaned.BytesFreed);
            Assert.Equal(2, cleaned.FilesDeleted);
            Assert.Equal(0, cleaned.Failed);
            // Emptying must clear both the data and the info records.
            Assert.Empty(Directory.GetFileSystemEntries(files));
            Assert.Empty(Directory.GetFileSystemEntries(info));
        }

        [Fact]
        public void CancelledAnalyzeThrows()
        {
            List<string> all = CleanerEngine.GetCategories().Select(c => c.Id).ToList();
            // A token that is already cancelled must make Analyze throw rather than return partial
            // results.
            Assert.Throws<OperationCanceledException>(() => CleanerEngine.Analyze(all, new CancellationToken(true)));
        }
    }
}
