/*
 * Request naming an LFDS server and database, and a result with success flag and error message.
 */
using System.Web;

namespace RalsaVia.WebUI.Models
{
    public class LFDSServerRequest
    {
        public string Server { get; set; }
        public string Database { get; set; }
    }

    public class LFDSTestResultViewModel
    {
        public bool IsSuccessful { get; set; }

        public string ErrorMessage { get; set; }
    }
}
