/*
 * Shows help either for a predefined topic or for a given URL.
 */
namespace RalsaVia.Abstraction
{
	public interface IHelpService
	{
		void ShowHelp(HelpTopic topic);
		void ShowHelp(string url);
	}
}
