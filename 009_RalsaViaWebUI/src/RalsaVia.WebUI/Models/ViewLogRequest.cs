/*
 * Request model carrying a single log file path.
 */
using System.Web;

namespace RalsaVia.WebUI.Models
{
    public class ViewLogRequest
    {
        public string LogPath { get; set; }

    }
}
