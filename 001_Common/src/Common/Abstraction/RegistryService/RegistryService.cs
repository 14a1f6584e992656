/*
 * Registry access contract for finding which hive holds a value, and for reading a value either
 * from an explicit hive and view or with the source hive returned through an out parameter. Values
 * can also be written, with success returned as a bool. Each operation has overloads with and
 * without a key path.
 */
using Microsoft.Win32;

namespace RalsaVia.Abstraction
{
	public interface IRegistryService
	{
		RegistryHive? GetRegistryValueSource(string key, string valueName);

		RegistryHive? GetRegistryValueSource(string valueName);

		GetRegistryValueResult GetRegistryValue(RegistryHive hive, RegistryView view, string key, string valueName);

		string GetRegistryValue(string key, string valueName, out RegistryHive hive);

		string GetRegistryValue(string valueName, out RegistryHive hive);

		bool SetRegistryValue(string key, string valueName, string value);

		bool SetRegistryValue(string valueName, string value);
	}
}
