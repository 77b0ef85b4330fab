/*
 * Json.NET model for a counted unit of one type code, tied to a task and to pick and drop visit
 * IDs.
 */
namespace CalvaTo
{
    using Newtonsoft.Json;

    /// <summary>
    /// Opt-in serialization writes only members marked JsonProperty, so DBGuidId would stay local
    /// even without its JsonIgnore.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class JsonMagazineUnit
    {
        /// <summary>
        /// This is not sent to backend.
        /// This is database ID to be used in assignment.
        /// </summary>
        [JsonIgnore()]
        public string DBGuidId { get; set; }

        [JsonProperty("count")]
        public int Count
        {
            get;
            set;
        }

        [JsonProperty("typeCode")]
        public string TypeCode
        {
            get;
            set;
        }

        [JsonProperty("task")]
        public string Task
        {
            get;
            set;
        }

        [JsonProperty("pickVisitId")]
        public int PickVisitId
        {
            get;
            set;
        }

        [JsonProperty("dropVisitId")]
        public int DropVisitId
        {
            get;
            set;
        }
    }
}
