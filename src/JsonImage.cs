/*
 * Json.NET model holding a single image URI, serialized as imageUri.
 */
namespace CalvaTo
{
    using Newtonsoft.Json;

    public class JsonImage
    {
        [JsonProperty("imageUri")]
        public string ImageUri { get; set; }
    }
}
