using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CalvaTo.BackendConnection.Parser
{
    /// <summary>
    /// Reads the outcome of a backend call into the result dictionary the managers read:
    /// "success" with what the call gave, "error" with the backend's problem reply as JsonProblem,
    /// or "exception" with the text of any other failure (no connection, ...).
    /// </summary>
    public static class ResultParser
    {
        public static async Task<Dictionary<string, object>> Parse(Func<Task<object>> call)
        {
            var result = new Dictionary<string, object>();
            try
            {
                result["success"] = await call();
            }
            catch (DictionaryExp de)
            {
                int status;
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
            catch (Exception ex)
            {
                result["exception"] = ex.Message;
            }
            return result;
        }
    }
}
