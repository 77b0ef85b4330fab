// Backend replacement: the /mob/ paths of the stand-in for CalvaTo's backend (the app's
// Constants.action* paths), each answered from the state and changing it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using static Backend.Server;

namespace Backend
{
    public static class Api
    {
        public static void Map(WebApplication app, State s)
        {
            app.MapPost("/mob/routes", (RoutesRequest r, HttpContext c) => { lock (s) { return GetRoutes(s, r, User(c)); } });
            app.MapPost("/mob/parcels/statusForDriver", (StatusRequest r, HttpContext c) => { lock (s) { return StatusForDriver(s, r, User(c)); } });
            app.MapPost("/mob/parcels/status", (StatusRequest r, HttpContext c) => { lock (s) { return ParcelStatus(s, r, User(c)); } });
            app.MapGet("/mob/parcels/{ident}", (string ident, string terminalPlaceId) => { lock (s) { return GetParcel(s, ident, terminalPlaceId); } });
            app.MapPost("/mob/parcels/{ident}/properties", (string ident, PropertiesRequest r) => { lock (s) { return ParcelProperties(s, ident, r); } });
            app.MapGet("/mob/unitLoads/{ident}", (string ident) => { lock (s) { return GetUnitLoad(s, ident); } });
            app.MapPost("/mob/unitLoads/new", (NewUnitLoadRequest r) => { lock (s) { return NewUnitLoad(s, r); } });
            app.MapPost("/mob/unitLoads/activate", (UnitLoadRequest r) => { lock (s) { return ActivateUnitLoad(s, r); } });
            app.MapPost("/mob/unitLoads/remove", (UnitLoadRequest r) => { lock (s) { return RemoveUnitLoad(s, r); } });
            app.MapPost("/mob/unitLoads/attachParcel", (AttachRequest r) => { lock (s) { return AttachParcel(s, r); } });
            app.MapPost("/mob/unitLoads/detachParcel", (AttachRequest r) => { lock (s) { return DetachParcel(s, r); } });
            app.MapGet("/mob/routeChains", (string fromDT, int fromPlaceId, int toPlaceId) => { lock (s) { return GetRouteChains(s, fromDT, fromPlaceId, toPlaceId); } });
            app.MapPost("/mob/routeChains/attachNewUnitLoad", (RouteChainRequest r) => { lock (s) { return AttachNewUnitLoadToRouteChain(s, r); } });
            app.MapGet("/mob/places", (string context) => { lock (s) { return GetPlaces(s, context); } });
            app.MapGet("/mob/packageTypes", () => { lock (s) { return Reply(new { packageTypes = s.PackageTypes }); } });
            app.MapGet("/mob/constantRoutes", () => { lock (s) { return Reply(new { constantRoutes = s.ConstantRoutes.Select(cr => ConstantRouteReply(s, cr)) }); } });
            app.MapGet("/mob/sittings", (string terminalPlaceId) => { lock (s) { return GetSittings(s, terminalPlaceId); } });
        }

        private static string User(HttpContext c)
        {
            return c.Items["user"] as string;
        }

        #region requests
        public class RouteRef
        {
            public string Ident { get; set; }
        }

        public class RoutesRequest
        {
            public List<RouteRef> Routes { get; set; }
        }

        public class PackageRequest
        {
            public string Ident { get; set; }
            public string ScanDt { get; set; }
            public List<JsonNode> Images { get; set; }
        }

        public class AckRequest
        {
            public string Dt { get; set; }
            public string SignerName { get; set; }
            public JsonNode Signature { get; set; }
        }

        /// <summary>
        /// The app's RequestModelPackageStatus.
        /// </summary>
        public class StatusRequest
        {
            public List<PackageRequest> Packages { get; set; } = new List<PackageRequest>();
            public int? Status { get; set; }
            public int? PlaceId { get; set; }
            public bool? RequestSenderIsFreeScan { get; set; }
            public List<AckRequest> CustomerAcknowledgements { get; set; }
            public string DeliveryMethodIdent { get; set; }
            public string DeliveryPlacementIdent { get; set; }
            public string DeliveryDescription { get; set; }
            public string RouteIdent { get; set; }
        }

