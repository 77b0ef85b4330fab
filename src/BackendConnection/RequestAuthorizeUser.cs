/*
 * Posts the user id, password and device token to the auth endpoint and flattens the reply into a
 * dictionary that the caller reads by key. This class does its own parsing instead of using
 * ResultParser, and only a backend problem reply is caught and turned into an error entry. Other
 * failures, such as a lost connection, reach the caller as a thrown exception.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace CalvaTo
{
    /// <summary>
    /// Signs the user in. The result holds "success" with the tokens and roles of the user, or
    /// "error" with the backend's problem as JsonProblem.
    /// </summary>
    public class RequestAuthorizeUser
    {
        private static readonly string authAddr = BackendManager.siteLinkForProd + "auth";

        private readonly string user;
        private readonly string pass;
        private readonly string deviceToken;

        public RequestAuthorizeUser(string user, string pass, string deviceToken)
        {
            this.user = user;
            this.pass = pass;
            this.deviceToken = deviceToken;
        }

        public async Task<Dictionary<string, object>> RequestDriverAuthToken()
        {
            var result = new Dictionary<string, object>();
            // The property names are the JSON field names that the endpoint expects.
            var request = new { userIdent = user, password = pass, deviceToken = deviceToken };
            try
            {
                var (code, reply) = await GenericJsonRequest<JObject>.GetUnWrappedRequest().MakeJsonPostRequest(authAddr, request);
                result["success"] = true;
                result["bearerToken"] = (string)reply["bearerToken"];
                result["deviceToken"] = (string)reply["deviceToken"];
                result["swupdateUrl"] = (string)reply["swupdateUrl"];
                result["servicePhone"] = (string)reply["servicePhone"];
                // The role flags default to false when the reply lacks them or holds null. The
                // string fields above are simply null in that case.
                result["isDriver"] = (bool?)reply["isDriver"] ?? false;
                result["isTerminalUser"] = (bool?)reply["isTerminalUser"] ?? false;
            }
            catch (DictionaryExp de)
            {
                int status;
                // A missing or non-numeric status leaves Status at 0.
                int.TryParse(de.GetProblemByKey("status"), out status);
                result["error"] = new JsonProblem
                {
                    Type = de.GetProblemByKey("type"),
                    Title = de.GetProblemByKey("title"),
                    Detail = de.GetProblemByKey("detail"),
                    Instance = de.GetProblemByKey("instance"),
                    Status = status
                };
            }
            return result;
        }
    }
}
