/*
 * Declares the persistence contract over a Realm database: turning Json route, visit, package and
 * failed-visit models into Realm objects and back, recording scan, exception and acknowledgement
 * state, tracking pending route start, end and forget sends, and storing configs and messages. It
 * extends IDatabaseBarcodeGen and IHandlerAccess, so implementers must provide those members too.
 * Several methods take Json models by ref, which lets an implementation replace the caller's
 * object with one rebuilt from stored data.
 */
using CalvaTo.JsonModels;
using CalvaTo.Managers.ConfigMngr;
using static CalvaTo.Managers.MessagingMngr;
using CalvaTo.utils;
using Realms;
using System.Linq;
using static CalvaTo.UnitsScanFragment;

namespace CalvaTo
{
    public interface IDatabaseManager : Managers.IDatabaseBarcodeGen, IHandlerAccess
    {
        /// <summary>
        /// Settable, unlike Handler, so callers can replace the configuration after construction.
        /// </summary>
        RealmConfiguration RealmConfiguration { get; set; }
        /// <summary>
        /// Realm instances are bound to the thread that opened them, so this Handler gives callers
        /// a way to post work to the implementation's looper.
        /// </summary>
        Android.OS.Handler Handler { get; }
        void ClearDatabase();
        /// <summary>
        /// unplanned defaults to false, so callers creating ordinary planned packages can leave it
        /// out.
        /// </summary>
        RealmPlannedPackage CreateRealmPackage(JsonPlannedPackage package, bool unplanned = false);
        void Copy2RealmRoute(RealmRoute realmRoute, JsonRoute route);
        RealmRoute CreateRealmRoute(JsonRoute route);
        /// <summary>
        /// The updated callback is optional and defaults to null.
        /// </summary>
        RealmRoute UpdateOrCreateRealmRoute(JsonRoute route, System.Action<JsonRoute> updated = null);
        RealmVisit CreateRealmVisit(JsonVisit visit);
        void Dispose();
        /// <summary>
        /// Failed visits come back three ways: as an IQueryable of RealmFailedVisit and as two
        /// List&lt;JsonFailedVisit&gt; variants.
        /// </summary>
        IQueryable<RealmFailedVisit> GetAllFailedVisits();
        List<JsonFailedVisit> GetAllFailedVisitsJson();
        JsonVisitPair GetVisitPair(int? loadVisitId, int? dropVisitId);
        List<JsonVisitPair> GetVisitPairs(string routeIdent, int? visitId, string task);
        List<JsonFailedVisit> GetAllFailedVisitsNonRealm();
        IQueryable<RealmRoute> GetAllRoutes();
        Realm GetInstance();
        List<RealmPlannedPackage> GetPackagesFromVisit(JsonVisit visit);
        RealmRoute GetRealmRouteByIdent(string route);
        RealmRoute GetRealmRouteByIdent(JsonRoute route);
        RealmPlannedPackage TryGetDbRealmPkg(JsonPlannedPackage jp);
        bool IsSameRealm(Realm r);
        void Refresh();
        /// <summary>
        /// Overloaded by guid string, Realm object and Json model, so callers remove a failed visit
        /// with whichever form they hold.
        /// </summary>
        void RemoveFailedVisitFromDatabase(string guid);
        void RemoveFailedVisitFromDatabase(RealmFailedVisit failedVisit);
        void RemoveFailedVisitFromDatabase(JsonFailedVisit failedVisit);
        void RemoveRouteFromDatabase(string ident);
        void WriteFailedVisitToDatabase(RealmFailedVisit failedVisit);
        bool WriteRouteToDatabase(RealmRoute realmRoute);
        /// <summary>
        /// When only the route is passed, updateIfExists is true and skipPkgUpdates is false.
        /// </summary>
        void WriteVisitsAndPackagesToRoute(JsonRoute jsonRoute, bool updateIfExists = true, bool skipPkgUpdates = false);
        void StoreRouteAndVisitStates(JsonRoute jsonRoute);
        void SavePackageStatesOnLoad(JsonVisit jv, Dictionary<JsonVisit, List<JsonPlannedPackage>> visitsAndPackages);
        void SaveUnplannedPackageStatesOnUnload(JsonVisit jv);
        void SaveException(JsonVisit jv, JsonException excep);
        void RemoveException(JsonVisit jv, JsonException excep);
        void RemoveExceptionFromPkg(JsonPlannedPackage pkg);
        void RemoveExceptionFromVisit(JsonVisit visit, JsonException visitEx);
        void SetPackageScanned(JsonPlannedPackage jpp, bool unloadScann = false);
        /// <summary>
        /// Finds the package by route, visit and identity string instead of a JsonPlannedPackage;
        /// ScanMode comes from UnitsScanFragment through the static using.
        /// </summary>
        void SetPackageScanned(JsonRoute jr, JsonVisit jv, string identityString, ScanMode mode, bool scanned);
        /// <summary>
        /// allAttachedPackages is nullable, so callers can pass null as a third state apart from
        /// true and false.
        /// </summary>
        void SetAllAttachedPackages(JsonPlannedPackage jpp, bool? allAttachedPackages);
        void SetPackageExceptionTask(JsonPlannedPackage jpp, bool unloadScann = false, bool bypassEx = false);
        void UpdateJsonPkgExceptions(JsonPlannedPackage jpp);
        void UpdateJsonVisitExceptions(JsonVisit jv);
        void SaveNewUnplannedPackageOnVisitPair(JsonPlannedPackage jpp, JsonVisitPair jvp);
        void SaveNewUnplannedPackageOnVisit(JsonPlannedPackage jpp, JsonVisit jv);
        /// <summary>
        /// Both take the visit by ref, so an implementation may replace the caller's JsonVisit; Pop
        /// returns pairs of PackageIdentity and JsonImages, the same two fields RealmPkgImgs
        /// stores.
        /// </summary>
        void PushVisitPkgImgs(ref JsonVisit visit, JsonRoute route);
        List<(string PackageIdentity, string JsonImages)> PopVisitPkgImgs(ref JsonVisit visit, JsonRoute route);
        void UpdateJsonVisitPackages(ref JsonVisit visit, JsonRoute route);
        void SaveCustomerAcknowledgements(JsonVisit jv);
        void SetPlaceCustomerAcknowledgement(JsonVisit jv);
        void SetPlaceCustomerAcknowledgement(JsonVisit jv, List<JsonCustomerAcknowledgement> customerAcknowledgements);
        /// <summary>
        /// Takes the route by ref and returns a bool, so callers should read their route variable
        /// again after the call.
        /// </summary>
        bool UpdateJsonRoutePackages(ref JsonRoute jroute);

