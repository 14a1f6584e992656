/*
 * Help topics for the help service; install guides is its only member.
 */
namespace RalsaVia.Abstraction
{
	public enum HelpTopic
	{
		InstallGuides = 0,
	}
}