        public class PropertiesRequest
        {
            public float? Kg { get; set; }
            public float? Length { get; set; }
            public float? Width { get; set; }
            public float? Height { get; set; }
            public string PackageTypeCode { get; set; }
            public bool? SeparateHandling { get; set; }
        }

        public class NewUnitLoadRequest
        {
            public string ParcelIdent { get; set; }
            public string PackageType { get; set; }
            public int? DeliveryPlaceId { get; set; }
            public int? TerminalPlaceId { get; set; }
            public int? ConstantRouteId { get; set; }
            public int? SittingId { get; set; }
            public int? TerminalWorkPlaceId { get; set; }
        }

        public class UnitLoadRequest
        {
            public string UnitLoadIdent { get; set; }
            public string PackageType { get; set; }
            public int? TerminalWorkPlaceId { get; set; }
        }

        public class AttachRequest
        {
            public string ParcelIdent { get; set; }
            public string UnitLoadIdent { get; set; }
            public int? TerminalWorkPlaceId { get; set; }
        }

        public class RouteChainRequest
        {
            public string RouteChainCookie { get; set; }
            public string PackageType { get; set; }
        }
        #endregion

        #region routes
        /// <summary>
        /// The asked routes of the signed-in driver; a cancelled route comes with "cancel" only.
        /// </summary>
        private static IResult GetRoutes(State s, RoutesRequest r, string user)
        {
            var idents = (r.Routes ?? new List<RouteRef>()).Select(rr => rr.Ident).ToList();
            var routes = s.Routes.Where(rt => rt.Driver == user && idents.Contains(rt.Ident));
            return Reply(new { routes = routes.Select(rt => RouteReply(s, rt)) });
        }

        public static object RouteReply(State s, Route r)
        {
            if (r.Cancel == true)
            {
                return new { ident = r.Ident, name = r.Name, cancel = true };
            }
            return new
            {
                ident = r.Ident,
                name = r.Name,
                planStartDT = r.PlanStartDT,
                started = r.Started,
                finished = r.Finished,
                visits = r.Visits,
                visitPairs = r.VisitPairs.Select(vp => new
                {
                    pickVisitId = vp.PickVisitId,
                    dropVisitId = vp.DropVisitId,
                    planPkgs = vp.Parcels.Select(i => PlanPkg(s, i)),
                    additionalInfos = vp.AdditionalInfos ?? new System.Text.Json.Nodes.JsonArray(),
                    allowMagazineUnitInput = vp.AllowMagazineUnitInput
                })
            };
        }

        private static object PlanPkg(State s, string ident)
        {
            var p = s.Parcel(ident);
            return new
            {
                ident = ident,
                cargoName = p?.CargoName,
                packageTypeName = s.PackageType(p?.PackageType)?.Name,
                unitLoadIdent = p?.UnitLoadIdent
            };
        }
        #endregion

        #region parcels
        /// <summary>
        /// Stores the status when one is given (a unit load's status goes to its parcels too) and
        /// answers what is known of each code: a parcel brings its unit load along, a unit load its
        /// parcels; an unknown code has orderExists false.
        /// </summary>
        private static IResult StatusForDriver(State s, StatusRequest r, string user)
        {
            var entries = new List<object>();
            var listed = new HashSet<string>();
            Action<string, Func<object>> add = (ident, entry) =>
            {
                if (listed.Add(ident))
                {
                    entries.Add(entry());
                }
            };
            foreach (var pkg in r.Packages ?? new List<PackageRequest>())
            {
                if (r.Status != null)
                {
                    Store(s, r, pkg, user);
                }
                var p = s.Parcel(pkg.Ident);
                var u = s.UnitLoad(pkg.Ident);
                if (p != null)
                {
                    add(p.Ident, () => ParcelInfo(s, p));
                    var pu = s.UnitLoad(p.UnitLoadIdent);
                    if (pu != null)
                    {
                        add(pu.Ident, () => UnitLoadInfo(s, pu));
                    }
                }
                else if (u != null)
                {
                    add(u.Ident, () => UnitLoadInfo(s, u));
                    foreach (var ap in s.Attached(u.Ident))
                    {
                        add(ap.Ident, () => ParcelInfo(s, ap));
                    }
                }
                else
                {
                    add(pkg.Ident, () => new { ident = pkg.Ident, orderExists = false });
                }
            }
            return Reply(new { packages = entries });
        }