        void UpdateJsonRouteVisitDepartures(ref JsonRoute jroute);
        void SaveVisitState(JsonVisit visitedStop);
        /// <summary>
        /// Overloads differ in whether a reference load visit is given explicitly; jsonRoute is
        /// optional in both.
        /// </summary>
        void RestoreVisitMagazineUnits(JsonVisit jsonVisit, JsonVisit referenceLoadVisit, JsonRoute jsonRoute = null);
        void RestoreVisitMagazineUnits(JsonVisit jsonVisit, JsonRoute jsonRoute = null);
        void SaveVisitMagazineUnits(JsonVisit visitedStop);
        void SetRouteStarted(JsonRoute jRoute);
        void SetRouteFinished(JsonRoute jRoute);
        void RemoveLoadUnitLoads(JsonRoute route, JsonVisit visit, List<string> routeUnitLoads);
        void UpdateUnitLoadsFromDb(List<JsonPlannedPackage> visitPackages);
        List<RealmPlannedPackage> AllPkgs();
        List<RealmRoute> AllRoutes();
        List<RealmVisit> AllVisits();
        List<RealmVisitPair> AllVisitsPairs();
        List<RealmCustomerAcknowledgement> AllCustomerAcknowledgements();
        void SaveMissingUnitLoadPkgs(JsonVisitPair vp, IEnumerable<JsonPlannedPackage> newUnitPkgs);
        void SetNeedToSendRouteStarted(JsonRoute jRoute, bool value);
        void SetNeedToSendRouteEnd(JsonRoute jRoute, bool value);
        void SetNeedToRouteForget(JsonRoute jRoute, bool value);
        JsonVisit GetLatestVisitData(JsonVisit jv);
        bool GetNeedToSendRouteEnd(JsonRoute jRoute);
        bool GetNeedToRouteForget(JsonRoute jRoute);
        RealmRoute GetRoute(JsonRoute jroute);
        RealmRoute GetRoute(string routeIdentity);
        JsonRoute GetJsonRoute(JsonRoute jroute);
        RealmRoute GetVisitRoute(JsonVisit visit);
        /// <summary>
        /// Sets all three pending-send flags in one call, whereas SetNeedToSendRouteStarted,
        /// SetNeedToSendRouteEnd and SetNeedToRouteForget each set one.
        /// </summary>
        void SaveRouteSendNeeds(JsonRoute jr, bool needToSendStart, bool needToSendEnd, bool needToSendForget);
        /// <summary>
        /// The selector is a Func, not an Expression, so it can only run as an in-memory predicate
        /// on RealmRoute objects, never as a translated Realm query.
        /// </summary>
        List<JsonRoute> GetJsonRoutes(Func<RealmRoute, bool> selector);
        bool RouteExists(JsonRoute jr);
        /// <summary>
        /// Returns void; the route list is handed to resultHandler instead, so callers must
        /// continue their work inside that callback.
        /// </summary>
        void GetRoutesFromDatabase(List<JsonRoute> newRoutes, System.Action<List<JsonRoute>> resultHandler);
        void DebugOrphanUnsaveds();
        void ClearLoadUnitAllAttachedPackages(JsonVisit visitedStop, JsonRoute selectedRoute);
        void SaveConfigs(Managers.ConfigMngr.ConfigRespModel configs);
        List<Deliveryplacement> ConfigGetDelPlacements();
        List<Deliverymethod> ConfigGetDelMeths();
        /// <summary>
        /// Messages are read in two shapes: LoadMessages yields Message models, GetMessages the
        /// stored RealmMessage objects.
        /// </summary>
        List<Message> LoadMessages();
        List<DataModels.RealmMessage> GetMessages();
        void SaveMessages(List<Message> msgs);
        void SaveMessage(Message msgs);
        void RemoveMessages(List<Message> msgs);
        /// <summary>
        /// Removal is overloaded for Message lists, JsonMessageHeaders and JsonMessage sequences,
        /// so callers need not convert between message shapes first.
        /// </summary>
        void RemoveMessages(IEnumerable<JsonMessageHeaders> msgs);
        void RemoveMessages(IEnumerable<JsonMessage> msgs);
        void CleanupOldMessages();
    }
}
