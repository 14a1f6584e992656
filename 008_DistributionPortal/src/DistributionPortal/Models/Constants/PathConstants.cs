using System;
using System.IO;
using System.Reflection;
using ExecutionContext = DistributionPortal.ExecutionContext;

namespace DistributionPortal.Models.Constants
{
    /// <summary>
    /// Static fields initialize in textual order, so ObnevioFolder must stay above InstallerFolder,
    /// which builds on it.
    /// </summary>
    public static class PathConstants
    {
        /// <summary>
        /// Set once Initialize(ExecutionContext) has run. When the location matches no environment,
        /// it stays false and the location is checked again on every read.
        /// </summary>
        private static bool isInitialized = false;

        /// <summary>
        /// The Obnevio product folder path
        /// </summary>
        public static string ObnevioFolder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Obnevio");

        /// <summary>
        /// Path to the installer folder in the current execution context
        /// </summary>
        public static string InstallerFolder = Path.Combine(ObnevioFolder, "LFInstaller");

        /// <summary>
        /// Path to the debug folder inside the installer folder in the current execution context
        /// </summary>
        public static string DebugFolder
        {
            get
            {
                return  Path.Combine(InstallerFolder, "Debug");
            }
        }

        /// <summary>
        /// Path to the logs folder inside the installer folder in the current execution context
        /// </summary>
        public static string LogsFolder
        {
            get
            {
                // Initialize must run before InstallerFolder is read so the environment suffix is
                // included, e.g. %LOCALAPPDATA%\Obnevio\LFInstaller_Staging\Logs.
                Initialize();
                return Path.Combine(InstallerFolder, "Logs");
            }
        }

        /// <summary>
        /// Path to the log file inside the installer folder in the current execution context
        /// </summary>
        public static string LogFile
        {
            get
            {
                Initialize();
                // Example result:
                // %LOCALAPPDATA%\Obnevio\LFInstaller_Dev\Logs\DistributionPortal.log.
                return Path.Combine(LogsFolder, "DistributionPortal.log");
            }
        }

        /// <summary>
        /// Path to the plugins folder inside the installer folder in the current execution context
        /// </summary>
        public static string PluginsFolder
        {
            get
            {
                Initialize();
                return Path.Combine(InstallerFolder, "Plugins");
            }
        }

        /// <summary>
        /// Path to the temporary plugins (cached) folder inside the installer folder in the current execution context
        /// </summary>
        public static string TempPluginsFolder
        {
            get
            {
                Initialize();
                return Path.Combine(InstallerFolder, "Plugins (Cached)");
            }
        }

        /// <summary>
        /// Path to the Obnevio Installer plugins folder inside the installer folder in the current execution context
        /// </summary>
        public static string RalsaViaPluginsFolder
        {
            get
            {
                Initialize();
                return Path.Combine(PluginsFolder, "RalsaVia");
            }
        }

        /// <summary>
        /// Path to the plugins archive inside the installer folder in the current execution context
        /// </summary>
        public static string PluginsArchiveFile
        {
            get
            {
                Initialize();
                return Path.Combine(InstallerFolder, "DistributionPortalPlugins.exe");
            }
        }

        /// <summary>
        /// Grants the built-in users group modify access to the contents of the directory
        /// </summary>
        /// <param name="directoryInfo">The system directory to grant all users access to</param>
        public static void MakeDirectoryWriteableForAllUsers(this DirectoryInfo directoryInfo)
        {
            System.Security.AccessControl.DirectorySecurity directorySecurity = directoryInfo.GetAccessControl();
            // InheritOnly makes the rule apply to the files and subfolders only, not to the
            // directory's own entry.
            System.Security.AccessControl.AccessRule accessRule = new System.Security.AccessControl.FileSystemAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null),
                System.Security.AccessControl.FileSystemRights.Modify,
                System.Security.AccessControl.InheritanceFlags.ObjectInherit | System.Security.AccessControl.InheritanceFlags.ContainerInherit,
                System.Security.AccessControl.PropagationFlags.InheritOnly,
                System.Security.AccessControl.AccessControlType.Allow);
            // Add merges the rule with the existing ones; nothing is saved until SetAccessControl.
            directorySecurity.ModifyAccessRule(System.Security.AccessControl.AccessControlModification.Add, accessRule, out bool _);
            directoryInfo.SetAccessControl(directorySecurity);
        }

        /// <summary>
        /// Changes the InstallerFolder in pre-prod environments to be in the _Dev, _Staging, or _OldProd environments
        /// </summary>
        public static void Initialize()
        {
            if (isInitialized)
            {
                return;
            }

            // Lower-casing makes the folder match case-insensitive; the test folder maps to the
            // Dev context.
            string location = Assembly.GetExecutingAssembly().Location.ToLower();

            if (location.Contains(@"lfinstaller_dev") || location.Contains(@"lfinstaller_test"))
            {
                Initialize(ExecutionContext.Dev);
            }
            else if (location.Contains(@"lfinstaller_staging"))
            {
                Initialize(ExecutionContext.Staging);
            }
            else if (location.Contains(@"lfinstaller_oldprod"))
            {
                Initialize(ExecutionContext.OldProd);
            }
        }

        /// <summary>
        /// Changes the InstallerFolder in pre-prod environments to be in the _Dev, _Staging, or _OldProd environments
        /// </summary>
        /// <param name="env">The ManifestExecutionContext to initialize the constants in</param>
        public static void Initialize(ExecutionContext env)
        {
            // Contexts with no case here, such as Prod and NotSet, leave the folder unchanged but
            // still mark it initialized.
            switch (env)
            {
                case ExecutionContext.Dev:
                case ExecutionContext.Test:
                    // Test shares the Dev folder: LFInstaller becomes LFInstaller_Dev.
                    InstallerFolder += "_Dev";
                    break;
                case ExecutionContext.Staging:
                    InstallerFolder += "_Staging";
                    break;
                case ExecutionContext.OldProd:
                    InstallerFolder += "_OldProd";
                    break;
            }

            isInitialized = true;
        }
    }
}
