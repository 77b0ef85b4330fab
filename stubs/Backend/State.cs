// Backend replacement: the state of the stand-in for CalvaTo's backend, loaded from data.json and
// changed by the requests it answers (kept in memory only).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Backend
{
    public partial class State
    {
        public static readonly JsonSerializerOptions Options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            ReadCommentHandling = JsonCommentHandling.Skip,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        public string ServicePhone { get; set; }
        public List<User> Users { get; set; } = new List<User>();
        public List<Place> Places { get; set; } = new List<Place>();
        public List<PackageType> PackageTypes { get; set; } = new List<PackageType>();
        public List<ConstantRoute> ConstantRoutes { get; set; } = new List<ConstantRoute>();
        public List<Sitting> Sittings { get; set; } = new List<Sitting>();
        public List<RouteChain> RouteChains { get; set; } = new List<RouteChain>();
        public List<Route> Routes { get; set; } = new List<Route>();
        public List<Parcel> Parcels { get; set; } = new List<Parcel>();
        public List<UnitLoad> UnitLoads { get; set; } = new List<UnitLoad>();
        public List<StatusEvent> Statuses { get; set; } = new List<StatusEvent>();
        public int NextUnitLoadNumber { get; set; } = 1;

        /// <summary>
        /// Kept as the data file has them (the app's own JSON shape).
        /// </summary>
        public JsonArray DeliveryMethods { get; set; }
        public JsonArray DeliveryPlacements { get; set; }
        public JsonArray ExceptionTypes { get; set; }
        public JsonArray Messages { get; set; }
        public JsonObject AppVersion { get; set; }

        /// <summary>
        /// Bearer token given at sign-in, and the user it belongs to.
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, string> Sessions { get; } = new Dictionary<string, string>();

        public static State Load(string dataFile)
        {
            return JsonSerializer.Deserialize<State>(File.ReadAllText(dataFile), Options);
        }

        public Place Place(int? id)
        {
            return Places.FirstOrDefault(p => p.Id == id);
        }

        public Parcel Parcel(string ident)
        {
            return Parcels.FirstOrDefault(p => p.Ident == ident);
        }

        public UnitLoad UnitLoad(string ident)
        {
            return UnitLoads.FirstOrDefault(u => u.Ident == ident);
        }

        public PackageType PackageType(string typeCode)
        {
            return PackageTypes.FirstOrDefault(t => t.TypeCode == typeCode);
        }

        public ConstantRoute ConstantRoute(int? id)
        {
            return ConstantRoutes.FirstOrDefault(r => r.Id == id);
        }

        public List<Parcel> Attached(string unitLoadIdent)
        {
            return Parcels.Where(p => p.UnitLoadIdent == unitLoadIdent).ToList();
        }

        /// <summary>
        /// The latest status stored for the parcel or unit load, or null.
        /// </summary>
        public StatusEvent LastStatus(string ident)
        {
            return Statuses.LastOrDefault(s => s.Ident == ident);
        }

        public string NewUnitLoadIdent()
        {
            return "LPKY" + (NextUnitLoadNumber++).ToString("D8");
        }
    }

    public class User
    {
        public string Ident { get; set; }
        public string Password { get; set; }
        public string Name { get; set; }
        public bool IsDriver { get; set; }
        public bool IsTerminalUser { get; set; }
        public string DeviceToken { get; set; }
        /// <summary>
        /// The message header tag of the last poll ack.
        /// </summary>
        public string MsgHeadersTag { get; set; }
    }

    public class Place
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string StreetAddress { get; set; }
        public string PostCode { get; set; }
        public string Branch { get; set; }
        public bool? IsTerminal { get; set; }
        public bool? SuggestNewUnitLoad { get; set; }
        public bool? RouteSpecificUnitLoad { get; set; }
        public bool? TerminalSpecificUnitLoad { get; set; }
        public string Telephone { get; set; }
    }

    public class PackageType
    {
        public string TypeCode { get; set; }
        public string Name { get; set; }
    }

    public class ConstantRoute
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int? FirstTerminalId { get; set; }
    }

    /// <summary>
    /// A set of delivery places served from one terminal; each gets its own unit load.
    /// </summary>
    public class Sitting
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int? TerminalId { get; set; }
        public List<int> PlaceIds { get; set; } = new List<int>();
    }

    public class RouteChain
    {
        public string Cookie { get; set; }
        public string Name { get; set; }
        public int FromPlaceId { get; set; }
        public int ToPlaceId { get; set; }
        /// <summary>
        /// Days it runs, 1 = Monday ... 7 = Sunday.
        /// </summary>
        public List<int> Weekdays { get; set; } = new List<int>();
        public List<string> Routes { get; set; } = new List<string>();
    }

    /// <summary>
    /// A route in the app's shape (JsonRoute); visits are kept as the data file gives them, and
    /// each visit pair names its parcels, whose details come from Parcels.
    /// </summary>
    public class Route
    {
        public string Ident { get; set; }
        public string Name { get; set; }
        public string PlanStartDT { get; set; }
        public string Driver { get; set; }
        public bool? Cancel { get; set; }
        public JsonNode Started { get; set; }
        public JsonNode Finished { get; set; }
        public List<JsonObject> Visits { get; set; } = new List<JsonObject>();
        public List<VisitPair> VisitPairs { get; set; } = new List<VisitPair>();
        /// <summary>
        /// The route as it was at the last poll ack or get-routes ack (RoutesApi.Snapshot); a
        /// poll reports the route while the backend's copy differs from it.
        /// </summary>
        [JsonIgnore]
        public string Acked { get; set; }
    }

    public class VisitPair
    {
        public int PickVisitId { get; set; }
        public int DropVisitId { get; set; }
        public List<string> Parcels { get; set; } = new List<string>();
        public JsonArray AdditionalInfos { get; set; }
        public bool? AllowMagazineUnitInput { get; set; }
    }

    public class Parcel
    {
        public string Ident { get; set; }
        public string TrackingNumber { get; set; }
        public string CargoName { get; set; }
        public string CustomerName { get; set; }
        public bool RequiresSignature { get; set; }
        public int? DeliveryPlaceId { get; set; }
        public int? DestinationTerminalId { get; set; }
        public int? ConstantRouteId { get; set; }
        public string PackageType { get; set; }
        public float? Kg { get; set; }
        public float? Length { get; set; }
        public float? Width { get; set; }
        public float? Height { get; set; }
        public string RequestedDeliveryDT { get; set; }
        public List<Service> AdditionalServices { get; set; }
        public string UnitLoadIdent { get; set; }
    }

    public class Service
    {
        public string Code { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// A unit load: for a delivery place, a terminal, a constant route or a route chain.
    /// </summary>
    public class UnitLoad
    {
        public string Ident { get; set; }
        public string PackageType { get; set; }
        public int? DeliveryPlaceId { get; set; }
        public int? TerminalPlaceId { get; set; }
        public int? ConstantRouteId { get; set; }
        public int? SittingId { get; set; }
        public string RouteChainCookie { get; set; }
        public int? WorkPlaceId { get; set; }
        public bool IsActive { get; set; }
        public bool IsMagazine { get; set; }

        public string Purpose()
        {
            if (DeliveryPlaceId != null)
            {
                return "DELIVERY_PLACE";
            }
            if (ConstantRouteId != null)
            {
                return "CONSTANT_ROUTE";
            }
            if (TerminalPlaceId != null)
            {
                return "DELIVERY_TERMINAL";
            }
            return null;
        }
    }

    /// <summary>
    /// One posted status of a parcel or unit load.
    /// </summary>
    public class StatusEvent
    {
        public string Ident { get; set; }
        public int? Status { get; set; }
        public int? PlaceId { get; set; }
        public string ScanDt { get; set; }
        public string User { get; set; }
        public bool? FreeScan { get; set; }
        public string RouteIdent { get; set; }
        public string DeliveryMethodIdent { get; set; }
        public string DeliveryPlacementIdent { get; set; }
        public string DeliveryDescription { get; set; }
        public string SignerName { get; set; }
        public bool HasSignature { get; set; }
        public int ImageCount { get; set; }
        public string ImageText { get; set; }
    }
}
