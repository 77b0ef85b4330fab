using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using CalvaTo.JsonModels;

namespace CalvaTo
{
    /// <summary>
    /// What RoutesManager offers its callers: the route requests to the backend, each answering a
    /// result dictionary ("success", "error" with a JsonProblem, or "exception").
    /// </summary>
    public interface IRoutesManager
    {
        Task<Dictionary<string, System.Object>> SendPollRequestAsync();
        Task<Dictionary<string, System.Object>> SendPollAckAsync(ListOfRoutes routes);
        Task<Dictionary<string, System.Object>> GetRoutesAsync(ListOfRoutes routes);
        Task<Dictionary<string, System.Object>> SendRouteStatus(JsonRoute route);
        Task<Dictionary<string, System.Object>> ForgetRoutes(List<JsonRoute> routes);
        Task<bool> SendGetRoutesAck(FetchRoutesVPResponse routes);
        Task SendRouteVisited(JsonVisit visitedStop, JsonRoute selectedRoute, Action<Dictionary<string, System.Object>> resultHandler, bool alreadyFailed = false);
        bool SendPlaceVisitedRequest(JsonVisit visitedStop, JsonRoute selectedRoute, RoutesActivity act);
        void RepublishRoutes(Activity act);
        bool CheckBarCode(BarCodeType bcType, string barCode, out string errorMessage);
    }
}
