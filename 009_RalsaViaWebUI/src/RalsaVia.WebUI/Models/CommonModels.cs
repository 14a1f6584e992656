/*
 * Declares two enums: the actions on an instance dialog and the kinds of endpoint.
 */
namespace RalsaVia.WebUI.Models
{
    public enum InstallationInstanceAction
    {
        OpenDownloadFolder,
        CloseDialog
    }

    public enum EndpointType
    {
        ReleaseFeed,
        SuppportSiteApi,
        SupportSiteCdn
    }
}
