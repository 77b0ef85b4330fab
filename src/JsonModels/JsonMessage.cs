/*
 * Newtonsoft data classes for backend messages: the JsonProperty names map the JSON fields, and
 * the times are kept as plain strings, with no parsing here. JsonMessageHeaders carries only a
 * message's ident and version.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CalvaTo.JsonModels
{
    /// <summary>
    /// A message from the backend with the target that says who sees it.
    /// </summary>
    public class JsonMessage
    {
        /// <summary>
        /// Without a JsonProperty attribute, this field is read and written under its own name,
        /// "messageIdent".
        /// </summary>
        public string messageIdent { get; set; }
        [JsonProperty("version")]
        public string Version { get; set; }
        [JsonProperty("evidence")]
        public string Evidence { get; set; }
        [JsonProperty("text")]
        public string Text { get; set; }
        [JsonProperty("modifiedDt")]
        public string ModifiedDt { get; set; }
        [JsonProperty("visibilityStartDt")]
        public string VisibilityStartDt { get; set; }
        [JsonProperty("visibilityEndDt")]
        public string VisibilityEndDt { get; set; }
        [JsonProperty("target")]
        public JsonTarget Target { get; set; }
    }

    public class JsonTarget
    {
        /// <summary>
        /// A flag missing from the JSON stays false.
        /// </summary>
        [JsonProperty("allMobile")]
        public bool AllMobile { get; set; }
        [JsonProperty("driverApp")]
        public bool DriverApp { get; set; }
        [JsonProperty("terminalApp")]
        public bool TerminalApp { get; set; }
        /// <summary>
        /// The lists have no default, so a missing field leaves them null.
        /// </summary>
        [JsonProperty("routeIds")]
        public List<string> RouteIds { get; set; }
        [JsonProperty("routeOther")]
        public bool RouteOther { get; set; }
        [JsonProperty("userIdents")]
        public List<string> UserIdents { get; set; }
        [JsonProperty("userOther")]
        public bool UserOther { get; set; }
    }

    /// <summary>
    /// A message header of a poll reply: the message and its version.
    /// </summary>
    public class JsonMessageHeaders
    {
        [JsonProperty("ident")]
        public string Ident { get; set; }
        [JsonProperty("version")]
        public string Version { get; set; }
    }
}
