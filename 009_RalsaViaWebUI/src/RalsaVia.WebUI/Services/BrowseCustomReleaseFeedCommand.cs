/*
 * Request and reply for picking a release-feed folder: the request carries an Id and dialog text,
 * and the reply echoes that Id with the chosen path.
 */
using RalsaVia.WebUI.Interfaces;

namespace RalsaVia.WebUI.Services
{
    public class BrowseCustomReleaseFeedCommand : ICommand
    {
        public long Id { get; set; }
        public string Description { get; set; }

        public string CommandType { get; set; }
    }

    public class BrowseCustomReleaseFeedCommandResult
    {
        public long Id { get; set; }
        public string Path { get; set; }
    }
}
