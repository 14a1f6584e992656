using RalsaVia.Abstraction;
using System;
using System.Collections.Generic;
using System.Threading;

namespace RalsaVia.Abstraction
{
    #region Shared Installation Engine State

    /// <summary>
    /// Configuration or other settings for creating an <see cref="IInstallationEngine"/> instance.
    /// </summary>
    public class InstanceCreationOptions
    {
        /// <summary>
        /// Path to config file that user optionally passes to guide the engine instance creation
        /// </summary>
        public string CentralConfigFile { get; private set; }

        /// <summary>
        /// Path where downloaded files will be saved.
        /// </summary>
        public string DownloadPath { get; private set; }

        /// <summary>
        /// Path where temporary files will be saved to.
        /// </summary>
        public string TempPath { get; private set; }

        /// <summary>
        /// Stores the configuration for each of the applications
        /// </summary>
        /// <remarks>
        /// Key is the application name of respective application
        /// </remarks>
        /// <example>
        /// <code>
        /// Dictionary&lt;string, ApplicationConfig&gt; configuration = new Dictionary&lt;string, ApplicationConfig&gt;();
        /// ApplicationConfig applicationConfig = new ApplicationConfig();
        /// applicationConfig.LicenseServer = "14.0.0.0";
        /// configuration["Webtools"] = applicationConfig;
        /// </code>
        /// </example>
        public Dictionary<string, ApplicationConfig> Configuration { get; private set; }

        /// <summary>
        /// Whether "packageInfo" giving to the instance will be a local package
        /// </summary>
        public bool IsLocalPackage { get; private set; }

        /// <summary>
        /// Options to instantiate a new <see cref="IInstallationEngine"/> instance.
        /// </summary>
        /// <param name="downloadPath">Path to the download location.</param>
        /// <param name="centralConfigFile">Path to the central config file that user optionally passes</param>
        /// <param name="configuration">Stores the configuration for each of the applications</param>
        /// <param name="isLocalPackage">Whether "packageInfo" giving to the instance will be a local package</param>
        /// <param name="tempPath">Path to the temporary folder (optional)</param>
        public InstanceCreationOptions(string downloadPath, string centralConfigFile, Dictionary<string, ApplicationConfig> configuration, bool isLocalPackage = false, string tempPath = null)
        {
            // Every property is set only here. tempPath and isLocalPackage are optional. The
            // configuration dictionary is stored by reference, so later changes the caller makes
            // to it are visible through Configuration.
            this.DownloadPath = downloadPath;
            this.Configuration = configuration;
            this.IsLocalPackage = isLocalPackage;
            this.CentralConfigFile = centralConfigFile;
            this.TempPath = tempPath;
        }
    }

    /// <summary>
    /// Stores the configuration for an application that may be used to install it.
    /// </summary>
    /// <example>
    /// The following shows how to set product configuration for an application named "Webtools"
    /// <code>
    /// Dictionary&lt;string, ApplicationConfig&gt; configuration = new Dictionary&lt;string, ApplicationConfig&gt;();
    /// ApplicationConfig applicationConfig = new ApplicationConfig();
    /// applicationConfig.LicenseServer = "14.0.0.0";
    /// configuration["Webtools"] = applicationConfig;
    /// </code>
    /// </example>
    public class ApplicationConfig
    {
        /// <summary>
        /// Path to central config file
        /// </summary>
        public string CentralConfig { get; set; }

        /// <summary>
        /// Path to file for activation
        /// </summary>
        public string LicensePath { get; set; } = string.Empty;

        /// <summary>
        /// Activation key available from LF Support Site
        /// </summary>
        public string ActivationKey { get; set; } = string.Empty;

        /// <summary>
        /// The hostname or IP address of a license server that is configured with the LFDS.
        /// </summary>
        public string LicenseServer { get; set; } = string.Empty;

        /// <summary>
        /// The name of the database that the LFDS is configured to use.
        /// </summary>
        public string LicenseDatabase { get; set; } = string.Empty;
        
