using System;
using System.IO;
using log4net;
using Microsoft.Win32;
using Xunit;

namespace Torritix.AddIns.ViewAddIn.CalsaRo.Tests
{
    /// <summary>
    /// Tests of the settings and the log that the plugin loads when it starts.
    /// </summary>
    public class HelperTests
    {
        /// <summary>
        /// These tests share Helper's static fields. xUnit runs the tests of one class one after
        /// another, so they do not interfere.
        /// </summary>
        private const string keyPath = @"SOFTWARE\Torritix\OpenManage Integration";

        [Fact]
        public void GetRegistryKeyReadsTheInstallSettings()
        {
            // This writes under HKLM, so the test needs administrator rights. CreateSubKey also
            // opens a key that already exists.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                key.SetValue("InstallPath", @"C:\Torritix\");
                key.SetValue("ApplianceAddress", "appliance.test");
                key.SetValue("Host", "vmm.test");
            }
            try
            {
                Helper.GetRegistryKey();
                Assert.Equal(@"C:\Torritix\", Helper.htmlRootFolder);
                Assert.Equal("appliance.test", Helper.applianceAddress);
                Assert.Equal("vmm.test", Helper.host);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(keyPath);
            }
        }

        [Fact]
        public void GetRegistryKeyLeavesTheSettingsEmptyWithoutTheKey()
        {
            // Passing false makes an absent key no error.
            Registry.LocalMachine.DeleteSubKeyTree(keyPath, false);
            // Stale values prove the fields are overwritten, not merely left as they were.
            Helper.htmlRootFolder = Helper.applianceAddress = Helper.host = "stale";
            Helper.GetRegistryKey();
            // The concatenation is empty only when all three fields are empty.
            Assert.Equal(string.Empty, Helper.htmlRootFolder + Helper.applianceAddress + Helper.host);
        }

        [Fact]
        public void LoadLog4NetConfigLogsToTheFileTheConfigNames()
        {
            // A unique folder per run. It ends with a separator because LoadLog4NetConfig appends
            // the file name directly.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(folder);
            string logFile = folder + "plugin.log";
            File.WriteAllText(folder + "log4net.config", "<log4net><appender name=\"File\" type=\"log4net.Appender.FileAppender\"><file value=\"" + logFile
                + "\" /><layout type=\"log4net.Layout.SimpleLayout\" /></appender><root><level value=\"INFO\" /><appender-ref ref=\"File\" /></root></log4net>");
            try
            {
                Helper.htmlRootFolder = folder;
                Helper.LoadLog4NetConfig();
                Helper.log.Info("plugin started");
                // Shutdown flushes and closes the file appender, so the log can be read and the
                // folder deleted. Logging stays shut down for any later test in the process.
                LogManager.Shutdown();
                // SimpleLayout writes "LEVEL - message".
                Assert.Contains("INFO - plugin started", File.ReadAllText(logFile));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
