using Android.App;
using Android.Content;
using Android.OS;
using CalvaTo;
using CalvaTo.DataModels;
using CalvaTo.JsonModels;
using CalvaTo.Managers;
using CalvaTo.Managers.ConfigMngr;
using static CalvaTo.Managers.MessagingMngr;
using CalvaTo.NLog;
using CalvaTo.utils;
using Newtonsoft.Json;
using Realms;
using Realms.Exceptions;
using Realms.Schema;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using Message = CalvaTo.Managers.MessagingMngr.Message;

namespace CalvaTo
{
    /// <summary>
    /// The constructor is private, so only GetDatabaseManager creates instances. Every member below
    /// shares the _realm field opened in the constructor.
    /// </summary>
    public class DatabaseManager : LoggerClass, IDisposable, IDatabaseManager, Managers.IDatabaseBarcodeGen, utils.IHandlerAccess
    {
        #region Singleton stuff    

        /// <summary>
        /// Created in the constructor with Android's parameterless Handler constructor, so it posts
        /// to the looper of the thread that built the manager. Handler and HandlerAccess both
        /// return this same object.
        /// </summary>
        private Handler mDbHandler;
        /// <summary>
        /// The thread that ran the constructor, which is also the thread _realm was opened on.
        /// Objects read from _realm are tied to this thread.
        /// </summary>
        private Thread mThread;
        public Handler Handler { get { return mDbHandler; } }
        public Handler HandlerAccess { get { return mDbHandler; } }
        public Thread HandlerThread { get { return mThread; } }
        

        /// <summary>
        /// Rebuilds JSON models from stored objects (failed visits, routes, visits, packages). It
        /// is created together with the handler in the constructor.
        /// </summary>
        private DataParser mDataParser;
        /// <summary>
        /// Opens the database file under the active activity's data directory, with schema version
        /// 23 and Migrate as the migration callback. _realm is an instance field, so it is null on
        /// every construction and the guarded block always runs. Utils.GetActiveActivity must
        /// return an activity at this point, because its DataDir forms the file path.
        /// </summary>
        private DatabaseManager()
        {
            Utils.Log(Level.INFO, "DatabaseManager INITIALIZATION");
            mThread = Thread.CurrentThread;
            if (_realm == null)
            {
                mDbHandler = new Handler();
                mDataParser = new DataParser();

                try
                {
                    // Schema version 23 must be raised whenever a persisted model changes. Migrate
                    // only logs, so any data reshaping for a new version has to be added there.
                    realmConfiguration = new RealmConfiguration() { ShouldDeleteIfMigrationNeeded = false, SchemaVersion = 23, MigrationCallback = (m, v) => Migrate(m, v) };
                    // ConfigWithPath gives a configuration for <DataDir>/files/default.realm that
                    // keeps the version and callback set above. The field keeps this configuration
                    // even when the catch below opens the fallback instead, and RouteRemoveManager
                    // later reads it.
                    realmConfiguration = realmConfiguration.ConfigWithPath($"{Utils.GetActiveActivity().DataDir}/files/default.realm");

                    // Schema differences show up here: a higher SchemaVersion runs Migrate, and a
                    // RealmException while opening sends control to the catch.
                    _realm = Realm.GetInstance(realmConfiguration);

                    Utils.Log(Level.INFO, "DatabasePath " + _realm.Config.DatabasePath);

                }
                catch (Realms.Exceptions.RealmException rEx)
                {
                    Utils.Log(Level.ERROR, "DatabaseManager INITIALIZATION ERROR" + rEx.Message);
                    Android.Util.Log.Error("Brarolix ERROR:", rEx.Message);
                    Utils.Log(rEx);
                    // The fallback names no path, so the library's default file location is used.
                    // ShouldDeleteIfMigrationNeeded lets Realm discard the stored data instead of
                    // failing on a schema difference. An exception from this second GetInstance is
                    // not caught and leaves the constructor.
                    RealmConfiguration fallbackConfiguration = new RealmConfiguration() { ShouldDeleteIfMigrationNeeded = true, SchemaVersion = 23 };
                    _realm = Realm.GetInstance(fallbackConfiguration);
                }
            }
        }

        /// <summary>
        /// Removes every object of every stored type and commits in one transaction, so either all
        /// data goes or none does; disposing the transaction without Commit would roll it back.
        /// </summary>
        public void ClearDatabase()
        {
            using (Transaction transaction = _realm.BeginWrite())
            {
                _realm.RemoveAll();
                transaction.Commit();
            }
        }

        #endregion
        /// <summary>
        /// Moves _realm to the newest committed version, so writes made through another instance,
        /// such as the one inside RouteRemoveManager, become visible here.
        /// </summary>
        public void Refresh()
        {
            _realm.Refresh();
        }

        /// <summary>
        /// True when r and the shared instance are the same Realm instance. Callers can use this to
        /// check whether objects they hold belong to this manager.
        /// </summary>
        public Boolean IsSameRealm(Realm r)
        {
            return _realm.IsSameInstance(r);
        }

        #region Public methods

        /// <summary>
        /// Returns the shared instance itself. Callers must use it on the manager's thread and must
        /// not dispose it, because every method here keeps using it.
        /// </summary>
        public Realm GetInstance()
        {
            return _realm;
        }

        /// <summary>
        /// Deletes a route and every object reachable from it. Only the first route with the given
        /// RouteIdentity is removed. With no match, RemoveRouteRecursively receives null and
        /// returns without changes. Errors are logged and not rethrown, so callers get no sign of
        /// failure.
        /// </summary>
        public void RemoveRouteFromDatabase(string ident)
        {
            try
            {
                RealmRoute route = _realm.All<RealmRoute>().Where(rr => rr.RouteIdentity == ident).FirstOrDefault();
                // The route object is handed to RouteRemoveManager, whose removal runs in its own
                // transaction on its own instance.
                DatabaseManager.RouteRemoveManager rrm = DatabaseManager.RouteRemoveManager.GetRouteRemoveManager();
                rrm.RemoveRouteRecursively(route);
                return;

            } catch (Exception ex)
            {
                    Log(Level.ERROR, "RemoveRouteFromDatabase - EXCEPTION: {0} ! !", ex.ToString());
                    return;
            }
        }
        
        /// <summary>
        /// Removes each visit pair's planPkgs and unplPkgs packages, then the pair itself, each
        /// object in its own transaction through RemoveRealmObj.
        /// </summary>
        private void RemoveRouteVisitPairs(RealmRoute route)
        {
            foreach (var rvp in route.VisitPairs)
            {
                    RemoveListOfPackages(rvp.planPkgs);
                    RemoveListOfPackages(rvp.unplPkgs);
                    RemoveRealmObj(rvp);

            }
        }

        /// <summary>
        /// Clears the packages, exceptions and customer acknowledgements of every visit before any
        /// visit is removed. The visits go in a second loop because reading the lists of an object
        /// that has already been removed would throw.
        /// </summary>
        private void RemoveRouteVisits(RealmRoute route)
        {

            foreach (var rv in route.Visits)
            {
                RemoveListOfPackages(rv.Packages);
                foreach (var rvEx in rv.Exceptions)
                {
                    RemoveRealmObj(rvEx);
                }
                foreach (var rca in rv.CustomerAcknowledgements)
                {
                    RemoveRealmObj(rca);
                }
            }
            foreach (var rv in route.Visits)
            {
                RemoveRealmObj(rv);
            }
        }

        private void RemoveListOfPackages(IList<RealmPlannedPackage> packages)
        {
            foreach (var pkg in packages)
            {
                RemoveRealmObj(pkg);
            }
        }

