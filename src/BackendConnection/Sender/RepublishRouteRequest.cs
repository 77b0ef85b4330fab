using System;
using System.Net;
using System.Threading.Tasks;
using CalvaTo.utils;

namespace CalvaTo.BackendConnection.Sender
{
    /// <summary>
    /// Has the backend report all of the driver's routes again in the next poll.
    /// </summary>
    public class RepublishRouteRequest
    {
        private static readonly string republishAddr = BackendManager.siteLinkForProd + Constants.actionRepublishRoutes;

        public async Task<bool> RepublishRoutes()
        {
            try
            {
                var code = await GenericJsonRequest<object>.GetUnWrappedRequest().MakeStatusPostRequest(republishAddr, null);
                return code == HttpStatusCode.NoContent || code == HttpStatusCode.OK;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
