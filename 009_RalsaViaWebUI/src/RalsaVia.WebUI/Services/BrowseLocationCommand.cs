/*
 * Request and reply for a folder picker: LocationType and DefaultLocation decide where the dialog
 * starts, and the reply echoes Id with the chosen path or null.
 */
using RalsaVia.WebUI.Interfaces;

namespace RalsaVia.WebUI.Services
{
    public class BrowseLocationCommand : ICommand
    {
        public long Id { get; set; }
        public string Description { get; set; }

        public string CommandType { get; set; }

        public int LocationType { get; set; }
        public string DefaultLocation { get; set; }
    }

    public class BrowseLocationCommandResult
    {
        public long Id { get; set; }
        public string Path { get; set; }
    }
}
