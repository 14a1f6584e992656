/*
 * Restart request with no data beyond its CommandType.
 */
using RalsaVia.WebUI.Interfaces;

namespace RalsaVia.WebUI.Services
{
    public class RestartPortalCommand : ICommand
    {
        public string CommandType { get; set; }
    }
}