        /// <summary>
        /// Terminal status: every code must be a known parcel or unit load.
        /// </summary>
        private static IResult ParcelStatus(State s, StatusRequest r, string user)
        {
            var packages = r.Packages ?? new List<PackageRequest>();
            var unknown = packages.FirstOrDefault(p => s.Parcel(p.Ident) == null && s.UnitLoad(p.Ident) == null);
            if (unknown != null)
            {
                return Problem(404, "package-ident-not-suitable", "Tuntematon lähetys", $"Lähetystä \"{unknown.Ident}\" ei löydy");
            }
            foreach (var pkg in packages)
            {
                Store(s, r, pkg, user);
            }
            return Results.Ok();
        }

        private static void Store(State s, StatusRequest r, PackageRequest pkg, string user)
        {
            var ack = r.CustomerAcknowledgements?.FirstOrDefault();
            var idents = new List<string> { pkg.Ident };
            idents.AddRange(s.Attached(pkg.Ident).Select(p => p.Ident));
            foreach (var ident in idents)
            {
                s.Statuses.Add(new StatusEvent
                {
                    Ident = ident,
                    Status = r.Status,
                    PlaceId = r.PlaceId,
                    ScanDt = pkg.ScanDt,
                    User = user,
                    FreeScan = r.RequestSenderIsFreeScan,
                    RouteIdent = r.RouteIdent,
                    DeliveryMethodIdent = r.DeliveryMethodIdent,
                    DeliveryPlacementIdent = r.DeliveryPlacementIdent,
                    DeliveryDescription = r.DeliveryDescription,
                    SignerName = ack?.SignerName,
                    HasSignature = ack?.Signature != null,
                    ImageCount = pkg.Images?.Count ?? 0,
                    ImageText = (string)pkg.Images?.FirstOrDefault()?["description"]
                });
                Console.WriteLine($"  status {r.Status} stored for {ident}" + (r.RequestSenderIsFreeScan == true ? ", free scan" : "") + (ack != null ? ", signed by " + ack.SignerName : "") + ((pkg.Images?.Count ?? 0) > 0 ? $", with a photo {pkg.Images[0]["imageUri"]} \"{pkg.Images[0]["description"]}\"" : ""));
            }
        }

        private static object ParcelInfo(State s, Parcel p)
        {
            var place = s.Place(p.DeliveryPlaceId);
            var u = s.UnitLoad(p.UnitLoadIdent);
            return new
            {
                ident = p.Ident,
                orderExists = true,
                deliveryPlaceName = place?.Name,
                deliveryAddress = place?.StreetAddress,
                deliveryPostCode = place?.PostCode,
                deliveryBranch = place?.Branch,
                cargoName = p.CargoName,
                requiresSignature = p.RequiresSignature,
                unitLoadIdent = p.UnitLoadIdent,
                trackingNumber = p.TrackingNumber,
                customerName = p.CustomerName,
                plannedDeliveryRoute = s.ConstantRoute(p.ConstantRouteId)?.Name,
                destinationTerminal = s.Place(p.DestinationTerminalId)?.Name,
                unitLoadPlace = u == null ? null : UnitLoadPlace(s, u)?.Name,
                kg = p.Kg,
                length = p.Length,
                width = p.Width,
                height = p.Height,
                packageType = s.PackageType(p.PackageType),
                additionalServices = p.AdditionalServices
            };
        }

        private static object UnitLoadInfo(State s, UnitLoad u)
        {
            var parcels = s.Attached(u.Ident);
            var place = s.Place(u.DeliveryPlaceId);
            return new
            {
                ident = u.Ident,
                orderExists = true,
                deliveryPlaceName = place?.Name,
                deliveryAddress = place?.StreetAddress,
                deliveryPostCode = place?.PostCode,
                deliveryBranch = place?.Branch,
                requiresSignature = parcels.Any(p => p.RequiresSignature),
                attachedParcelCount = parcels.Count,
                unitLoadPurpose = u.Purpose(),
                plannedDeliveryRoute = s.ConstantRoute(u.ConstantRouteId)?.Name,
                destinationTerminal = s.Place(u.TerminalPlaceId)?.Name,
                unitLoadPlace = UnitLoadPlace(s, u)?.Name,
                packageType = s.PackageType(u.PackageType)
            };
        }

