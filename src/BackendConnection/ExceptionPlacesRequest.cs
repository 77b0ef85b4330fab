/*
 * Fetches the terminals from the exceptions/places endpoint and wraps the outcome through
 * ResultParser. Callers then read a success, error or exception entry instead of catching errors.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CalvaTo.BackendConnection.Parser;

namespace CalvaTo
{
    /// <summary>
    /// The terminals a free exception can name; "success" holds the ResponseModelGetPlaces.
    /// </summary>
    public class ExceptionPlacesRequest
    {
        private static readonly string placesAddr = BackendManager.siteLinkForProd + "exceptions/places";

        public Task<Dictionary<string, object>> RequestExceptionPlaces()
        {
            return ResultParser.Parse(async () =>
            {
                // The status code and the raw response are discarded; only the parsed places
                // become the result.
                var (code, places, resp) = await GenericJsonRequest<ResponseModelGetPlaces>.GetUnWrappedRequest().MakeGetRequest(placesAddr);
                return places;
            });
        }
    }
}
