using System;
using System.IO;
using System.Reflection;

namespace RalsaVia.Abstraction
{
    /// <summary>
    /// Common directories the installer uses.
    /// </summary>
    public static class PathConstants
    {
        /// <summary>
        /// Set only when Initialize(env) applies a context. Until then, every property read repeats
        /// the path-based detection.
        /// </summary>
        private static bool isInitialized = false;

        /// <summary>
        /// The path to download install media.
        /// </summary>
        public static string InstallMediaCache
        {
            get
            {
                Initialize();
                // Placed under machine-wide common application data. It does not use
                // InstallerFolder, so every environment shares this cache.
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Obnevio", "LFInstaller", "InstallMediaCache");
            }
        }
        
        /// <summary>
        /// Folder for shared information across LFInstaller front ends
        /// </summary>
        public static readonly string ObnevioFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obnevio");
        
        /// <summary>
        /// Folder for LFInstaller. Dev|staging|prod|on-prem each have their own LFInstaller folder.
        /// </summary>
        public static string InstallerFolder = Path.Combine(ObnevioFolder, "LFInstaller");
        
        /// <summary>
        /// File pattern containing current LFInstaller data
        /// </summary>
        public static readonly string RalsaViaWebUIDataFile = "RalsaVia.WebUI.{0}.json";
        
        /// <summary>
        /// Folder for debug data, such as local test JSONs used instead of the Obnevio Support Site.
        /// </summary>
        public static string DebugFolder
        {
            get
            {
                Initialize();
                // Built on each read, so the suffix Initialize adds to InstallerFolder is
                // included.
                return Path.Combine(InstallerFolder, "Debug");
            }
        }

        /// <summary>
        /// Output folder for temporary files (like downloaded packages, extracted packages, etc)
        /// </summary>
        public static string TempFolder
        {
            get
            {
                Initialize();
                return Path.Combine(InstallerFolder, "Temp");
            }
        }

        /// <summary>
        /// Folder for logs
        /// </summary>
        public static string LogsFolder
        {
            get
            {
                Initialize();
                return Path.Combine(InstallerFolder, "Logs");
            }
        }

        /// <summary>
        /// Folder for LFGet logs
        /// </summary>
        public static string LFGetLogsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obnevio", "LFGet", "Logs");

        /// <summary>
        /// File containing local installed applications data
        /// </summary>
        public static string LocalInstalledApplicationsFile
        {
            get
            {
                Initialize();
                // Goes through DebugFolder, so it follows the same environment suffix.
                return Path.Combine(DebugFolder, "local-installed-applications.json");
            }
        }

        /// <summary>
        /// File containing local release feed data
        /// </summary>
        public static string LocalReleaseFeedFile
        {
            get
            {
                Initialize();
                return Path.Combine(DebugFolder, "local-release-feed.json");
            }
        }
        
        /// <summary>
        /// File that contains Distribution Portal application plugin packages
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
        /// The directory that contains plugins for various front ends and other utilities.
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
        /// Location of installer plugin's location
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
        /// Where the web UI should be located
        /// </summary>
        public static string RalsaViaWebUIFile
        {
            get
            {
                Initialize();
                return Path.Combine(PluginsFolder, "WebApp", "RalsaVia.WebUI.exe");
            }
        }

        /// <summary>
        /// Where LFGet should be located
        /// </summary>
        public static string RalsaViaCLIFile
        {
            get
            {
                Initialize();
                return Path.Combine(PluginsFolder, "LFGet", "LFGet.exe");
            }
        }
        
        private static void Initialize()
        {
            // if initialized, no need to initialize again
            if (isInitialized) return;

            // Lowercased so that the folder match below ignores case. Example: a path containing
            // "LFInstaller_Staging" selects Staging.
            var currentFilePath = Assembly.GetExecutingAssembly().Location.ToLower();
            // A test folder maps to Dev, which gives the same suffix as Test.
            if(currentFilePath.Contains("lfinstaller_dev") || currentFilePath.Contains("lfinstaller_test"))
            {
                Initialize(ExecutionContext.Dev);
            }
            else if (currentFilePath.Contains("lfinstaller_staging"))
            {
                Initialize(ExecutionContext.Staging);
            }
            else if (currentFilePath.Contains("lfinstaller_oldprod"))
            {
                // Any other location leaves InstallerFolder unsuffixed and isInitialized false.
                Initialize(ExecutionContext.OldProd);
            }
        }

        /// <summary>
        /// Each call appends a suffix with no guard, so call it at most once, before any path is
        /// read. Example: Staging turns "...\LFInstaller" into "...\LFInstaller_Staging".
        /// </summary>
        public static void Initialize(ExecutionContext env)
        {
            switch (env)
            {
                case ExecutionContext.Dev:
                case ExecutionContext.Test:
                    InstallerFolder += "_Dev";
                    break;
                case ExecutionContext.Staging:
                    InstallerFolder += "_Staging";
                    break;
                case ExecutionContext.OldProd:
                    InstallerFolder += "_OldProd";
                    break;
                case ExecutionContext.NotSet:
                    // Returns without marking initialized, so path-based detection can still run
                    // on a later read.
                    return;
            }

            // Reached by every case except NotSet, including any enum value not listed above,
            // which adds no suffix.
            isInitialized = true;
        }

        /// <summary>
        /// When front-ends are starting, they should call this to create the temporary folder used to hold downloaded files and other temporary files.
        /// </summary>
        public static void CreateTempFolder()
        {
			// Parent folders are created before their children.
			if (!Directory.Exists(ObnevioFolder))
			{
				Directory.CreateDirectory(ObnevioFolder);
			}
			if (!Directory.Exists(InstallerFolder))
			{
				Directory.CreateDirectory(InstallerFolder);
			}
			if (!Directory.Exists(TempFolder))
            {
                Directory.CreateDirectory(TempFolder);
            }
        }
    }
    
    /// <summary>
    /// A test result from testing connection of LFDS etc
    /// </summary>
    public class TestResult
    {
        /// <summary>
        /// Both values are set only here.
        /// </summary>
        public TestResult(bool successful, string message)
        {
            Successful = successful;
            Message = message;
        }

        /// <summary>
        /// Whether a test was successful.
        /// </summary>
        public bool Successful { get; private set; }

        /// <summary>
        /// Extra details like an exception message.
        /// </summary>
        public string Message { get; private set; }
    }
}