        private static Place UnitLoadPlace(State s, UnitLoad u)
        {
            return s.Place(u.DeliveryPlaceId ?? u.TerminalPlaceId ?? s.ConstantRoute(u.ConstantRouteId)?.FirstTerminalId);
        }

        /// <summary>
        /// With a terminal, wasStored tells whether the parcel has a status stored at it.
        /// </summary>
        private static IResult GetParcel(State s, string ident, string terminalPlaceId)
        {
            var p = s.Parcel(ident);
            if (p == null)
            {
                return Reply(new { foundParcel = false, parcelIdent = ident });
            }
            var place = s.Place(p.DeliveryPlaceId);
            int terminalId;
            bool atTerminal = int.TryParse(terminalPlaceId, out terminalId);
            return Reply(new
            {
                foundParcel = true,
                parcelIdent = ident,
                deliveryPlace = place == null ? null : new { id = place.Id, name = place.Name, streetaddress = place.StreetAddress, postCode = place.PostCode, branch = place.Branch },
                createDeliveryPlaceSpecificUnitLoad = place?.SuggestNewUnitLoad,
                packageType = s.PackageType(p.PackageType),
                expectedParcels = p.DeliveryPlaceId == null ? null : s.Parcels.Where(o => o.DeliveryPlaceId == p.DeliveryPlaceId)
                    .Select(o => new { parcelIdent = o.Ident, unitLoadIdent = o.UnitLoadIdent }),
                suitableUnitLoads = !s.UnitLoads.Any(u => u.IsActive && Suits(u, p)) ? null : s.UnitLoads.Where(u => u.IsActive && Suits(u, p)).Select(u => new
                {
                    unitLoadIdent = u.Ident,
                    packageType = s.PackageType(u.PackageType),
                    deliveryPlace = Named(s.Place(u.DeliveryPlaceId)),
                    constantRoute = ConstantRouteReply(s, s.ConstantRoute(u.ConstantRouteId)),
                    deliveryTerminal = Named(s.Place(u.TerminalPlaceId))
                }),
                constantRoute = ConstantRouteReply(s, s.ConstantRoute(p.ConstantRouteId)),
                deliveryTerminal = Named(s.Place(p.DestinationTerminalId)),
                requestedDeliveryDT = p.RequestedDeliveryDT,
                wasStored = atTerminal && s.Statuses.Any(e => e.Ident == ident && e.PlaceId == terminalId),
                unitLoadIdent = p.UnitLoadIdent,
                status = s.LastStatus(ident)?.Status
            });
        }

        private static bool Suits(UnitLoad u, Parcel p)
        {
            switch (u.Purpose())
            {
                case "DELIVERY_PLACE":
                    return u.DeliveryPlaceId == p.DeliveryPlaceId;
                case "CONSTANT_ROUTE":
                    return u.ConstantRouteId == p.ConstantRouteId;
                case "DELIVERY_TERMINAL":
                    return u.TerminalPlaceId == p.DestinationTerminalId;
                default:
                    return false;
            }
        }

        private static IResult ParcelProperties(State s, string ident, PropertiesRequest r)
        {
            var p = s.Parcel(ident);
            if (p == null)
            {
                return Problem(404, "package-ident-not-suitable", "Tuntematon lähetys", $"Lähetystä \"{ident}\" ei löydy");
            }
            if (r.PackageTypeCode != null && s.PackageType(r.PackageTypeCode) == null)
            {
                return Problem(400, "unknown-package-type", "Tuntematon kollityyppi", $"Kollityyppiä \"{r.PackageTypeCode}\" ei ole");
            }
            p.Kg = r.Kg ?? p.Kg;
            p.Length = r.Length ?? p.Length;
            p.Width = r.Width ?? p.Width;
            p.Height = r.Height ?? p.Height;
            p.PackageType = r.PackageTypeCode ?? p.PackageType;
            if (r.SeparateHandling == true && (p.AdditionalServices == null || !p.AdditionalServices.Any(a => a.Code == "SPT")))
            {
                p.AdditionalServices = p.AdditionalServices ?? new List<Service>();
                p.AdditionalServices.Add(new Service { Code = "SPT", Name = "Erilliskäsiteltävä" });
            }
            return Results.Ok();
        }
        #endregion

