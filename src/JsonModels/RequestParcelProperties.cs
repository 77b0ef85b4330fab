using Newtonsoft.Json;

namespace CalvaTo.JsonModels
{
    /// <summary>
    /// Measured properties of a parcel: weight in kg, dimensions in metres, package type code.
    /// A null field is left out and keeps its stored value.
    /// </summary>
    public class RequestParcelProperties : JsonBase
    {
        [JsonProperty("kg")]
        public float? Kg { get; set; }

        [JsonProperty("length")]
        public float? Length { get; set; }

        [JsonProperty("width")]
        public float? Width { get; set; }

        [JsonProperty("height")]
        public float? Height { get; set; }

        [JsonProperty("packageTypeCode")]
        public string PackageTypeCode { get; set; }

        [JsonProperty("separateHandling")]
        public bool? SeparateHandling { get; set; }
    }

    /// <summary>
    /// Parcel delivery request; the parcel info edit imports it statically.
    /// </summary>
    public class RequestDeliversParcel : JsonBase
    {
    }
}
