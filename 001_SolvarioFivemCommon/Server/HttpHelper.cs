/*
 * Sends HTTP requests for server scripts and wraps the calls to the CAD service.
 * ApiClient.PerformAsync builds the full url and key header and hands them to HttpHelper.Request.
 * It then turns the returned status into a result: 404 becomes "", any other non-2xx status
 * throws, and 2xx gives the body.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using CitizenFX.Core.Native;

namespace Solvario.Fivem.Common.Server
{
    public class HttpResult
    {
        public HttpStatusCode status;
        public string content;
    }

    public class HttpHelper
    {
        /// <summary>
        /// The field is static, so every HttpHelper instance shares this one client.
        /// </summary>
        private static readonly HttpClient _client = new HttpClient();

        public async Task<HttpResult> Request(string url, string method, string body, Dictionary<string, string> headers)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), url);
            // A body is attached only when it is non-empty, and always as UTF-8 JSON; null or ""
            // sends no content.
            if (!string.IsNullOrEmpty(body)) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            if (headers != null)
            {
                foreach (var header in headers) request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            // No status is checked here: every response, success or not, comes back with its body
            // read as a string.
            var response = await _client.SendAsync(request);
            return new HttpResult { status = response.StatusCode, content = await response.Content.ReadAsStringAsync() };
        }
    }

    /// <summary>
    /// Calls the CAD service: {url}/api/{path} with the server's API key. The url is the local one when convar
    /// api_local is true.
    /// </summary>
    public static class ApiClient
    {
        private static readonly HttpHelper _http = new HttpHelper();

        /// <summary>
        /// The response body on success, "" on 404; any other status throws.
        /// </summary>
        public static async Task<string> PerformAsync(string path, string method, string body = null)
        {
            // The convar is lowercased first, so "True" or "TRUE" also pick the local url.
            var baseUrl = API.GetConvar("api_local", "false").ToLower() == "true" ? "http://localhost:5000" : "https://api.phoenixcad.app";
            var headers = new Dictionary<string, string> { { "X-PHOENIXCAD-FIVEMKEY", API.GetConvar("phoenixcad_api_key", "") } };
            var result = await _http.Request($"{baseUrl}/api/{path}", method, body, headers);
            if (result.status == HttpStatusCode.NotFound) return "";
            // Example: 404 already returned "" above; 204 passes and returns its body; 500 throws
            // with the method, path, code and body in the message.
            if ((int)result.status < 200 || (int)result.status > 299)
                throw new HttpRequestException($"{method} {path}: {(int)result.status} {result.content}");
            return result.content;
        }
    }
}
