/*
 * Request model pairing an LFDS server and database with an application limit Guid.
 */
using System;
using System.Web;

namespace RalsaVia.WebUI.Models
{
    public class ApplicationRegisterRequest
    {
        public string LFDSServer { get; set; }

        public string LFDSDatabase { get; set; }

        public Guid ApplicationLimitId { get; set; }

    }
}