        /// <summary>
        /// The licensing mode to use when registering the installation with the LFDS.
        /// </summary>
        public ConfigLicensingMode LicensingMode { get; set; }

        /// <summary>
        /// Whether to use SSL when connecting to the LFDS.
        /// </summary>
        public bool UseSSL
        {
            // UseSSL starts true. The other bool settings start false, and LicensingMode starts at
            // its enum default.
            get;
            set;
        } = true;
        
        /// <summary>
        /// The LFDS application ID used to install the application with product configured (LicensingMode = ProductConfigured | LicensedApplicationCountMode = false)
        /// </summary>
        public Guid? LicenseAppId { get; set; }

        /// <summary>
        /// The LFDS application instance ID to use when uninstalling the application.
        /// </summary>
        public Guid? LicenseAppInstanceId { get; set; }

        /// <summary>
        /// Whether the installation should be unattended
        /// </summary>
        /// <remarks>
        /// Unattended installation causes a product to use default options for installation options and license settings if no options are given, and suppress any dialogs that may prompt the user.
        /// When installing, unattended installation will also instruct the installation to accept all licensing agreements and discovered prerequisite downloads.
        /// </remarks>
        public bool Unattended { get; set; }

        /// <summary>
        /// InstallShield Parameters
        /// </summary>
        /// <remarks>
        /// Reference <see href="https://docs.microsoft.com/en-us/windows/win32/Msi/property-reference?redirectedfrom=MSDN">Microsoft Docs</see> for how to utilize
        /// </remarks>
        /// <example>msiparameters=[CustomInstallLocation.INSTALLDIR='I:\InstallData'</example>
        public IReadOnlyDictionary<string, string> MsiParameters => _msiParameters;

        /// <summary>
        /// Full path on client machine for installation
        /// </summary>
        public CustomInstallLocation CustomInstallLocation { get; set; }

        /// <summary>
        /// Starts empty and is never null. Callers see it only through the read-only MsiParameters
        /// view.
        /// </summary>
        private Dictionary<string, string> _msiParameters = new Dictionary<string, string>();
    }

    /// <summary>
    /// Represents a single instance of an installation that may or may not contain various items to install concurrently
    /// </summary>
    public class InstallationInstanceItemChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Points to changing item.
        /// </summary>
        public InstallationInstanceItem Item { get; private set; }

