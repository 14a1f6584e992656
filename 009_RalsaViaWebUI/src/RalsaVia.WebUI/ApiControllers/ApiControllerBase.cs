/*
 * Base Web API controller that gives derived controllers a logger and turns exceptions into JSON
 * error responses. GetExceptionResult picks the status code, and RawHttpActionResult writes the
 * serialized exception as the response body. IsRunningAsAdministrators reports whether the process
 * identity holds the built-in Administrators role.
 */
using RalsaVia.Abstraction;
using RalsaVia.Exceptions;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;

namespace RalsaVia.WebUI.ApiControllers
{
    public class ApiControllerBase : ApiController
    {
        protected readonly ILoggerService _logger;

        public ApiControllerBase()
        {
            // Every derived controller resolves its logger here at construction time.
            _logger = DependencyInjector.GetService<ILoggerService>();
        }

        /// <summary>
        /// Get Http action result from exception
        /// </summary>
        public IHttpActionResult GetExceptionResult(Exception ex)
        {
            // An InstallerHubException's StatusCode is converted through its string form.
            // Enum.TryParse accepts a member name or a numeric string, so a value of 404 maps to
            // NotFound. Anything that fails to parse, and every other exception type, becomes 500.
            if (ex is InstallerHubException hubException)
            {
                if (Enum.TryParse(hubException.StatusCode.ToString(), out HttpStatusCode statusCode))
                {
                    return RawHttpActionResult(statusCode, hubException);
                }
                else
                {
                    return RawHttpActionResult(HttpStatusCode.InternalServerError, hubException);
                }
            }
            else
            {
                return RawHttpActionResult(HttpStatusCode.InternalServerError, ex);
            }
        }

        /// <summary>
        /// Async version of the GetExceptionResult method above. To be used in async methods.
        /// </summary>
        public Task<IHttpActionResult> GetExceptionResultAsync(Exception ex)
        {
            // Completes synchronously and wraps the result in an already finished task.
            return Task.FromResult(GetExceptionResult(ex));
        }

        /// <summary>
        /// Convenience method to manually set http action result.
        /// </summary>
        private IHttpActionResult RawHttpActionResult(HttpStatusCode statusCode, Exception ex)
        {
            // The whole exception object is serialized by Json.NET and sent as UTF-8
            // application/json.
            string json = JsonConvert.SerializeObject(ex);
            var httpResponseMessage = new HttpResponseMessage(statusCode)
            {
                Content = new StringContent(json,
                Encoding.UTF8, "application/json")
            };
            return ResponseMessage(httpResponseMessage);
        }

        #region UAC helpers

        protected bool IsRunningAsAdministrators()
        {
            bool result = false;
            try
            {
                // Any exception while checking the current Windows identity is logged and reported
                // as false rather than propagated.
                result =
                        new WindowsPrincipal(WindowsIdentity.GetCurrent())
                               .IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Determining whether the application is running with elevated permissions failed because: " + ex.Message);
                result = false;
            }

            return result;
        }
        #endregion
    }
}
