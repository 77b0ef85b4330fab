/*
 * Every public method goes through Send, which attaches the stored token, writes the input as
 * UTF-8 JSON, reads the whole reply as text and throws for a failed status whose body is a JSON
 * object. Parse then reads that text as the wanted type. A failed status with an empty or
 * non-object body is returned like a success, so callers still check the code.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Android.Content;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CalvaTo
{
    /// <summary>
    /// JSON requests to the backend with the bearer token saved at log-in. A reply that is not a
    /// success and carries a JSON object is thrown as DictionaryExp; a failed connection comes out
    /// as HttpRequestException. T is the type of the reply body.
    /// </summary>
    public class GenericJsonRequest<T>
    {
        /// <summary>
        /// Static in a generic class, so each closed type, such as
        /// GenericJsonRequest&lt;ListOfRoutes&gt; or GenericJsonRequest&lt;object&gt;, holds its
        /// own client, shared by all of that type's calls.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();

        public static GenericJsonRequest<T> GetUnWrappedRequest()
        {
            return new GenericJsonRequest<T>();
        }

        public async Task<(HttpStatusCode, T)> MakeJsonPostRequest<I>(string addr, I input, JsonSerializerSettings settings = null)
        {
            var (resp, body) = await Send(HttpMethod.Post, addr, input, settings);
            return (resp.StatusCode, Parse<T>(body));
        }

        public async Task<(HttpStatusCode, T, HttpResponseMessage)> MakeGetRequest(string addr)
        {
            var (resp, body) = await Send(HttpMethod.Get, addr, null, null);
            return (resp.StatusCode, Parse<T>(body), resp);
        }

        public async Task<HttpStatusCode> MakeStatusPostRequest(string addr, object input)
        {
            var (resp, _) = await Send(HttpMethod.Post, addr, input, null);
            return resp.StatusCode;
        }

        /// <summary>
        /// Gives the status, the message, the body text and the body read as R.
        /// </summary>
        public async Task<(HttpStatusCode, HttpResponseMessage, string, R)> MakePostRequest<R>(string addr, object input, JsonSerializerSettings settings = null)
        {
            // The body is read as R here, not as T.
            var (resp, body) = await Send(HttpMethod.Post, addr, input, settings);
            return (resp.StatusCode, resp, body, Parse<R>(body));
        }

        private async Task<(HttpResponseMessage, string)> Send(HttpMethod method, string addr, object input, JsonSerializerSettings settings)
        {
            var request = new HttpRequestMessage(method, addr);
            // The token is read again on each request, so one saved at log-in applies from the
            // next call on; without one no Authorization header is sent.
            var token = Android.App.Application.Context.GetSharedPreferences("Brarolix", FileCreationMode.Private)
                .GetString("bearerToken", null);
            if (!string.IsNullOrEmpty(token))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }
            // Null input sends no body, as the republish call does.
            if (input != null)
            {
                request.Content = new StringContent(JsonConvert.SerializeObject(input, settings), Encoding.UTF8, "application/json");
            }
            var resp = await client.SendAsync(request);
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode && body.TrimStart().StartsWith("{"))
            {
                // Each value becomes its text, so a status of 404 is stored as "404", which
                // ResultParser reads back with int.TryParse.
                var problem = JObject.Parse(body).Properties().ToDictionary(p => p.Name, p => p.Value.ToString());
                throw new DictionaryExp(problem);
            }
            return (resp, body);
        }

        private static X Parse<X>(string body)
        {
            // An empty reply, such as a 204, gives null for class types instead of a parse error.
            if (string.IsNullOrWhiteSpace(body))
            {
                return default(X);
            }
            return JsonConvert.DeserializeObject<X>(body);
        }
    }
}
