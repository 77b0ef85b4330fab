/*
 * Builds fixed fake responses: constant routes, a sitting and parcel lookups as model objects, and
 * new-unit-load replies as JSON text serialized with Newtonsoft.Json. Every new-unit-load reply
 * draws its idents from one static counter and carries the same two-place list, so the place and
 * route ids inside it point at those places and routes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using CalvaTo.JsonModels;
using Newtonsoft.Json;

namespace CalvaTo
{
    /// <summary>
    /// Made-up terminal data for working without the backend, used by BackendManager and
    /// UnitLoadSuggestionHandler when their stub flags are on. Unit load idents count up.
    /// </summary>
    public static class TerminalManagerStub
    {
        /// <summary>
        /// Shared by every NewUnitLoad call for the life of the process: the first call gives
        /// "LPKY900001", the next "LPKY900002", and so on.
        /// </summary>
        private static int nextUnitLoad = 900001;

        private static readonly List<JsonConstantRoute> constantRoutes = new List<JsonConstantRoute>
        {
            new JsonConstantRoute { id = 1, name = "TESTIREITTI 1" },
            new JsonConstantRoute { id = 2, name = "TESTIREITTI 2" }
        };

        private static readonly List<JsonPlace> places = new List<JsonPlace>
        {
            new JsonPlace { Id = 1, Name = "TESTITERMINAALI", IsTerminal = true },
            new JsonPlace { Id = 2, Name = "TESTIPAIKKA", StreetAddress = "TESTITIE 1", PostCode = "00100", Branch = "HELSINKI", IsTerminal = false }
        };

        public static ResponseModelConstantRoutes GetConstantRoutesStub()
        {
            // The same static list object is returned on every call.
            return new ResponseModelConstantRoutes { constantRoutes = constantRoutes, HttpError = HttpStatusCode.OK };
        }

        public static ResponseModelGetSittings GetSittingsStub()
        {
            return new ResponseModelGetSittings { Sittings = new List<JsonSitting> { new JsonSitting { Id = 1, Name = "TESTIKATTAUS" } }, HttpError = HttpStatusCode.OK };
        }

        private static BackendManager.JsonUnitload NewUnitLoad(int? placeId, int? terminalId, int? routeId)
        {
            return new BackendManager.JsonUnitload
            {
                unitLoadIdent = "LPKY" + nextUnitLoad++,
                deliveryPlaceId = placeId,
                terminalPlaceId = terminalId,
                constantRouteId = routeId
            };
        }

        private static string Response(params BackendManager.JsonUnitload[] unitLoads)
        {
            // Each reply lists both places, so place ids 1 and 2 resolve in any of them.
            return JsonConvert.SerializeObject(new BackendManager.ResponseModelNewUnitLoad { unitLoads = unitLoads.ToList(), places = places });
        }

        public static string GetNewUnitloadSittingStubResponse()
        {
            // Delivery place 2 is TESTIPAIKKA, the non-terminal place.
            return Response(NewUnitLoad(2, null, null));
        }

        public static string GetNewUnitloadRouteStubResponse()
        {
            // Route 1 is TESTIREITTI 1.
            return Response(NewUnitLoad(null, null, 1));
        }

        public static string GetNewUnitloadTerminalStubResponse()
        {
            // Terminal place 1 is TESTITERMINAALI.
            return Response(NewUnitLoad(null, 1, null));
        }

        public static string GetPrintAllStubResponse()
        {
            // Three unit loads using three consecutive idents: one for terminal 1 and one each for
            // routes 1 and 2.
            return Response(NewUnitLoad(null, 1, null), NewUnitLoad(null, null, 1), NewUnitLoad(null, null, 2));
        }

        /// <summary>
        /// Any code is a found parcel going to the test place.
        /// </summary>
        public static async Task<(HttpStatusCode, ResponseModelGetParcel, HttpResponseMessage)> GetParcelStubDataAsync(string barCode, int terminalId)
        {
            // The short delay makes the result arrive after a real await instead of completing
            // synchronously.
            await Task.Delay(10);
            // The expected parcel echoes the scanned code, and the delivery place repeats place 2
            // of the places list.
            var parcel = new ResponseModelGetParcel
            {
                foundParcel = true,
                deliveryPlace = new DeliveryPlace { id = 2, name = "TESTIPAIKKA", streetaddress = "TESTITIE 1", postCode = "00100", branch = "HELSINKI" },
                packageType = new PackageType { typeCode = "10", name = "PAKETTI" },
                expectedParcels = new List<Expectedparcel> { new Expectedparcel { parcelIdent = barCode } },
                HttpError = HttpStatusCode.OK
            };
            // The status appears in the tuple, in the model's HttpError and in the response
            // message, and it is 200 OK in all three.
            return (HttpStatusCode.OK, parcel, new HttpResponseMessage(HttpStatusCode.OK));
        }
    }
}
