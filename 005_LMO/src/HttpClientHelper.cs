using Obnevio.LicenseManager.LMO.Filters;

using Newtonsoft.Json;

using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Caching;
using System.Text;

namespace Obnevio.LicenseManager.LMO
{
    internal static class HttpClientHelper
    {
        /// <summary>
        /// Clients live in the process-wide default cache, keyed by server FQDN and timeout. A
        /// cached instance is reused across callers and requests.
        /// </summary>
        private static readonly MemoryCache cache = MemoryCache.Default;
        /// <summary>
        /// For example, FQDN "srv" with timeout 5 gives the key "srv_5". Each timeout gets its own
        /// client because Timeout is set only once, when the client is created.
        /// </summary>
        private static string GetCacheName(string serverName, int timeout) => string.Format("{0}_{1}", serverName, timeout);

        public static HttpClient GetHttpClient(this Server server, int timeoutInMinutes = 0)
        {
            var cacheName = GetCacheName(server.FQDN, timeoutInMinutes);
            HttpClient client = cache.Get(cacheName) as HttpClient;
            if (client != null)
                return client;

            var uriBuilder = WebUtils.GetUriBuilder(server);
            // The trailing slash matters. Relative request URIs resolve beneath api/v3.0/; without
            // the slash, the last segment would be replaced.
            uriBuilder.Path = "api/v3.0/";

            client = HttpClientFactory.Create(new ErrorHandler());
            client.BaseAddress = uriBuilder.Uri;
            client.DefaultRequestHeaders.Accept.TryParseAdd("application/json");

            // A timeout of 0 or less keeps HttpClient's default timeout.
            if (timeoutInMinutes > 0)
                client.Timeout = TimeSpan.FromMinutes(timeoutInMinutes);

            // Sliding expiration restarts on every Get. If another caller cached a client under
            // the same key first, Add keeps that one, and this call returns its own instance.
            cache.Add(cacheName, client,
                new CacheItemPolicy { SlidingExpiration = TimeSpan.FromMinutes(15) });

            return client;
        }

        public static HttpRequestMessage WithSessionKey(this HttpRequestMessage request, string sessionKey)
        {
            // A null or empty session key adds no header at all. The value is added without header
            // validation.
            if (!string.IsNullOrEmpty(sessionKey))
                request.Headers.TryAddWithoutValidation("X-LM-SessionToken", sessionKey);
            return request;
        }

        public static HttpRequestMessage WithPayload<T>(this HttpRequestMessage request, T payload, JsonSerializer serializer = null)
            where T : class, new()
        {
            // A null payload leaves the request without content, so the GET check below does not
            // apply to it.
            if (payload == null)
                return request;

            if (serializer == null)
                serializer = WebUtils.GetSerializer();

            if (request.Method == HttpMethod.Get)
                throw new System.InvalidOperationException("Invalid HTTP Method.");

            var stream = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the writers are disposed, and
            // disposing them flushes the JSON into the stream.
            using (var sw = new StreamWriter(stream, Encoding.UTF8, 4096, true))
            using (var jsonWriter = new JsonTextWriter(sw))
                serializer.Serialize(jsonWriter, payload);
            // Rewind the stream, or StreamContent would send an empty body.
            stream.Position = 0;
            request.Content = new StreamContent(stream);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            return request;
        }

        /// <summary>
        /// Sends an HTTP request and returns the LM v3 response
        /// </summary>
        /// <param name="httpClient">A <see cref="HttpClient"/> instance used for sending the request.</param>
        /// <param name="request">The <see cref="HttpRequestMessage"/> to send.</param>
        /// <returns>A <see cref="System.Threading.Tasks.Task"/> that represents the asynchronous request.</returns>
        /// <exception cref="LMServerException">If a low-level issue occurs.</exception>
        public static async System.Threading.Tasks.Task<HttpResponseMessage> SendLmRequestAsync(this HttpClient httpClient, HttpRequestMessage request)
        {
            try
            {
                // Every exception, including a timeout surfacing as a cancellation, is passed
                // through Utils.ConvertLMException.
                HttpResponseMessage response = await httpClient.SendAsync(request).ConfigureAwait(false);
                return response;
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }

        /// <summary>
        /// Sends an HTTP request and returns the deserialized LM v3 response
        /// </summary>
        /// <typeparam name="T">The JSON schema that represents the response</typeparam>
        /// <param name="httpClient">A <see cref="HttpClient"/> instance used for sending the request.</param>
        /// <param name="request">The <see cref="HttpRequestMessage"/> to send.</param>
        /// <returns>A <see cref="System.Threading.Tasks.Task"/> that represents the asynchronous request.</returns>
        /// <exception cref="LMServerException">If a low-level issue occurs.</exception>
        public static async System.Threading.Tasks.Task<T> RetrieveLmObjectsAsync<T>(this HttpClient httpClient, HttpRequestMessage request)
        {
            try
            {
                HttpResponseMessage response = await httpClient.SendAsync(request).ConfigureAwait(false);
                // The body is deserialized whatever the status code, and the response itself is
                // not disposed here.
                T body = WebUtils.DeserializeFromStream<T>(await response.Content.ReadAsStreamAsync().ConfigureAwait(false));
                return body;
            }
            catch (Exception ex)
            {
                throw Utils.ConvertLMException(ex);
            }
        }
    }
}
