/*
 * Lists the product IDs of the released applications as string constants, each value spelled the
 * same as its constant name. Being const, the values are copied into calling assemblies when they
 * compile, so changing a value means rebuilding those callers too.
 */
namespace RalsaVia
{
    /// <summary>
    /// Product IDs of the released applications (the IDs of the product catalogue).
    /// </summary>
    public static class ApplicationItemIds
    {
        public const string RepositoryServer = "RepositoryServer";
        public const string RepositoryAdmin = "RepositoryAdmin";
        public const string FullTextSearch = "FullTextSearch";
        public const string AdminHub = "AdminHub";
        /// <summary>
        /// Products with a separate setup have a second ID ending in Setup, as AdminHub and
        /// AdminHubSetup; others, such as RepositoryServer, have only one ID.
        /// </summary>
        public const string AdminHubSetup = "AdminHubSetup";
        public const string AdminHubAgent = "AdminHubAgent";
        public const string AdminHubAgentSetup = "AdminHubAgentSetup";
        public const string AdminHubRemoteService = "AdminHubRemoteService";
        public const string WorkflowDesigner = "WorkflowDesigner";
        public const string WorkflowServer = "WorkflowServer";
        public const string RepositoryWebClient = "RepositoryWebClient";
        public const string RepositoryWebClientSetup = "RepositoryWebClientSetup";
        public const string DirectoryService = "DirectoryService";
        public const string DirectoryServiceSetup = "DirectoryServiceSetup";
        public const string WebSts = "WebSts";
        public const string FormsWebFiles = "FormsWebFiles";
        public const string FormsRoutingService = "FormsRoutingService";
        public const string FormsNotificationService = "FormsNotificationService";
        public const string FormsSetup = "FormsSetup";
        public const string Weblink = "Weblink";
        public const string QuickFields = "QuickFields";
        public const string ScanConnect = "ScanConnect";
        public const string ImportAgent = "ImportAgent";
        public const string DCC = "DCC";
        public const string LFConnector = "LFConnector";
    }
}