        #region unit loads
        private static IResult UnitLoadNotFound(string ident)
        {
            return Problem(404, "package-ident-not-suitable", "Tuntematon kuljetusyksikkö", $"Kuljetusyksikköä \"{ident}\" ei löydy");
        }

        private static IResult GetUnitLoad(State s, string ident)
        {
            var u = s.UnitLoad(ident);
            if (u == null)
            {
                return UnitLoadNotFound(ident);
            }
            var place = s.Place(u.DeliveryPlaceId);
            var parcels = s.Attached(u.Ident);
            return Reply(new
            {
                foundUnitLoad = true,
                deliveryPlace = place == null ? null : new { id = place.Id, name = place.Name, address = place.StreetAddress, postCode = place.PostCode, branch = place.Branch },
                expectedParcels = parcels.Select(p => new { parcelIdent = p.Ident, unitLoadIdent = u.Ident }),
                attachedParcelCount = parcels.Count,
                deliveryTerminal = Named(s.Place(u.TerminalPlaceId)),
                constantRoute = ConstantRouteReply(s, s.ConstantRoute(u.ConstantRouteId)),
                isActive = u.IsActive,
                isMagazine = u.IsMagazine,
                packageType = s.PackageType(u.PackageType)
            });
        }

        /// <summary>
        /// Creates unit loads: one per place of a sitting, one for a constant route, one for a
        /// terminal, or one for a delivery place (the parcel given is attached to it); with none
        /// of these, one for every terminal that takes terminal unit loads and one per constant
        /// route. Answers the new unit loads and the places they name.
        /// </summary>
        private static IResult NewUnitLoad(State s, NewUnitLoadRequest r)
        {
            var created = new List<UnitLoad>();
            Func<UnitLoad, UnitLoad> create = u =>
            {
                u.Ident = s.NewUnitLoadIdent();
                u.PackageType = r.PackageType;
                u.WorkPlaceId = r.TerminalWorkPlaceId;
                u.IsActive = true;
                s.UnitLoads.Add(u);
                created.Add(u);
                return u;
            };
            if (r.SittingId != null)
            {
                var sitting = s.Sittings.FirstOrDefault(st => st.Id == r.SittingId);
                if (sitting == null)
                {
                    return Problem(404, "sitting-not-found", "Tuntematon kattaus", $"Kattausta {r.SittingId} ei ole");
                }
                foreach (var placeId in sitting.PlaceIds)
                {
                    create(new UnitLoad { DeliveryPlaceId = placeId, SittingId = sitting.Id });
                }
            }
            else if (r.ConstantRouteId != null)
            {
                if (s.ConstantRoute(r.ConstantRouteId) == null)
                {
                    return Problem(404, "constant-route-not-found", "Tuntematon reitti", $"Vakioreittiä {r.ConstantRouteId} ei ole");
                }
                create(new UnitLoad { ConstantRouteId = r.ConstantRouteId });
            }
            else if (r.TerminalPlaceId != null)
            {
                if (s.Place(r.TerminalPlaceId)?.IsTerminal != true)
                {
                    return Problem(404, "terminal-not-found", "Tuntematon terminaali", $"Terminaalia {r.TerminalPlaceId} ei ole");
                }
                create(new UnitLoad { TerminalPlaceId = r.TerminalPlaceId });
            }
            else if (r.DeliveryPlaceId != null)
            {
                if (s.Place(r.DeliveryPlaceId) == null)
                {
                    return Problem(404, "place-not-found", "Tuntematon toimituspaikka", $"Toimituspaikkaa {r.DeliveryPlaceId} ei ole");
                }
                var u = create(new UnitLoad { DeliveryPlaceId = r.DeliveryPlaceId });
                var p = s.Parcel(r.ParcelIdent);
                if (p != null)
                {
                    p.UnitLoadIdent = u.Ident;
                }
            }
            else
            {
                foreach (var terminal in s.Places.Where(pl => pl.IsTerminal == true && pl.TerminalSpecificUnitLoad == true))
                {
                    create(new UnitLoad { TerminalPlaceId = terminal.Id });
                }
                foreach (var cr in s.ConstantRoutes)
                {
                    create(new UnitLoad { ConstantRouteId = cr.Id });
                }
            }
            var placeIds = created.Select(u => u.DeliveryPlaceId ?? u.TerminalPlaceId ?? s.ConstantRoute(u.ConstantRouteId)?.FirstTerminalId).Distinct();
            return Reply(new
            {
                unitLoads = created.Select(u => UnitLoadReply(s, u)),
                places = s.Places.Where(pl => placeIds.Contains(pl.Id))
            });
        }

