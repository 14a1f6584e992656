/*
 * Request and reply for importing or exporting a central config file: Export picks the direction,
 * TypeFilter feeds the dialog filter, and the reply carries the chosen path and name or an error
 * message.
 */
using RalsaVia.WebUI.Interfaces;

namespace RalsaVia.WebUI.Services
{
    public class ImportExportCentralConfigCommand : ICommand
    {
        public long Id { get; set; }

        public string CommandType { get; set; }

        public string TypeFilter { get; set; }

        public string CentralConfigFile { get; set; }

        public bool Export { get; set; }
    }

    public class ImportExportCentralConfigCommandResult
    {
        public long Id { get; set; }
        public string FilePath { get; set; }
        public string FileName { get; set; }

        public string ErrorMessage { get; set; }
    }
}
