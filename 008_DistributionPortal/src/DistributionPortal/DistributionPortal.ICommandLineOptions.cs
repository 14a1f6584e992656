/*
 * Run options that stay read-only, except IsOffline, which also has a setter.
 */
namespace DistributionPortal
{
    public interface ICommandLineOptions
    {
        ExecutionContext ManifestExecutionContext { get; }
        bool IsOffline { get; set; }
        bool NoVerifySignature { get; }
    }
}
