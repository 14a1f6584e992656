/*
 * Builds base URIs from a Server, creates HttpWebRequest objects with JSON headers and an optional
 * JSON body, and reads JSON replies with one serializer configuration. SendRequest and
 * SendRequestAsync run the same steps: CreateRequest, WriteBody, then the response. The caller
 * disposes the returned response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Obnevio.LicenseManager.LMO
{
    /// <summary>
    /// HTTP transport to the license manager web service: JSON bodies written and read with Newtonsoft.
    /// A reply outside 2xx raises a <see cref="WebException"/> that <see cref="Utils.ConvertLMException"/> turns into an LM exception.
    /// </summary>
    public static class WebUtils
    {
        /// <summary>
        /// The scheme follows UseSsl; the path stays empty until a caller sets it, as
        /// GetSecurityToken does.
        /// </summary>
        public static UriBuilder GetUriBuilder(Server server)
        {
            // The FQDN may carry a port ("host:port").
            return new UriBuilder((server.UseSsl ? "https://" : "http://") + server.FQDN);
        }

        [Obsolete("Auth API service is not supported.")]
        public static UriBuilder GetAuthAPIUriBuilder(Server server)
        {
            return new UriBuilder((server.AuthAPIUseSsl ? "https://" : "http://") + server.AuthAPIFQDN);
        }

        public static JsonSerializer GetSerializer()
        {
            var serializer = JsonSerializer.Create(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
            serializer.Converters.Add(new VersionConverter());
            return serializer;
        }

        public static HttpWebResponse SendRequest(string method, Uri uri, object body = null, Dictionary<string, string> headers = null)
        {
            var request = CreateRequest(method, uri, headers);
            WriteBody(request, body);
            // HttpWebRequest throws WebException for replies outside 2xx, so a returned response
            // is a success one.
            return (HttpWebResponse)request.GetResponse();
        }

        public static async Task<HttpWebResponse> SendRequestAsync(string method, Uri uri, object body, Dictionary<string, string> headers = null)
        {
            var request = CreateRequest(method, uri, headers);
            WriteBody(request, body);
            return (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false);
        }

        private static HttpWebRequest CreateRequest(string method, Uri uri, Dictionary<string, string> headers)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            request.Accept = "application/json";
            if (headers != null)
                foreach (var header in headers)
                    request.Headers[header.Key] = header.Value;
            return request;
        }

        private static void WriteBody(HttpWebRequest request, object body)
        {
            if (body == null)
            {
                // Without a body, methods other than GET and HEAD get an explicit zero length; GET
                // and HEAD are sent without one.
                if (request.Method != "GET" && request.Method != "HEAD")
                    request.ContentLength = 0;
                return;
            }
            request.ContentType = "application/json; charset=utf-8";
            var data = Encoding.UTF8.GetBytes(Serialize(body));
            // The length is the UTF-8 byte count, not the character count: "é" serializes to a
            // 3-character JSON string of 4 bytes.
            request.ContentLength = data.Length;
            using (var stream = request.GetRequestStream())
                stream.Write(data, 0, data.Length);
        }

        internal static string Serialize(object value)
        {
            using (var writer = new StringWriter())
            {
                GetSerializer().Serialize(writer, value);
                return writer.ToString();
            }
        }

        public static T DeserializeFromStream<T>(Stream stream)
        {
            // Disposing the JSON reader also closes the stream passed in.
            using (var reader = new JsonTextReader(new StreamReader(stream, Encoding.UTF8)))
                return GetSerializer().Deserialize<T>(reader);
        }

        public static bool IsSuccessStatusCode(HttpStatusCode statusCode)
        {
            // Inclusive bounds: 200 and 299 count as success, 300 does not.
            return (int)statusCode >= 200 && (int)statusCode <= 299;
        }

        /// <summary>Reversible encoding for secrets sent in bodies (the server decodes it).</summary>
        public static string EasyEncode(string value)
        {
            // Base64 over UTF-8, e.g. "abc" becomes "YWJj"; null stays null.
            return value == null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }

        public static Trustee2 CreateTrusteePacket(LicenseManagerService.User user, string encodedPassword)
        {
            var packet = (User2)user;
            // The password is set as given, so callers pass it already encoded, for example with
            // EasyEncode.
            packet.Password = encodedPassword;
            return packet;
        }

        public static Trustee2 CreateTrusteePacket(Group2 group)
        {
            return group;
        }
    }
}
