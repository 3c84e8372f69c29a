// Working replacement of the PortableRest package (not served by any registry): only the members
// that SiteLinkPCL calls, sending real requests over HttpClient and reading JSON with Newtonsoft.Json.
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace PortableRest
{
    public enum ContentTypes { FormUrlEncoded, Json }

    public class RestRequest
    {
        internal readonly string Resource;
        internal readonly List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
        internal object Body;

        public HttpMethod Method { get; set; } = HttpMethod.Get;
        /// <summary>
        /// ContentType is not read here: a body is always sent as JSON, even under the default
        /// FormUrlEncoded, where the package sends form data.
        /// </summary>
        public ContentTypes ContentType { get; set; } = ContentTypes.FormUrlEncoded;

        public RestRequest(string resource)
        {
            Resource = resource;
        }

        public void AddHeader(string name, string value)
        {
            Headers.Add(new KeyValuePair<string, string>(name, value));
        }

        /// <summary>The object is sent as the JSON body.</summary>
        public void AddParameter(object value)
        {
            // Each call replaces the body set by the one before, where the package adds one
            // parameter for each call.
            Body = value;
        }
    }

    public class RestClient
    {
        static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        string UserAgent;

        public void SetUserAgent<T>(string displayName)
        {
            UserAgent = displayName + " (" + typeof(T).Name + ")";
        }

        public Task<T> ExecuteAsync<T>(RestRequest request)
        {
            return ExecuteAsync<T>(request, CancellationToken.None);
        }

        /// <summary>
        /// Sends the request and reads the answer as T; an answer outside 2xx throws
        /// HttpRequestException with its status.
        /// </summary>
        public async Task<T> ExecuteAsync<T>(RestRequest request, CancellationToken token)
        {
            using (var message = new HttpRequestMessage(request.Method, request.Resource))
            {
                if (UserAgent != null)
                {
                    message.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
                }
                foreach (var header in request.Headers)
                {
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                if (request.Body != null)
                {
                    message.Content = new StringContent(JsonConvert.SerializeObject(request.Body), Encoding.UTF8, "application/json");
                }
                using (var response = await Http.SendAsync(message, token).ConfigureAwait(false))
                {
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new HttpRequestException(string.Format("{0} ({1}) {2}", (int)response.StatusCode, response.ReasonPhrase, body).Trim());
                    }
                    return JsonConvert.DeserializeObject<T>(body);
                }
            }
        }
    }
}