        private static object UnitLoadReply(State s, UnitLoad u)
        {
            var routeTerminal = s.Place(s.ConstantRoute(u.ConstantRouteId)?.FirstTerminalId);
            return new
            {
                unitLoadIdent = u.Ident,
                packageType = u.PackageType,
                deliveryPlaceId = u.DeliveryPlaceId,
                terminalPlaceId = u.TerminalPlaceId,
                constantRouteId = u.ConstantRouteId,
                deliveryRouteTerminalName = routeTerminal?.Name,
                deliveryRouteTerminalId = routeTerminal?.Id
            };
        }

        /// <summary>
        /// Activates a pre-printed (AKL) unit load; an ident not yet known is taken in as a new
        /// active unit load.
        /// </summary>
        private static IResult ActivateUnitLoad(State s, UnitLoadRequest r)
        {
            var u = s.UnitLoad(r.UnitLoadIdent);
            if (u != null && u.IsActive)
            {
                return Problem(409, "unit-load-already-active", "Kuljetusyksikkö on jo käytössä", $"Kuljetusyksikkö \"{r.UnitLoadIdent}\" on jo aktivoitu");
            }
            if (u == null)
            {
                u = new UnitLoad { Ident = r.UnitLoadIdent };
                s.UnitLoads.Add(u);
            }
            u.IsActive = true;
            u.PackageType = r.PackageType ?? u.PackageType;
            u.WorkPlaceId = r.TerminalWorkPlaceId;
            return Results.NoContent();
        }

        /// <summary>
        /// Removes the unit load; its parcels are detached.
        /// </summary>
        private static IResult RemoveUnitLoad(State s, UnitLoadRequest r)
        {
            var u = s.UnitLoad(r.UnitLoadIdent);
            if (u == null)
            {
                return UnitLoadNotFound(r.UnitLoadIdent);
            }
            foreach (var p in s.Attached(u.Ident))
            {
                p.UnitLoadIdent = null;
            }
            s.UnitLoads.Remove(u);
            return Results.NoContent();
        }

        private static IResult AttachParcel(State s, AttachRequest r)
        {
            var u = s.UnitLoad(r.UnitLoadIdent);
            if (u == null)
            {
                return UnitLoadNotFound(r.UnitLoadIdent);
            }
            if (!u.IsActive)
            {
                return Problem(409, "unit-load-not-active", "Kuljetusyksikkö ei ole käytössä", $"Kuljetusyksikköä \"{u.Ident}\" ei ole aktivoitu");
            }
            var p = s.Parcel(r.ParcelIdent);
            if (p == null)
            {
                return Problem(404, "package-ident-not-suitable", "Tuntematon lähetys", $"Lähetystä \"{r.ParcelIdent}\" ei löydy");
            }
            p.UnitLoadIdent = u.Ident;
            return Reply(new { attachedParcelCount = s.Attached(u.Ident).Count });
        }

