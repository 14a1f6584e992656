/*
 * Describes one prerequisite: its path and command line, its check type, key, value, target and
 * relation strings, and whether it needs elevation.
 */
namespace RalsaVia.Abstraction
{
	public interface IPrereqManifest
	{
		string Name { get; }
		string Path { get; }
		string Commandline { get; }
		string CheckType { get; }
		string CheckKey { get; }
		string CheckValue { get; }
		string CheckValueTarget { get; }
		string CheckValueRelation { get; }
		bool RequiresElevation { get; }
	}
}
