using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Obnevio.LicenseManager.LMO.Filters
{
    /// <summary>
    /// Turns v3.0 API error replies into LM exceptions; a route the server does not know (404 without an error code)
    /// means the server predates the v3.0 API.
    /// </summary>
    public class ErrorHandler : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
                return response;

            var body = response.Content == null ? "" : await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.NotFound && !body.Contains(Utils.TrusteeNotFoundCode))
                throw new ServerTooLowException($"The license manager at {request.RequestUri.Authority} does not serve {request.RequestUri.AbsolutePath}.");
            throw Utils.CreateException(response.StatusCode, body, null);
        }
    }
}
