using System.Collections.Generic;
using Newtonsoft.Json;

namespace CalvaTo
{
    /// <summary>
    /// The reply to a posted visit: the exceptions of the visit that the place has now had enough
    /// of, each with the instruction shown to the driver.
    /// </summary>
    public class RouteVisitResponse : JsonBase
    {
        [JsonProperty("enoughExceptions")]
        public List<EnoughException> EnoughExceptions { get; set; }
    }

    public class EnoughException
    {
        [JsonProperty("instruction")]
        public string Instruction { get; set; }
    }
}
