/*
 * Json.NET model for one reported exception on a package, with code, info, task, cargo,
 * identifiers, a next-attempt date and image links. The date is held in wire form and is also
 * exposed for display through a second, unserialized property that converts between the two day
 * orders.
 */
namespace CalvaTo
{
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    public class JsonException
    {
        [JsonIgnore()]
        public string DBGuidId { get; set; }

        /// <summary>
        /// Omitted from output when null, as is RouteIdent.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public ExContext? ExContext { get; set; }
        [JsonProperty("code")]
        public string Code { get; set; }
        [JsonProperty("info")]
        public string Info { get; set; }

        [JsonProperty("task")]
        public string Task
        {
            get
            {
                return this.task;
            }
            set
            {
                // An empty string is stored as null, so a cleared task reads back as null and is
                // serialized as null.
                this.task = value == "" ? null : value;
            }
        }
        [JsonIgnore()]
        private string task;

        [JsonProperty("cargoName")]
        public string CargoName { get; set; }

        [JsonProperty("packageIdent")]
        public string PackageIdent { get; set; }

        // "YYYY-MM-DD"
        [JsonProperty("nextAttemptDate")]
        public string NextAttemptDate { get; set; }

        [JsonProperty("routeIdent", NullValueHandling = NullValueHandling.Ignore)]
        public string RouteIdent { get; set; }
        [JsonIgnore()]
        public string NextAttemptDateTxt
        {
            // Returns an empty string for a missing date, the dd.MM.yyyy form when NextAttemptDate
            // parses exactly as yyyy-MM-dd, and a fixed error text otherwise.
            get
            {
                if (NextAttemptDate == null)
                    return "";

                if (DateTime.TryParseExact(NextAttemptDate, "yyyy-MM-dd", new CultureInfo("fi-FI"), DateTimeStyles.None, out DateTime result))
                {
                    return result.ToString("dd.MM.yyyy");
                }
                else
                {
                    return "Virhe päivämäärän parsimisessa";
                }
            }
            set
            {
                // Null, and any text not exactly in dd.MM.yyyy form, is ignored and leaves
                // NextAttemptDate unchanged; a valid value is rewritten with the year first.
                if (value == null) return;

                // Convert from DD.MM.YYYY to YYYY-MM-DD
                if (DateTime.TryParseExact(value, "dd.MM.yyyy", new CultureInfo("fi-FI"), DateTimeStyles.None, out DateTime result))
                {
                    NextAttemptDate = result.ToString("yyyy-MM-dd");
                }
            }
        }

        [JsonProperty("images")]
        public List<JsonImage> Images { get; set; }
    }
}
