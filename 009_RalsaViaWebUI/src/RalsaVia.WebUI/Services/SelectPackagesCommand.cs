/*
 * Request and reply for choosing local package files: TypeFilter feeds the open dialog, and the
 * reply splits picked files into accepted packages, ignored duplicates or older versions, and
 * unrecognized paths.
 */
using RalsaVia.WebUI.Interfaces;
using RalsaVia.WebUI.Models;
using System.Collections;
using System.Collections.Generic;

namespace RalsaVia.WebUI.Services
{
    public class SelectPackagesCommand : ICommand
    {
        public long Id { get; set; }

        public string CommandType { get; set; }
        public string TypeFilter { get; set; }
    }

    public class SelectPackagesCommandResult
    {
        public long Id { get; set; }
        public IEnumerable<ApplicationViewModel> Packages { get; set; }
        public IEnumerable<string> UnrecognizedPackages { get; set; }

        public IEnumerable<ApplicationViewModel> IgnoredPackages { get; set; }
    }
}
