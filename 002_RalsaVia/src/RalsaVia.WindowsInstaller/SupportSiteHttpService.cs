/*
 * Sends requests to the support site API through one shared HttpClient whose default Authorization
 * header carries a session token. The token comes from posting the saved API key as Basic
 * credentials to installer/session and taking the Bearer value from the response's Authorization
 * header. Authorization runs in the background at construction unless offline mode is on, again
 * whenever the API key changes, and again when a GET or POST gets 401, after which that request is
 * retried once. A semaphore lets one authorization run at a time.
 */
using RalsaVia.Abstraction;
using System;
using System.Net;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace RalsaVia
{
    public class SupportSiteHttpService : ISupportSiteHttpService
    {
        private HttpClient httpClient;
        private IAPIKeyService apiKeyService;
        private ICommandLineOptions options;
        private ILoggerService logger;
        /// <summary>
        /// Capacity one, so concurrent authorizations queue and each replaces the header in turn.
        /// </summary>
        private readonly System.Threading.SemaphoreSlim authorizationLock = new System.Threading.SemaphoreSlim(1, 1);
        public event EventHandler AuthorizationChanged;

        public SupportSiteHttpService()
        {
            options = DependencyInjector.GetService<ICommandLineOptions>();
            logger = DependencyInjector.GetService<ILoggerService>();
            apiKeyService = DependencyInjector.GetService<IAPIKeyService>();
            apiKeyService.APIKeyChanged += ApiKeyService_APIKeyChanged;
            InitializeHttpClient();
        }

        public async Task<TestResult> GetSessionKey(string apiKey)
        {
            using (HttpRequestMessage req = new HttpRequestMessage(HttpMethod.Post, "installer/session"))
            {
                // The credential is the fixed user name "Installer-API-Key" and the key as
                // password, joined by a colon and Base64-encoded.
                string basicToken = Convert.ToBase64String(Encoding.UTF8.GetBytes("Installer-API-Key:" + apiKey));
                req.Headers.Authorization = new AuthenticationHeaderValue("Basic", basicToken);
                // A header set on the request takes precedence over the client's default
                // Authorization header, so an old or missing token does not matter here.
                HttpResponseMessage response = await httpClient.SendAsync(req);
                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        logger.LogError(response, "Failed to get a session key because: Unuathorized");
                        string errorMessage = Errors.SupportSite_FailedToAuthorize;
                        return new TestResult(false, errorMessage);
                    }
                    logger.LogError(response, "Failed to create a support site session.");
                    string error = string.Format(Errors.SupportSite_FailedToCreateSession, response.StatusCode.ToString());
                    return new TestResult(false, error);
                }
                if (!response.Headers.TryGetValues("Authorization", out IEnumerable<string> authorization))
                {
                    logger.LogError(response, "Failed to create a support site session. The HTTP response is missing the Authorization header.");
                    return new TestResult(false, Errors.SupportSite_FailedToGetAuthorization);
                }
                // Only the first Authorization value is used, and it must carry the "Bearer "
                // prefix.
                string bearerToken = authorization.First();
                if (!bearerToken.StartsWith("Bearer "))
                {
                    logger.LogError(response, "Failed to create a support site session. The Authorization header did not contain a Bearer token");
                    return new TestResult(false, Errors.SupportSite_FailedToGetAuthorization);
                }
                // Message holds the bare token, e.g. "Bearer xyz" gives "xyz", which
                // AuthorizeUsingSavedKey puts back under the Bearer scheme.
                return new TestResult(true, bearerToken.Substring("Bearer ".Length));
            }
        }

        public async Task<HttpResponseMessage> GetAsync(string url)
        {
            HttpResponseMessage response = await httpClient.GetAsync(url);
            // One retry only: the second response is returned whatever its status, even another
            // 401.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                await AuthorizeUsingSavedKey();
                return await httpClient.GetAsync(url);
            }
            return response;
        }

        public async Task<HttpResponseMessage> PostAsync(string url, HttpContent content)
        {
            // Body bytes and content headers are copied before the first send so the retry can
            // post the same body in a new content object.
            byte[] body = content == null ? null : await content.ReadAsByteArrayAsync();
            var contentHeaders = content?.Headers.ToList();
            HttpResponseMessage response = await httpClient.PostAsync(url, content);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                await AuthorizeUsingSavedKey();
                HttpContent retryContent = null;
                // A null content is retried as a null body.
                if (body != null)
                {
                    retryContent = new ByteArrayContent(body);
                    foreach (var header in contentHeaders)
                    {
                        retryContent.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                return await httpClient.PostAsync(url, retryContent);
            }
            return response;
        }

        private void InitializeHttpClient()
        {
            if (httpClient == null)
            {
                httpClient = new HttpClient();
                // Dev and Test share a host; for any unlisted context no BaseAddress is set here.
                switch (options.SupportSiteApiExecutionContext)
                {
                    case ExecutionContext.Dev:
                    case ExecutionContext.Test:
                        httpClient.BaseAddress = new Uri("https://dev.installer-api.example/api/");
                        break;
                    case ExecutionContext.Staging:
                        httpClient.BaseAddress = new Uri("https://staging.installer-api.example/api/");
                        break;
                    case ExecutionContext.Prod:
                    case ExecutionContext.OldProd:
                        httpClient.BaseAddress = new Uri("https://installer-api.example/api/");
                        break;
                    default:
                        break;
                }
                // A setting may point the Support Site API at another host (e.g. a stand-in on this machine).
                string supportSiteApiUrl = DependencyInjector.GetService<IRegistryService>().GetRegistryValue("supportSiteApiUrl", out _);
                // A non-empty value replaces the context-based address; relative paths such as
                // "installer/session" are appended only when the base ends with "/", otherwise
                // they replace its last segment.
                if (!string.IsNullOrEmpty(supportSiteApiUrl))
                {
                    httpClient.BaseAddress = new Uri(supportSiteApiUrl);
                }
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("text/plain"));
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                if (apiKeyService.IsOfflineMode() == false)
                {
                    // Not awaited: the constructor returns before the token arrives, so early
                    // requests may get 401 and take the retry path.
                    Task.Run(async () =>
                    {
                        await AuthorizeUsingSavedKey();
                    });
                }
            }
        }

        private async Task AuthorizeUsingSavedKey()
        {
            await authorizationLock.WaitAsync();
            AuthenticationHeaderValue newAuthorization = null;
            try
            {
                // An empty saved key skips the request, and the finally block then clears the
                // header.
                string savedApiKey = apiKeyService.GetAPIKey();
                if (!string.IsNullOrEmpty(savedApiKey))
                {
                    var result = await this.GetSessionKey(savedApiKey);
                    if (result.Successful)
                    {
                        newAuthorization = new AuthenticationHeaderValue("Bearer", result.Message);
                        httpClient.DefaultRequestHeaders.Authorization = newAuthorization;
                        // Raised only after a new token is in place.
                        if (this.AuthorizationChanged != null)
                        {
                            this.AuthorizationChanged(this, EventArgs.Empty);
                        }
                    }
                    else
                    {
                        // A rejected key is reported through the application error service rather
                        // than thrown.
                        ApplicationErrorService.OnErrorOccurred(new ApplicationErrorEventArgs(typeof(ISupportSiteHttpService), result.Message, null));
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to authenticate with the Support Site using the Obnevio Installation Code because: " + ex.Message);
                string errorMessage = Errors.SupportSite_FailedToGetAuthorization;
                ApplicationErrorService.OnErrorOccurred(new ApplicationErrorEventArgs(typeof(ISupportSiteHttpService), errorMessage, ex));           
            }
            finally
            {
                // Any path without a new token, including failures and exceptions, clears the
                // header so a stale token is not sent.
                if (newAuthorization == null)
                {
                    httpClient.DefaultRequestHeaders.Authorization = null;
                }
                // Released in finally so a failed attempt cannot block later ones.
                authorizationLock.Release();
            }
        }

        /// <summary>
        /// async void event handler; errors inside AuthorizeUsingSavedKey are caught there and not
        /// passed to the event source.
        /// </summary>
        private async void ApiKeyService_APIKeyChanged(object sender, EventArgs e)
        {
            await AuthorizeUsingSavedKey();
        }
    }
}
