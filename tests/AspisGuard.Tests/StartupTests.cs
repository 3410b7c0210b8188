/*
 * Drives StartupManager and StartupRegistrar against the real HKCU Run key. Each test uses a value
 * name with a random suffix and removes its values in finally blocks. Find reads entries through
 * StartupManager. RunValue and SetRunValue go to the registry directly, so the asserts do not
 * depend on the code under test. BackupText reads the backup file under AppPaths.Root that records
 * disabled entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AspisGuard.Core;
using Microsoft.Win32;
using Xunit;

namespace AspisGuard.Tests
{
    public class StartupTests
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        private static StartupEntry Find(string name)
        {
            // SingleOrDefault returns null when no HKCU entry has the name, and throws if two
            // entries share it.
            return StartupManager.GetEntries().SingleOrDefault(e => e.Hive == "HKCU" && e.ValueName == name);
        }

        /// <summary>Opens the key afresh each time: a handle Mono keeps open misses later writes.</summary>
        private static object RunValue(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey)) return key.GetValue(name);
        }

        private static void SetRunValue(string name, string command)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                // Passing false stops DeleteValue from throwing when the value is absent, so
                // cleanup also works after a test has already removed it.
                if (command == null) key.DeleteValue(name, false);
                else key.SetValue(name, command);
            }
        }

        private static string BackupText()
        {
            string file = Path.Combine(AppPaths.Root, "startup-backup.json");
            // An absent file yields an empty string, so the Contains and DoesNotContain checks
            // still run.
            return File.Exists(file) ? File.ReadAllText(file) : string.Empty;
        }

        [Fact]
        public void RunValueIsListedDisabledWithBackupAndEnabledAgain()
        {
            string name = "DemoApp" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The quoted path contains a space and is followed by an argument. The test expects
            // FilePath to be the unquoted path without --tray.
            const string command = "\"C:\\Program Files\\Demo App\\demo.exe\" --tray";
            SetRunValue(name, command);
            try
            {
                StartupEntry entry = Find(name);
                Assert.NotNull(entry);
                // The executable path is absent, and for it the test expects Publisher to read
                // "Unknown" and FileExists to be false.
                Assert.Equal(new[] { command, "HKCU Run", "Registry", @"C:\Program Files\Demo App\demo.exe", "Unknown" },
                    new[] { entry.Command, entry.Location, entry.Source, entry.FilePath, entry.Publisher });
                Assert.True(entry.Enabled);
                Assert.False(entry.FileExists);

                string error;
                Assert.True(StartupManager.Disable(entry, out error), error);
                // Disabling removes the registry value but records the name in the backup. The
                // entry stays listed with the same Id, marked disabled.
                Assert.Null(RunValue(name));
                Assert.Contains(name, BackupText());
                StartupEntry disabled = Find(name);
                Assert.Equal(entry.Id, disabled.Id);
                Assert.False(disabled.Enabled);

                // Enabling writes back the exact original command and drops the name from the
                // backup.
                Assert.True(StartupManager.Enable(disabled, out error), error);
                Assert.Equal(command, RunValue(name));
                Assert.DoesNotContain(name, BackupText());
                Assert.True(Find(name).Enabled);
            }
            finally { SetRunValue(name, null); }
        }

        [Fact]
        public void StartWithWindowsTurnsOnAndOff()
        {
            try
            {
                Assert.True(StartupRegistrar.SetEnabled(true));
                Assert.True(StartupRegistrar.IsEnabled());
                // The anchors require the Run value to be only a quoted .exe path, with nothing
                // after it.
                Assert.Matches("^\".+\\.exe\"$", (string)RunValue(AppInfo.Name));
                Assert.True(StartupRegistrar.SetEnabled(false));
                Assert.False(StartupRegistrar.IsEnabled());
            }
            finally { StartupRegistrar.SetEnabled(false); }
        }

        [Fact]
        public void StartupGuardReportsEncodedPowerShell()
        {
            string name = "Updater" + Guid.NewGuid().ToString("N").Substring(0, 8);
            List<ThreatInfo> raised = new List<ThreatInfo>();
            Action<ThreatInfo> handler = t => raised.Add(t);
            // The command uses a hidden window and an encoded command, which the guard is expected
            // to report.
            SetRunValue(name, "powershell.exe -NoP -W Hidden -EncodedCommand SQBFAFgAIAAoAE4AZQB3AC0ATwBiAGoAZQBjAHQAKQA=");
            // The handler is attached before the guard runs, so every event raised by that run is
            // collected.
            EventHub.ThreatDetected += handler;
            try
            {
                List<ThreatInfo> found = StartupManager.RunStartupGuard();
                // Exactly one raised threat may carry this entry's "Startup: " path. The same
                // object must also be in the list that RunStartupGuard returns.
                ThreatInfo threat = Assert.Single(raised, t => t.Path == "Startup: " + name);
                Assert.Contains(threat, found);
                Assert.True(threat.FromStartup);
            }
            finally
            {
                // Detaching the handler stops later tests from adding to this test's list.
                EventHub.ThreatDetected -= handler;
                SetRunValue(name, null);
            }
        }
    }
}
