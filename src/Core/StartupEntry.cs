/*
 * Holds one startup item as a plain data container: display fields, whether it is enabled, the
 * file it runs and whether that file exists, and where the item is stored as a registry hive, key
 * and value name, or a folder path.
 */
using Microsoft.Win32;

namespace AspisGuard.Core {
    public class StartupEntry {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Command { get; set; }
        public string Location { get; set; }
        public string Source { get; set; }
        public bool Enabled { get; set; }
        public string Publisher { get; set; }
        public string FilePath { get; set; }
        public bool FileExists { get; set; }
        public string Hive { get; set; }
        public string KeyPath { get; set; }
        public string ValueName { get; set; }
        public string FolderPath { get; set; }
        /// <summary>
        /// Every string property starts as empty rather than null; Enabled and FileExists start
        /// false.
        /// </summary>
        public StartupEntry() { Id = string.Empty; Name = string.Empty; Command = string.Empty; Location = string.Empty; Source = string.Empty; Publisher = string.Empty; FilePath = string.Empty; Hive = string.Empty; KeyPath = string.Empty; ValueName = string.Empty; FolderPath = string.Empty; }
    }
}