        private static IResult DetachParcel(State s, AttachRequest r)
        {
            var p = s.Parcel(r.ParcelIdent);
            if (p == null)
            {
                return Problem(404, "package-ident-not-suitable", "Tuntematon lähetys", $"Lähetystä \"{r.ParcelIdent}\" ei löydy");
            }
            if (p.UnitLoadIdent == null)
            {
                return Problem(409, "parcel-not-attached", "Lähetys ei ole kuljetusyksikössä", $"Lähetys \"{p.Ident}\" ei ole kuljetusyksikössä");
            }
            var unitLoadIdent = p.UnitLoadIdent;
            p.UnitLoadIdent = null;
            return Reply(new { parcelIdent = p.Ident, unitLoadIdent = unitLoadIdent });
        }
        #endregion

        #region route chains
        /// <summary>
        /// Chains between the two terminals that run on the day of fromDT (yyyy-MM-dd).
        /// </summary>
        private static IResult GetRouteChains(State s, string fromDT, int fromPlaceId, int toPlaceId)
        {
            DateTime day;
            if (!DateTime.TryParseExact(fromDT, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
            {
                return Problem(400, "invalid-date", "Virheellinen päivämäärä", $"Päivämäärä \"{fromDT}\" ei kelpaa");
            }
            int weekday = day.DayOfWeek == DayOfWeek.Sunday ? 7 : (int)day.DayOfWeek;
            var chains = s.RouteChains.Where(rc => rc.FromPlaceId == fromPlaceId && rc.ToPlaceId == toPlaceId && rc.Weekdays.Contains(weekday));
            return Reply(new
            {
                routeChains = chains.Select(rc => new
                {
                    cookie = rc.Cookie,
                    name = rc.Name,
                    date = fromDT,
                    fromPlaceId = rc.FromPlaceId,
                    toPlaceId = rc.ToPlaceId,
                    routes = rc.Routes,
                    unitLoads = s.UnitLoads.Where(u => u.RouteChainCookie == rc.Cookie).Select(u => UnitLoadReply(s, u))
                })
            });
        }

        private static IResult AttachNewUnitLoadToRouteChain(State s, RouteChainRequest r)
        {
            var chain = s.RouteChains.FirstOrDefault(rc => rc.Cookie == r.RouteChainCookie);
            if (chain == null)
            {
                return Problem(404, "route-chain-not-found", "Tuntematon reittiketju", $"Reittiketjua \"{r.RouteChainCookie}\" ei löydy");
            }
            if (s.PackageType(r.PackageType) == null)
            {
                return Problem(400, "unknown-package-type", "Tuntematon kollityyppi", $"Kollityyppiä \"{r.PackageType}\" ei ole");
            }
            var u = new UnitLoad
            {
                Ident = s.NewUnitLoadIdent(),
                PackageType = r.PackageType,
                TerminalPlaceId = chain.ToPlaceId,
                RouteChainCookie = chain.Cookie,
                IsActive = true
            };
            s.UnitLoads.Add(u);
            return Reply(new { unitLoadIdent = u.Ident });
        }
        #endregion

        #region places
        /// <summary>
        /// Every place for a driver's parcel status, terminals for the other contexts.
        /// </summary>
        private static IResult GetPlaces(State s, string context)
        {
            var contexts = new[] { "routeFrom", "parcelStatus", "routeTo", "unitLoadDeliveryTerminal", "parcelStatusForDriver" };
            if (!contexts.Contains(context))
            {
                return Problem(400, "unknown-context", "Tuntematon konteksti", $"Kontekstia \"{context}\" ei ole");
            }
            var places = context == "parcelStatusForDriver" ? s.Places : s.Places.Where(p => p.IsTerminal == true).ToList();
            return Reply(new { places = places });
        }

        private static IResult GetSittings(State s, string terminalPlaceId)
        {
            int terminalId;
            var sittings = int.TryParse(terminalPlaceId, out terminalId) ? s.Sittings.Where(st => st.TerminalId == terminalId) : s.Sittings;
            return Reply(new { sittings = sittings.Select(st => new { id = st.Id, name = st.Name }) });
        }

        private static object ConstantRouteReply(State s, ConstantRoute cr)
        {
            if (cr == null)
            {
                return null;
            }
            return new { id = cr.Id, name = cr.Name, firstTerminal = Named(s.Place(cr.FirstTerminalId)) };
        }

        private static object Named(Place p)
        {
            return p == null ? null : new { id = p.Id, name = p.Name };
        }
        #endregion
    }
}
