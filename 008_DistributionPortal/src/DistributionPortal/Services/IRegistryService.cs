/*
 * Registry access contract that reads and writes string values by key path and value name.
 */
namespace DistributionPortal.Services
{
    public interface IRegistryService
    {
        string GetRegistryValue(string key, string valueName);
        bool SetRegistryValue(string key, string valueName, string value);
    }
}
