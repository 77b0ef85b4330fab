using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CalvaTo.BackendConnection.Parser;
using Newtonsoft.Json;

namespace CalvaTo.Managers.ConfigMngr
{
    /// <summary>
    /// Asks the backend for the app's configuration; "success" holds the ConfigResponse.
    /// </summary>
    public class ConfigRequest
    {
        private static readonly string configAddr = BackendManager.siteLinkForProd + "config";

        public Task<Dictionary<string, object>> RequestConfig()
        {
            return ResultParser.Parse(async () =>
            {
                var (code, config, resp) = await GenericJsonRequest<ConfigResponse>.GetUnWrappedRequest().MakeGetRequest(configAddr);
                return config;
            });
        }
    }

    /// <summary>
    /// The delivery methods and placements, and the exception types the app offers.
    /// </summary>
    public class ConfigResponse : ConfigRespModel
    {
        [JsonProperty("exceptionTypes")]
        public List<SubException> exceptionTypes { get; set; }
    }
}
