/*
 * The states a manifest version check can end in.
 */
namespace DistributionPortal
{
    public enum DistributionPortalManifestVersionMode
    {
        Offline,
        FailedToRetrieve,
        UpToDate,
        NewVersion
    }
}