        /// <summary>
        /// Indicates this instance's streams or status were changed.
        /// </summary>
        /// <param name="item">Points to the item that was changed.</param>
        public InstallationInstanceItemChangedEventArgs(InstallationInstanceItem item)
        {
            this.Item = item;
        }
    }

    /// <summary>
    /// Represents a message for a single installation of an item that's getting installed
    /// </summary>
    public class InstallationInstanceNewMessageEventArgs : EventArgs
    {
        /// <summary>
        /// Points to the new message.
        /// </summary>
        public InstallationInstanceMessage Message { get; private set; }

        /// <summary>
        /// Indicates a new message was added to this instance.
        /// </summary>
        /// <param name="message">Points to the message that was added.</param>
        public InstallationInstanceNewMessageEventArgs(InstallationInstanceMessage message)
        {
            this.Message = message;
        }
    }

    /// <summary>
    /// Contains information about a single instance item's install configuration.
    /// </summary>
    public class InstallationInstanceItem
    {
        /// <summary>
        /// Each item gets its own Id, separate from InstanceId, which links it to its
        /// InstallationInstance. RebootRequiredPrereqs and AdditionalNotes start as empty lists
        /// rather than null.
        /// </summary>
        public InstallationInstanceItem(Guid instanceId, IApplicationItem item, InstallationAction installationAction, string logPath, DateTime instanceCreatedTime)
        {
            // A new GUID per construction, so two items for the same application in one instance
            // can still be told apart.
            this.Id = Guid.NewGuid();
            this.InstanceId = instanceId;
            this.Application = item;
            // Assigned through the property so the terminal-state check runs. NotStarted is not
            // terminal, so IsCanceling is left unchanged.
            this.Status = InstallationInstanceItemStatus.NotStarted;
            this.Action = installationAction;
            this.LogPath = logPath;
            this.InstanceCreatedTime = instanceCreatedTime;
            // One source per item, so canceling this item's token does not affect other items.
            this.CancellationTokenSource = new CancellationTokenSource();
            RebootRequiredPrereqs = new List<string>();
            AdditionalNotes = new List<AdditionalNote>();
        }

        /// <summary>
        /// The GUID of this item.
        /// </summary>
        public Guid Id { get; private set; }

        /// <summary>
        /// The GUID of the instance item.
        /// </summary>
        public Guid InstanceId { get; set; }

        /// <summary>
        /// Order of the messages received.
        /// </summary>
        public int Order { get; set; }

        /// <summary>
        /// Get the time when the instance was created
        /// </summary>
        public DateTime InstanceCreatedTime { get; private set; }

        /// <summary>
        /// What happened with this item.
        /// </summary>
        private InstallationInstanceItemStatus status;
        /// <summary>
        /// The setter clears IsCanceling whenever a terminal status is assigned. This ends any
        /// pending cancel flag once the item finishes.
        /// </summary>
        public InstallationInstanceItemStatus Status
        {
            get { return this.status; }
            set
            {
                status = value;
                // Reads the backing field that was just assigned, so the check sees the new value.
                if (IsStatusTerminal())
                {
                    IsCanceling = false;
                }
            }
        }

        /// <summary>
        /// Progress of the action item.
        /// </summary>
        public int Progress { get; set; }

        /// <summary>
        /// Progress maximum.
        /// </summary>
        public int ProgressMaximum { get; set; }

        /// <summary>
        /// Progress message. 
        /// </summary>
        public string ProgressMessage { get; set; }

        /// <summary>
        /// Prerequisites checked for this item
        /// </summary>
        public bool PrereqsChecked { get; set; }

        /// <summary>
        /// Total size for downloading
        /// </summary>
        public long? TotalSize { get; set; }

        /// <summary>
        /// Downloaded size so far
        /// </summary>
        public long? DownloadedSize { get; set; }

        /// <summary>
        /// Downloading speed
        /// </summary>
        public long? DownloadingSpeed { get; set; }

        /// <summary>
        /// Reason for failure.
        /// </summary>
        public string FailureReason { get; set; }

        /// <summary>
        /// Others.
        /// </summary>
        public List<AdditionalNote> AdditionalNotes { get; set; }
        
        /// <summary>
        /// Item to retrieve.
        /// </summary>
        public IApplicationItem Application { get; private set; }

        /// <summary>
        /// Install or uninstall.
        /// </summary>
        public InstallationAction Action { get; private set; }

        /// <summary>
        /// Tokensource for cancelation.
        /// </summary>
        public CancellationTokenSource CancellationTokenSource { get; private set; }

        /// <summary>
        /// Logging path.
        /// </summary>
        public string LogPath { get; private set; }

        /// <summary>
        /// Canceling.
        /// </summary>
        public bool IsCanceling { get; set; }

        /// <summary>
        /// Terminal states are Actioned, Failed, Canceled and Skipped. NotStarted and every other
        /// status count as still in progress.
        /// </summary>
        public bool IsStatusTerminal()
        {
            return status == InstallationInstanceItemStatus.Actioned
                || status == InstallationInstanceItemStatus.Failed
                || status == InstallationInstanceItemStatus.Canceled
                || status == InstallationInstanceItemStatus.Skipped;
        }

        /// <summary>
        /// Set to an empty list by the constructor. The public setter lets callers replace it,
        /// including with null.
        /// </summary>
        public List<string> RebootRequiredPrereqs
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Represents a message for a single instance item.
    /// </summary>
    public class InstallationInstanceMessage
    {
        /// <summary>
        /// Action is nullable, so a message can be created without an action. AdditionalNotes and
        /// RebootRequiredPrereqs are not initialized here and stay null until set.
        /// </summary>
        public InstallationInstanceMessage(Guid instanceId, InstallationAction? installationAction)
        {
            this.InstanceId = instanceId;
            this.Action = installationAction;
        }

        /// <summary>
        /// The GUID of the instance item.
        /// </summary>
        public Guid InstanceId { get; set; }

        /// <summary>
        /// Order of the messages received.
        /// </summary>
        public int Order { get; set; }

        /// <summary>
        /// Type of message; completed, error or warning.
        /// </summary>
        public InstallationInstanceMessageType MessageType { get; set; }

        /// <summary>
        /// Item that completed/failed.
        /// </summary>
        public IApplicationItem Application { get; set; }

        /// <summary>
        /// Reason for failure.
        /// </summary>
        public string FailureReason { get; set; }
        
        /// <summary>
        /// Additional notes per Application.
        /// </summary>
        public List<AdditionalNote> AdditionalNotes { get; set; }

        /// <summary>
        /// Gets Current Installation Action (Install / Uninstall / Repair)
        /// </summary>
        public InstallationAction? Action { get; set; }

        /// <summary>
        /// Prerequisites that need reboot
        /// </summary>
        public List<string> RebootRequiredPrereqs { get; set; }
    }

    /// <summary>
    /// Groups the items being installed and their messages under one Id. Items refer back to it
    /// through InstanceId.
    /// </summary>
    public class InstallationInstance
    {
        public InstallationInstance(Guid id)
        {
            Id = id;
            Items = new List<InstallationInstanceItem>();
            Messages = new List<InstallationInstanceMessage>();
            // The default download path is the Downloads folder under the current user's profile,
            // resolved at construction. Callers may overwrite it.
            DownloadPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            // Starts empty rather than null, so lookups by application name work before any
            // configuration is added.
            Configuration = new Dictionary<string, ApplicationConfig>();
            // Recorded in UTC. Items receive their creation time from the caller instead.
            CreatedTime = DateTime.UtcNow;
        }

        /// <summary>
        /// The GUID for this instance.
        /// </summary>
        public Guid Id { get; private set; }
        
        /// <summary>
        /// A flag indicates weather this instance has been started
        /// </summary>
        public bool Started { get; set; } = false;

        /// <summary>
        /// A flag indicates weather this instance has been completed
        /// </summary>
        public bool IsComplete { get; set; } = false;

        /// <summary>
        /// Location where to download the package.
        /// </summary>
        public string DownloadPath { get; set; }

        /// <summary>
        /// Stores the configuration for each of the applications
        /// </summary>
        public Dictionary<string, ApplicationConfig> Configuration { get; set; }

        /// <summary>
        /// Message for this instance.
        /// </summary>
        public List<InstallationInstanceMessage> Messages { get; private set; }

        /// <summary>
        /// Items being installed as part of this instance.
        /// </summary>
        public List<InstallationInstanceItem> Items { get; private set; }

        /// <summary>
        /// When this installation instance was created
        /// </summary>
        public DateTime CreatedTime { get; private set; }

        /// <summary>
        /// The temp session folder
        /// </summary>
        public string TempSessionFolder { get; set; }
    }

    /// <summary>
    /// Tells the engine where the user wants to install the application.
    /// </summary>
    /// <example>
    /// The following shows how to install via Web Regsever to install to "I:\InstallData"
    /// <code>
    /// CustomInstallLocation customInstallLocation = new CustomInstallLocation();
    /// customInstallLocation.INSTALLDIR = @"I:\InstallData";
    ///
    /// InstanceCreationOptions instanceOptions = new InstanceCreationOptions(@"Path\To\Download\Folder", null, new Dictionary&lt;string, ApplicationConfig&gt;());
    /// ApplicationConfig applicationConfig = new ApplicationConfig();
    /// applicationConfig.CustomInstallLocation = customInstallLocation;
    /// instanceOptions.Configuration["Web Server"] = applicationConfig;
    /// </code>
    /// </example>
    public class CustomInstallLocation
    {
        /// <summary>
        /// The custom installation location on 64-bit machines
        /// </summary>
        public string INSTALLDIR { get; set; }

        /// <summary>
        /// The custom installation location on 32-bit machines
        /// </summary>
        public string INSTALLDIR32 { get; set; }
    }

    #endregion
}
