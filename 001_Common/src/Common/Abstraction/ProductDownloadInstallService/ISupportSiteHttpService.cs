/*
 * HTTP access to the support site: obtain a session key from an API key, send GET and POST
 * requests, and raise AuthorizationChanged when authorization changes.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace RalsaVia.Abstraction
{
	public interface ISupportSiteHttpService
	{
		event EventHandler AuthorizationChanged;

		Task<TestResult> GetSessionKey(string apiKey);

		Task<HttpResponseMessage> GetAsync(string url);

		Task<HttpResponseMessage> PostAsync(string url, HttpContent content);
	}
}
