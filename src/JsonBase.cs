/*
 * Base type that carries an HTTP status code alongside a JSON model; the code is kept out of
 * serialized JSON and stored only when the value changes.
 */
namespace CalvaTo
{
    using Newtonsoft.Json;
    using System.Net;

    public class JsonBase
    {
        private HttpStatusCode httpError;

        [JsonIgnore()]
        public HttpStatusCode HttpError
        {
            get
            {
                return this.httpError;
            }
            set
            {
                if (value != this.httpError)
                {
                    this.httpError = value;
                }
            }
        }
    }
}
