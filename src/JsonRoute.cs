/*
 * Models one route as exchanged in JSON and links it to the stored copy of that route. Each
 * optional JSON member is backed by a private field plus one bit in a shared BitVector32. The
 * value setter and the matching Specified property both hand that bit to Specified, and the
 * Specified getter reads it back. After a route is loaded, UpdateDBGuids copies stored IDs from a
 * RealmRoute into the route, its visits, its visit pairs and their packages, and the two GetJson
 * lookups then prefer those IDs. CreateAnyMissingUnitLoadPkgs adds and saves placeholder packages
 * for unit-load identifiers that no package in any pair carries as its own identity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace CalvaTo
{
    [JsonObject(MemberSerialization.OptIn)]
    public class JsonRoute
    {
        /// <summary>
        /// Members marked JsonIgnore are local state only and never appear in the route's JSON.
        /// </summary>
        [JsonIgnore]
        public System.DateTime DateTimeForSorting;
        [JsonIgnore]
        public bool NeedToSendRouteStarted { get; set; }
        [JsonIgnore]
        public bool NeedToSendRouteEnd { get; set; }
        [JsonIgnore]
        public bool NeedToRouteForget { get; set; }
        /// <summary>
        /// Filled from RealmRoute.ID by UpdateDBGuids.
        /// </summary>
        [JsonIgnore]
        public string DBGuidId { get; set; }

        /// <summary>
        /// Each mask is the previous one shifted left by one bit, starting at 1: ident 1, name 2,
        /// planStartDT 4, started 8, finished 16, visits 32, visitPairs 64, cancel 128, packages
        /// 256. A new member needs its own next mask, since two members given one bit would share
        /// one Specified flag.
        /// </summary>
        readonly static int MaskRouteIdentity = System.Collections.Specialized.BitVector32.CreateMask();
        readonly static int MaskRouteName = System.Collections.Specialized.BitVector32.CreateMask(MaskRouteIdentity);
        readonly static int MaskPlannedStartDT = System.Collections.Specialized.BitVector32.CreateMask(MaskRouteName);
        readonly static int MaskStarted = System.Collections.Specialized.BitVector32.CreateMask(MaskPlannedStartDT);
        readonly static int MaskFinished = System.Collections.Specialized.BitVector32.CreateMask(MaskStarted);
        readonly static int MaskVisits = System.Collections.Specialized.BitVector32.CreateMask(MaskFinished);
        readonly static int MaskVisitPairs = System.Collections.Specialized.BitVector32.CreateMask(MaskVisits);
        readonly static int MaskCancel = System.Collections.Specialized.BitVector32.CreateMask(MaskVisitPairs);
        readonly static int MaskPlannedPackages = System.Collections.Specialized.BitVector32.CreateMask(MaskCancel);
        /// <summary>
        /// One bit per optional member, shared by all of them. BitVector32 is a struct, so it is
        /// passed by ref to Specified so that changes land on this field rather than on a copy.
        /// </summary>
        System.Collections.Specialized.BitVector32 specifiedMask;

        private string routeIdentity;

        [JsonProperty("ident")]
        public string RouteIdentity
        {
            get { return this.routeIdentity; }
            // Hands the new value to Specified.SetValue together with this member's bit; every
            // optional member below follows the same pattern.
            set { Specified.SetValue(ref this.specifiedMask, JsonRoute.MaskRouteIdentity, ref this.routeIdentity, value); }
        }

        /// <summary>
        /// Json.NET treats a bool property named after a member plus Specified as that member's
        /// flag: it skips writing "ident" while this is false and sets it when "ident" is read.
        /// </summary>
        public bool RouteIdentitySpecified
        {
            get { return this.specifiedMask[JsonRoute.MaskRouteIdentity]; }
            set { Specified.SetSpecified(ref this.specifiedMask, JsonRoute.MaskRouteIdentity, ref this.routeIdentity, value); }
        }
        private string routeName;

        [JsonProperty("name")]
        public string RouteName
        {
            get { return this.routeName; }
            set { Specified.SetValue(ref this.specifiedMask, JsonRoute.MaskRouteName, ref this.routeName, value); }
        }

        public bool RouteNameSpecified
        {
            get { return this.specifiedMask[JsonRoute.MaskRouteName]; }
            set { Specified.SetSpecified(ref this.specifiedMask, JsonRoute.MaskRouteName, ref this.routeName, value); }
        }
        /// <summary>
        /// The date-time stays the raw JSON string; nothing in this class parses it.
        /// </summary>
        private string plannedStartDT;

        [JsonProperty("planStartDT")]
        public string PlannedStartDT
        {
            get { return this.plannedStartDT; }
            set { Specified.SetValue(ref this.specifiedMask, JsonRoute.MaskPlannedStartDT, ref this.plannedStartDT, value); }
        }

        public bool PlannedStartDTSpecified
        {
            get { return this.specifiedMask[JsonRoute.MaskPlannedStartDT]; }
            set { Specified.SetSpecified(ref this.specifiedMask, JsonRoute.MaskPlannedStartDT, ref this.plannedStartDT, value); }
        }
        /// <summary>
        /// Started and Finished each hold a time string plus an optional position, with their own
        /// Specified bits inside JsonTimedEvent.
        /// </summary>
        private JsonTimedEvent started;

        [JsonProperty("started")]
        public JsonTimedEvent Started
        {
            get { return this.started; }
            set { Specified.SetValue(ref this.specifiedMask, JsonRoute.MaskStarted, ref this.started, value); }
        }

        public bool StartedSpecified
        {
            get { return this.specifiedMask[JsonRoute.MaskStarted]; }
            set { Specified.SetSpecified(ref this.specifiedMask, JsonRoute.MaskStarted, ref this.started, value); }
        }
        private JsonTimedEvent finished;

        [JsonProperty("finished")]
        public JsonTimedEvent Finished
        {
            get { return this.finished; }
            set { Specified.SetValue(ref this.specifiedMask, JsonRoute.MaskFinished, ref this.finished, value); }
        }

        public bool FinishedSpecified
        {
            get { return this.specifiedMask[JsonRoute.MaskFinished]; }
            set { Specified.SetSpecified(ref this.specifiedMask, JsonRoute.MaskFinished, ref this.finished, value); }
        }
        private System.Collections.Generic.List<JsonVisit> visits;

        [JsonProperty("visits")]
        public System.Collections.Generic.List<JsonVisit> Visits
        {
            get { return this.visits; }
            set { Specified.SetValue(ref this.specifiedMask, JsonRoute.MaskVisits, ref this.visits, value); }
        }

        /// <summary>
        /// Finds the JSON visit for a stored visit, first by the ID that UpdateDBGuids copied in
        /// and, when none matches, by VisitId. Returns null if both fail, and requires Visits to be
        /// set.
        /// </summary>
        public JsonVisit GetJsonVisitByRealmVisit(RealmVisit rv)
        {                
            JsonVisit jVisit = Visits.FirstOrDefault(v => v.DBGuidId == rv.ID);
            if(jVisit == null)
            {
                // This is for backwards compatibility. Only way to cmpare visits is by Visit IDs.
                jVisit = Visits.FirstOrDefault(v => v.VisitId == rv.VisitId);
            }

            return jVisit;
        }

        public bool VisitsSpecified
        {
            get { return this.specifiedMask[JsonRoute.MaskVisits]; }
            set { Specified.SetSpecified(ref this.specifiedMask, JsonRoute.MaskVisits, ref this.visits, value); }
        }
        private System.Collections.Generic.List<JsonVisitPair> visitpairs;

        [JsonProperty("visitPairs")]
        public System.Collections.Generic.List<JsonVisitPair> VisitPairs
        {
            get { return this.visitpairs; }
            set { Specified.SetValue(ref this.specifiedMask, JsonRoute.MaskVisitPairs, ref this.visitpairs, value); }
        }

        /// <summary>
        /// Uses the same two-step lookup for visit pairs: first by copied ID, then by the drop and
        /// pick visit IDs together, which is the key UpdateDBGuids uses to match pairs.
        /// </summary>
        public JsonVisitPair GetJsonVisitPairByRealmVisitPair(RealmVisitPair rvp)
        {   
            JsonVisitPair jVisitPair = VisitPairs.FirstOrDefault(vp => vp.DBGuidId == rvp.ID);
            if(jVisitPair  == null)
            {
                // This is for backwards compatibility. Only way to cmpare visits is by Visit IDs.
                jVisitPair = VisitPairs.FirstOrDefault(vp => vp.dropVisitId == rvp.dropVisitId && vp.pickVisitId == rvp.pickVisitId);
            }

            return jVisitPair;
        }

        public bool VisitPairsSpecified
        {
            get { return this.specifiedMask[JsonRoute.MaskVisitPairs]; }
            // This setter passes the visitpairs field, matching the visit pairs bit its getter
            // reads.
            set { Specified.SetSpecified(ref this.specifiedMask, JsonRoute.MaskVisitPairs, ref this.visitpairs, value); }
        }
        /// <summary>
        /// Nullable, so the JSON can carry true, false or null for cancel.
        /// </summary>
        private bool? cancel;

        [JsonProperty("cancel")]
        public bool? Cancel
        {
            get { return this.cancel; }
            set { Specified.SetValue(ref this.specifiedMask, JsonRoute.MaskCancel, ref this.cancel, value); }
        }

        public bool CancelSpecified
        {
            get { return this.specifiedMask[JsonRoute.MaskCancel]; }
            set { Specified.SetSpecified(ref this.specifiedMask, JsonRoute.MaskCancel, ref this.cancel, value); }
        }

        private System.Collections.Generic.List<JsonPlannedPackage> plannedPackages;

        [JsonProperty("planPkgs")]
        public System.Collections.Generic.List<JsonPlannedPackage> PlannedPackages
        {
            get { return this.plannedPackages; }
            set { Specified.SetValue(ref this.specifiedMask, JsonRoute.MaskPlannedPackages, ref this.plannedPackages, value); }
        }

        /// <summary>
        /// Reads and writes the same field and bit as PlannedPackages. The one list is therefore
        /// written under both "planPkgs" and "packages", and when reading, whichever of the two
        /// keys comes later in the input replaces the list.
        /// </summary>
        [JsonProperty("packages")]
        public System.Collections.Generic.List<JsonPlannedPackage> UnplannedPackages
        {
            get { return this.plannedPackages; }
            set { Specified.SetValue(ref this.specifiedMask, JsonRoute.MaskPlannedPackages, ref this.plannedPackages, value); }
        }

        public bool PlannedPackagesSpecified
        {
            get { return this.specifiedMask[JsonRoute.MaskPlannedPackages]; }
            set { Specified.SetSpecified(ref this.specifiedMask, JsonRoute.MaskPlannedPackages, ref this.plannedPackages, value); }
        }

        /// <summary>
        /// Walks visits in order and stops at the first package whose PackageIdentity equals the
        /// barcode exactly; visits with no package list are skipped. The tuple itself is never
        /// null: when nothing matches, both items are null, so callers check Item1. Visits must be
        /// non-null.
        /// </summary>
        public Tuple<JsonPlannedPackage, JsonVisit> FindPlannedPackageByBarcode(string barCode)
        {
            JsonPlannedPackage foundJsonPlannedPackage = null;
            JsonVisit relevantJsonVisit = null;

            // find packages in visits
            foreach (JsonVisit jVisit in Visits)
            {
                if(jVisit.Packages == null) continue;

                foundJsonPlannedPackage = jVisit.Packages.Where(pp => pp.PackageIdentity == barCode).FirstOrDefault();

                if (foundJsonPlannedPackage != null)
                {
                    relevantJsonVisit = jVisit;
                    break;
                }
            }
            return new Tuple<JsonPlannedPackage, JsonVisit>(foundJsonPlannedPackage, relevantJsonVisit);
        }

        // This is for the case where there are unitload packages in visit pair but they don't exist as such in others the others are in the packages part
        internal void CreateAnyMissingUnitLoadPkgs()
        {
            Action<List<string>> LogMissingOrphanPackages = lst =>
            {
                foreach (string s in lst)
                {
                }
            };

            // Lazy over every visit pair's planned packages; each list below enumerates it again,
            // and all of that happens before any package is added. Requires visitpairs and every
            // planPkgs to be non-null.
            IEnumerable<JsonPlannedPackage> rpkgs = visitpairs.SelectMany(vp => vp.planPkgs);

            // Distinct unit-load identifiers referenced by any package in any pair.
            List<string> dbgNoMissingCargoPackagesFromVisits = rpkgs.Where(p => p.UnitLoadIdent != null).Select(p => p.UnitLoadIdent).Distinct().ToList();
            List<string> dbgMissingCargoPackageIdsFromVisits = rpkgs.Where(p => p.PackageIdentity != null && p.PackageIdentity.StartsWith("LPKY")).Select(p => p.PackageIdentity).Distinct().ToList();
            List<string> dbgNoMissingCargoPackageIds = rpkgs.Where(p => p.PackageIdentity != null && p.CargoName == null).Select(p => p.PackageIdentity).Distinct().ToList();
            // Snapshot of every package identity across all pairs, taken before anything is added.
            // A unit-load identifier counts as missing when it is not among these.
            List<string> visitPairPkgIds = rpkgs.Select(p => p.PackageIdentity).ToList();
            // create any missing zero planned pkgs 
             IEnumerable<string> missingUnitLoadPkgs = dbgNoMissingCargoPackagesFromVisits.Where(ul => !visitPairPkgIds.Contains(ul));

            LogMissingOrphanPackages.Invoke(dbgMissingCargoPackageIdsFromVisits);
            LogMissingOrphanPackages.Invoke(dbgNoMissingCargoPackageIds);
            LogMissingOrphanPackages.Invoke(dbgNoMissingCargoPackagesFromVisits);
            LogMissingOrphanPackages.Invoke(visitPairPkgIds);
            LogMissingOrphanPackages.Invoke(missingUnitLoadPkgs.ToList());

            // Pairs each visit pair with the distinct unit-load identifiers its own packages
            // reference, keeping visit-pair order.
            List<Tuple<JsonVisitPair, List<string>>> TupleVisitPairAndMissingList = visitpairs.Select(vp => new Tuple<JsonVisitPair, List<string>>(vp, vp.planPkgs.Where(p => p.UnitLoadIdent != null).Select(p => p.UnitLoadIdent).Distinct().ToList()))
                                                                                                .ToList();

            // Fetched once and reused for every pair's save.
            IDatabaseManager dbMngr = DatabaseManager.GetDatabaseManager();


            // Example: pair A holds P1 and pair B holds P2, both with UnitLoadIdent U1, and no
            // package anywhere has identity U1. U1 is missing, and because visitPairPkgIds is a
            // snapshot it stays missing after A is handled. A and B therefore each gain a package
            // with PackageIdentity U1 and RemovedUnitLoad true. Each pair is saved right after its
            // list grows, even when nothing was added.
            TupleVisitPairAndMissingList.ForEach(t =>
            {
                List<JsonPlannedPackage> missingPkgs = t.Item2.Where(ul => missingUnitLoadPkgs.Contains(ul))
                                                            .Select(ul => new JsonPlannedPackage { PackageIdentity = ul, RemovedUnitLoad = true })
                                                            .ToList();

                t.Item1.planPkgs.AddRange(missingPkgs);

                dbMngr.SaveMissingUnitLoadPkgs(t.Item1, missingPkgs);
            });
        }

        /// <summary>
        /// Copies stored IDs from rr into DBGuidId across this route, its visits, its visit pairs
        /// and their packages. Visits match on VisitId and pairs on drop plus pick visit IDs;
        /// packages are matched only inside a matched pair. Anything without a match keeps its
        /// previous DBGuidId. Any exception is logged at FATAL and ends the method, so IDs already
        /// set stay and the rest are left as they were.
        /// </summary>
        internal void UpdateDBGuids(RealmRoute rr)
        {
            try
            {
                // update route ID
                this.DBGuidId = rr.ID;

                // Update visit IDs
                foreach (JsonVisit v in this.Visits)
                {                
                    // If several stored visits share a VisitId, the first one wins.
                    RealmVisit realmVisit = rr.Visits.FirstOrDefault(rv =>  rv.VisitId == v.VisitId);
                    if (realmVisit != null)
                    {
                        v.DBGuidId = realmVisit.ID;
                    }
                }

                // Update visit pair IDs
                foreach (JsonVisitPair vp in this.VisitPairs)
                {                
                    RealmVisitPair rVisitPair = rr.VisitPairs.FirstOrDefault(rvp => rvp.dropVisitId == vp.dropVisitId && rvp.pickVisitId == vp.pickVisitId);
                    if (rVisitPair != null)
                    {
                        vp.DBGuidId = rVisitPair.ID;
                    }

                    // unitload planned packages
                    Dictionary<string, List<JsonPlannedPackage>> jCargoNamesAndPackages = vp.planPkgs.Where(p => p.CargoName != null)
                                                                                                      .Select(p => p.CargoName)
                                                                                                      .Distinct()
                                                                                                      .ToDictionary(cn => cn, cn => vp.planPkgs.Where(p => p.CargoName == cn).ToList());

                    // A pair with no matching stored pair has no stored packages to match, so it
                    // is skipped.
                    if (rVisitPair == null) continue;
                    // Both sides are grouped by CargoName, and the keys come from Distinct, so
                    // ToDictionary cannot meet a duplicate key. Packages with a null CargoName are
                    // left out here and handled after this loop.
                    Dictionary<string, List<RealmPlannedPackage>> rCargoNamesAndPackages = rVisitPair.planPkgs.Where(p => p.CargoName != null)
                                                                                                    .Select(p => p.CargoName)
                                                                                                    .Distinct()
                                                                                                    .ToDictionary(cn => cn, cn => rVisitPair.planPkgs.Where(p => p.CargoName != null && p.CargoName == cn).ToList());

                    // Within each cargo name, packages that have an identity match by identity,
                    // and packages without one match by position.
                    foreach (KeyValuePair<string, List<JsonPlannedPackage>> keyValue in jCargoNamesAndPackages)
                    {
                        // A JSON cargo name with no stored packages under it is logged at ERROR,
                        // and none of its packages get IDs.
                        if (rCargoNamesAndPackages.ContainsKey(keyValue.Key))
                        {
                            List<RealmPlannedPackage> packages = rCargoNamesAndPackages[keyValue.Key];
                            
                            IEnumerable<JsonPlannedPackage> idPackages = keyValue.Value.Where(p => p.PackageIdentity != null);
                            IEnumerable<JsonPlannedPackage> noIdPackages = keyValue.Value.Where(p => p.PackageIdentity == null);

                            foreach (JsonPlannedPackage p in idPackages)
                            {
                                RealmPlannedPackage rPackage = packages.FirstOrDefault(pack => pack.PackageIdentity == p.PackageIdentity);
                                if (rPackage != null)
                                {
                                    p.DBGuidId = rPackage.ID;
                                }
                                else
                                {
                                    // No stored package in this cargo group has this identity, so
                                    // a warning is written and DBGuidId is left untouched.
                                    this.Log("Orphan package identity found: " + p.PackageIdentity);
                                }
                            }

                            IEnumerable<RealmPlannedPackage> ul_noIdPackages = packages.Where(p => p.PackageIdentity == null);

                            int ul_noidCount = ul_noIdPackages.Count();
                            int jsonNoIdPkgCount = noIdPackages.Count();

                            // Unequal counts only produce a warning; pairing still goes ahead over
                            // the shorter count.
                            if (ul_noidCount != jsonNoIdPkgCount)
                            {
                                this.Log("Packages without identity mismatch");
                            }

                         
                            // Example: JSON has three identity-less packages for a cargo name and
                            // storage has two, so min is 2. The first two JSON packages take the
                            // IDs of the first two stored ones in list order, and the third keeps
                            // its DBGuidId.
                            int min = (ul_noidCount < jsonNoIdPkgCount ? ul_noidCount : jsonNoIdPkgCount);
                            for (int i = 0; i < min; i++)
                            {
                                noIdPackages.ElementAt(i).DBGuidId = ul_noIdPackages.ElementAt(i).ID;
                            }
                        }
                        else
                        {
                            Utils.Log(CalvaTo.NLog.Level.ERROR, "JsonRoute.UpdateDBGuids() : '" + keyValue.Key + "' key not found from rCargoNamesAndPackages dictionary.");
                        }
                    }

                    // Null cargoname(no unitload) packages
                    List<RealmPlannedPackage> rpnils = rVisitPair.planPkgs.Where(p => p.CargoName == null).ToList();
                    // Packages with no CargoName are matched the same way, but across the whole
                    // pair rather than per cargo name.
                    List<JsonPlannedPackage> jpnils = vp.planPkgs.Where(p => p.CargoName == null).ToList();

                    IEnumerable<RealmPlannedPackage> r_noIdPackages = rpnils.Where(p => p.PackageIdentity == null);
                    IEnumerable<RealmPlannedPackage> r_hasIdPackages = rpnils.Where(p => p.PackageIdentity != null);
                    IEnumerable<JsonPlannedPackage> j_noIdPackages = jpnils.Where(p => p.PackageIdentity == null);
                    IEnumerable<JsonPlannedPackage> j_idPackages = jpnils.Where(p => p.PackageIdentity != null);

                    foreach (JsonPlannedPackage p in j_idPackages)
                    {
                        // Only stored packages that also have a null CargoName and an identity are
                        // searched.
                        RealmPlannedPackage rPackage = r_hasIdPackages.FirstOrDefault(pack => pack.PackageIdentity == p.PackageIdentity);
                        if (rPackage != null)
                        {
                            p.DBGuidId = rPackage.ID;
                        }
                        else
                        {
                            this.Log("Orphan package identity found: " + p.PackageIdentity);
                        }
                    }

                    if (r_noIdPackages.Count() != j_noIdPackages.Count())
                    {
                        this.Log("Null cargoname packages without identity mismatch");
                    }

                    // Same shorter-count positional pairing as the per-cargo case, here over
                    // identity-less packages with a null CargoName.
                    int min2 = (j_noIdPackages.Count() < r_noIdPackages.Count() ? j_noIdPackages.Count() : r_noIdPackages.Count());
                    for (int i = 0; i < min2; i++)
                    {
                        j_noIdPackages.ElementAt(i).DBGuidId = r_noIdPackages.ElementAt(i).ID;
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message and stack trace are logged; the exception does not reach the
                // caller.
                Utils.Log(CalvaTo.NLog.Level.FATAL, ex.Message + " " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Writes one WARN entry through a logger that is created and disposed for this single
        /// call.
        /// </summary>
        private void Log(string message)
        {
            using (NLog.AppCompatLogger logger = new NLog.AppCompatLogger())
            {
                logger.Log(NLog.Level.WARN, message);
            }
        }

        /// <summary>
        /// Public parameterless constructor that Json.NET can use to create the route before
        /// setting its members.
        /// </summary>
        public JsonRoute() { }
    }
}
