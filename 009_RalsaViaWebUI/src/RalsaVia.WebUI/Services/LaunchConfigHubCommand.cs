/*
 * Request to open a central config file, and the reply echoing Id with an error message when
 * launching failed.
 */
using RalsaVia.WebUI.Interfaces;

namespace RalsaVia.WebUI.Services
{
    public class LaunchConfigHubCommand : ICommand
    {
        public long Id { get; set; }
        public string CentralConfigFile { get; set; }

        public string CommandType { get; set; }
    }

    public class LaunchConfigHubCommandResult
    {
        public long Id { get; set; }
        public string ErrorMessage { get; set; }
    }
}