        /// <summary>
        /// Deletes one object, tolerating null, in its own committed transaction. Callers that
        /// remove many objects therefore commit once per object, and a failure midway leaves the
        /// earlier deletions in place.
        /// </summary>
        private void RemoveRealmObj(RealmObject rObj)
        {
            if (rObj == null) return;

            using (Transaction transaction = _realm.BeginWrite())
            {
                _realm.Remove(rObj);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Inserts a failed visit. When a record with its ID already exists, that stored record is
        /// passed to Add with update: true instead, so the incoming failedVisit is not written and
        /// its values do not replace the stored ones.
        /// </summary>
        public void WriteFailedVisitToDatabase(RealmFailedVisit failedVisit)
        {
            var visit = _realm.Find<RealmFailedVisit>(failedVisit.ID);

            _realm.Write(() =>
            {
                if (visit != null)
                {
                    _realm.Add(visit, update: true);
                }
                else
                {
                    _realm.Add(failedVisit, update: false);
                }
            });
        }


        /// <summary>
        /// Finds the record by its RouteId and VisitId pair rather than by primary key. Only the
        /// first match is removed, and a missing record is logged at FATAL level without throwing.
        /// </summary>
        public void RemoveFailedVisitFromDatabase(JsonFailedVisit jfv)
        {
            try
            {
                var visit = _realm.All<RealmFailedVisit>().Where(rfv => rfv.RouteId == jfv.RouteId && rfv.VisitId == jfv.VisitId).FirstOrDefault();
                
                if (visit != null)
                {
                    using (Transaction t = _realm.BeginWrite())
                    {
                        _realm.Remove(visit);
                        t.Commit();
                    }
                }
                else
                {
                    Log(Level.FATAL, "RemoveFailedVisitFromDatabase() - EXCEPTION: {0} no visit found  ! !");
                }

            } catch (Exception ex)
            {
                Log(Level.ERROR, "RemoveFailedVisitFromDatabase() - EXCEPTION: {0} ! !", ex.ToString());
            }
        }

        /// <summary>
        /// Same deletion, keyed by the primary key string. A missing record is logged; other errors
        /// are logged and swallowed.
        /// </summary>
        public void RemoveFailedVisitFromDatabase(string guid)
        {
            try
            {
                var visit = _realm.Find<RealmFailedVisit>(guid);

                if (visit != null)
                {
                    using (Transaction t = _realm.BeginWrite())
                    {
                        _realm.Remove(visit);
                        t.Commit();
                    }
                }
                else
                {
                    Log(Level.FATAL, "RemoveFailedVisitFromDatabase() - EXCEPTION: {0} no visit found  ! !");
                }

            }
            catch (Exception ex)
            {
                Log(Level.ERROR, "RemoveFailedVisitFromDatabase() - EXCEPTION: {0} ! !", ex.ToString());
            }
        }

        /// <summary>
        /// Keyed by failedVisit.ID; a missing record is ignored without logging.
        /// </summary>
        public void RemoveFailedVisitFromDatabase(RealmFailedVisit failedVisit)
        {
            try
            {
                var visit = _realm.Find<RealmFailedVisit>(failedVisit.ID);

                if (visit != null)
                {
                    using (Transaction t = _realm.BeginWrite())
                    {
                        _realm.Remove(visit);
                        t.Commit();
                    }
                }
        
            }
            catch (Exception ex)
            {
                Log(Level.ERROR, "RemoveFailedVisitFromDatabase() - EXCEPTION: {0} ! !", ex.ToString());
            }
        }

        /// <summary>
        /// Keyed by the Guid of the JSON object; a missing record is ignored without logging.
        /// </summary>
        public void RemoveFailedVisitFromDatabase2(JsonFailedVisit failedVisit)
        {
            try
            {
                var visit = _realm.Find<RealmFailedVisit>(failedVisit.Guid);

                if (visit != null)
                {
                    using (Transaction t = _realm.BeginWrite())
                    {
                        _realm.Remove(visit);
                        t.Commit();
                    }
                }

            }
            catch (Exception ex)
            {
                Log(Level.ERROR, "RemoveFailedVisitFromDatabase() - EXCEPTION: {0} ! !", ex.ToString());
            }
        }
        
        /// <summary>
        /// Inserts or replaces a route and returns true when a stored route matched, first by
        /// primary key ID, then by RouteIdentity. A cancelled route that matched is deleted through
        /// RemoveRouteFromDatabase instead of written; a cancelled route with no match is still
        /// written. Exceptions are logged, and the flag as computed so far is returned.
        /// </summary>
        public Boolean WriteRouteToDatabase(RealmRoute realmRoute)
        {
            Log(Level.TRACE, "DataBaseManager - WriteRouteToDatabase()");
            Boolean updatedValue = false;

            try
            {
                RealmRoute? route = null;

                route = _realm.Find<RealmRoute>(realmRoute.ID);
                // try getting from db with route ident 
                if (route == null && realmRoute.RouteIdentity != null)
                {
                    route = _realm.All<RealmRoute>().Where(r => r.RouteIdentity == realmRoute.RouteIdentity).FirstOrDefault();
                }
                
                // update if route already exists in db
                if (route != null) updatedValue = true; 
                
                if (route != null)
                {
                    // Copying the stored ID onto the incoming object makes Add with update
                    // overwrite that record instead of inserting a second route. Example: incoming
                    // ID "x" is unknown, but a route with the same RouteIdentity has ID "y";
                    // realmRoute.ID becomes "y", record "y" is replaced, and the method returns
                    // true.
                    realmRoute.ID = route.ID;
                    // A blank Started on the incoming route would erase a start time already
                    // recorded, so the stored value is carried over.
                    if (string.IsNullOrWhiteSpace(realmRoute.Started))
                    {
                        realmRoute.Started = route.Started;
                    }
                    if (realmRoute.Cancel == false) Utils.Log(Level.DEBUG, "Updating/Writing already existing route to database with RouteIdentity " + route.RouteIdentity + " and ID " + route.ID);
                    else Utils.Log(Level.DEBUG, "Removing route from database with RouteIdentity " + route.RouteIdentity + " and ID " + route.ID);
                }
                else
                {
                    Utils.Log(Level.DEBUG, "Writing new route with RouteIdentity " + realmRoute.RouteIdentity);
                }
                // Removal takes precedence over writing when the route is cancelled and exists;
                // the return value is still true in that case.
                if (realmRoute.Cancel == true && route != null)
                {
                    Utils.Log(Level.DEBUG, "Removing route with RouteIdentity " + realmRoute.RouteIdentity);
                    RemoveRouteFromDatabase(route.RouteIdentity);
                }
                else _realm.Write(() =>
                {
                    if (route != null)
                    {
                        _realm.Add(realmRoute, update: true);
                    }
                    else
                    {
                        _realm.Add(realmRoute, update: false);
                    }

                });
            }
            catch (Exception ex)
            {
                Log(Level.ERROR, "WriteRouteToDatabase() - EXCEPTION: {0} ! !", ex.ToString());
            }

            return updatedValue;
        }

        /// <summary>
        /// Copies route-level fields and each JSON visit's state into stored objects that already
        /// exist. Nothing is created here, so routes or visits not yet stored are skipped. Visited
        /// visits only get a departure time; every other matched visit gets all copied fields.
        /// </summary>
        public void StoreRouteAndVisitStates(JsonRoute jsonRoute)
        {
            var realmRoute = GetRealmRouteByIdent(jsonRoute);

            if (realmRoute != null) Copy2RealmRoute(realmRoute, jsonRoute);

            if (jsonRoute.Visits != null)
            {
                foreach (var jsonVisit in jsonRoute.Visits)
                {
                    // The lookup runs only for unvisited visits; visited ones are looked up again
                    // in the branch below.
                    RealmVisit? realmVisit = jsonVisit.Visited ? null : GetRealmVisit(jsonVisit);

                    if (jsonVisit.Visited)
                    {
                        var rv = GetRealmVisit(jsonVisit);
                        if (rv != null)
                        {
                            _realm.Write(() =>
                            {
                                // Uses the JSON departure time when present and otherwise the
                                // current time from Utils.GetDateNow, so a visited visit always
                                // ends up with a departure value.
                                rv.Departed = (jsonVisit.Departed != null && jsonVisit.Departed.DT != null) ? jsonVisit.Departed.DT
                                                                                            : Utils.GetDateNow();
                            });
                        }
                    }
                    else if (realmVisit != null)
                    {
                        Copy2RealmVisit(realmVisit, jsonVisit);
                        _realm.Write(() =>
                        {
                            _realm.Add(realmVisit, update: true);
                        });
                    }
                }
            }
        }


        /// <summary>
        /// Merges the visits, visit pairs and packages of a JSON route into the stored route. With
        /// updateIfExists, existing objects are looked up and updated; otherwise new ones are
        /// created. With skipPkgUpdates, existing packages are linked but not overwritten. The
        /// stored route must already exist, because visits are attached to it. Any exception is
        /// logged and ends the merge, and the writes already committed stay in place.
        /// </summary>
        public void WriteVisitsAndPackagesToRoute(JsonRoute jsonRoute, bool updateIfExists = true, bool skipPkgUpdates = false)
        {
            Log(Level.TRACE, "DataBaseManager - WriteVisitsAndPackagesToRoute()");

            // Resolves packages for visits and unplPkgs: by DBGuidId, else by PackageIdentity
            // across every stored package in the database, so the same identity in two places
            // resolves to one record. New packages are stored by CreateRealmPackage before they
            // are linked.
            Func<JsonPlannedPackage, RealmPlannedPackage> AddPkg = (jpp) =>
            {
                RealmPlannedPackage? rpp = null;
                if (updateIfExists)
                {
                    var exists = CheckIfDataItemExists<JsonPlannedPackage, RealmPlannedPackage>(jpp, out rpp, (rpkg)
                        => jpp.PackageIdentity != null && rpkg.PackageIdentity != null && jpp.PackageIdentity == rpkg.PackageIdentity);
                }

                if (rpp == null)
                {
                    rpp = CreateRealmPackage(jpp);
                }
                else if (!skipPkgUpdates)
                {
                    Copy2RealmPackage(jpp, rpp);
                }


                return rpp;
            };

            // Resolves packages for a visit pair's planPkgs. Without a DBGuidId, the identity is
            // searched only in the planPkgs of the pair with the same pickVisitId and dropVisitId,
            // on the route with the same RouteIdentity, so equal identities on different pairs
            // stay separate records.
            RealmPlannedPackage FuncVisitPairPackage(JsonPlannedPackage jpp, JsonVisitPair jvp, JsonRoute jr)
            {
                RealmPlannedPackage? rpp = null;
                if (updateIfExists)
                {
                    CheckIfRealmPlannedPkgItemExists(jpp, jvp, jr, out rpp);
                }

                if (rpp == null)
                {
                    rpp = CreateRealmPackage(jpp);
                }
                else if (!skipPkgUpdates)
                {
                    Copy2RealmPackage(jpp, rpp);
                }
                
                return rpp;
            }

            try
            {
                RealmRoute? realmRoute = null;
                if (jsonRoute.DBGuidId != null)
                {
                    realmRoute = _realm.Find<RealmRoute>(jsonRoute.DBGuidId);
                }

                // Find returns only an object whose ID equals the key, so this condition amounts
                // to realmRoute being null. With a DBGuidId, the retry keeps routes whose
                // RouteIdentity and ID both match; without one, the first route with the same
                // RouteIdentity is used.
                if (realmRoute?.ID != jsonRoute.DBGuidId || realmRoute == null)
                {
                    if (jsonRoute.DBGuidId != null)
                    {
                        var candidates = _realm.All<RealmRoute>().Where(rr => rr.RouteIdentity == jsonRoute.RouteIdentity);
                        realmRoute = candidates.Where(r => r.ID == jsonRoute.DBGuidId).FirstOrDefault();
                    }
                    else
                    {
                        realmRoute = _realm.All<RealmRoute>().Where(rr => rr.RouteIdentity == jsonRoute.RouteIdentity).FirstOrDefault();

                    }
                }


                if (jsonRoute.Visits != null)
                {
                    foreach (JsonVisit jsonVisit in jsonRoute.Visits)
                    {

                        RealmVisit? realmVisit = null;


                        // Visits already visited only get a departure time; their fields, packages
                        // and exceptions are not merged.
                        if (jsonVisit.Visited)
                        {
                            var rv = GetRealmVisit(jsonVisit);

                            if (rv != null)
                            {

                                _realm.Write(() =>
                                {
                                    rv.Departed = (jsonVisit.Departed != null && jsonVisit.Departed.DT != null) ? jsonVisit.Departed.DT
                                                                                                : Utils.GetDateNow();
                                });
                            }
                        }
                        else
                        {
                            #region Visit

                            // The VisitId match applies only when the JSON visit has no DBGuidId
                            // but has a VisitId. A DBGuidId that is not found leads to a new
                            // visit.
                            if (updateIfExists)
                            {
                                var exists = CheckIfDataItemExists<JsonVisit, RealmVisit>(jsonVisit, out realmVisit, (rv) => 
                                            jsonVisit.VisitId.HasValue && jsonVisit.VisitId == rv.VisitId);
                            }
                            
                            // visit can/should already exists for example if change for visit is that only packages are changed
                            if (realmVisit == null)
                            {
                                realmVisit = CreateRealmVisit(jsonVisit);
                            } 
                            else
                            {
                                Copy2RealmVisit(realmVisit, jsonVisit);
                            }

                            // Add with update stores a newly created visit before it is linked to
                            // the route.
                            _realm.Write(() =>
                            {
                                _realm.Add(realmVisit, update: true);
                            });

                            // Linking only when the route's list lacks the visit keeps repeated
                            // merges of the same JSON from adding duplicates.
                            if (realmRoute.Visits == null || !realmRoute.Visits.Contains(realmVisit)) {
                                _realm.Write(() =>
                                {
                                    realmRoute.Visits.Add(realmVisit);
                                });
                            }

                            // A null list on the input is replaced with an empty one, so this call
                            // changes the JSON object.
                            if (jsonVisit.Packages == null) jsonVisit.Packages = new List<JsonPlannedPackage>();
                            foreach (JsonPlannedPackage jsonPackage in jsonVisit.Packages)
                            {
                                RealmPlannedPackage rpp = AddPkg(jsonPackage);

                                // Contains on the managed list compares stored objects, so a
                                // package that is already linked and found again by the resolver
                                // is not added twice.
                                if (!realmVisit.Packages.Contains(rpp))
                                    _realm.Write(() =>
                                    {
                                        realmVisit.Packages.Add(rpp);
                                    });
                                
                            }

                            // Exceptions go through SaveException, which matches by DBGuidId and
                            // then by PackageIdent and Code, so repeated merges update existing
                            // exceptions rather than duplicate them.
                            if (jsonVisit.Exceptions != null)
                            {
                                foreach (JsonException jsonException in jsonVisit.Exceptions)
                                {
                                    SaveException(realmVisit, jsonException);
                                }
                            }

                            #endregion
                        }
                    }


                    #region VisitPairs
                    // Visit pairs are matched by their pickVisitId and dropVisitId when no
                    // DBGuidId is given.
                    foreach (JsonVisitPair jvp in jsonRoute.VisitPairs)
                    {
                        RealmVisitPair? realmVisitPair = null;
                        if (updateIfExists)
                        {
                            var exists = CheckIfDataItemExists<JsonVisitPair, RealmVisitPair>(jvp, out realmVisitPair, (rvp) => jvp.pickVisitId == rvp.pickVisitId && jvp.dropVisitId == rvp.dropVisitId);
                        }

                        // visit pair can/should already exists for example if change for visit is that only packages are changed
                        if (realmVisitPair == null)
                        {
                            realmVisitPair = CreateRealmVisitPair(jvp);

                        }

                        List<RealmPlannedPackage> visitPairMissingPkgs = new List<RealmPlannedPackage>();
                        if (realmVisitPair == null)
                        {
                            realmVisitPair = CreateRealmVisitPair(jvp);
                        }
                        else
                        {
                            // Collects the stored planPkgs whose PackageIdentity is absent from
                            // the incoming planPkgs, before any new packages are linked. Example:
                            // stored A and B, incoming B and C; this list is [A], C is linked
                            // below, and A is unlinked afterwards, leaving B and C. A newly
                            // created pair has empty planPkgs at this point, so nothing is
                            // collected for it.
                            visitPairMissingPkgs = realmVisitPair.planPkgs.Where(pkg => jvp.planPkgs.FirstOrDefault(jpp => jpp.PackageIdentity == pkg.PackageIdentity) == null).ToList();
                        }
                        
                        // An existing pair is already managed and can only be changed inside a
                        // write. For a new pair this is a plain assignment that Add then stores.
                        _realm.Write(() =>
                        {
                            realmVisitPair.AllowMagazineUnitInput = jvp.AllowMagazineUnitInput;
                        });


                        _realm.Write(() =>
                        {
                            _realm.Add(realmVisitPair, update: true);
                        });


                        // A pair found by lookup may already be in the route's list, so it is
                        // linked only once.
                        if (!realmRoute.VisitPairs.Contains(realmVisitPair))
                        {
                            _realm.Write(() =>
                            {
                                realmRoute.VisitPairs.Add(realmVisitPair);
                            });
                        }

                        if (jvp.planPkgs == null) jvp.planPkgs = new List<JsonPlannedPackage>();
                        foreach (JsonPlannedPackage jsonPkg in jvp.planPkgs)
                        {
                            RealmPlannedPackage rpp = FuncVisitPairPackage(jsonPkg, jvp, jsonRoute);
                            if (!realmVisitPair.planPkgs.Contains(rpp))
                                _realm.Write(() =>
                                {
                                    realmVisitPair.planPkgs.Add(rpp);
                                });
                        }

                        // The removal only unlinks the packages from planPkgs; the package objects
                        // stay in the database.
                        foreach (RealmPlannedPackage missingPkg in visitPairMissingPkgs)
                        {
                            _realm.Write(() =>
                            {
                                foreach (RealmPlannedPackage rpp in visitPairMissingPkgs)
                                {
                                    realmVisitPair.planPkgs.Remove(rpp);
                                }
                            });
                        }


                        if (jvp.unplPkgs == null) jvp.unplPkgs = new List<JsonPlannedPackage>();
                        foreach (JsonPlannedPackage jsonPkg in jvp.unplPkgs)
                        {
                            // unplPkgs use the database-wide resolver, unlike planPkgs above.
                            RealmPlannedPackage rpp = AddPkg(jsonPkg);
                            if (!realmVisitPair.unplPkgs.Contains(rpp))
                                _realm.Write(() =>
                                {
                                    realmVisitPair.unplPkgs.Add(rpp);
                                });
                        }


                        // All additional infos of the pair are merged in one write. Infos are
                        // matched by their text. A matched info keeps its stored ShowPick and
                        // ShowDrop, and only package idents not yet listed are appended, so idents
                        // dropped from the JSON stay stored.
                        if (jvp.additionalInfos != null)
                        {
                            _realm.Write(() =>
                            {
                                foreach (JsonAdditionalInfo info in jvp.additionalInfos)
                                {
                                    RealmAdditionalInfo? tmp = null;
                                    tmp = realmVisitPair.additionalInfos.FirstOrDefault(ai => ai.InfoText == info.info);
                                    if (tmp == null)
                                    {
                                        tmp = new RealmAdditionalInfo()
                                        {
                                            ShowPick = info.showPick,
                                            ShowDrop = info.showDrop,
                                            InfoText = info.info,
                                        };
                                    }

                                    foreach (string ident in info.packageIdentities)
                                    {
                                        var exists = false;
                                        if (tmp.PackageIdents != null)
                                        {
                                            exists = tmp.PackageIdents.FirstOrDefault(pi => pi.Ident == ident) != null;
                                        }
                                        if (!exists)
                                        {
                                            tmp.PackageIdents.Add(new RealmAddInfPkgIdent() { Ident = ident });
                                        }
                                    }

                                    // A new info is linked to the pair first and then passed to
                                    // Add; a matched info is already managed.
                                    if (!tmp.IsManaged) realmVisitPair.additionalInfos.Add(tmp);
                                    _realm.Add(tmp, update: true);

                                }
                            });
                        }
                    }
                    #endregion
                    
                }
            }
            catch (Exception ex)
            {
                Log(Level.ERROR, "DataBaseManager - WriteVisitsAndPackagesToRoute() - Exception: {0}", ex.ToString());
            }
        }


        /// <summary>
        /// Looks up a stored package by the DBGuidId an earlier write assigned; null when no record
        /// has that key.
        /// </summary>
        public RealmPlannedPackage? TryGetDbRealmPkg(JsonPlannedPackage jp)
        {
            RealmPlannedPackage rp = _realm.Find<RealmPlannedPackage>(jp.DBGuidId);
            return rp;
        }


        /// <summary>
        /// Creates and stores a new package for every JSON package of the visit and writes each new
        /// ID back into the JSON package. Nothing is linked to a visit, and repeated calls create
        /// further copies. A visit without a package list yields null rather than an empty list.
        /// </summary>
        public List<RealmPlannedPackage> GetPackagesFromVisit(JsonVisit visit)
        {
            List<RealmPlannedPackage>? pkgs = null;

            if (visit.Packages != null)
            {
                pkgs = new List<RealmPlannedPackage>();
                foreach (var jpkg in visit.Packages)
                {
                    var rp = CreateRealmPackage(jpkg);
                    pkgs.Add(rp);
                }
            }

            return pkgs;
        }

        /// <summary>
        /// Returns the first route with the identity, or null; routes that share an identity are
        /// not told apart.
        /// </summary>
        public RealmRoute GetRealmRouteByIdent(string routeId)
        {
            return _realm.All<RealmRoute>().Where(rr => rr.RouteIdentity == routeId).FirstOrDefault();
        }

        public RealmRoute? GetRealmRouteByIdent(JsonRoute route)
        {
                var result = _realm.All<RealmRoute>().Where(rr => rr.RouteIdentity == route.RouteIdentity).ToList(); // p let's not use firstordefault because of possible duplicates -.-
                if (result.Count > 0)
                {
                    return result.First();
                }
                else
                {
                    return null;
                }
        }

        /// <summary>
        /// Uses a query by ID rather than Find; null when no stored visit has that ID.
        /// </summary>
        public RealmVisit GetRealmVisitByDbID(JsonVisit visit)
        {
            return _realm.All<RealmVisit>().Where(rv => rv.ID == visit.DBGuidId).FirstOrDefault();
        }

        /// <summary>
        /// A live query over all stored routes: results reflect later writes and must be read on
        /// the manager's thread.
        /// </summary>
        public IQueryable<RealmRoute> GetAllRoutes()
        {
            return _realm.All<RealmRoute>();
        }

        /// <summary>
        /// Returns null instead of throwing when the query fails, so callers must check for null as
        /// well as for an empty result.
        /// </summary>
        public IQueryable<RealmFailedVisit> GetAllFailedVisits()
        {
            try
            {
                return _realm.All<RealmFailedVisit>();

            } catch (Exception ex)
            {
                Log(Level.ERROR, "DatabaseManager - GetAllFailedVisits(): Exception: " + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Converts every stored failed visit with DataParser. Any conversion failure discards the
        /// partial list and returns null.
        /// </summary>
        public List<JsonFailedVisit> GetAllFailedVisitsJson() 
        {
            List<JsonFailedVisit> jsonFailedVisits = new List<JsonFailedVisit>();
            
            try
            {
                foreach (var rfv in _realm.All<RealmFailedVisit>()) {
                    jsonFailedVisits.Add(mDataParser.CreateJsonFailedVisit(rfv));
                }
                return jsonFailedVisits;

            }
            catch (Exception ex)
            {
                Log(Level.ERROR, "DatabaseManager - GetAllFailedVisits(): Exception: " + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Gives the same result as GetAllFailedVisitsJson, but reads the stored records into a
        /// list before converting them.
        /// </summary>
        public List<JsonFailedVisit> GetAllFailedVisitsNonRealm()
        {
            try
            {
                return _realm.All<RealmFailedVisit>().ToList().Select(rfv => mDataParser.CreateJsonFailedVisit(rfv)).ToList();
            }
            catch (Exception ex)
            {
                Log(Level.ERROR, "DatabaseManager - GetAllFailedVisits(): Exception: " + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Copies route-level fields into a stored route inside one write. Null values in the JSON
        /// leave stored fields unchanged, except Cancel, which becomes false when unset, and the
        /// three NeedTo flags, which are always overwritten. Errors are logged and not rethrown.
        /// </summary>
        public void Copy2RealmRoute(RealmRoute realmRoute, JsonRoute route)
        {
            try
            {
                _realm.Write(() =>
                {
                    if (route.RouteIdentity != null) realmRoute.RouteIdentity = route.RouteIdentity;
                    if (route.RouteName != null) realmRoute.RouteName = route.RouteName;
                    if (route.Started != null && route.Started.DT != null) realmRoute.Started = route.Started.DT;
                    if (route.PlannedStartDT != null) realmRoute.PlannedStartDT = route.PlannedStartDT;
                    if (route.Finished != null && route.Finished.DT != null) realmRoute.Finished = route.Finished.DT;
                    if (route.Cancel.HasValue) { 
                        realmRoute.Cancel = route.Cancel;
                    }
                    else realmRoute.Cancel = false;
                    
                    realmRoute.NeedToSendRouteStarted = route.NeedToSendRouteStarted;
                    realmRoute.NeedToSendRouteEnd = route.NeedToSendRouteEnd;
                    realmRoute.NeedToRouteForget = route.NeedToRouteForget;

                });

            }
            catch (Exception ex)
            {
                Log(Level.ERROR, "DatabaseManager - Copy2RealmRoute(): Exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// Builds an unmanaged route from JSON without touching the database; WriteRouteToDatabase
        /// stores it. The ID is taken from DBGuidId only when one is set.
        /// </summary>
        public RealmRoute CreateRealmRoute(JsonRoute route)
        {
            RealmRoute? realmRoute = null;

            realmRoute = new RealmRoute();
            if (route.DBGuidId != null) realmRoute.ID = route.DBGuidId;
            if (route.RouteIdentity != null) realmRoute.RouteIdentity = route.RouteIdentity;
            if (route.RouteName != null) realmRoute.RouteName = route.RouteName;
            if (route.Started != null)
            {
                if (route.Started.DT != null) realmRoute.Started = route.Started.DT;
            }
            if (route.PlannedStartDT != null) realmRoute.PlannedStartDT = route.PlannedStartDT;
            if (route.Finished != null)
            {
                if (route.Finished.DT != null) realmRoute.Finished = route.Finished.DT;
            }
            if (route.Cancel.HasValue) realmRoute.Cancel = route.Cancel;
            else realmRoute.Cancel = false;
            
            realmRoute.NeedToSendRouteStarted = route.NeedToSendRouteStarted;
            realmRoute.NeedToSendRouteEnd = route.NeedToSendRouteEnd;
            realmRoute.NeedToRouteForget = route.NeedToRouteForget;


            return realmRoute;
        }

        /// <summary>
        /// Creates or replaces the stored route, calls updated only when a stored route matched,
        /// then writes the final ID into route.DBGuidId. WriteRouteToDatabase may have replaced
        /// newRr.ID with the matched route's ID, so the JSON ends up with the stored record's ID.
        /// updated runs before that assignment.
        /// </summary>
        public RealmRoute UpdateOrCreateRealmRoute(JsonRoute route, Action<JsonRoute> updated = null)
        {
            RealmRoute? newRr = CreateRealmRoute(route);

            if (WriteRouteToDatabase(newRr) == true)
            {
                if (updated != null) updated(route);
            };

            route.DBGuidId = newRr.ID;
            return newRr;
        }

        /// <summary>
        /// Copies the scalar properties by name and leaves planPkgs, unplPkgs and additionalInfos
        /// empty for WriteVisitsAndPackagesToRoute to fill. The pair is not stored yet.
        /// </summary>
        public RealmVisitPair CreateRealmVisitPair(JsonVisitPair jsonVisitPair)
        {
            RealmVisitPair? realmVisitPair = null;

            realmVisitPair = new RealmVisitPair();
            Utils.PropertyCopy<JsonVisitPair, RealmVisitPair>(ref jsonVisitPair, ref realmVisitPair, new List<string> { "planPkgs", "unplPkgs", "additionalInfos" });
            
            return realmVisitPair;
        }



        /// <summary>
        /// Builds an unmanaged visit from JSON; only non-null values are set.
        /// </summary>
        public RealmVisit CreateRealmVisit(JsonVisit visit)
        {
            RealmVisit realmVisit = new RealmVisit();

            // Keeping DBGuidId as the ID lets later Find calls with the JSON's key reach this
            // record.
            if (visit.DBGuidId != null) realmVisit.ID = visit.DBGuidId;
            if (visit.VisitId.HasValue) realmVisit.VisitId = visit.VisitId;
            if (visit.PlaceId.HasValue) realmVisit.PlaceId = visit.PlaceId;
            if (visit.PlaceName != null) realmVisit.PlaceName = visit.PlaceName;
            if (visit.Address != null) realmVisit.Address = visit.Address;
            if (visit.PostalCode != null) realmVisit.PostalCode = visit.PostalCode;
            if (visit.Town != null) realmVisit.Town = visit.Town;
            if (visit.CustomerName != null) realmVisit.CustomerName = visit.CustomerName;
            if (visit.Wgs84 != null)
            {
                if (visit.Wgs84.Latitude.HasValue) realmVisit.Latitude = visit.Wgs84.Latitude;
            }

            if (visit.Wgs84 != null)
            {
                if (visit.Wgs84.Longitude.HasValue) realmVisit.Longitude = visit.Wgs84.Longitude;
            }

            if (visit.PlannedArrivalDT != null) realmVisit.PlannedArrivalDT = visit.PlannedArrivalDT;
            if (visit.PlannedDepartureDT != null) realmVisit.PlannedDepartureDT = visit.PlannedDepartureDT;
            if (visit.Info != null) realmVisit.Info = visit.Info;
            if (visit.DeliveryDescription != null) realmVisit.DeliveryDescription = visit.DeliveryDescription;
            if (visit.IsHazMat.HasValue) realmVisit.IsHazMat = visit.IsHazMat;
            if (visit.RequiresSignature.HasValue) realmVisit.RequiresSignature = visit.RequiresSignature;
            if (visit.OrderEarliestDT != null) realmVisit.OrderEarliestDT = visit.OrderEarliestDT;
            if (visit.OrderLatestDT != null) realmVisit.OrderLatestDT = visit.OrderLatestDT;

            if (visit.Arrived != null)
            {
                if (visit.Arrived.DT != null) realmVisit.Arrived = visit.Arrived.DT;
            }

            if (visit.Departed != null)
            {
                if (visit.Departed.DT != null) realmVisit.Departed = visit.Departed.DT;
            }

            // ActionEvent.ToString stores the enum member's name, so renaming a member changes
            // what gets stored.
            realmVisit.ActionEvent = visit.ActionEvent.ToString();

            if (visit.SuccessfullVisit != null) realmVisit.SuccessfullVisit = visit.SuccessfullVisit;
            if (visit.DeliveryPlaceTypeIdent != null) realmVisit.DeliveryPlaceType = visit.DeliveryPlaceTypeIdent;
            if (visit.DeliveryTypeIdent != null) realmVisit.DeliveryType = visit.DeliveryTypeIdent;
            if (visit.OverflowMarked.HasValue) realmVisit.OverflowMarked = visit.OverflowMarked;
            if (visit.IsLoadDone.HasValue) realmVisit.IsLoadDone = visit.IsLoadDone;
            if (visit.IsUnloadDone.HasValue) realmVisit.IsUnloadDone = visit.IsUnloadDone;
            if (visit.IsTerminal.HasValue) realmVisit.IsTerminal = visit.IsTerminal;

            return realmVisit;
        }

        /// <summary>
        /// Updates a stored visit inside one write, skipping nulls as CreateRealmVisit does, and
        /// aligns the visit's exception list with the JSON. Unlike CreateRealmVisit,
        /// DeliveryPlaceType is always overwritten, even with null.
        /// </summary>
        private void Copy2RealmVisit(RealmVisit realmVisit, JsonVisit jsonVisit)
        {
            _realm.Write(() =>
            {

                if (jsonVisit.VisitId.HasValue) realmVisit.VisitId = jsonVisit.VisitId;
                if (jsonVisit.PlaceId.HasValue) realmVisit.PlaceId = jsonVisit.PlaceId;
                if (jsonVisit.PlaceName != null) realmVisit.PlaceName = jsonVisit.PlaceName;
                if (jsonVisit.Address != null) realmVisit.Address = jsonVisit.Address;
                if (jsonVisit.PostalCode != null) realmVisit.PostalCode = jsonVisit.PostalCode;
                if (jsonVisit.Town != null) realmVisit.Town = jsonVisit.Town;
                if (jsonVisit.CustomerName != null) realmVisit.CustomerName = jsonVisit.CustomerName;
                if (jsonVisit.Wgs84 != null)
                {
                    if (jsonVisit.Wgs84.Latitude.HasValue) realmVisit.Latitude = jsonVisit.Wgs84.Latitude;
                }

                if (jsonVisit.Wgs84 != null)
                {
                    if (jsonVisit.Wgs84.Longitude.HasValue) realmVisit.Longitude = jsonVisit.Wgs84.Longitude;
                }

                if (jsonVisit.PlannedArrivalDT != null) realmVisit.PlannedArrivalDT = jsonVisit.PlannedArrivalDT;
                if (jsonVisit.PlannedDepartureDT != null) realmVisit.PlannedDepartureDT = jsonVisit.PlannedDepartureDT;
                if (jsonVisit.Info != null) realmVisit.Info = jsonVisit.Info;
                if (jsonVisit.DeliveryDescription != null) realmVisit.DeliveryDescription = jsonVisit.DeliveryDescription;
                if (jsonVisit.IsHazMat.HasValue) realmVisit.IsHazMat = jsonVisit.IsHazMat;
                if (jsonVisit.RequiresSignature.HasValue) realmVisit.RequiresSignature = jsonVisit.RequiresSignature;
                if (jsonVisit.OrderEarliestDT != null) realmVisit.OrderEarliestDT = jsonVisit.OrderEarliestDT;
                if (jsonVisit.OrderLatestDT != null) realmVisit.OrderLatestDT = jsonVisit.OrderLatestDT;

                if (jsonVisit.Arrived != null)
                {
                    if (jsonVisit.Arrived.DT != null) realmVisit.Arrived = jsonVisit.Arrived.DT;
                }

                if (jsonVisit.Departed != null)
                {
                    if (jsonVisit.Departed.DT != null) realmVisit.Departed = jsonVisit.Departed.DT;
                }

                realmVisit.ActionEvent = jsonVisit.ActionEvent.ToString();

                if (jsonVisit.SuccessfullVisit.HasValue) realmVisit.SuccessfullVisit = jsonVisit.SuccessfullVisit;
                realmVisit.DeliveryPlaceType = jsonVisit.DeliveryPlaceTypeIdent;
                if (jsonVisit.DeliveryTypeIdent != null) realmVisit.DeliveryType = jsonVisit.DeliveryTypeIdent;
                if (jsonVisit.OverflowMarked.HasValue) realmVisit.OverflowMarked = jsonVisit.OverflowMarked;
                if (jsonVisit.IsLoadDone.HasValue) realmVisit.IsLoadDone = jsonVisit.IsLoadDone;
                if (jsonVisit.IsUnloadDone.HasValue) realmVisit.IsUnloadDone = jsonVisit.IsUnloadDone;
                if (jsonVisit.IsTerminal.HasValue) realmVisit.IsTerminal = jsonVisit.IsTerminal;

                // A null exception list becomes empty, which then marks every stored exception as
                // absent so it is unlinked.
                if (jsonVisit.Exceptions == null) jsonVisit.Exceptions = new List<JsonException>();
                if (jsonVisit.Exceptions != null && jsonVisit.Exceptions.Count > 0) {
                    // Each JSON exception is matched to a stored one by Code and PackageIdent, or
                    // a new one is created and linked. The stored ID is then written back into the
                    // JSON exception.
                    jsonVisit.Exceptions.ForEach(je => {
                        bool exNew = false;
                        RealmException re = realmVisit.Exceptions.FirstOrDefault(rve => rve.Code == je.Code && rve.PackageIdent == je.PackageIdent);
                        if (re == null) { 
                            re = new RealmException();
                            exNew = true;
                        }
                        // DBGuidId is excluded so that copying does not overwrite the stored
                        // exception's own ID.
                        Utils.PropertyCopyNOC(je, ref re, new List<string>() { "DBGuidId" });
                        // Only the first image of a JSON exception is kept. The JSON Images list
                        // is then rebuilt from the stored URL, so afterwards it holds at most one
                        // image, and a stored URL reappears in JSON that had none.
                        if (je.Images?.FirstOrDefault()?.ImageUri != null) re.ExImageUrl = je.Images[0].ImageUri;

                        if (re.ExImageUrl != null) { je.Images = new List<JsonImage>() { new JsonImage() { ImageUri = re.ExImageUrl } }; }

                        if (exNew) realmVisit.Exceptions.Add(re);

                        je.DBGuidId = re.ID;
                    });

                }
                // A snapshot is iterated because removing from the live list during enumeration
                // would disturb the loop. Stored exceptions with no JSON entry of the same Code
                // and PackageIdent are unlinked from the visit but stay as objects. Example:
                // stored codes X and Y, JSON holds only X; Y is unlinked.
                List<RealmException> rel = realmVisit.Exceptions.ToList();
                foreach(RealmException re in rel)
                {
                    if (jsonVisit.Exceptions.FirstOrDefault(jve => jve.Code == re.Code && jve.PackageIdent == re.PackageIdent) == null)
                    {
                        realmVisit.Exceptions.Remove(re);
                    }
                }

            });
        }

        /// <summary>
        /// Creates a package, stores it through Copy2RealmPackage, then writes the new ID into the
        /// JSON package so later calls find it by DBGuidId. The unplanned argument goes to the
        /// constructor, but Copy2RealmPackage then sets Unplanned from the JSON package.
        /// </summary>
        public RealmPlannedPackage CreateRealmPackage(JsonPlannedPackage package, bool unplanned = false)
        {
            RealmPlannedPackage? realmPackage = new RealmPlannedPackage(unplanned);
            Copy2RealmPackage(package, realmPackage);
            package.DBGuidId = realmPackage.ID;
            return realmPackage;
        }

        /// <summary>
        /// Copies JSON package values into a stored or new package and adds it with update: true
        /// inside one write, so an unmanaged package becomes stored here. Only the first JSON
        /// exception is kept, in flat fields on the package.
        /// </summary>
        public void Copy2RealmPackage(JsonPlannedPackage package, RealmPlannedPackage realmPackage)
        {
            _realm.Write(() =>
            {
                if (package.CargoName != null) realmPackage.CargoName = package.CargoName;
                if (package.AllAttachedPackages != null) realmPackage.AllAttachedPackages = package.AllAttachedPackages;
                if (package.DeliveryDataChanged.HasValue) realmPackage.DeliveryDataChanged = package.DeliveryDataChanged;
                if (package.Task != null) realmPackage.Task = package.Task;
                if (package.PackageIdentity != null) realmPackage.PackageIdentity = package.PackageIdentity;
                if (package.PackageTypeName != null) realmPackage.PackageTypeName = package.PackageTypeName;
                if (package.UnitLoadIdent != null) realmPackage.UnitLoadIdent = package.UnitLoadIdent;

                if (package.Exceptions != null && package.Exceptions.Count > 0)
                {
                    if (package.Exceptions[0].Code != null) realmPackage.ExceptionCode = package.Exceptions[0].Code;
                    if (package.Exceptions[0].Info != null) realmPackage.ExceptionInfo = package.Exceptions[0].Info;
                    if (package.Exceptions[0].NextAttemptDate != null) realmPackage.NextDelivDate = package.Exceptions[0].NextAttemptDate;
                    if (package.Exceptions[0].ExContext != null) realmPackage.ExContext = (int)package.Exceptions[0].ExContext;
                }
                // Scan flags only move from false to true here; a stored true is never cleared by
                // JSON that says false.
                if (realmPackage.Scanned == false) realmPackage.Scanned = package.Scanned;
                if (realmPackage.UnloadScanned == false) realmPackage.UnloadScanned = package.UnloadScanned;
                realmPackage.Unplanned = package.Unplanned;
                // Missing visit IDs are stored as -1 and missing needs as 0, because these stored
                // fields are plain ints. Example: DropVisitId null and PickNeed 3 give DropVisitId
                // -1 and PickNeed 3.
                realmPackage.DropVisitId = package.DropVisitId != null ? (int)package.DropVisitId : -1;
                realmPackage.LoadVisitId = package.LoadVisitId != null ? (int)package.LoadVisitId : -1;
                realmPackage.PickNeed = package.PickNeed != null ? (int)package.PickNeed : 0;
                realmPackage.DropNeed = package.DropNeed != null ? (int)package.DropNeed : 0;
                realmPackage.RemovedUnitLoad = package.RemovedUnitLoad;

                // Images are stored as a JSON string; a null list leaves the previous string in
                // place.
                if (package.Images != null) realmPackage.JsonImages = JsonConvert.SerializeObject(package.Images);

                _realm.Add(realmPackage, update: true);
            });
        }

        /// <summary>
        /// Saves packages scanned while loading at visit jv. Each key of visitsPackages serves as
        /// the drop visit for its packages. Known packages are updated without touching their pick
        /// and drop needs. Unknown ones are created as unplanned and linked to the pair whose
        /// pickVisitId is jv's VisitId and whose dropVisitId is the key's VisitId; they are skipped
        /// when no such pair exists.
        /// </summary>
        public void SavePackageStatesOnLoad(JsonVisit jv, Dictionary<JsonVisit, List<JsonPlannedPackage>> visitsPackages)
        {
            
            foreach (var vPkgs in visitsPackages)
            {
                foreach (var pkg in vPkgs.Value)
                {
                    RealmPlannedPackage? rpp = null;
                    if (pkg.DBGuidId != null)
                    {
                        rpp = _realm.Find<RealmPlannedPackage>(pkg.DBGuidId);

                            UpdatePackage(pkg, rpp, saveScanNeeds: false );

                    }
                    else
                    {

                        var dropJv = vPkgs.Key;
                        var rvPair = _realm.All<RealmVisitPair>().Where(rvp => rvp.pickVisitId == jv.VisitId && rvp.dropVisitId == dropJv.VisitId).FirstOrDefault();

                        if (rvPair != null)
                        {
                            rpp = CreateRealmPackage(pkg);

                            _realm.Write(() =>
                            {
                                // Set after CreateRealmPackage because Copy2RealmPackage takes
                                // Unplanned from the JSON package.
                                rpp.Unplanned = true;
                                rvPair.planPkgs.Add(rpp);
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The unload-side counterpart: known packages are updated without needs, and unknown ones
        /// are created with the unplanned flag and linked directly to the visit's Packages.
        /// </summary>
        public void SaveUnplannedPackageStatesOnUnload(JsonVisit jv)
        {
            if (jv.Packages != null)
            {
                foreach (var pkg in jv.Packages)
                {
                    RealmPlannedPackage? rpp = null;
                    if (pkg.DBGuidId != null)
                    {

                        rpp = _realm.Find<RealmPlannedPackage>(pkg.DBGuidId);
                        UpdatePackage(pkg, rpp, saveScanNeeds: false);

                    }
                    else
                    {
                        rpp = CreateRealmPackage(pkg, unplanned: true);

                        RealmVisit rv = GetRealmVisit(jv);

                        _realm.Write(() =>
                        {
                            rv.Packages.Add(rpp);
                        });
                    }
                }
            }
        }

        #region ExTreatment

        /// <summary>
        /// Matches by Code, Task and PackageIdent and only unlinks the exception from the visit;
        /// the exception object stays in the database.
        /// </summary>
        public void RemoveExceptionFromVisit(JsonVisit visit, JsonException visitEx)
        {
            RealmVisit rv = GetRealmVisit(visit);
            RealmException rvEx = rv.Exceptions.FirstOrDefault(ex => ex.Code == visitEx.Code && ex.Task == visitEx.Task && ex.PackageIdent == visitEx.PackageIdent);
            if (rvEx != null)
            {
                _realm.Write(() => {
                    rv.Exceptions.Remove(rvEx);
                });
            }
        }

        /// <summary>
        /// Clears only the code and info of the flat exception fields; NextDelivDate and ExContext
        /// keep their values.
        /// </summary>
        public void RemoveExceptionFromPkg(JsonPlannedPackage jpkg)
        {
            if (jpkg.DBGuidId != null) {
                RealmPlannedPackage rpkg = _realm.Find<RealmPlannedPackage>(jpkg.DBGuidId);
                if (rpkg != null)
                {
                    _realm.Write(() =>
                    {
                        rpkg.ExceptionCode = null;
                        rpkg.ExceptionInfo = null;
                    });
                }

            }
        }

        public void RemoveException(JsonVisit jv, JsonException excep)
        {
            RealmVisit rv = GetRealmVisit(jv);
            RemoveException(rv, excep);
        }

        /// <summary>
        /// Handles only exceptions that carry a DBGuidId; others are ignored. A match is unlinked
        /// from the visit and deleted in the same write.
        /// </summary>
        private void RemoveException(RealmVisit rv, JsonException excep)
        {
            RealmException? re = null;
            if (excep.DBGuidId != null) re = _realm.Find<RealmException>(excep.DBGuidId);
            if (re != null)
            {
                _realm.Write(() =>
                {
                    rv.Exceptions.Remove(re);
                    _realm.Remove(re);
                });
            }
        }

        public void SaveException(JsonVisit jv, JsonException excep)
        {
            RealmVisit rv = GetRealmVisit(jv);
            SaveException(rv, excep);
        }

        /// <summary>
        /// Creates or updates a visit exception and ensures it is linked to rv. Afterwards
        /// excep.DBGuidId holds the stored ID, so a second call updates the same record.
        /// </summary>
        public void SaveException(RealmVisit rv, JsonException excep)
        {
            RealmException? re = null;
            if (excep.DBGuidId != null) re = _realm.Find<RealmException>(excep.DBGuidId);
            
            // Without an ID match, the exception is matched on the visit by package and code, with
            // a fallback to a visit-level exception that has the same code.
            if (re == null) re = TryFindVisitExcep(rv, excep);
            if (re == null )
            {
                re = new RealmException();
            }

            // For a new exception this sets fields on an unmanaged object, which becomes stored
            // when it is added to rv.Exceptions below.
            Copy2RealmException(excep, re);

            excep.DBGuidId = re.ID;
            // The check by ID keeps an exception already on the visit from being added twice. One
            // found by DBGuidId on another visit gets linked here as well.
            if (rv.Exceptions.FirstOrDefault(e => e.ID == re.ID) == null)
            {
                _realm.Write(() =>
                {
                    rv.Exceptions.Add(re);
                });
            }
        }

        /// <summary>
        /// Example: the visit holds a visit-level exception with code X and no PackageIdent, and
        /// the JSON exception has code X and PackageIdent P. No exact match exists, so the
        /// visit-level one is returned, and SaveException then sets its PackageIdent to P.
        /// </summary>
        private RealmException? TryFindVisitExcep(RealmVisit rv, JsonException excep)
        {
            // try find exact match
            var mtchEx = rv.Exceptions.FirstOrDefault(e => (e.PackageIdent == excep.PackageIdent) && e.Code == excep.Code);
            if (mtchEx != null) return mtchEx;

            var vEx = rv.Exceptions.FirstOrDefault(e => (e.PackageIdent == null) && e.Code == excep.Code);
            if (vEx != null) return vEx;

            return null;
        }

        /// <summary>
        /// Copies only non-null JSON values into the stored exception inside one write, and only
        /// the first image URI.
        /// </summary>
        private void Copy2RealmException(JsonException excep, RealmException re)
        {
            _realm.Write(() =>
            {
                if (excep.Code != null) re.Code = excep.Code;
                if (excep.Info != null) re.Info = excep.Info;
                if (excep.NextAttemptDate != null) re.NextDelivDate = excep.NextAttemptDate;
                if (excep.Task != null) re.Task = excep.Task;
                if (excep.CargoName != null) re.CargoName = excep.CargoName;
                if (excep.PackageIdent != null) re.PackageIdent = excep.PackageIdent;
                if (excep.Images != null && excep.Images.Count != 0) re.ExImageUrl = excep.Images[0].ImageUri;
                if (excep.ExContext != null) re.ExContext = (int)excep.ExContext;

            });
        }

        #endregion
        #region CustomerAcknowledgements

        /// <summary>
        /// Stored acknowledgements with a DBGuidId are updated in place; new ones are created and
        /// linked to the visit. Nothing is unlinked, so acknowledgements removed from the JSON stay
        /// on the visit.
        /// </summary>
        public void SaveCustomerAcknowledgements(JsonVisit jv)
        {
            if (jv.CustomerAcknowledgements != null)
            {
                foreach (var jca in jv.CustomerAcknowledgements)
                {
                    RealmCustomerAcknowledgement? rca = null;

                    if (jca.DBGuidId != null)
                    {
                        rca = _realm.Find<RealmCustomerAcknowledgement>(jca.DBGuidId);
                        UpdateCustomerAcknowledgement(jca, rca);
                    }
                    else
                    {
                        rca = CreateRealmCustomerAcknowledgement(jca);
                        RealmVisit rv = GetRealmVisit(jv);
                        _realm.Write(() =>
                        {
                            rv.CustomerAcknowledgements.Add(rca);
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Keeps one place acknowledgement per visit. The first stored acknowledgement, whatever
        /// its ExceptionAck, is updated from the first item of the given list; only when the visit
        /// holds none is a new one created and linked. Virtual visits and an empty list are
        /// ignored.
        /// </summary>
        public void SetPlaceCustomerAcknowledgement(JsonVisit jv, List<JsonCustomerAcknowledgement> customerAcknowledgements)
        {
            if (jv.IsVirtualVisit) return;

            RealmVisit realmVisit = GetRealmVisit(jv);
            var jca = customerAcknowledgements.FirstOrDefault();
            if (jca == null) return;

            var exCustAccId = realmVisit.CustomerAcknowledgements.FirstOrDefault();
            // (easy option) update exists, would be perhaps better to remove all exceptionack false ack and insert new act where there is existing place ca
            if (exCustAccId != null)
            {
                UpdateCustomerAcknowledgement(jca, exCustAccId);
            }
            else
            {
                // The filter treats a null ExceptionAck as a place acknowledgement: null and false
                // are selected, true is kept.
                List<RealmCustomerAcknowledgement> rvcas = realmVisit.CustomerAcknowledgements.Where(c => (c.ExceptionAck != null) ? !(bool)c.ExceptionAck : true).ToList();
                _realm.Write(() => {
                    foreach (RealmCustomerAcknowledgement oldRca in rvcas)
                    {
                        realmVisit.CustomerAcknowledgements.Remove(oldRca);
                        _realm.Remove(oldRca);
                    }
                });
                var rca = CreateRealmCustomerAcknowledgement(jca);
                _realm.Write(() =>
                {
                    realmVisit.CustomerAcknowledgements.Add(rca);
                });
            }
        }

        /// <summary>
        /// Same update-or-create rule, but the source is the first acknowledgement in the JSON
        /// visit whose ExceptionAck is not true, and a visit missing from the database is ignored.
        /// </summary>
        public void SetPlaceCustomerAcknowledgement(JsonVisit jv)
        {
            var jca = jv.CustomerAcknowledgements.Where(c => (c.ExceptionAck != null) ? !(bool)c.ExceptionAck : true).FirstOrDefault();
            if (jca == null) return;
            RealmVisit realmVisit = GetRealmVisit(jv);
            if (realmVisit == null) return;
            var exCustAccId = realmVisit.CustomerAcknowledgements.FirstOrDefault();
            // (easy option) update exists, would be perhaps better to remove all exceptionack false ack and insert new act where there is existing place ca
            if (exCustAccId != null)
            {
                UpdateCustomerAcknowledgement(jca, exCustAccId);
            } 
            else
            {
                List<RealmCustomerAcknowledgement> rvcas = realmVisit.CustomerAcknowledgements.Where(c => (c.ExceptionAck != null) ? !(bool)c.ExceptionAck : true).ToList();
                _realm.Write(() => {
                    foreach (RealmCustomerAcknowledgement oldRca in rvcas)
                    {
                        realmVisit.CustomerAcknowledgements.Remove(oldRca);
                        _realm.Remove(oldRca);
                    }
                });
                var rca = CreateRealmCustomerAcknowledgement(jca);
                _realm.Write(() =>
                {
                    realmVisit.CustomerAcknowledgements.Add(rca);
                });
            }
        }

        /// <summary>
        /// Fills a new unmanaged acknowledgement and stores its ID in the JSON. The object is saved
        /// when a caller links it to a visit.
        /// </summary>
        private RealmCustomerAcknowledgement CreateRealmCustomerAcknowledgement(JsonCustomerAcknowledgement jca)
        {
            RealmCustomerAcknowledgement rca = new RealmCustomerAcknowledgement();
            Copy2RealmCustomerAcknowledgement(jca, rca);
            jca.DBGuidId = rca.ID;
            return rca;
        }


        /// <summary>
        /// Updates a stored acknowledgement in one explicit transaction. Non-null JSON values
        /// overwrite stored ones. A null Signature clears both signature fields, while a signature
        /// with one null part leaves that stored part unchanged.
        /// </summary>
        private void UpdateCustomerAcknowledgement(JsonCustomerAcknowledgement jca, RealmCustomerAcknowledgement rca)
        {
            using (Transaction transaction = _realm.BeginWrite())
            {
                if (jca.DBGuidId != null) rca.ID = jca.DBGuidId;
                if (jca.SignTime != null) rca.SignTime = jca.SignTime;
                if (jca.SignerName != null) rca.SignerName = jca.SignerName;
                if (jca.ExceptionAck != null) rca.ExceptionAck = jca.ExceptionAck;
                if (jca.Signature?.ContentType?.ContentType != null) rca.SignatureContentType = jca.Signature.ContentType.ContentType;
                if (jca.Signature?.Base64 != null) rca.SignatureImageAsBase64String = jca.Signature.Base64;
                if (jca.Signature == null)
                {
                    rca.SignatureContentType = null;
                    rca.SignatureImageAsBase64String = null;
                }

                transaction.Commit();
            }
        }

        /// <summary>
        /// Unlike UpdateCustomerAcknowledgement, every field is copied, so null values in the JSON
        /// clear the stored ones.
        /// </summary>
        private void Copy2RealmCustomerAcknowledgement(JsonCustomerAcknowledgement jca, RealmCustomerAcknowledgement rca)
        {
            _realm.Write(() =>
            {
                rca.SignTime = jca.SignTime;
                rca.ExceptionAck = jca.ExceptionAck;
                rca.SignerName = jca.SignerName;
                rca.SignatureContentType = jca.Signature?.ContentType?.ContentType;
                rca.SignatureImageAsBase64String = jca.Signature?.Base64;
            });
        }

        public void RemoveCustomerAcknowledgement(JsonVisit jv, JsonCustomerAcknowledgement jca)
        {
            RealmVisit rv = GetRealmVisit(jv);
            RemoveCustomerAcknowledgement(rv, jca);
        }

        /// <summary>
        /// Only acknowledgements with a DBGuidId are handled; a match is unlinked from the visit
        /// and deleted in one write.
        /// </summary>
        private void RemoveCustomerAcknowledgement(RealmVisit rv, JsonCustomerAcknowledgement jca)
        {
            RealmCustomerAcknowledgement? rca = null;
            if (jca.DBGuidId != null) rca = _realm.Find<RealmCustomerAcknowledgement>(jca.DBGuidId);

            if (rca != null)
            {
                _realm.Write(() =>
                {
                    rv.CustomerAcknowledgements.Remove(rca);
                    _realm.Remove(rca);
                });
            }
        }

        #endregion
        #region Realm package handling



        /// <summary>
        /// Updates a stored package in one transaction. DifferentRoute, Unplanned and
        /// RemovedUnitLoad are always overwritten, scan flags only move from false to true, and
        /// needs are written only when saveScanNeeds is true. On failure the package is logged as
        /// JSON and the exception is rethrown.
        /// </summary>
        private void UpdatePackage(JsonPlannedPackage jpp, RealmPlannedPackage rpp, bool saveScanNeeds = true)
        {
            try
            {
                using Transaction transaction = _realm.BeginWrite();
                    rpp.Unplanned = jpp.Unplanned;
                    if (jpp.DBGuidId != null) rpp.ID = jpp.DBGuidId;
                    if (jpp.CargoName != null) rpp.CargoName = jpp.CargoName;
                    if (jpp.AllAttachedPackages != null) rpp.AllAttachedPackages = jpp.AllAttachedPackages;
                    if (jpp.DeliveryDataChanged.HasValue) rpp.DeliveryDataChanged = jpp.DeliveryDataChanged;
                    if (jpp.Task != null) rpp.Task = jpp.Task;
                    if (jpp.PackageIdentity != null) rpp.PackageIdentity = jpp.PackageIdentity;
                    if (jpp.PackageTypeName != null) rpp.PackageTypeName = jpp.PackageTypeName;
                    if (jpp.UnitLoadIdent != null) rpp.UnitLoadIdent = jpp.UnitLoadIdent;

                    if (jpp.Exceptions != null && jpp.Exceptions.Count > 0)
                    {
                        if (jpp.Exceptions[0].Code != null) rpp.ExceptionCode = jpp.Exceptions[0].Code;
                        if (jpp.Exceptions[0].Info != null) rpp.ExceptionInfo = jpp.Exceptions[0].Info;
                        if (jpp.Exceptions[0].NextAttemptDate != null) rpp.NextDelivDate = jpp.Exceptions[0].NextAttemptDate;
                        if (jpp.Exceptions[0].ExContext != null) rpp.ExContext = (int)jpp.Exceptions[0].ExContext;
                    }

                    rpp.DifferentRoute = jpp.DifferentRoute;
                    if (rpp.Scanned == false) rpp.Scanned = jpp.Scanned;
                    if (rpp.UnloadScanned == false) rpp.UnloadScanned = jpp.UnloadScanned;
                    rpp.RemovedUnitLoad = jpp.RemovedUnitLoad;

                    if (saveScanNeeds) {
                        rpp.PickNeed = jpp.PickNeed != null ? (int)jpp.PickNeed : 0;
                        rpp.DropNeed = jpp.DropNeed != null ? (int)jpp.DropNeed : 0;
                    }

                    if (jpp.Images != null) rpp.JsonImages = JsonConvert.SerializeObject(jpp.Images);

                // The using declaration disposes the transaction when the try block exits. If an
                // exception skips this Commit, disposal rolls the changes back before the catch
                // logs.
                transaction.Commit();
            }
            catch (Exception)
            {
                string jsonPkg = Newtonsoft.Json.JsonConvert.SerializeObject(jpp);
                Utils.Log(Level.ERROR, "Updating package\n " + jsonPkg + " \n to db caused exception");

                throw;
            }
        }

        /// <summary>
        /// Unlike UpdatePackage, the chosen scan flag is set directly, so it can go back to false.
        /// Task and AllAttachedPackages are copied even when null. A package with no stored record
        /// is ignored.
        /// </summary>
        public void SetPackageScanned(JsonPlannedPackage jpp, Boolean unloadScann = false)
        {
            
            var p = _realm.Find<RealmPlannedPackage>(jpp.DBGuidId);
            if (p != null)
            {
                _realm.Write(() =>
                {
                    if (unloadScann) p.UnloadScanned = jpp.UnloadScanned;
                    else p.Scanned = jpp.Scanned;
                    p.Task = jpp.Task;
                    p.AllAttachedPackages = jpp.AllAttachedPackages;
                });
            }
        }

        /// <summary>
        /// Sets a scan flag on the first package with the given identity among the planPkgs of the
        /// route's visit pairs where the visit is drop (Unload) or pick (Load). The route is found
        /// by DBGuidId only. Other modes leave visitPairs null and return without changes, and
        /// unplPkgs are not searched.
        /// </summary>
        public void SetPackageScanned(JsonRoute jr, JsonVisit jv, string identityString, UnitsScanFragment.ScanMode mode, Boolean scanned)
        {
            var selectedRoute = _realm.Find<RealmRoute>(jr.DBGuidId);
            List<RealmVisitPair> visitPairs = null;
            if (mode == UnitsScanFragment.ScanMode.Unload)
            {
                visitPairs = selectedRoute.VisitPairs.Where(vp => vp.dropVisitId == jv.VisitId).ToList();
            }
            else if (mode == UnitsScanFragment.ScanMode.Load)
            {
                visitPairs = selectedRoute.VisitPairs.Where(vp => vp.pickVisitId == jv.VisitId).ToList();
            }

            RealmPlannedPackage? tmpPkg = visitPairs?.SelectMany(pair => pair.planPkgs).FirstOrDefault(pkg => pkg.PackageIdentity == identityString);
            if (tmpPkg == null) return;

            _realm.Write(() =>
            {
                switch (mode)
                {
                    case UnitsScanFragment.ScanMode.Load:
                        tmpPkg.Scanned = scanned;
                        break;
                    case UnitsScanFragment.ScanMode.Unload:
                        tmpPkg.UnloadScanned = scanned;
                        break;
                    case UnitsScanFragment.ScanMode.FreeException:
                        break;
                    default:
                        break;
                }
            });

        }

        #endregion // DATABASE PACKAGE HANDLING
        #region UPDATE PACKAGES TO VISITS PACKAGES

        #region Visit exceptions

        /// <summary>
        /// Resolves a stored visit by DBGuidId. Only when DBGuidId is null does it fall back to the
        /// first visit in the whole database with the same VisitId, whatever its route. A DBGuidId
        /// with no record gives null.
        /// </summary>
        private RealmVisit GetRealmVisit(JsonVisit jv)
        {
            RealmVisit? rv = null;
            if (jv.DBGuidId != null)
            {
                rv = _realm.Find<RealmVisit>(jv.DBGuidId);
            }
            else
            {
                rv = _realm.All<RealmVisit>().FirstOrDefault(rv => rv.VisitId == jv.VisitId);
            }

            return rv;
        }

        /// <summary>
        /// Replaces the JSON exception list with one built from the stored visit. The new JSON
        /// exceptions carry no DBGuidId and at most one image. An unknown visit leaves the list
        /// unchanged.
        /// </summary>
        public void UpdateJsonVisitExceptions(JsonVisit jv)
        {
            RealmVisit rv = GetRealmVisit(jv);

            if (rv != null)
            {
                jv.Exceptions = rv.Exceptions.Select(re =>
                {
                    JsonException je = new JsonException(){
                        Code = re.Code,
                        Info = re.Info,
                        NextAttemptDate = re.NextDelivDate,
                        CargoName = re.CargoName,
                        Task = re.Task,
                        PackageIdent = re.PackageIdent,
                        ExContext = (ExContext)re.ExContext
                    };
                    je.Images = re.ExImageUrl == null ? null : new List<JsonImage>() { new JsonImage() { ImageUri = re.ExImageUrl } };
                    return je;
                }).ToList();
            }
        }

        /// <summary>
        /// A package stores one exception, so the JSON list is replaced with a single entry built
        /// from it, or emptied when the package stores no exception code.
        /// </summary>
        public void UpdateJsonPkgExceptions(JsonPlannedPackage jpp)
        {
            RealmPlannedPackage? rpp = null;
            // A package with no DBGuidId or no stored record keeps its JSON exception list as it
            // is.
            if (jpp.DBGuidId != null) rpp = _realm.Find<RealmPlannedPackage>(jpp.DBGuidId);
            if (rpp != null)
            {
                jpp.Exceptions = new List<JsonException>();
                if (rpp.ExceptionCode != null) jpp.Exceptions.Add(new JsonException() { 
                    Code = rpp.ExceptionCode, 
                    Info = rpp.ExceptionInfo, 
                    NextAttemptDate = rpp.NextDelivDate, 
                    CargoName = jpp.CargoName, 
                    Task = rpp.Task, 
                    PackageIdent = jpp.PackageIdentity, 
                    ExContext = (ExContext)rpp.ExContext} );
            }
        }

        /// <summary>
        /// Writes the value as given, including null; a package with no stored record is ignored.
        /// </summary>
        public void SetAllAttachedPackages(JsonPlannedPackage jpp, bool? allAttachedPackages)
        {
            var p = _realm.Find<RealmPlannedPackage>(jpp.DBGuidId);
            if (p != null)
            {
                _realm.Write(() =>
                {
                    p.AllAttachedPackages = allAttachedPackages;
                });
            }
        }

        /// <summary>
        /// Always overwrites the stored Task. The exception fields are copied from the first JSON
        /// exception only when bypassEx is true, and errors while copying them are swallowed so
        /// Task is still written.
        /// </summary>
        public void SetPackageExceptionTask(JsonPlannedPackage jpp, Boolean unloadScann = false, Boolean bypassEx = false)
        {
            var p = _realm.Find<RealmPlannedPackage>(jpp.DBGuidId);
            if (p != null)
            {
                _realm.Write(() =>
                {
                    // in case of free exceptions; scanning leads to exceptionfragment - form saves then exception and finally executes freeexexecutor which needs the exception to be written or it fails.
                    // do not overwrite pkg ex data
                    if (bypassEx)
                    {
                        try
                        {
                            if (jpp.Exceptions != null && jpp.Exceptions.Count > 0)
                            {
                                if (jpp.Exceptions[0].Code != null) p.ExceptionCode = jpp.Exceptions[0].Code;
                                if (jpp.Exceptions[0].Info != null) p.ExceptionInfo = jpp.Exceptions[0].Info;
                                if (jpp.Exceptions[0].NextAttemptDate != null) p.NextDelivDate = jpp.Exceptions[0].NextAttemptDate;
                                if (jpp.Exceptions[0].ExContext != null) p.ExContext = (int)jpp.Exceptions[0].ExContext;
                                if (jpp.Exceptions[0].Images != null) p.JsonImages = JsonConvert.SerializeObject(jpp.Images);
                            }
                        }
                        catch (Exception) { }
                    }
                    p.Task = jpp.Task;
                });
            }
        }

        #endregion


        /// <summary>
        /// The package is created and stored before the pair is looked up (by DBGuidId, then by
        /// pickVisitId and dropVisitId), and it is linked to unplPkgs only when a pair is found.
        /// </summary>
        public void SaveNewUnplannedPackageOnVisitPair(JsonPlannedPackage jpp, JsonVisitPair jvp)
        {
            var rpp = CreateRealmPackage(jpp, unplanned: true);
            RealmVisitPair? rvp = null;

            CheckIfVisitPairExists(jvp, out rvp);

            if (rvp != null) _realm.Write(() => { rvp.unplPkgs.Add(rpp); });
        }

        /// <summary>
        /// Same for a visit: looked up by DBGuidId, else as the first stored visit in the database
        /// with the same VisitId.
        /// </summary>
        public void SaveNewUnplannedPackageOnVisit(JsonPlannedPackage jpp, JsonVisit jv)
        {
            var newJpk = jpp;
            var rpp = CreateRealmPackage(newJpk, unplanned: true);
            RealmVisit? rv = null;

            var exists = CheckIfDataItemExists<JsonVisit, RealmVisit>(jv, out rv, (v => v.VisitId == jv.VisitId));
            if (rv != null) _realm.Write(() => { rv.Packages.Add(rpp); });
        }

        /// <summary>
        /// Marks JSON visits as visited when the stored visit has a non-empty Departed value,
        /// building the departure event from the stored time and the visit's stored coordinates.
        /// JSON visits are matched to stored ones by DBGuidId. A route missing from the database is
        /// only logged.
        /// </summary>
        public void UpdateJsonRouteVisitDepartures(ref JsonRoute jRoute)
        {
            var route = _realm.Find<RealmRoute>(jRoute.DBGuidId);
            if (route != null)
            {

                foreach (var rv in route.Visits)
                {
                    JsonVisit v = jRoute.Visits.FirstOrDefault(v => v.DBGuidId == rv.ID);
                    if (rv.Departed != null && rv.Departed != "" && !v.Visited)
                    {
                        v.Departed = new JsonTimedEvent();
                        v.Departed.DT = rv.Departed;
                        v.Departed.Wgs84 = new JsonWgs84();
                        v.Departed.Wgs84.Latitude = rv.Latitude;
                        v.Departed.Wgs84.Longitude = rv.Longitude;
                        v.Visited = true;
                    }
                }
            }
            else
            {
                Utils.Log(Level.WARN, "No route found in db " + jRoute.RouteName + " " + jRoute.DBGuidId);
            }
        }


        /// <summary>
        /// Refreshes the DB IDs in the JSON route, then appends every stored package flagged
        /// Unplanned that the JSON lacks (by DBGuidId) to the matching JSON visit pair's planPkgs
        /// or unplPkgs and to the matching JSON visit's Packages. Errors are swallowed; the result
        /// only says whether the route was found.
        /// </summary>
        public bool UpdateJsonRoutePackages(ref JsonRoute jRoute)
        {
            var route = _realm.Find<RealmRoute>(jRoute.DBGuidId);

            try
            { 
            jRoute.UpdateDBGuids(route);

            foreach (var rv in route.VisitPairs)
            {
                var jv = jRoute.GetJsonVisitPairByRealmVisitPair(rv);
                foreach (var rpp in rv.planPkgs)
                {
                    if (jv.planPkgs.FirstOrDefault(p => p.DBGuidId == rpp.ID) == null && rpp.Unplanned)
                    {
                            jv.planPkgs.Add(mDataParser.CreateJsonPackage(rpp));
                    }
                }
                foreach (var rup in rv.unplPkgs)
                {

                        if (jv.unplPkgs.FirstOrDefault(p => p.DBGuidId == rup.ID) == null && rup.Unplanned)
                        {
                            jv.unplPkgs.Add(mDataParser.CreateJsonPackage(rup));
                        }
                }

            }

                foreach(var rvPair in route.Visits)
                {
                    JsonVisit jv = jRoute.GetJsonVisitByRealmVisit(rvPair);
                    foreach (var rdp in rvPair.Packages)
                    {
                        
                        if (jv.Packages.FirstOrDefault(p => p.DBGuidId == rdp.ID) == null && rdp.Unplanned)
                        {
                             jv.Packages.Add(mDataParser.CreateJsonPackage(rdp));
                            
                        }
                    }
                }
            } catch (Exception)
            {
                
            }
            return route != null;

        }

        /// <summary>
        /// Finds the JSON object whose dbGuidId property equals the Realm object's ID, reading both
        /// by reflection. When none matches and a comparer is given, the first item the comparer
        /// accepts is returned.
        /// </summary>
        public J? FindJsonFromListWithRealmObj<J, R>(List<J> list, R rObj, Func<R, J, bool> comparer = null)
        {
            var property = rObj.GetType().GetProperty("ID");
            string id = (string)property.GetValue(rObj);

            J? json = list.FirstOrDefault(jO =>
            {
                Func<J, string> GetJsonDbId = (j) => (string)j.GetType().GetProperty("dbGuidId").GetValue(j);
                return GetJsonDbId(jO) == id;
            });

            if (json == null && comparer != null)
            {
                json = list.FirstOrDefault(j => comparer(rObj, j));
            }

            return json;
        }

        #region VisitPackagesImgs

        /// <summary>
        /// Stores the serialized images of each JSON package as a separate RealmPkgImgs record,
        /// tagged with the route identity and visit id; the projection is evaluated inside the
        /// write. Add is called with update false, so each call inserts new records.
        /// </summary>
        public void PushVisitPkgImgs(ref JsonVisit jVisit, JsonRoute route)
        {
            int? visitId = jVisit.VisitId;
            string routeId = route.RouteIdentity;

            var pImgs = jVisit.Packages.Select(p => new { PId = p.PackageIdentity, Img = p.Images });

            var imgdPkgs = _realm.All<DataModels.RealmPkgImgs>();

            var rpiObjs = pImgs.Select(pi => new RealmPkgImgs() { JsonImages = Newtonsoft.Json.JsonConvert.SerializeObject(pi.Img), PackageIdentity = pi.PId, RouteId = route.RouteIdentity, VisitId = visitId });

            _realm.Write(() =>
            {
                foreach (var dbi in rpiObjs)
                {
                    _realm.Add(dbi, false);
                }

            });

        }

        /// <summary>
        /// Returns the (PackageIdentity, JsonImages) pairs stored for this route identity and visit
        /// id, then deletes every RealmPkgImgs record, including those of other visits and routes.
        /// The list is built before the delete so it stays readable. Errors are logged and return
        /// null.
        /// </summary>
        public List<(string, string)> PopVisitPkgImgs(ref JsonVisit jVisit, JsonRoute route)
        {
            try
            {
                int? visitId = jVisit.VisitId;
                string routeId = route.RouteIdentity;

                var pImgs = _realm.All<RealmPkgImgs>().Where(rpi => rpi.RouteId == routeId && rpi.VisitId == visitId).ToList().Select(p => (p.PackageIdentity, p.JsonImages)).ToList();

                _realm.Write(() =>
                {
                    _realm.RemoveAll<RealmPkgImgs>();
                });

                return pImgs;
            } catch (Exception ex)
            {
                Utils.Log(ex);
            }
            return null;
        }

        #endregion

        /// <summary>
        /// Adds to the JSON visit the stored packages handled at this visit, chosen by its
        /// ActionEvent. LASTAUS takes Scanned packages from pairs where the visit is pick. PURKU
        /// takes UnloadScanned packages from pairs where it is drop, plus the visit's own unplanned
        /// unload-scanned packages. LASTAUSPURKU takes both. Other events add nothing, and a visit
        /// without a VisitId is skipped.
        /// </summary>
        public void UpdateJsonVisitPackages(ref JsonVisit jVisit, JsonRoute route)
        {
            int? visitId = jVisit.VisitId;
            if (visitId != null)
            {
                // The route is found by DBGuidId, else as the first route with the same
                // RouteIdentity.
                var realmRoute = _realm.Find<RealmRoute>(route.DBGuidId);
                if (realmRoute == null)
                {
                    realmRoute = _realm.All<RealmRoute>().FirstOrDefault(r => r.RouteIdentity == route.RouteIdentity);
                }

                List<RealmPlannedPackage> rpkgs = null;
                List<RealmPlannedPackage> extraPkgs = null;
                // Collects the matching planPkgs, followed by the matching unplPkgs, of the given
                // pairs.
                Func<List<RealmVisitPair>, Func<RealmPlannedPackage, Boolean>, List<RealmPlannedPackage>> GetVisitPairPackages = (visitPairs, packageSelectAction) =>
                {
                    List<RealmPlannedPackage> pkgs = visitPairs.SelectMany(v => v.planPkgs.Where(packageSelectAction)).ToList();
                    List<RealmPlannedPackage> unplannedPkgs = visitPairs.SelectMany(v => v.unplPkgs.Where(packageSelectAction)).ToList();
                    pkgs.AddRange(unplannedPkgs);
                    return pkgs;
                };

                if (jVisit.ActionEvent == ActionEvent.LASTAUS)
                {
                    var visitPairs = realmRoute.VisitPairs.Where(rvp => rvp.pickVisitId == visitId).ToList();
                    rpkgs = GetVisitPairPackages(visitPairs, p => p.Scanned == true);
                } else if (jVisit.ActionEvent == ActionEvent.PURKU) {
                    var visitPairs = realmRoute.VisitPairs.Where(rvp => rvp.dropVisitId == visitId).ToList();
                    rpkgs = GetVisitPairPackages(visitPairs, p => p.UnloadScanned == true);
                    
                    // add unplanned unit loads
                    RealmVisit rv = GetRealmVisit(jVisit, route);
                    
                    if (rv != null)
                    {
                            extraPkgs = rv.Packages.Where(p => p.Unplanned == true && p.UnloadScanned == true).ToList();
                            rpkgs.AddRange(extraPkgs);
                    }
            
                } else if (jVisit.ActionEvent == ActionEvent.LASTAUSPURKU)
                {
                    var pickVisitPairs = realmRoute.VisitPairs.Where(rvp => rvp.pickVisitId == visitId).ToList();
                    var dropVisitPairs = realmRoute.VisitPairs.Where(rvp => rvp.dropVisitId == visitId).ToList();

                    rpkgs = GetVisitPairPackages(pickVisitPairs, p => p.Scanned == true);

                    rpkgs.AddRange(GetVisitPairPackages(dropVisitPairs, p => p.UnloadScanned == true));
                    // add unplanned unit loads
                    RealmVisit rv = GetRealmVisit(jVisit, route);
                
                    if (rv != null)
                    {
                            extraPkgs = rv.Packages.Where(p => p.Unplanned == true && p.UnloadScanned == true).ToList();
                            rpkgs.AddRange(extraPkgs);
                    }

                }

                DataParser dataParser = new DataParser();
                if (rpkgs != null)
                {
                    foreach (var pkg in rpkgs)
                    {
                        // Packages already in the JSON, by DBGuidId or PackageIdentity, are not
                        // added again. Example: the JSON holds P1 and the selection yields P1 and
                        // P2; only P2 is converted and appended.
                        if (jVisit.Packages.Find(p => p.DBGuidId == pkg.ID || p.PackageIdentity == pkg.PackageIdentity) == null)
                        {
                            var jpk = dataParser.CreateJsonPackage(pkg);
                            jVisit.Packages.Add(jpk);
                        }
                    }
                }
            }
        }

        #endregion // VISIT PACKAGES

        #endregion
        #region Save Route and Visit state

        /// <summary>
        /// Copies all state of the JSON visit, exceptions included, into its stored visit. The
        /// visit must exist, found by DBGuidId or VisitId.
        /// </summary>
        public void SaveVisitState(JsonVisit visitedStop)
        {
            RealmVisit realmVisit = GetRealmVisit(visitedStop);
            Copy2RealmVisit(realmVisit, visitedStop);
       }

        #endregion
        #region save Magazine units

        /// <summary>
        /// After restoring from the database, keeps only the magazine units whose PickVisitId
        /// equals the reference load visit's VisitId.
        /// </summary>
        public void RestoreVisitMagazineUnits(JsonVisit jsonVisit, JsonVisit? referenceLoadVisit, JsonRoute? jsonRoute = null)
        {
            RestoreVisitMagazineUnits(jsonVisit, jsonRoute);
            jsonVisit.MagazineUnits = jsonVisit.MagazineUnits.Where(mu => mu.PickVisitId == referenceLoadVisit.VisitId).ToList();
        }

        /// <summary>
        /// Makes the JSON magazine units mirror the stored ones by TypeCode. Matches take the
        /// stored count and visit ids, stored units missing from the JSON are added, and JSON units
        /// with no stored TypeCode are removed. When the stored visit has no units, the JSON list
        /// stays as it is. Example: stored A=3 and JSON A=1, B=2 give JSON A=3 only.
        /// </summary>
        public void RestoreVisitMagazineUnits(JsonVisit jsonVisit, JsonRoute? jsonRoute = null) // JsonRoute needed only for debugging purposes
        {
            // find RealmVisit, restore json magazineunit counts to  realmVisit can be put there 

            RealmVisit rv = GetRealmVisit(jsonVisit, jsonRoute);
            if (rv == null)
            {
                Utils.Log(Level.ERROR, "No visit found to restore magazineunits");
                return;
            }
            if (rv.MagazineUnits != null && rv.MagazineUnits.Count > 0)
            {
                foreach (var rvMu in rv.MagazineUnits)
                {

                    var jvMu = jsonVisit.MagazineUnits.FirstOrDefault(ju => ju.TypeCode == rvMu.TypeCode);
                    if (jvMu != null)
                    {
                        jvMu.Count = rvMu.Count;
                        jvMu.PickVisitId = rvMu.PickVisitId;
                        jvMu.DropVisitId = rvMu.DropVisitId;
                    }
                    else
                    {
                        jsonVisit.MagazineUnits.Add(new JsonMagazineUnit()
                        {
                            TypeCode = rvMu.TypeCode,
                            Task = rvMu.Task,
                            Count = rvMu.Count,
                            PickVisitId = rvMu.PickVisitId,
                            DropVisitId = rvMu.DropVisitId,
                        });
                    }
                }
                var missingUnits = jsonVisit.MagazineUnits.Where(u => rv.MagazineUnits.FirstOrDefault(ru => ru.TypeCode == u.TypeCode) == null).ToList();
                foreach (var d in missingUnits)
                {
                    jsonVisit.MagazineUnits.Remove(d);
                }
            }
        }

        /// <summary>
        /// With a DBGuidId, the lookup is by key only. When that fails, or there is no DBGuidId,
        /// and a route is given, the visit with the same VisitId inside the first route with the
        /// same RouteIdentity is used. With neither a DBGuidId nor a route, the result is null.
        /// </summary>
        private RealmVisit GetRealmVisit(JsonVisit jsonVisit, JsonRoute? jsonRoute)
        {
            RealmVisit rv = null;
            if (jsonVisit.DBGuidId != null)
            {
                rv = GetRealmVisit(jsonVisit);
            }
            if (rv == null && jsonRoute != null)
            {
                // This error is logged whenever the route path is taken, including when the visit
                // simply had no DBGuidId.
                Utils.Log(Level.ERROR, "RealmVisit not found with DBGuidId");
                var rr = _realm.All<RealmRoute>().FirstOrDefault(r => r.RouteIdentity == jsonRoute.RouteIdentity);
                rv = rr?.Visits.FirstOrDefault(v => v.VisitId == jsonVisit.VisitId);
            }

            return rv;
        }

        /// <summary>
        /// Writes each JSON magazine unit into the stored visit by TypeCode, updating or adding it
        /// in its own write, then removes stored units whose TypeCode is absent from the JSON. A
        /// null JSON list changes nothing, while an empty one removes every stored unit.
        /// </summary>
        public void SaveVisitMagazineUnits(JsonVisit jsonVisit)
        {

            // add info to realmvisit from jsonvisit

            RealmVisit rv = GetRealmVisit(jsonVisit);

            if (jsonVisit.MagazineUnits != null)
            {
                foreach (var jmu in jsonVisit.MagazineUnits)
                {
                    _realm.Write(() =>
                    {
                        var dbUnit = rv.MagazineUnits.FirstOrDefault(mu => mu.TypeCode == jmu.TypeCode);

                        if (dbUnit != null)
                        {
                            dbUnit.Count = jmu.Count;
                            dbUnit.PickVisitId = jmu.PickVisitId;
                            dbUnit.DropVisitId = jmu.DropVisitId;
                        }
                        else
                        {
                            rv.MagazineUnits.Add(new RealmMagazineUnit() { TypeCode = jmu.TypeCode, Task = jmu.Task, Count = jmu.Count, PickVisitId = jmu.PickVisitId, DropVisitId = jmu.DropVisitId });
                        }
                    });
                }
                // remove all magazine unit data which is not included in jsonvisit
                foreach(var rum in rv.MagazineUnits.Where(u => jsonVisit.MagazineUnits.FirstOrDefault(ju => ju.TypeCode == u.TypeCode) == null).ToList())
                {
                    _realm.Write(() =>
                    {
                        rv.MagazineUnits.Remove(rum);
                    });
                }
            }
        }
        #endregion

        #region Route state
        /// <summary>
        /// Records the start time when the JSON carries one. The route is found by DBGuidId, else
        /// by RouteIdentity.
        /// </summary>
        public void SetRouteStarted(JsonRoute jRoute)
        {
            RealmRoute? rr = null;
            if (jRoute != null) rr = _realm.Find<RealmRoute>(jRoute.DBGuidId);
            if (rr == null)
            {
                rr = _realm.All<RealmRoute>().FirstOrDefault(r => r.RouteIdentity == jRoute.RouteIdentity);
            }

            if (rr != null)
            {
                _realm.Write(() =>
                {
                    if (jRoute.Started != null && jRoute.Started.DT != null) rr.Started = jRoute.Started.DT;
                });
            }
        }

        /// <summary>
        /// Records the finish time. Unlike SetRouteStarted there is no lookup by RouteIdentity, so
        /// a route without a valid DBGuidId is left unchanged.
        /// </summary>
        public void SetRouteFinished(JsonRoute jRoute)
        {
            RealmRoute? rr = null;
            if (jRoute != null) rr = _realm.Find<RealmRoute>(jRoute.DBGuidId);
            if (rr != null)
            {
                _realm.Write(() =>
                {
                    if (jRoute.Finished != null && jRoute.Finished.DT != null) rr.Finished = jRoute.Finished.DT;
                });
            }
        }


        #endregion
        #region load units
        /// <summary>
        /// Each package is created and stored in its own write, then all are linked to the pair's
        /// planPkgs in one more write. The pair is found by DBGuidId, else by its pickVisitId and
        /// dropVisitId.
        /// </summary>
        public void SaveMissingUnitLoadPkgs(JsonVisitPair vp, IEnumerable<JsonPlannedPackage> newUnitPkgs)
        {
            var dbNewUnitLdPkgs = new List<RealmPlannedPackage>();
            foreach (var pkg in newUnitPkgs)
            {
                RealmPlannedPackage rpp = CreateRealmPackage(pkg);
                dbNewUnitLdPkgs.Add(rpp);
            }

            RealmVisitPair realmVPair = GetVisitPair(vp);
            _realm.Write(() =>
            {
                foreach (var rpp in dbNewUnitLdPkgs) realmVPair.planPkgs.Add(rpp);
            });
        }

        /// <summary>
        /// With a DBGuidId, only the key lookup is used, with no fallback to the visit ids.
        /// </summary>
        private RealmVisitPair GetVisitPair(JsonVisitPair vp)
        {
            if (vp.DBGuidId != null) return _realm.Find<RealmVisitPair>(vp.DBGuidId);
            else return GetRealmVisitPair(vp.pickVisitId, vp.dropVisitId);
        }

        #endregion
        #region Route misc

        /// <summary>
        /// The flag setters and getters below look routes up by RouteIdentity only; an unknown
        /// route is ignored.
        /// </summary>
        public void SetNeedToSendRouteStarted(JsonRoute jRoute, bool value)
        {
            RealmRoute rr = GetRealmRouteByIdent(jRoute);
            if (rr != null)
            {
                _realm.Write(() =>
                {
                    rr.NeedToSendRouteStarted = value;
                });
            }
        }

        /// <summary>
        /// Same as SetNeedToSendRouteStarted, except that failures are logged and rethrown.
        /// </summary>
        public void SetNeedToSendRouteEnd(JsonRoute jRoute, bool value)
        {
            try { 
                RealmRoute rr = GetRealmRouteByIdent(jRoute);
                if (rr != null)
                {
                    _realm.Write(() =>
                    {
                        rr.NeedToSendRouteEnd = value;
                    });
                }
            }
            catch (Exception ex) 
            {
                Utils.Log(ex);
                throw;
            }
        }


        /// <summary>
        /// Returns false both when no route has the identity and when the lookup throws.
        /// </summary>
        public bool RouteExists(JsonRoute jr)
        {
            try {
                var rr = GetRealmRouteByIdent(jr);
                if (rr != null) return true;
            } catch (Exception ex) {
                Utils.Log(ex);
            }
            return false;
        }

        

        public void SetNeedToRouteForget(JsonRoute jRoute, bool value)
        {
            RealmRoute rr = GetRealmRouteByIdent(jRoute);
            if (rr != null)
            {
                _realm.Write(() =>
                {
                    rr.NeedToRouteForget = value;
                });
            }
        }
        #endregion

        /// <summary>
        /// Returns a fresh JSON visit built from the stored record when one has the JSON's
        /// DBGuidId; otherwise returns the argument itself.
        /// </summary>
        public JsonVisit GetLatestVisitData(JsonVisit jvisit)
        {
            var rv = GetRealmVisitByDbID(jvisit);

            if (rv != null) return mDataParser.CreateJsonVisit(rv);

            return jvisit;
        }

        /// <summary>
        /// With a DBGuidId, the key lookup alone decides, so a stale key gives null even when a
        /// route with the same identity exists.
        /// </summary>
        public RealmRoute GetRoute(JsonRoute jroute)
        {
            if (jroute.DBGuidId != null)
            {
                return _realm.Find<RealmRoute>(jroute.DBGuidId);
            }
            else return GetAllRoutes().FirstOrDefault(r => r.RouteIdentity == jroute.RouteIdentity);
        }

        public JsonRoute GetJsonRoute(JsonRoute jroute)
        {
            var rr = GetRoute(jroute);
            return mDataParser.CreateJsonRoute(rr);
        }

        public RealmRoute GetRoute(string routeIdentity)
        {
            return GetAllRoutes().FirstOrDefault(r => r.RouteIdentity == routeIdentity);
        }
        /// <summary>
        /// Scans every stored route for one whose visits contain the JSON visit's DBGuidId; null
        /// when none does.
        /// </summary>
        public RealmRoute GetVisitRoute(JsonVisit visit)
        {
            return GetAllRoutes().FirstOrDefault(r => r.Visits.FirstOrDefault(v => v.ID == visit.DBGuidId) != null);

        }


        /// <summary>
        /// Writes all three send flags in one write; an unknown route identity is ignored.
        /// </summary>
        public void SaveRouteSendNeeds(JsonRoute jr, bool needToSendStart, bool needToSendEnd, bool needToSendForget)
        {
            RealmRoute rr = GetRealmRouteByIdent(jr);
            if (rr != null)
            {
                _realm.Write(() =>
                {
                    rr.NeedToSendRouteStarted = needToSendStart;
                    rr.NeedToSendRouteEnd = needToSendEnd;
                    rr.NeedToRouteForget = needToSendForget;
                });
            }
        }

        private void HandleDbFiles()
        {
            Activity activity = Utils.GetActiveActivity();

            string filesPathStr = $"{activity.DataDir}/files/default.realm";
            System.IO.File.Exists($"{activity.DataDir}/files/Documents/default.realm");
            System.IO.File.Exists(filesPathStr);
        }

        /// <summary>
        /// Closes the shared instance and clears the field, so any later member call that uses
        /// _realm on this manager fails.
        /// </summary>
        public void Dispose()
        {
            _realm.Dispose();
            _realm = null;
        }

        #region SHOULD NOT BE HERE :::THIS IS GETTER, BUT THIS IS HUGE FROM NEED TO SEND END

        /// <summary>
        /// Returns false when the route is not stored, the same value as a stored false.
        /// </summary>
        public bool GetNeedToSendRouteEnd(JsonRoute jRoute)
        {
            RealmRoute rr = GetRealmRouteByIdent(jRoute);
            if (rr != null)
            {
                return rr.NeedToSendRouteEnd;
            } else
            {
                return false;
            }
        }


        public bool GetNeedToRouteForget(JsonRoute jRoute)
        {
            RealmRoute rr = GetRealmRouteByIdent(jRoute);
            if (rr != null)
            {
                return rr.NeedToRouteForget;
            }
            else
            {
                return false;
            }
        }

        #endregion

        #region RouteLoading

        /// <summary>
        /// Merges JSON routes with stored ones and passes the result to resultHandler
        /// synchronously; the newRoutes list itself is extended. A JSON route whose RouteIdentity
        /// matches a stored route gets its DB IDs refreshed. Stored routes with no JSON match are
        /// converted and inserted before the last JSON route. Example: newRoutes [A, B] with stored
        /// A and C gives [A, C, B]. With no new routes, all stored routes are converted. Errors are
        /// logged and rethrown.
        /// </summary>
        public void GetRoutesFromDatabase(List<JsonRoute> newRoutes, Action<List<JsonRoute>> resultHandler)
        {
                DataParser dataParser = new DataParser();

                var realmRoutes = AllRoutes();
                var rRoutes = realmRoutes.Where(r => r.VisitPairs != null && r.VisitPairs.Count() != 0).ToList();

                List<JsonRoute> combinedRoutes = new List<JsonRoute>();
                List<JsonRoute> onlyDbRoutes = new List<JsonRoute>();

                try
                {
                    Boolean added = false;
                    if (newRoutes != null) combinedRoutes = newRoutes;

                    if (combinedRoutes.Count > 0)
                    {
                        foreach (var route in realmRoutes)
                        {
                            foreach (JsonRoute jr in combinedRoutes)
                            {
                                // if returned route has same identity code as route in database, update guid value for json object and continue
                                if (jr.RouteIdentity.Equals(route.RouteIdentity))
                                {
                                    jr.UpdateDBGuids(route);
                                    added = true;
                                    break;
                                }
                            }
                            if (!added)
                            {
                                onlyDbRoutes.Add(dataParser.CreateJsonRoute(route));
                            }
                            added = false;
                        }
                        // InsertRange at Count - 1 places the converted routes before the last
                        // element. This branch runs only when there is at least one route, so the
                        // index is never negative.
                        combinedRoutes.InsertRange(combinedRoutes.Count - 1, onlyDbRoutes);
                    } else
                    {
                        foreach (var route in realmRoutes)
                        {
                            combinedRoutes.Add(dataParser.CreateJsonRoute(route));
                        }
                    }
                    resultHandler(combinedRoutes);

                }
                catch (Exception ex)
                {
                    Utils.Log(ex);
                    throw;
                }
        }

        #endregion

        /// <summary>
        /// Looks up a pair by pickVisitId and dropVisitId across the whole database and converts it
        /// to JSON; null when no pair matches.
        /// </summary>
        public JsonVisitPair? GetVisitPair(int? loadVisitId, int? dropVisitId)
        {
            var realmVPair = _realm.All<RealmVisitPair>().Where(vp => vp.pickVisitId == loadVisitId && vp.dropVisitId == dropVisitId).FirstOrDefault();

            if (realmVPair != null) return DataParser.CreateJsonVisitPair(realmVPair);
            else return null;

        }

        public RealmVisitPair GetRealmVisitPair(int? loadVisitId, int? dropVisitId)
        {
            RealmVisitPair rPair = _realm.All<RealmVisitPair>().Where(vp => vp.pickVisitId == loadVisitId && vp.dropVisitId == dropVisitId).FirstOrDefault();
            return rPair;
        }

        /// <summary>
        /// Returns the route's visit pairs where the visit is pick (task "pick") or drop (task
        /// "drop"), each converted with its planPkgs. Any other task, or an unknown route, gives
        /// null.
        /// </summary>
        public List<JsonVisitPair> GetVisitPairs(string routeIdent, int? visitId, string task)
        {
            var realmRoute = _realm.All<RealmRoute>().FirstOrDefault(r => r.RouteIdentity == routeIdent);
            List<RealmVisitPair>? realmVisitPairs = null;
            if (realmRoute != null)
            {

                if (task == "pick")
                {
                    realmVisitPairs = realmRoute.VisitPairs.Where(vp => vp.pickVisitId == visitId).ToList();
                }
                else if (task == "drop")
                {
                    realmVisitPairs = realmRoute.VisitPairs.Where(vp => vp.dropVisitId == visitId).ToList();
                }
                if (realmVisitPairs != null)
                {
                     return realmVisitPairs.Select(rvp =>
                    {
                        
                        var jvPair = DataParser.CreateJsonVisitPair(rvp);
                        jvPair.planPkgs = rvp.planPkgs.Select(rpp => { return DataParser.CreateJsonPlannedPackage(rpp); }).ToList();

                        return jvPair;

                    }).ToList();
                }

            }
             return null;
        }



        /// <summary>
        /// Resets AllAttachedPackages to null, not false, on every package of the route's visit
        /// pairs whose identity starts with the fixed prefix and whose flag is true. Errors are
        /// logged and swallowed.
        /// </summary>
        public void ClearLoadUnitAllAttachedPackages(JsonVisit visitedStop, JsonRoute selectedRoute)
        {
            try
            {
                var dbRoute = _realm.All<RealmRoute>().FirstOrDefault(r => r.RouteIdentity == selectedRoute.RouteIdentity);
                if (dbRoute != null && dbRoute.VisitPairs != null)
                {
                    var unitLoads = dbRoute.VisitPairs.SelectMany(vp => vp.planPkgs)
                                                    .Where(p => p.PackageIdentity != null && p.PackageIdentity.StartsWith("LPKY") && p.AllAttachedPackages == true);
                    foreach (var rPkg in unitLoads)
                    {
                        _realm.Write(() =>
                        {
                            rPkg.AllAttachedPackages = null;
                        });

                    }
                }
            } catch (Exception ex)
            {
                Utils.Log(ex);
            }
            
        }

        /// <summary>
        /// Works on the route's visit pairs where the visit is pick. First, packages that reference
        /// any of the given unit loads through UnitLoadIdent are detached from them. Then packages
        /// whose own PackageIdentity is one of those unit loads are unlinked from planPkgs and
        /// deleted.
        /// </summary>
        public void RemoveLoadUnitLoads(JsonRoute route, JsonVisit visit, List<String> routeUnitLoads)
        {
            var routeVpPairs = _realm.All<RealmRoute>().FirstOrDefault(r => r.RouteIdentity == route.RouteIdentity)
                .VisitPairs.Where(vp => vp.pickVisitId == visit.VisitId);
            foreach (var vp in routeVpPairs)
            {
                var pkgs = vp.planPkgs.Where(pkg => pkg.UnitLoadIdent != null && routeUnitLoads.Contains(pkg.UnitLoadIdent));
                _realm.Write(() =>
                {
                    foreach (var pkg in pkgs) { pkg.UnitLoadIdent = null; }
                });
            }
            // The pairs are copied into a list before the deletion pass, so the loop does not
            // enumerate a live query while it writes.
            foreach (RealmVisitPair vp in routeVpPairs.Select(vp => vp).ToList())
            {
                foreach (String ulIdent in routeUnitLoads)
                {
                    RealmPlannedPackage? rUlPkg = vp.planPkgs.FirstOrDefault(pkg => pkg.PackageIdentity == ulIdent);
                    if (rUlPkg != null)
                    {
                        _realm.Write(() =>
                        {
                            vp.planPkgs.Remove(rUlPkg); _realm.Remove(rUlPkg);
                        });
                    }
                }
            }
           }



        /// <summary>
        /// Copies UnitLoadIdent from each stored package into the JSON one, and drops from the list
        /// the JSON packages that have no stored record.
        /// </summary>
        public void UpdateUnitLoadsFromDb(List<JsonPlannedPackage> visitPackages)
        {
            try
            {
                List<JsonPlannedPackage> pkgsToRemove = new List<JsonPlannedPackage>();
                foreach (JsonPlannedPackage pkg in visitPackages)
                {
                    RealmPlannedPackage rpPkg = _realm.Find<RealmPlannedPackage>(pkg.DBGuidId);
                    if (rpPkg != null)
                    {
                        pkg.UnitLoadIdent = rpPkg.UnitLoadIdent;
                    }
                    else
                    {
                        pkgsToRemove.Add(pkg);
                    }
                }
                // Removals are collected first because removing from a List while foreach
                // enumerates it throws InvalidOperationException.
                foreach (JsonPlannedPackage pkg in pkgsToRemove)
                {
                    visitPackages.Remove(pkg);
                }
            }
            catch (Exception ex)
            {
                Utils.Log(ex);
            }

        }
        #region Config and config values

        /// <summary>
        /// Aligns stored delivery methods and placements with the configuration by ident. Stored
        /// entries missing from the configuration are deleted, then every configured entry is
        /// inserted or updated. Example: stored methods a and b, configuration b and c; a is
        /// deleted, b updated, c added.
        /// </summary>
        public void SaveConfigs(Managers.ConfigMngr.ConfigRespModel configs)
        {
            var deliveryMethodsObjs = _realm.All<RealmDeliveryMethod>().ToList();
            var deliveryPlacements = _realm.All<RealmDeliveryPlacement>().ToList();
            
            var delMethToDel = deliveryMethodsObjs.Where(dm => configs.deliveryMethods.FirstOrDefault(confDm => confDm.ident == dm.ident) == null).ToList();
            var delPlacToDel = deliveryPlacements.Where(dp => configs.deliveryPlacements.FirstOrDefault(confPm => confPm.ident == dp.ident) == null).ToList();

            foreach (var pm in delPlacToDel)
            {
                _realm.Write(() =>
                {
                    _realm.Remove(pm);
                });
            }
            foreach (var dm in delMethToDel)
            {
                _realm.Write(() =>
                {
                    _realm.Remove(dm);
                });
            }

            foreach (var meth in configs.deliveryMethods)
            {
                Store(meth);
            }
            foreach (var plac in configs.deliveryPlacements)
            {
                Store(plac);
            }
        }

        /// <summary>
        /// Reads the methods back as configuration models; returns null on any failure rather than
        /// an empty list.
        /// </summary>
        public List<Deliverymethod> ConfigGetDelMeths()
        {
            try { 
            return _realm.All<RealmDeliveryMethod>().ToList().Select(dm => 
            new Deliverymethod()
            {
                ident = dm.ident, title = dm.title, needPlacement = dm.needPlacement, needSignature = dm.needSignature
            }).ToList();
            } catch (Exception)
            {
                return null;
            }
        }

        public List<Deliveryplacement> ConfigGetDelPlacements()
        {
            try { 
            return _realm.All<RealmDeliveryPlacement>().ToList().Select(dm => 
            new Deliveryplacement()
            {
                ident = dm.ident, title = dm.title
            }).ToList();
            } catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Upsert by ident: reuses the first stored placement with the same ident or creates one,
        /// then sets its fields and adds it with update inside one write.
        /// </summary>
        private void Store(Deliveryplacement dp)
        {
            RealmDeliveryPlacement? delPla = _realm.All<RealmDeliveryPlacement>().FirstOrDefault(d => d.ident == dp.ident);

            _realm.Write(() =>
            {
                if (delPla == null)
                {
                    delPla = new RealmDeliveryPlacement();
                }
                delPla.ident = dp.ident;
                delPla.title = dp.title;
                _realm.Add(delPla, update: true);
            });
        }

        /// <summary>
        /// The same upsert for delivery methods, also copying needPlacement and needSignature.
        /// </summary>
        private void Store(Deliverymethod dm) {
            RealmDeliveryMethod? delMet = _realm.All<RealmDeliveryMethod>().FirstOrDefault(d => d.ident == dm.ident);
            
            _realm.Write(() =>
            {
                if (delMet == null)
                {
                    delMet = new RealmDeliveryMethod();
                }
                delMet.ident = dm.ident;
                delMet.title = dm.title;
                delMet.needPlacement = dm.needPlacement;
                delMet.needSignature = dm.needSignature;
                _realm.Add(delMet, update: true);
            });
        }

        #endregion
        #region Messaging
        /// <summary>
        /// Converts a stored message to the in-app model. Missing target flags become false, and
        /// the route and user id lists are copied. When a target is stored,
        /// Utils.SetMetaDataTargetVals sets the metadata target values; otherwise the message is
        /// marked AppType.All and MsgType.None.
        /// </summary>
        public static Message Convert(DataModels.RealmMessage rmsg)
        {
            Int32 props = rmsg.Properties == null ? 0 : (int)rmsg.Properties;

            var msg = new Message() {
                JsonMessage = new JsonMessage()
                {
                    messageIdent = rmsg.ID,
                    Version = rmsg.Version,
                    Evidence = rmsg.Evidence,
                    Text = rmsg.Text,
                    ModifiedDt = rmsg.ModifiedDt,
                    VisibilityStartDt = rmsg.VisibilityStartDt,
                    VisibilityEndDt = rmsg.VisibilityEndDt,
                    Target = new JsonTarget()
                    {
                        AllMobile = rmsg.Target?.AllMobile == true,
                        DriverApp = rmsg.Target?.DriverApp == true,
                        TerminalApp = rmsg.Target?.TerminalApp == true,
                        RouteOther = rmsg.Target?.RouteOther == true,
                        UserOther = rmsg.Target?.UserOther == true,
                        RouteIds = rmsg.Target?.RouteIds != null ? rmsg.Target.RouteIds.ToList() : null,
                        UserIdents = rmsg.Target?.UserIdents != null ? rmsg.Target.UserIdents.ToList() : null,
                    }
            },
                MetaData = new MsgMeta()
                {
                    Read = rmsg.Read,
                }
            };

            if (rmsg.Target != null)
            {
                Utils.SetMetaDataTargetVals(rmsg, ref msg);
            }
            else
            {
                msg.MetaData.AppType = AppType.All;
                msg.MetaData.Type = MsgType.None;
            }
            

            return msg;
        }

        /// <summary>
        /// Builds an unmanaged stored message, or null when the message has no JSON part. A target
        /// object is always created, with null flags when the JSON has no target, and the route and
        /// user ids are appended to its lists.
        /// </summary>
        public static DataModels.RealmMessage Convert(Message msg)
        {
            if (msg.JsonMessage == null) return null;
            var rmsg = new RealmMessage()
            {
                ID = msg.JsonMessage.messageIdent,
                Read = msg.MetaData?.Read,
                Version = msg.JsonMessage.Version,
                Evidence = msg.JsonMessage.Evidence,
                Text = msg.JsonMessage.Text,
                ModifiedDt = msg.JsonMessage.ModifiedDt,
                VisibilityStartDt = msg.JsonMessage.VisibilityStartDt,
                VisibilityEndDt = msg.JsonMessage.VisibilityEndDt,
                Target = new RealmMsgTarget()
                {
                    AllMobile = msg.JsonMessage.Target?.AllMobile,
                    DriverApp = msg.JsonMessage.Target?.DriverApp,
                    TerminalApp = msg.JsonMessage.Target?.TerminalApp,
                    RouteOther = msg.JsonMessage.Target?.RouteOther,
                    UserOther = msg.JsonMessage.Target?.UserOther,

                }
            };

            if (msg.JsonMessage?.Target?.RouteIds != null)
            {
                foreach (var s in msg.JsonMessage.Target.RouteIds)
                {
                    rmsg.Target?.RouteIds?.Add(s);
                }
            }
            if (msg.JsonMessage?.Target?.UserIdents != null)
            {
                foreach (var s in msg.JsonMessage.Target.UserIdents)
                {
                    rmsg.Target?.UserIdents?.Add(s);
                }
            }

            return rmsg;
        }

        /// <summary>
        /// Reads all stored messages into a list; the items are still managed objects tied to the
        /// manager's thread.
        /// </summary>
        public List<DataModels.RealmMessage> GetMessages()
        {
            var msgs = _realm.All<DataModels.RealmMessage>().ToList();
            return msgs;
        }

        public List<Message> LoadMessages()
        {
            var rmsgs = _realm.All<DataModels.RealmMessage>();
            List<Message> msgs = new List<Message>();
            foreach(var rmsg in rmsgs)
            {
                msgs.Add(Convert(rmsg));
            }
            return msgs;
        }

        /// <summary>
        /// Adds the message, or replaces the stored one with the same ID; the existence check sets
        /// the update flag.
        /// </summary>
        public void SaveMessage(Message msg)
        {
            var storedMsg = _realm.All<DataModels.RealmMessage>().FirstOrDefault(d => d.ID == msg.JsonMessage.messageIdent);
            bool upd = storedMsg != null;
            RealmMessage rmsg = Convert(msg);

            _realm.Write(() =>
            {
                _realm.Add(rmsg, update: upd);
            });
        }

        /// <summary>
        /// Returns false when either target is null; otherwise requires the five flags to be equal
        /// and both list comparisons above to hold.
        /// </summary>
        private bool TargetSame(RealmMsgTarget rmt, JsonTarget jt)
        {
            if (rmt == null || jt == null) return false;

            var sameStr = rmt.RouteIds.ToList().GetHashCode().Equals(jt.RouteIds.GetHashCode());
            var sameUsr = rmt.UserIdents.ToList().GetHashCode().Equals(jt.UserIdents.GetHashCode());

            return rmt.AllMobile == jt.AllMobile &&
            rmt.DriverApp == jt.DriverApp &&
            rmt.TerminalApp == jt.TerminalApp &&
            rmt.RouteOther == jt.RouteOther &&
            rmt.UserOther == jt.UserOther &&
            sameStr &&
            sameUsr;
        }


        /// <summary>
        /// Upserts each message. The stored Read status survives an update when neither text nor
        /// version changed; otherwise Read comes from the incoming metadata. Example: a stored
        /// version 2 marked read and an incoming version 2 with the same text marked unread stays
        /// read; an incoming version 3 takes the incoming value.
        /// </summary>
        public void SaveMessages(List<Message> msgs)
        {
            try
            {
            foreach (var msg in msgs)
            {
                var storedMsg = _realm.All<DataModels.RealmMessage>().FirstOrDefault(d => d.ID == msg.JsonMessage.messageIdent);
                    bool upd = storedMsg != null;

                // if update, with same text same version dont touch read status
                bool versionChanged = false;
                bool readStatus = false;
                bool textChanged = false;
                
                    if (storedMsg != null)
                    {
                    readStatus = Utils.NullBool(storedMsg.Read);
                    versionChanged = storedMsg.Version != msg.JsonMessage.Version;
                    textChanged = storedMsg.Text != msg.JsonMessage.Text;
                    }

                var rmsg = Convert(msg);


                if (!textChanged && !versionChanged && rmsg != null) rmsg.Read = readStatus;

                _realm.Write(() =>
                {
                    _realm.Add(rmsg, update: upd);
                });
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Upserts each message as given, so the incoming Read status replaces the stored one;
        /// AddMessages below does the same.
        /// </summary>
        public void UpdateMessages(List<Message> msgs)
        {
            foreach (var msg in msgs)
            {
                var rmsg = Convert(msg);

                _realm.Write(() =>
                {
                    _realm.Add(rmsg, update: true);
                });
            }
        }

        public void AddMessages(List<Message> msgs)
        {
            foreach (var msg in msgs)
            {
                var rmsg = Convert(msg);

                _realm.Write(() =>
                {
                    _realm.Add(rmsg, update: true);
                });
            }
        }

        /// <summary>
        /// Deletes only the message record and leaves its target object stored; messages without an
        /// ident are skipped.
        /// </summary>
        public void RemoveMessages(List<Message> msgs)
        {
            foreach (var msg in msgs)
            {
                if (msg.JsonMessage?.messageIdent != null)
                {
                    var rmsg = _realm.Find<DataModels.RealmMessage>(msg.JsonMessage?.messageIdent);
                    if (rmsg != null)
                    _realm.Write(() =>
                    {
                        _realm.Remove(rmsg);
                    });
                }
            }
        }

        /// <summary>
        /// Deletes the message and its target in one write; a missing record is logged as a
        /// warning.
        /// </summary>
        public void RemoveMessages(IEnumerable<JsonMessageHeaders> msgs)
        {
            foreach (var msg in msgs)
            {
                if (msg?.Ident != null)
                {
                    var rmsg = _realm.Find<DataModels.RealmMessage>(msg?.Ident);
                    if (rmsg != null)
                    {
                        _realm.Write(() =>
                        {
                            if (rmsg.Target != null)
                            {
                                _realm.Remove(rmsg.Target);
                            }
                            _realm.Remove(rmsg);
                        });
                    } else
                    {
                        Utils.Log(Level.WARN, "Does not exist, msg " + msg?.Ident);
                    }
                }
            }
        }

        /// <summary>
        /// Deletes the message and its target for each known ident; unknown idents are skipped.
        /// </summary>
        public void RemoveMessages(IEnumerable<JsonMessage> msgs)
        {
            foreach (var msg in msgs)
            {
                var rmsg = _realm.Find<DataModels.RealmMessage>(msg.messageIdent);
                if (rmsg != null)
                {
                    _realm.Write(() =>
                    {
                        _realm.Remove(rmsg.Target);
                        _realm.Remove(rmsg);
                    });
                }
            }
        }


        /// <summary>
        /// Deletes messages whose VisibilityEndDt is earlier than the local current time, each
        /// together with its target. Dates are parsed with DateTime.Parse in the current culture;
        /// one value that cannot be parsed stops the whole cleanup, and the error is logged.
        /// </summary>
        public void CleanupOldMessages()
        {
            try
            {
                // ToList moves the parsing into memory, because DateTime.Parse cannot run inside a
                // Realm query, and gives a fixed list to iterate while records are deleted.
                var rmsgs = _realm.All<DataModels.RealmMessage>().Where(rmsg => rmsg.VisibilityEndDt != null)
                                                                 .ToList().Select(rmsg => new {t = rmsg.VisibilityEndDt, rmsg})
                                                                 .Select(t=> new Tuple<DateTime, RealmMessage> (DateTime.Parse(t.t), t.rmsg))
                                                                 .Where(t => t.Item1 < DateTime.Now);
                foreach (var rtuple in rmsgs)
                {
                    var rmsg = rtuple.Item2;
                    _realm.Write(() =>
                    {
                        _realm.Remove(rmsg.Target);
                        _realm.Remove(rmsg);
                    });
                }
            } catch (Exception ex)
            {
                Utils.Log(ex, "Error cleaning old msgs");
            }
        }

        #endregion

        #region debug handlers to find if objects are orphaned


        /// <summary>
        /// Calls the generic All for a type known only at run time, through UtilsReflection.
        /// </summary>
        private IEnumerable<RealmObject> GetRealmAll(Type type)
        {
            return UtilsReflection.InvokeGenericMethod(typeof(Realm), _realm, type, "All", null) as IEnumerable<RealmObject>;
        }

        /// <summary>
        /// For each list property of parent, finds the stored objects of the element type that no
        /// parent's list contains, then recurses into every child type other than parent itself.
        /// </summary>
        private void RecursiveOrphanListing(Type parent)
        {
            List<(PropertyInfo, Type)> realmProps = new List<(PropertyInfo, Type)>();
            List<(PropertyInfo, Type)> realmListProps = new List<(PropertyInfo, Type)>();

            UtilsReflection.GetRealmProperties(parent, realmProps, realmListProps);


            var inParentObjs = GetRealmAll(parent);

            foreach (var item in realmListProps)
            {
                var allObjs = GetRealmAll(item.Item2);
                List<RealmObject> inParentObjList = GetRealmAllInParentLists(inParentObjs, item.Item2, item.Item1);
                var orphans = GetOrphans(item.Item2, inParentObjList, allObjs);
                PrintOrphans(orphans, item.Item2);
            }
            foreach (var item in realmListProps)
            {
                if (item.Item2 != parent) RecursiveOrphanListing(item.Item2);
            }
            foreach (var item in realmProps)
            {
                if (item.Item2 != parent) RecursiveOrphanListing(item.Item2);
            }

        }

        

        /// <summary>
        /// Returns the objects in allObjs whose primary key value matches no object in
        /// inParentObjs. Types without a primary key yield an empty list and a null property. Each
        /// object is compared against the whole parent list, so the cost grows with both counts.
        /// </summary>
        private (List<RealmObject>, PropertyInfo) GetOrphans(Type type, IEnumerable<RealmObject> inParentObjs, IEnumerable<RealmObject> allObjs)
        {
            List<RealmObject> orphans = new List<RealmObject>();

            // realm object prop info for getting primariesfromrealmobject
            PropertyInfo? realmObjPk = null;
            foreach (PropertyInfo p in type.GetProperties())
            {
                if (UtilsReflection.IsRealmPrimaryKey(p))
                {
                    realmObjPk = p;
                    break;
                }
            }
            if (realmObjPk == null) return (orphans, realmObjPk);

            foreach (var item in allObjs)
            {

                var inParent = inParentObjs.FirstOrDefault(obj =>
                {
                    return object.Equals(realmObjPk.GetValue(obj), realmObjPk.GetValue(item));
                });

                if (inParent == null)
                {
                    orphans.Add(item);
                    continue;
                }
            }
            return (orphans, realmObjPk);
        }



        private void PrintOrphans((List<RealmObject>, PropertyInfo) tpl, Type type)
        {
            foreach (RealmObject item in tpl.Item1)
            {
                var pk = tpl.Item2.GetValue(item);
            }
        }

        /// <summary>
        /// Flattens the list property pi of every parent object into one list, so an object linked
        /// from two parents appears twice.
        /// </summary>
        private List<RealmObject> GetRealmAllInParentLists(IEnumerable<RealmObject> parents, Type type, PropertyInfo pi)
        {
            var l = GetRealmAll(type);
            List<RealmObject> inParentObjs = new List<RealmObject>();

            foreach (var parentObj in parents)
            {
                var pr = pi.GetValue(parentObj);

                foreach (var rType in (pr as IEnumerable<RealmObject>))
                {
                    inParentObjs.Add(rType);
                }
            }
            return inParentObjs;
        }


        #endregion

        #region realm obj finder

        /// <summary>
        /// Looks up a visit pair by DBGuidId. Unlike CheckIfDataItemExists, it also falls back to
        /// the pickVisitId and dropVisitId pair when the key is set but not found.
        /// </summary>
        private bool CheckIfVisitPairExists(JsonVisitPair vp, out RealmVisitPair? rvp)
        {
            rvp = null;
            // realmvisitpair already exists?
            if (vp.DBGuidId != null)
            {
                rvp = _realm.Find<RealmVisitPair>(vp.DBGuidId);
            }
            if (rvp == null)
            {
                rvp = _realm.All<RealmVisitPair>().Where(r => r.pickVisitId == vp.pickVisitId && r.dropVisitId == vp.dropVisitId).FirstOrDefault();
                if (rvp == null) return false;
            }
            return true;
        }

        /// <summary>
        /// Generic lookup for visits, visit pairs and packages that reads the JSON object's
        /// DBGuidId by reflection. With a key, only Find is used, so an unknown key gives false.
        /// Without one, compare is a Func rather than an expression, so Where runs in memory over
        /// every stored object of the type and the first match wins.
        /// </summary>
        private bool CheckIfDataItemExists<JType, RealmT>(JType jObj, out RealmT? rObj, Func<RealmT, Boolean> compare) where RealmT : RealmObject
        {
            string jsonDbId = (string)jObj.GetType().GetProperty("DBGuidId").GetValue(jObj);

            if (jsonDbId != null)   rObj = _realm.Find<RealmT>(jsonDbId);
            else                    rObj = _realm.All<RealmT>().Where(compare).FirstOrDefault();

            if (rObj == null) return false;
            return true;
        }


        /// <summary>
        /// Package lookup limited to one visit pair: by DBGuidId, or by PackageIdentity within the
        /// planPkgs of the pair with the same pick and drop ids, on the route with the same
        /// RouteIdentity.
        /// </summary>
        private bool CheckIfRealmPlannedPkgItemExists(JsonPlannedPackage jPkg, JsonVisitPair jvp, JsonRoute jr, out RealmPlannedPackage? rPkg)
        {
            rPkg = null;
            string? jsonDbId = jPkg.DBGuidId;

            if (jsonDbId != null)
            {
                rPkg = _realm.Find<RealmPlannedPackage>(jsonDbId);
            }
            else
            {
                RealmRoute? r = _realm.All<RealmRoute>().FirstOrDefault(r => r.RouteIdentity == jr.RouteIdentity);
                if (r != null)
                {
                    var rvp = r.VisitPairs.FirstOrDefault(rvp => rvp.pickVisitId == jvp.pickVisitId && rvp.dropVisitId == jvp.dropVisitId);
                    if (rvp != null) {
                        var p = rvp.planPkgs.FirstOrDefault(pkg1 => pkg1.PackageIdentity == jPkg.PackageIdentity);
                        if (p != null)
                        {
                            rPkg = p as RealmPlannedPackage;
                        }
                    }

                }
            }

            if (rPkg == null) return false;
            return true;
        }

        /// <summary>
        /// Variant that matches on named properties. jsonIdField is read from the JSON object, and
        /// realmIdField (or the same name when null) from the stored type. When no DBGuidId is set,
        /// the values are compared in memory for every stored object.
        /// </summary>
        private bool CheckIfDataItemExists<JType, RealmT>(JType jObj, out RealmT? rObj, string jsonIdField, string? realmIdField = null) where RealmT : RealmObject
        {
            string jsonDbId = (string)jObj.GetType().GetProperty("DBGuidId").GetValue(jObj);

            if (jsonDbId != null)
            {
                rObj = _realm.Find<RealmT>(jsonDbId);
            }
            else
            {
                    var fld1 = jObj.GetType().GetProperty(jsonIdField);
                    var fld2 = typeof(RealmT).GetProperty(realmIdField != null ? realmIdField : jsonIdField);

                    rObj = _realm.All<RealmT>().Where(r => fld1.GetValue(jObj) == fld2.GetValue(r)).FirstOrDefault();
            }

            if (rObj == null)
                return false;

            return true;
        }

        /// <summary>
        /// Compares the value of fld1 on obj1 with the value of fld2 on obj2 using Equals.
        /// </summary>
        private Boolean CompareFieldToField(object obj1, object obj2, PropertyInfo fld1, PropertyInfo fld2)
        {
            return fld1.GetValue(obj1).Equals(fld2.GetValue(obj2));
        }

        /// <summary>
        /// Looks up a route by DBGuidId, or by RouteIdentity when there is none; a stale key does
        /// not fall back to the identity.
        /// </summary>
        private bool CheckIfRouteExists(JsonRoute jr, out RealmRoute? rr)
        {
            rr = null;
            if (jr.DBGuidId != null)
            {
                rr = _realm.Find<RealmRoute>(jr.DBGuidId);
            }
            else
            {
                rr = _realm.All<RealmRoute>().Where(r => r.RouteIdentity == jr.RouteIdentity).FirstOrDefault();
            }

            if (rr == null)
                return false;

            return true;
        }

        #endregion

        /// <summary>
        /// Fills PackageIdentity on stored packages that have none, using the value mapped to that
        /// package object in packIdents. For each JSON visit, the first stored visit in the
        /// database with the same PlaceId is used. A package missing from the map gets null. Errors
        /// are logged and swallowed.
        /// </summary>
        public void SetPackageIdentitiesToRoute(JsonRoute jsonRoute, Dictionary<RealmPlannedPackage, string> packIdents)
        {
            Log(Level.TRACE, "DataBaseManager - SetPackageIdentitiesToRoute()");
            
            try
            {
                var route = _realm.All<RealmRoute>().Where(rr => rr.RouteIdentity == jsonRoute.RouteIdentity).FirstOrDefault();
                if (jsonRoute.Visits != null)
                {
                    foreach (JsonVisit visit in jsonRoute.Visits)
                    {

                        RealmVisit realmVisit = _realm.All<RealmVisit>().Where(v => v.PlaceId == visit.PlaceId).FirstOrDefault();
                        foreach (var rpp in realmVisit.Packages)
                        {
                            if (rpp.PackageIdentity == null){
                                var str = packIdents.Where(kp => kp.Key.Equals(rpp)).Select(kp => kp.Value).FirstOrDefault();
                                _realm.Write(() => {
                                    rpp.PackageIdentity = str;
                                });
                            }

                        }
                    }
                    
                }
            }
            catch (Exception ex)
            {
                Log(Level.ERROR, "SetPackageIdentitiesToRoute() - Excetion: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Assigns identities from dummies to every package of every visit of the route with the
        /// same RouteIdentity, cycling through the list with one counter shared across visits.
        /// Example: dummies [a, b] and three packages give a, b, a. An empty dummies list makes the
        /// index lookup throw.
        /// </summary>
        public void SetDummyPackageIdentitiesToRoutes(JsonRoute jsonRoute, List<string> dummies)
        {
            int packageIndex = 0;

            var route = _realm.All<RealmRoute>().Where(rr => rr.RouteIdentity == jsonRoute.RouteIdentity).FirstOrDefault();
            
            if (jsonRoute.Visits != null)
            {
                var numVisits = route.Visits.Count();
                foreach (RealmVisit realmVisit in route.Visits)
                {
                    realmVisit.Packages.ToList().ForEach(rpp => 
                    {
                     
                        _realm.Write(() =>
                        {
                            if (packageIndex == dummies.Count()) packageIndex = 0;
                            rpp.PackageIdentity = dummies[packageIndex++];
                        });
                    });

                }
            }
        }

        /// <summary>
        /// The same cycling assignment for a route object already in hand.
        /// </summary>
        public void SetDummyPackageIdentitiesToRoutes(RealmRoute realmRoute, List<string> dummies)
        {
            int packageIndex = 0;


            foreach (RealmVisit realmVisit in realmRoute.Visits)
            {
                realmVisit.Packages.ToList().ForEach(rpp =>
                {

                    _realm.Write(() =>
                    {
                        if (packageIndex == dummies.Count()) packageIndex = 0;
                        rpp.PackageIdentity = dummies[packageIndex++];
                    });
                });

            }
        }

        #region DEBUGGING METHODS

        

        /// <summary>
        /// The All... methods below read every stored object of one type into a list; the items are
        /// managed and tied to the manager's thread.
        /// </summary>
        public List<RealmPlannedPackage> AllPkgs()
        {
            return _realm.All<RealmPlannedPackage>().ToList();
        }

        public List<RealmVisit> AllVisits()
        {
            return _realm.All<RealmVisit>().ToList();
        }

        public List<RealmCustomerAcknowledgement> AllCustomerAcknowledgements()
        {
            return _realm.All<RealmCustomerAcknowledgement>().ToList();
        }

        public List<RealmVisitPair> AllVisitsPairs()
        {
            return _realm.All<RealmVisitPair>().ToList();
        }

        public List<RealmRoute> AllRoutes()
        {
            return _realm.All<RealmRoute>().ToList();
        }

        /// <summary>
        /// The selector runs in memory after all routes are read, so it can use any C# logic; each
        /// selected route is converted to JSON.
        /// </summary>
        public List<JsonRoute> GetJsonRoutes(Func<RealmRoute, Boolean> selector)
        {
          return _realm.All<RealmRoute>().ToList().Where(rr => selector(rr)).Select(rr => mDataParser.CreateJsonRoute(rr)).ToList();
        }


        #endregion

        /// <summary>
        /// Writes the barcode as the PackageIdentity of a package that has an ID and re-adds the
        /// package with update, inside one write.
        /// </summary>
        public void SetBarCodeToPkg(RealmPlannedPackage rpp, string barcode)
        {

            _realm.Write(() =>
            {
                if (rpp.ID != null)
                {
                    rpp.PackageIdentity = barcode;
                    _realm.Add(rpp, update: true);
                }
                _realm.Refresh();
            });

        }

        public void Query(string typeName)
        {
            Type t = Type.GetType(typeName);
            var allMethod = typeof(Realm).GetMethod("All");

            var genericMethodInfo = allMethod.MakeGenericMethod(t);
        }
        /// <summary>
        /// Resolves className with Type.GetType, which finds types by full name in the calling
        /// assembly or the core library, and calls GetAllObjects&lt;T&gt; for it through
        /// reflection.
        /// </summary>
        private IQueryable<RealmObject> All(string className, Realm realm)
        {
            Type classType = Type.GetType(className);
            var method = GetType().GetMethod("GetAllObjects")?.MakeGenericMethod(classType);
            return (IQueryable<RealmObject>)method?.Invoke(this, new object[] { realm });
        }

        public IQueryable<RealmObject> GetAllObjects<T>( Realm realm ) where T : RealmObject
        {
            foreach (string objSchema in realm.Schema.Select(s => s.Name))
            {
            }

            try
            {
                return realm.All<T>();
            }
            catch (Exception)
            {
                throw;
            }
          }


        /// <summary>
        /// Runs during the schema upgrade. The old file is read through the dynamic API by class
        /// name, because the old schema need not match the current classes, while the new one is
        /// read with the typed API. The route counts are written to the Android log and to
        /// Utils.Log, then the old instance is disposed.
        /// </summary>
        private void Migrate(Migration m, ulong oldVersion)
        {
            Android.Util.Log.Info("Brarolix Info:", "Start migration");
            Activity activity = Utils.GetActiveActivity();

            var new_rrs = m.NewRealm.All<RealmRoute>();
            var old_rrs = m.OldRealm.DynamicApi.All("RealmRoute");

            Android.Util.Log.Info("Brarolix", "New route count: " + new_rrs.Count().ToString());
            Android.Util.Log.Info("Brarolix", "Old route count: " + old_rrs.Count().ToString());


            Utils.Log(Level.INFO, "Db migration");
            Utils.Log(Level.INFO, "Old version " + oldVersion);
            Utils.Log(Level.INFO, "New route count: " + new_rrs.Count().ToString());
            Utils.Log(Level.INFO, "Old route count: " + old_rrs.Count().ToString());

            m.OldRealm.Dispose();
        }

        #region Dependency stuff


        /// <summary>
        /// Deletes a route together with every object reachable from it. It is a lazily created
        /// singleton: it opens its own Realm instance from the manager's configuration on the
        /// thread of the first call, and builds its type map on the first removal.
        /// </summary>
        public class RouteRemoveManager
        {
            private static RouteRemoveManager Instance;
            private Realm _realm;

            private RouteRemoveManager()
            {
                // Calling GetDatabaseManager here creates the manager if needed, so the
                // configuration exists before this instance is opened.
                RealmConfiguration config = DatabaseManager.GetDatabaseManager().RealmConfiguration;
                _realm = Realm.GetInstance(config);
            }

            public static RouteRemoveManager GetRouteRemoveManager()
            {
                Instance = Instance != null ? Instance : new RouteRemoveManager();
                return Instance;
            }


            /// <summary>
            /// Holds the links found by reflection for one type: single-object properties and list
            /// properties, each paired with its element type.
            /// </summary>
            private class RealmDependencyNode
            {
                public Type Type { get; set; }
                public List<(PropertyInfo, Type)> DirectPropsAndTypes { get; set; }
                public List<(PropertyInfo, Type)> ListPropsAndTypes { get; set; }
            }
            private bool RouteDepMapBuild
            {
                get; set;
            }
            /// <summary>
            /// Keyed by (parent type, child type); the root RealmRoute entry has a null parent.
            /// RemoveRecursively looks nodes up with the same pairs, so it can only descend along
            /// paths recorded here.
            /// </summary>
            private Dictionary<(Type, Type), RealmDependencyNode> Nodes { get; set; }



            private void BuildDepMap(Type type)
            {
                Nodes = new Dictionary<(Type, Type), RealmDependencyNode>();
                BuildDepMapRec(null, type);
            }


            /// <summary>
            /// Walks the type graph depth first from type and registers the first node for each
            /// (parent, type) pair. Recursion skips only properties of the type's own kind, so a
            /// type reached through two parents is visited and recorded once per parent. Example:
            /// if a route's Visits list holds RealmVisit, the key (RealmRoute, RealmVisit) is added
            /// and RealmVisit's own links are explored.
            /// </summary>
            private void BuildDepMapRec(Type parent, Type type)
            {
                List<(PropertyInfo, Type)> realmProps = new List<(PropertyInfo, Type)>();
                List<(PropertyInfo, Type)> realmListProps = new List<(PropertyInfo, Type)>();

                UtilsReflection.GetRealmProperties(type, realmProps, realmListProps);
                
                var r = new RealmDependencyNode()
                {
                    Type = type,
                    DirectPropsAndTypes = realmProps,
                    ListPropsAndTypes = realmListProps,
                };


                if (!Nodes.ContainsKey((parent, type)))
                {
                    Nodes.Add((parent, type), r);
                }

                foreach (var item in  realmListProps)
                {
                    if (item.Item2 != type) BuildDepMapRec(type, item.Item2);
                }
                foreach (var item in realmProps)
                {
                    if (item.Item2 != type) BuildDepMapRec(type, item.Item2);
                }
            }

            /// <summary>
            /// Builds the map once, then deletes the route and its children inside one transaction.
            /// An exception that reaches this method rolls everything back and returns false. A
            /// null route returns false without opening a transaction.
            /// </summary>
            public bool RemoveRouteRecursively(RealmRoute route)
            {
                if (route == null) return false;

                if (!RouteDepMapBuild)
                {
                    BuildDepMap(typeof(RealmRoute));
                    RouteDepMapBuild = true;
                }

                using (Transaction transaction = _realm.BeginWrite())
                {
                    try
                    {
                        RemoveRecursively(null, route);
                        transaction.Commit();
                    }
                    catch (Exception ex)
                    {
                        Utils.Log(ex);
                        transaction.Rollback();
                        return false;
                    }
                }

                return true;
            }

            
            #region reflection functionality

            /// <summary>
            /// Reflection bridge to the generic Find. The class name is resolved with Type.GetType,
            /// so it must be the full name of a type reachable from this assembly.
            /// </summary>
            public RealmObject? Find(string className, string primaryKey)
            {
                MethodInfo? method = GetType().GetMethod("FindObjectByPrimaryKeyStr");
                Type type = Type.GetType(className);
                var res = method?.MakeGenericMethod(type);
                return (RealmObject?)res?.Invoke(this, new object[] { primaryKey });
            }

            public RealmObject? Find(string className, long primaryKey)
            {
                var method = GetType().GetMethod("FindObjectByPrimaryKeyLong")?.MakeGenericMethod(Type.GetType(className));
                return (RealmObject?)method?.Invoke(this, new object[] { primaryKey });
            }


            public T FindObjectByPrimaryKeyStr<T>(string primaryKeyValue) where T : RealmObject
            {
                return _realm.Find<T>(primaryKeyValue);
            }

            public T FindObjectByPrimaryKeyLong<T>(long primaryKeyValue) where T : RealmObject
            {
                return _realm.Find<T>(primaryKeyValue);
            }

            /// <summary>
            /// Types whose objects RemoveRecursively walks but does not delete; the list is empty,
            /// so every visited object is deleted.
            /// </summary>
            private List<Type> types2Not2Remove = new List<Type>() {   }; 
            #endregion

            /// <summary>
            /// Deletes one object after its children, depth first. The object comes either directly
            /// or from rKey and className; a type without a primary key is searched by its ID.
            /// Children behind single links go first, then list elements by key, and the object
            /// itself goes last. An error for one object is logged and the rest of its removal is
            /// skipped.
            /// </summary>
            public Boolean RemoveRecursively(RealmObject? parent, RealmObject? rlmObj, object? rKey = null, string? className = null, Type? rlmType = null)
            {
                
                RealmObject rootNode = null;

                // No object and no key means an empty link, which counts as done.
                if (rlmObj == null && rKey == null)
                {
                    return true;
                } else if (rlmObj != null)
                {
                    rootNode = rlmObj;
                }
                else if (rlmObj == null)
                {
                    try
                    {
                        if (rKey is string)
                        {
                            var primKey = rKey as string;
                            rootNode = Find(className, primKey);
                        }
                        else
                        {
                            // Any key that is not a string is treated as a long; a null rKey never
                            // gets here because of the first check.
                            var primKey = rKey as long?;
                            rootNode = Find(className, (long)primKey);
                        }
                    }
                    catch (RealmClassLacksPrimaryKeyException)
                    {

                        // Types without a primary key are found by scanning all objects of the
                        // class and comparing their ID property with rKey.
                        var rObjs = typeof(Realm).GetMethod("All", new Type[] { typeof(string) }).Invoke(_realm, new[] { className } );
                        rootNode = (rObjs as IEnumerable<RealmObject>).FirstOrDefault(i => i.GetType().GetProperty("ID").GetValue(i).Equals(rKey));
                        if (rootNode == null) return false;
                    }
                }


                if (rootNode == null) return false;

                var pd = (rootNode as RealmObject).GetType().Name;


                try
                {
                    var rType = rootNode.GetType();
                    // The node is chosen by the actual (parent type, object type) pair, so the
                    // walk follows exactly the paths BuildDepMap recorded. An unknown pair throws
                    // KeyNotFoundException, which the catch logs.
                    var ns = Nodes[(parent?.GetType(), rootNode?.GetType())];

                    foreach ((PropertyInfo, Type) directPropertyTypes in ns.DirectPropsAndTypes)
                    {
                        RealmObject subRealmObj = directPropertyTypes.Item1.GetValue(rootNode) as RealmObject;

                        RemoveRecursively(rootNode, subRealmObj);
                    }

                    foreach ((PropertyInfo, Type) listPropertyTypes in ns.ListPropsAndTypes)
                    {
                        object propVal = listPropertyTypes.Item1.GetValue(rootNode);
                        Type listElemType = listPropertyTypes.Item1.PropertyType.GetGenericArguments()[0];
                        var propValAsObj = propVal as IEnumerable<RealmObject>;

                        // The keys are read and copied with ToList before any deletion, because
                        // removing the children shrinks the live list being read.
                        var propValvalOrId = propValAsObj.Select(o => UtilsReflection.GetPrimaryKeyOrIdVal(o));

                        foreach (var val in propValvalOrId.ToList())
                        {
                            RemoveRecursively(rootNode, null, val, listElemType.FullName, listElemType);
                        }
                    }

                    if (!types2Not2Remove.Contains(rType))
                    {
                        var pk = UtilsReflection.GetPrimaryKeyOrIdVal(rootNode);
                        var ownNameProp = rootNode.GetType().GetProperties().FirstOrDefault(p => p.Name.EndsWith("Name")) != null;
                        // The object is removed after its children, because reading its links
                        // after removal would throw.
                        _realm.Remove(rootNode);
                    }

                }
                catch (Exception ex)
                {
                    Utils.Log(ex);
                }

                return true;
            }
        }

        #endregion

        #region Orphan hunt

        /// <summary>
        /// Debug helper that runs the orphan search over the shared instance.
        /// </summary>
        public void DebugOrphanUnsaveds()
        {

            DatabaseManager.OrphanManager om = new DatabaseManager.OrphanManager(_realm);
            om.FindRouteSubObjOrphans();

        }

        /// <summary>
        /// Debug scanner: for every concrete RealmObject subclass in this assembly, checks each
        /// stored object against the parents recorded in DependencyManager and passes those that no
        /// parent references to PrintOrphan.
        /// </summary>
        public class OrphanManager
        {
            private Realm realmInstance;
            public List<Type> Types { get; private set; }
            public OrphanManager(Realm realm)
            {
                realmInstance = realm;
                Types = GetRealmTypes();
            }

            private List<Type> GetRealmTypes()
            {
                List<Type> types = new List<Type>();
                

                foreach (Type myType in Assembly.GetExecutingAssembly().GetTypes()
                    .Where(myType => myType.IsClass && !myType.IsAbstract && myType.IsSubclassOf(typeof(RealmObject))))
                {
                    types.Add(myType);
                }
                return types;
            }

            /// <summary>
            /// Resolves className by full name and returns the live query for it through
            /// GetAllObjects&lt;T&gt;, or null when the name does not resolve.
            /// </summary>
            public IQueryable<RealmObject>? All(string className)
            {
                var type = Type.GetType(className);
                if (type != null)
                {
                    var method = GetType().GetMethod("GetAllObjects")?.MakeGenericMethod(type);
                    return (IQueryable<RealmObject>)method?.Invoke(this, new object[] {});
                } else
                {
                    return null;
                }
            }
            public IQueryable<RealmObject> GetAllObjects<T>() where T : RealmObject
            {
                return realmInstance.All<T>();
            }


            /// <summary>
            /// For each object, the candidate parent types come from the DependencyManager keys
            /// whose child is the object's type. Finding a parent that holds the object through a
            /// single link or a list marks it as referenced and ends the search.
            /// </summary>
            public void FindRouteSubObjOrphans()
            {
               var depMan = DatabaseManager.DependencyManager.Instance;

                foreach (Type type in Types)
                {
                    IQueryable<RealmObject>? allTypeObjects = All(type.FullName);

                    var tuple = depMan.Nodes.Keys.Where(k => k.Item2 == type).Select(k => k.Item1);
                    foreach (var item in allTypeObjects)
                    {
                        Boolean asParent = false;
                        foreach (Type? p in tuple)
                        {
                            // A null parent is the root entry of the map; reaching it ends the
                            // search for this object without checking further parents.
                            if (p == null) break;

                            var tpl = GetPropertyFor(p, type);
                            PropertyInfo pi = tpl.Item1;
                            Boolean isList = tpl.Item2;

                            var parentInstances = All(p.FullName);
                            foreach (var parent in parentInstances)
                            {
                                if (!isList)
                                {
                                    var realmSubObj = pi.GetValue(parent) as RealmObject;
                                    if (CheckRealmIds(realmSubObj, item)) asParent = true;
                                }
                                else
                                {
                                    foreach (var od in pi.GetValue(parent) as IEnumerable<RealmObject>)
                                    {
                                        if (CheckRealmIds(od, item)) {
                                            asParent = true;
                                            break;
                                        };
                                    }
                                }
                                if (asParent) break;
                            }
                            if (asParent) break;
                        }

                        // if orphan
                        if (!asParent)
                        {
                            PrintOrphan(type, item);
                        }
                        
                    }
                }
            }

            /// <summary>
            /// Compares two objects by their primary key or, if there is none, by their ID
            /// property; false when neither exists.
            /// </summary>
            private bool CheckRealmIds<T>(T obj, T obj2) where T : RealmObject
            {
                //take default primarykey, failing primarykey take ID field if exists
                PropertyInfo pi = UtilsReflection.GetPrimaryKeyProperty(obj);
                if (pi == null) pi = obj.GetType().GetProperty("ID");
                if (pi != null)
                {
                    object val0 = pi.GetValue(obj);
                    object val1 = pi.GetValue(obj2);
                    return val0.Equals(val1);
                }
                return false;

            }
            private void PrintOrphan(Type type, RealmObject obj)
            {

                var nameProp = obj.GetType().GetProperties().FirstOrDefault(p => p.Name.EndsWith("Name"));
                string name = "No_Name";
                if (nameProp != null) name = (string)nameProp.GetValue(obj);

                var pkIdent = UtilsReflection.GetPrimaryKey(obj);
                if (pkIdent != null)
                {
                    pkIdent.ToString();
                } else
                {
                    var pk = UtilsReflection.GetIDVal(obj);
                    if (pk != null) pk.ToString();
                }
            }

            /// <summary>
            /// Finds the property of parent that links to type, reading the first map node whose
            /// child type is parent. A single link returns false as the second value, a list
            /// returns true, and no link gives (null, false).
            /// </summary>
            public (PropertyInfo, Boolean) GetPropertyFor(Type parent, Type type)
            {
                var tpl = DatabaseManager.DependencyManager.Instance.Nodes.FirstOrDefault(n => n.Key.Item2 == parent);
                var direct = tpl.Value.DirectPropsAndTypes.FirstOrDefault(t => t.Item2 == type);  
                if (direct.Item1 != null) return (direct.Item1, false);
                var list = tpl.Value.ListPropsAndTypes.FirstOrDefault(t => t.Item2 == type);
                if (list.Item1 != null) return (list.Item1, true);

                return (null, false);
            }
        }


        #endregion

        /// <summary>
        /// Holds a public type map, built once from RealmRoute by the same rules as
        /// RouteRemoveManager's private one; created lazily through Instance or
        /// GetDependencyManager.
        /// </summary>
        public class DependencyManager
        {
            private static DependencyManager? instance;
            public static DependencyManager GetDependencyManager()
            {
                instance = instance != null ? instance : new DependencyManager();
                return instance;
            }

            private DependencyManager()
            {
                // Nodes is null on a new instance, so the map is built during construction.
                if (Nodes == null) BuildDepMap(typeof(RealmRoute));
            }

            public class RealmDependencyNode
            {
                public Type Type { get; set; }
                public List<(PropertyInfo, Type)> DirectPropsAndTypes { get; set; }
                public List<(PropertyInfo, Type)> ListPropsAndTypes { get; set; }
            }

            public static DependencyManager Instance
            {
                get
                {
                    return GetDependencyManager();
                }
            }

            public Dictionary<(Type, Type), RealmDependencyNode> Nodes
            {
                get; set;
            }
            /// <summary>
            /// Replaces any previous map and starts the walk at the root type with a null parent.
            /// </summary>
            private void BuildDepMap(Type type)
            {
                Nodes = new Dictionary<(Type, Type), RealmDependencyNode>();
                BuildDepMapRec(null, type);
            }


            /// <summary>
            /// The same depth-first walk as in RouteRemoveManager: one node per (parent, type)
            /// pair, skipping self-referencing properties.
            /// </summary>
            private void BuildDepMapRec(Type parent, Type type)
            {
                List<(PropertyInfo, Type)> realmProps = new List<(PropertyInfo, Type)>();
                List<(PropertyInfo, Type)> realmListProps = new List<(PropertyInfo, Type)>();




                UtilsReflection.GetRealmProperties(type, realmProps, realmListProps);


                var r = new RealmDependencyNode()
                {
                    Type = type,
                    DirectPropsAndTypes = realmProps,
                    ListPropsAndTypes = realmListProps,
                };


                if (!Nodes.ContainsKey((parent, type)))
                {
                    Nodes.Add((parent, type), r);
                }

                foreach (var item in realmListProps)
                {
                    if (item.Item2 != type) BuildDepMapRec(type, item.Item2);
                }
                foreach (var item in realmProps)
                {
                    if (item.Item2 != type) BuildDepMapRec(type, item.Item2);
                }
            }
        }


        /// <summary>
        /// The configuration the shared instance was opened with; RouteRemoveManager reads it
        /// through the manager to open its own instance.
        /// </summary>
        private Realms.RealmConfiguration realmConfiguration;
        public Realms.RealmConfiguration RealmConfiguration { get { return realmConfiguration; } set { realmConfiguration = value; } }
        /// <summary>
        /// The shared instance opened in the constructor and used by every member; null after
        /// Dispose.
        /// </summary>
        private Realm _realm;
        /// <summary>
        /// The wrapped manager that GetDatabaseManager returns; set on the first call and reused
        /// after that.
        /// </summary>
        private static IDatabaseManager? mInstance;

        /// <summary>
        /// Creates the manager on the first call, on the calling thread, which becomes the thread
        /// of the handler and of the Realm instance. The ProxyHandlerWrapper wrapper is stored and
        /// returned rather than the raw object.
        /// </summary>
        public static IDatabaseManager GetDatabaseManager()
        {
            mInstance = mInstance == null ? utils.ProxyHandlerWrapper<IDatabaseManager>.Wrap(new DatabaseManager(), null, true) : mInstance;
            return mInstance;
        }

    }


}
