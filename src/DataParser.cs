/*
 * Rebuilds the JSON models from stored records: CreateJsonRoute converts a route and, through
 * CreateJsonVisit and CreateJsonVisitPair, every visit and pair it holds. Visit packages and pair
 * packages both end in CreateJsonPlannedPackage, so a package reads the same wherever it sits.
 * Nested records such as exceptions, acknowledgements and magazine units are mapped inline.
 * SetActionEvents then reworks the action of each visit from the pairs of its route, and
 * AddScans2FailedVisit works the other way, completing a resent visit from the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace CalvaTo
{
    /// <summary>
    /// Turns stored routes, visits, pairs and packages back into their JSON models. Values the
    /// store does not hold are left unset, so they stay out of the JSON.
    /// </summary>
    public class DataParser
    {
        /// <summary>
        /// Reads rr.Visits and rr.VisitPairs with no null check, so a stored route must hold both
        /// collections, even if they are empty.
        /// </summary>
        public JsonRoute CreateJsonRoute(RealmRoute rr)
        {
            var jr = new JsonRoute();
            // The stored ID travels with the JSON route, so later changes can find the record they
            // came from.
            jr.DBGuidId = rr.ID;
            if (rr.RouteIdentity != null) jr.RouteIdentity = rr.RouteIdentity;
            if (rr.RouteName != null) jr.RouteName = rr.RouteName;
            if (rr.PlannedStartDT != null) jr.PlannedStartDT = rr.PlannedStartDT;
            // The stored start and finish hold only a time, so each is wrapped in a new timed
            // event that carries just DT.
            if (rr.Started != null) jr.Started = new JsonTimedEvent() { DT = rr.Started };
            if (rr.Finished != null) jr.Finished = new JsonTimedEvent() { DT = rr.Finished };
            // Cancel is nullable; it is copied only when it holds a value, so an undecided cancel
            // stays out of the JSON.
            if (rr.Cancel.HasValue) jr.Cancel = rr.Cancel;
            jr.NeedToSendRouteStarted = rr.NeedToSendRouteStarted;
            jr.NeedToSendRouteEnd = rr.NeedToSendRouteEnd;
            jr.NeedToRouteForget = rr.NeedToRouteForget;
            // Visits and pairs keep the order of the stored lists. Each pair is converted by the
            // static CreateJsonVisitPair.
            jr.Visits = rr.Visits.Select(rv => CreateJsonVisit(rv)).ToList();
            jr.VisitPairs = rr.VisitPairs.Select(rvp => CreateJsonVisitPair(rvp)).ToList();
            return jr;
        }

        public JsonVisit CreateJsonVisit(RealmVisit rv)
        {
            var jv = new JsonVisit();
            jv.DBGuidId = rv.ID;
            if (rv.VisitId != null) jv.VisitId = rv.VisitId;
            if (rv.PlaceId != null) jv.PlaceId = rv.PlaceId;
            if (rv.PlaceName != null) jv.PlaceName = rv.PlaceName;
            if (rv.Address != null) jv.Address = rv.Address;
            if (rv.PostalCode != null) jv.PostalCode = rv.PostalCode;
            if (rv.Town != null) jv.Town = rv.Town;
            if (rv.CustomerName != null) jv.CustomerName = rv.CustomerName;
            // The coordinate object is made only when at least one coordinate is stored. With only
            // a latitude, it holds that latitude and no longitude.
            if (rv.Latitude != null || rv.Longitude != null)
            {
                jv.Wgs84 = new JsonWgs84();
                if (rv.Latitude != null) jv.Wgs84.Latitude = rv.Latitude;
                if (rv.Longitude != null) jv.Wgs84.Longitude = rv.Longitude;
            }
            if (rv.PlannedArrivalDT != null) jv.PlannedArrivalDT = rv.PlannedArrivalDT;
            if (rv.PlannedDepartureDT != null) jv.PlannedDepartureDT = rv.PlannedDepartureDT;
            if (rv.Info != null) jv.Info = rv.Info;
            if (rv.DeliveryDescription != null) jv.DeliveryDescription = rv.DeliveryDescription;
            if (rv.IsHazMat != null) jv.IsHazMat = rv.IsHazMat;
            if (rv.RequiresSignature != null) jv.RequiresSignature = rv.RequiresSignature;
            if (rv.OrderEarliestDT != null) jv.OrderEarliestDT = rv.OrderEarliestDT;
            if (rv.OrderLatestDT != null) jv.OrderLatestDT = rv.OrderLatestDT;
            if (rv.Arrived != null) jv.Arrived = new JsonTimedEvent() { DT = rv.Arrived };
            if (rv.Departed != null) jv.Departed = new JsonTimedEvent() { DT = rv.Departed };
            // Parses the stored text as an ActionEvent name. Enum.Parse throws on null or on text
            // that names no member, so a visit stored without a valid action stops the whole route
            // conversion.
            jv.ActionEvent = Enum.Parse<ActionEvent>(rv.ActionEvent);
            jv.SuccessfullVisit = rv.SuccessfullVisit;
            jv.DeliveryTypeIdent = rv.DeliveryType;
            jv.DeliveryPlaceTypeIdent = rv.DeliveryPlaceType;
            jv.OverflowMarked = rv.OverflowMarked;
            jv.IsLoadDone = rv.IsLoadDone;
            jv.IsUnloadDone = rv.IsUnloadDone;
            if (rv.IsTerminal != null) jv.IsTerminal = rv.IsTerminal;
            jv.Packages = rv.Packages.Select(rpp => CreateJsonPackage(rpp)).ToList();
            // A stored exception carries at most one image URL, so Images has one item or is null.
            // NextAttemptDate falls back to NextDelivDate when the first is null, and the stored
            // context number is cast to ExContext as it stands.
            jv.Exceptions = rv.Exceptions.Select(re => new JsonException()
            {
                DBGuidId = re.ID,
                Code = re.Code,
                Info = re.Info,
                NextAttemptDate = re.NextAttemptDate ?? re.NextDelivDate,
                CargoName = re.CargoName,
                Task = re.Task,
                PackageIdent = re.PackageIdent,
                ExContext = (ExContext)re.ExContext,
                Images = re.ExImageUrl == null ? null : new List<JsonImage>() { new JsonImage() { ImageUri = re.ExImageUrl } }
            }).ToList();
            // A signature is built only when base64 image text is stored. The content type is
            // copied with it even when it is null.
            jv.CustomerAcknowledgements = rv.CustomerAcknowledgements.Select(rca => new JsonCustomerAcknowledgement()
            {
                DBGuidId = rca.ID,
                SignTime = rca.SignTime,
                SignerName = rca.SignerName,
                ExceptionAck = rca.ExceptionAck,
                Signature = rca.SignatureImageAsBase64String == null ? null : new JsonSignature()
                {
                    ContentType = new JsonContentType() { ContentType = rca.SignatureContentType },
                    Base64 = rca.SignatureImageAsBase64String
                }
            }).ToList();
            // Each magazine unit copies its pick and drop visit ids, so on the drop visit the
            // count for each pick visit is kept apart.
            jv.MagazineUnits = rv.MagazineUnits.Select(mu => new JsonMagazineUnit()
            {
                TypeCode = mu.TypeCode,
                Task = mu.Task,
                Count = mu.Count,
                PickVisitId = mu.PickVisitId,
                DropVisitId = mu.DropVisitId
            }).ToList();
            return jv;
        }

        /// <summary>
        /// Instance entry to the static conversion, which pair packages use too, so both lists
        /// convert packages the same way.
        /// </summary>
        public JsonPlannedPackage CreateJsonPackage(RealmPlannedPackage rpp)
        {
            return CreateJsonPlannedPackage(rpp);
        }

        public JsonFailedVisit CreateJsonFailedVisit(RealmFailedVisit rfv)
        {
            // Copies the stored fields one to one; nothing is parsed or checked here.
            return new JsonFailedVisit() { Guid = rfv.ID, Route = rfv.Route, Visit = rfv.Visit, RouteId = rfv.RouteId, VisitId = rfv.VisitId };
        }

        /// <summary>
        /// Static so CreateJsonPlannedPackage can be used from its lambdas with no parser instance.
        /// Each additional info keeps only the package ident strings of its package list.
        /// </summary>
        public static JsonVisitPair CreateJsonVisitPair(RealmVisitPair rvp)
        {
            return new JsonVisitPair()
            {
                DBGuidId = rvp.ID,
                pickVisitId = rvp.pickVisitId,
                dropVisitId = rvp.dropVisitId,
                AllowMagazineUnitInput = rvp.AllowMagazineUnitInput,
                planPkgs = rvp.planPkgs.Select(rpp => CreateJsonPlannedPackage(rpp)).ToList(),
                unplPkgs = rvp.unplPkgs.Select(rpp => CreateJsonPlannedPackage(rpp)).ToList(),
                additionalInfos = rvp.additionalInfos.Select(ai => new JsonAdditionalInfo()
                {
                    showPick = ai.ShowPick,
                    showDrop = ai.ShowDrop,
                    info = ai.InfoText,
                    packageIdentities = ai.PackageIdents.Select(pi => pi.Ident).ToList()
                }).ToList()
            };
        }

        /// <summary>
        /// The stored markers of a missing value (-1 for a visit id, 0 for a need) come back as
        /// null.
        /// </summary>
        public static JsonPlannedPackage CreateJsonPlannedPackage(RealmPlannedPackage rpp)
        {
            var jpp = new JsonPlannedPackage();
            jpp.DBGuidId = rpp.ID;
            if (rpp.PackageIdentity != null) jpp.PackageIdentity = rpp.PackageIdentity;
            if (rpp.CargoName != null) jpp.CargoName = rpp.CargoName;
            if (rpp.PackageTypeName != null) jpp.PackageTypeName = rpp.PackageTypeName;
            if (rpp.UnitLoadIdent != null) jpp.UnitLoadIdent = rpp.UnitLoadIdent;
            if (rpp.AllAttachedPackages != null) jpp.AllAttachedPackages = rpp.AllAttachedPackages;
            jpp.DeliveryDataChanged = rpp.DeliveryDataChanged;
            jpp.Task = rpp.Task;
            jpp.Scanned = rpp.Scanned;
            jpp.UnloadScanned = rpp.UnloadScanned;
            jpp.Unplanned = rpp.Unplanned;
            jpp.DifferentRoute = rpp.DifferentRoute;
            jpp.RemovedUnitLoad = rpp.RemovedUnitLoad;
            // A stored -1 becomes null and any other id passes through: LoadVisitId 17 stays 17.
            jpp.LoadVisitId = rpp.LoadVisitId == -1 ? null : rpp.LoadVisitId;
            jpp.DropVisitId = rpp.DropVisitId == -1 ? null : rpp.DropVisitId;
            // A need of 0 becomes null, so the JSON cannot tell a zero need from an unset one.
            jpp.PickNeed = rpp.PickNeed == 0 ? null : rpp.PickNeed;
            jpp.DropNeed = rpp.DropNeed == 0 ? null : rpp.DropNeed;
            // The package stores one exception in flat fields, so the list holds exactly one item.
            // It is made only when a code exists, so info or a date stored with no code is
            // dropped.
            if (rpp.ExceptionCode != null)
            {
                jpp.Exceptions = new List<JsonException>() { new JsonException()
                {
                    Code = rpp.ExceptionCode,
                    Info = rpp.ExceptionInfo,
                    NextAttemptDate = rpp.NextDelivDate,
                    CargoName = rpp.CargoName,
                    Task = rpp.Task,
                    PackageIdent = rpp.PackageIdentity,
                    ExContext = (ExContext)rpp.ExContext
                } };
            }
            // Images are stored as JSON text and deserialized into the request model's image type.
            // Newtonsoft throws on malformed text, which ends the conversion.
            if (rpp.JsonImages != null) jpp.Images = JsonConvert.DeserializeObject<List<RequestModelPackageStatus.Image>>(rpp.JsonImages);
            return jpp;
        }

        /// <summary>
        /// Sets each visit's ActionEvent from the route's visit pairs: a pick visit loads, a drop
        /// visit unloads, a visit that is both does both.
        /// </summary>
        public List<JsonRoute> SetActionEvents(List<JsonRoute> routes)
        {
            // The routes are changed in place; the same list object is returned.
            foreach (var route in routes)
            {
                foreach (var visit in route.Visits)
                {
                    // Example: pairs (pick 1, drop 2) and (pick 2, drop 3) make visit 1 LASTAUS,
                    // visit 2 LASTAUSPURKU and visit 3 PURKU. A visit found in no pair keeps the
                    // action it already had.
                    bool pick = route.VisitPairs.Any(vp => vp.pickVisitId == visit.VisitId);
                    bool drop = route.VisitPairs.Any(vp => vp.dropVisitId == visit.VisitId);
                    if (pick && drop) visit.ActionEvent = ActionEvent.LASTAUSPURKU;
                    else if (pick) visit.ActionEvent = ActionEvent.LASTAUS;
                    else if (drop) visit.ActionEvent = ActionEvent.PURKU;
                }
            }
            return routes;
        }

        /// <summary>
        /// A failed visit is kept as the JSON sent, which has neither the visit's action nor the
        /// scan marks; the stored visit gives the action and the database adds the scanned
        /// packages of its route, as for a visit sent first time.
        /// </summary>
        public static JsonVisit AddScans2FailedVisit(JsonVisit visit)
        {
            IDatabaseManager db = DatabaseManager.GetDatabaseManager();
            // Only the first route that holds a visit with this id is used. If no route holds it,
            // the visit comes back unchanged.
            var route = db.GetJsonRoutes(rr => rr.Visits.Any(rv => rv.VisitId == visit.VisitId)).FirstOrDefault();
            var stored = route?.Visits.First(v => v.VisitId == visit.VisitId);
            if (stored != null)
            {
                visit.ActionEvent = stored.ActionEvent;
                // Passed by ref, so the database manager may replace the visit object; the caller
                // gets whatever object is left in visit.
                db.UpdateJsonVisitPackages(ref visit, route);
            }
            return visit;
        }
    }
}
