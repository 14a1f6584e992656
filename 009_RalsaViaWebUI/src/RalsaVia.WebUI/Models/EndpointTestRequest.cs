/*
 * Request naming an endpoint type to test, and a result with success flag, endpoint and error
 * message.
 */
using System;
using System.Web;

namespace RalsaVia.WebUI.Models
{
    public class EndpointTestRequest
    {
        public EndpointType Type { get; set; }
    }

    public class EndpointTestResultViewModel
    {
        public bool IsSuccessful { get; set; }

        public string Endpoint { get; set; }

        public string ErrorMessage { get; set; }
    }
}
