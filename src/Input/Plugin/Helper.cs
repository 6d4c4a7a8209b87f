using System;
using System.IO;
using log4net;
using log4net.Config;
using Microsoft.Win32;

namespace Torritix.AddIns.ViewAddIn.CalsaRo
{
    /// <summary>
    /// The settings, pages and log that the add-in's classes share.
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// Whether the appliance answers: not known until the check of PowershellHandlerClass ends.
        /// </summary>
        public enum ConnectionAvailablePossibleValues
        {
            /// <summary>
            /// This is the start value until the check of PowershellHandlerClass ends. Nothing
            /// shown sets it back.
            /// </summary>
            FirstTimeLaunch,
            Available,
            Error
        }

        public const string registryKeyPath = @"SOFTWARE\Torritix\OpenManage Integration";
        public const string resourceFolderPath = @"Resources\";
        public const string errorPage = "error.html";
        public const string userRoleErrorPage = "userRoleError.html";
        public const string loadingPage = "loading.html";
        public const string scvmmConsole = "SCVMM";
        public const string serverAuthenticationPath = "/omimssc/login";
        public const string serverIndexPath = "/omimssc/index.html";

        public static readonly ILog log = LogManager.GetLogger(typeof(Helper));
        public static ConnectionAvailablePossibleValues connectionAvailable = ConnectionAvailablePossibleValues.FirstTimeLaunch;
        public static string htmlRootFolder = string.Empty;
        public static string applianceAddress = string.Empty;
        public static string host = string.Empty;

        /// <summary>
        /// Reads the install settings from the registry; a missing key or value leaves its field empty.
        /// </summary>
        public static void GetRegistryKey()
        {
            // The key is opened read-only. A missing key gives null, which ReadValue turns into
            // empty fields.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryKeyPath))
            {
                htmlRootFolder = ReadValue(key, "InstallPath");
                applianceAddress = ReadValue(key, "ApplianceAddress");
                host = ReadValue(key, "Host");
            }
        }

        /// <summary>
        /// Configures the log from the log4net.config in the add-in's folder.
        /// </summary>
        public static void LoadLog4NetConfig()
        {
            // The path is made by plain concatenation, so InstallPath must end with a separator:
            // "C:\Torritix\" gives "C:\Torritix\log4net.config". GetRegistryKey must run first. An
            // empty folder makes the path relative to the current directory.
            XmlConfigurator.Configure(new FileInfo(htmlRootFolder + "log4net.config"));
        }

        private static string ReadValue(RegistryKey key, string name)
        {
            // A missing value gives the default string.Empty. Convert.ToString turns a non-string
            // value such as a DWORD 443 into "443".
            return key == null ? string.Empty : Convert.ToString(key.GetValue(name, string.Empty));
        }
    }
}
