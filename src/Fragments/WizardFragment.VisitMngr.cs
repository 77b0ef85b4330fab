/*
 * Tracks and changes one visit, PVisit, while the wizard runs, together with its unload packages
 * and the load visits linked to it. Visit-level exceptions are the entries whose PackageIdent is
 * null. They are kept on PVisit and mirrored onto the copy of the same visit that RouteScanNeed
 * returns by VisitId. Most setters and actions write PVisit back through SaveVisitState straight
 * away. Signature writes are posted to the database handler and run later. Counting, validation,
 * delivery settings, success marking and the overflow finish all read and change the same PVisit
 * reference, so replacing that reference affects every later call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Widget;
using AndroidX.Fragment.App;
using static CalvaTo.UnitsScanFragment;
using static CalvaTo.Fragments.WizardFragment;

namespace CalvaTo.Fragments
{
    public partial class WizardFragment
    {
        public partial class VisitMngr
        {
            public UnitsScanFragment.ScanMode MScanningMode { get; }

            /// <summary>
            /// Backing value for UnloadDeliveryType. It keeps the raw title that was assigned, even
            /// when no delivery type matched it.
            /// </summary>
            private string unloadDeliveryType = null;
            private string unloadDeliveryPlaceType = null;

            public Android.Content.Context Context { get; }

            public System.Collections.Generic.List<JsonPlannedPackage> PUnloadVisitPackages { get; set; }

            public JsonVisit PVisit { get; set; }

            /// <summary>
            /// Keys are load visits and values are their planned packages. Lookups match on VisitId
            /// instead of the key object, so a different JsonVisit instance with the same id still
            /// finds its packages.
            /// </summary>
            public Dictionary<JsonVisit /*Load*/, List<JsonPlannedPackage>> PLoadVisitsAndPackages { get; set; } = new();

            public IRouteUIPresentation PPresentation { get; }

            /// <summary>
            /// Returns five zeros unless the manager is in Load scanning mode. Otherwise it takes
            /// the load visits mapped to PVisit and flattens the packages of each one. It counts
            /// from them planned packages that have a cargo name and identity, the scanned ones
            /// among those, unplanned packages, and distinct identities with the LPKY prefix. The
            /// five values are returned in the order of the return statement.
            /// </summary>
            internal (int pkgsToLoad, int pkgsLoaded, int pkgsUnknown, int unknownPackageTypesCount, int masterPkgsCount) GetLoadScannsCount()
            {
                var loadMappings = (PPresentation.LoadToDropMapping.FirstOrDefault(pair => pair.Key.VisitId == PVisit.VisitId)).Value;

                if (MScanningMode != ScanMode.Load)
                {
                    return (0, 0, 0, 0, 0);
                }

                // Resolves a load visit's package list by VisitId, because the mapping and the
                // dictionary can hold different JsonVisit objects for the same visit.
                Func<JsonVisit, List<JsonPlannedPackage>> SelectPkgsByVisit = v => { return (PLoadVisitsAndPackages.FirstOrDefault(pair => pair.Key.VisitId == v.VisitId)).Value; };

                var unknownUnloadPkgs = loadMappings.SelectMany(v => SelectPkgsByVisit(v))
                    .Where(pp => (pp.PackageIdentity != null) && (pp.Unplanned) ).Count();

                var countOfLoadPkgs = loadMappings.SelectMany(v => SelectPkgsByVisit(v))
                    .Where(pp => (pp.CargoName != null) && (pp.PackageIdentity != null) && !pp.Unplanned ).Count();

                var countOfPlannUnloadedPkgs = loadMappings.SelectMany(v => SelectPkgsByVisit(v))
                    .Where(pp => (pp.CargoName != null) && (pp.PackageIdentity != null) && pp.Scanned && !pp.Unplanned ).Count();

                var countOfPackageTypes = loadMappings.SelectMany(v => SelectPkgsByVisit(v))
                    .Where(pp => pp.PackageIdentity != null && pp.PackageIdentity.StartsWith("LPKY") && !pp.Unplanned).Select(pp => pp.PackageIdentity).Distinct().Count();

                var countOfScannedUniquePackageTypes = loadMappings.SelectMany(v => SelectPkgsByVisit(v))
                    .Where(pp => pp.PackageIdentity != null && pp.PackageIdentity.StartsWith("LPKY") && !pp.Unplanned && pp.Scanned).Select(pp => pp.PackageIdentity).Distinct().Count();

                // Reads PVisit.Packages directly, not the mapped load visits, and counts scanned
                // unplanned packages whose identity has the LPKY prefix.
                var masterPkgsCount = PVisit.Packages.Where(p => p.Scanned == true && p.Unplanned == true && p.PackageIdentity.StartsWith("LPKY")).Count();

                return (countOfLoadPkgs, countOfPlannUnloadedPkgs, countOfScannedUniquePackageTypes, masterPkgsCount, unknownUnloadPkgs);

            }

            /// <summary>
            /// Counts only exceptions that carry a Code, and reads them from the RouteScanNeed copy
            /// of the visit, not from PVisit. It returns 0 when that copy is not found or has no
            /// list. PVisit.VisitId must have a value.
            /// </summary>
            internal int GetExceptionsCount()
            {
                if (CalvaTo.Managers.RouteScanNeed.Instance.GetVisit(out JsonVisit currentLoadVisit, PVisit.VisitId.Value))
                {
                    return currentLoadVisit.Exceptions?.Where(e => e.Code != null).Count() ?? 0;
                }
                else
                {
                    return 0;
                }
            }
            /// <summary>
            /// When RouteScanNeed has the visit, every exception on that copy is counted,
            /// package-level ones included. Otherwise it falls back to counting only the
            /// visit-level entries on PVisit.
            /// </summary>
            internal int GetVisitExceptionsCount()
            {
                if (CalvaTo.Managers.RouteScanNeed.Instance.GetVisit(out JsonVisit currentLoadVisit, PVisit.VisitId.Value))
                {
                    return currentLoadVisit.Exceptions?.Count() ?? 0;
                }
                else
                {
                    return PVisit.Exceptions?.Where(ex => ex.PackageIdent == null).Count() ?? 0;
                }
            }
            internal int GetUnknownCount()
            {
                return 0;
            }

            /// <summary>
            /// Removes one exception from PVisit only and saves. The RouteScanNeed copy is not
            /// touched here, unlike RemoveVisitException.
            /// </summary>
            internal void RemoveException(JsonException item)
            {
                PVisit.Exceptions?.Remove(item);
                DatabaseManager.GetDatabaseManager().SaveVisitState(PVisit);
            }

            public virtual void RemoveVisitException()
            {
                // Functions calling this method are never null checked...
                PVisit.Exceptions ??= new List<JsonException>();

                // The list is materialised first so entries can be removed from PVisit.Exceptions
                // while looping, and so the same objects can be removed again from the shared copy
                // below.
                var visitExceps = PVisit.Exceptions.Where(e => (e.PackageIdent == null)).ToList();

                if (visitExceps.Count() > 0)
                {
                    foreach (var e in visitExceps)
                    {
                        PVisit.Exceptions.Remove(e);
                    }
                }


                // Saves even when nothing was removed, so calling this on a visit with no
                // visit-level exception still writes the visit.
                DatabaseManager.GetDatabaseManager().SaveVisitState(PVisit);

                // List.Remove matches with the default equality comparer, so the shared copy loses
                // only entries equal to the ones taken from PVisit.
                if (CalvaTo.Managers.RouteScanNeed.Instance.GetVisit(out JsonVisit currentLoadVisit, PVisit.VisitId.Value) && visitExceps.Count() > 0)
                {
                    foreach (var e in visitExceps)
                    {
                        currentLoadVisit.Exceptions?.Remove(e);
                    }
                }
            }


            /// <summary>
            /// Replaces all visit-level exceptions with the single JException. This keeps at most
            /// one entry with a null PackageIdent, which GetVisitException and the other
            /// FirstOrDefault readers rely on. The change is saved and then applied to the
            /// RouteScanNeed copy in the same order.
            /// </summary>
            internal virtual void UpdateVisitException(JsonException JException)
            {
                PVisit.Exceptions ??= new List<JsonException>();

                var visitExceps = PVisit.Exceptions.Where(e => (e.PackageIdent == null)).ToList();

                if (visitExceps.Count() > 0)
                {
                    foreach (var e in visitExceps)
                    {
                        PVisit.Exceptions.Remove(e);
                    }
                }

                PVisit.Exceptions.Add(JException);
                DatabaseManager.GetDatabaseManager().SaveVisitState(PVisit);

                if (CalvaTo.Managers.RouteScanNeed.Instance.GetVisit(out JsonVisit loadVisit, PVisit.VisitId.Value))
                {
                    // The shared copy may have a null list, and Remove and Add below need one.
                    EnsureExceps(loadVisit);
                    if (visitExceps.Count() > 0)
                    {
                        foreach (var e in visitExceps)
                        {
                            loadVisit.Exceptions.Remove(e);
                        }
                    }
                    loadVisit.Exceptions.Add(JException);
                }

            }

            void EnsureExceps(JsonVisit jv)
            {
                jv.Exceptions ??= new List<JsonException>();
            }

            internal JsonException GetVisitException()
            {
                return PVisit.Exceptions?.FirstOrDefault(e => (e.PackageIdent == null));
            }

            /// <summary>
            /// Finds the catalogue entry from Utils.GetExceptions whose Code equals the visit-level
            /// exception's code, and returns its title, the stored exception and the entry. Any
            /// exception thrown on the way is logged and turns into three nulls. Callers such as
            /// VisitExceptionActions must therefore accept a null Title.
            /// </summary>
            internal (string Title, JsonException json, SubException sub) GetVisitExceptionDesc(ExceptionContext context = ExceptionContext.NONE)
            {
                try
                {
                    var visitExcep = PVisit.Exceptions?.FirstOrDefault(e => (e.PackageIdent == null));

                    var excepOptions = Utils.GetExceptions(context);

                    HandleStubExceps(excepOptions, context);

                    var subExcep = excepOptions.FirstOrDefault(e => e.Code == visitExcep.Code);

                    return (subExcep?.Title, visitExcep, subExcep);

                }
                catch (Exception ex)
                {
                    Utils.Log(ex);
                    return (null, null, null);
                }
            }

            /// <summary>
            /// Has an empty body, so the option list reaches the Code lookup unchanged.
            /// </summary>
            void HandleStubExceps(List<SubException> exceptions, ExceptionContext context)
            {

            }
            internal bool VisitHasVisitException()
            {
                return PVisit.Exceptions?.Any(e => (e.PackageIdent == null)) ?? false;
            }
            /// <summary>
            /// When a visit-level exception exists, it shows a short toast naming it and then
            /// removes it through RemoveVisitException, which also saves and updates the shared
            /// copy.
            /// </summary>
            internal void VisitExceptionActions()
            {
                var excep = PVisit.Exceptions?.FirstOrDefault(e => (e.PackageIdent == null));

                if (excep != null)
                {
                    var desc = GetVisitExceptionDesc();
                    Toast.MakeText(WizardFragment.Current.Activity, "Poistetaan käyntiin liittyvä poikkeama " +
                        $"{desc.Title}", ToastLength.Short).Show();
                    RemoveVisitException();
                }
            }
            /// <summary>
            /// Resets load scanning for this visit. Every package of every linked load visit gets
            /// AllAttachedPackages cleared and its Load scan removed from RouteScanNeed.
            /// Package-level exceptions are dropped from PVisit, and PVisit's own packages are
            /// unscanned the same way before one save. A failure part way is only logged, so the
            /// steps already done stay in memory and may not be saved.
            /// </summary>
            internal void PrepareLoadFailure()
            {
                var rsn = CalvaTo.Managers.RouteScanNeed.Instance;
                IDatabaseManager dbManager = DatabaseManager.GetDatabaseManager();
                // Package-level exceptions are collected before the loop so they can be removed
                // from PVisit.Exceptions while iterating.
                var loadExcep = PVisit.Exceptions.Where(e => e.PackageIdent != null).ToList();

                try
                {

                    foreach (var kvp in PLoadVisitsAndPackages)
                    {
                        foreach (var pkg in kvp.Value)
                        {
                            pkg.AllAttachedPackages = false;
                            rsn.RemoveScann(ScanMode.Load, pkg.PackageIdentity);
                        }
                    }

                    foreach (var exce in loadExcep)
                    {
                        PVisit.Exceptions.Remove(exce);
                    }

                    PVisit.Packages.ForEach((p) => { p.AllAttachedPackages = false; p.Scanned = false; rsn.RemoveScann(ScanMode.Load, p.PackageIdentity); });

                    dbManager.SaveVisitState(PVisit);
                }
                catch (Exception ex)
                {
                    Utils.Log(ex);
                }

            }
            /// <summary>
            /// Returns true with an empty message only when a visit-level exception exists and its
            /// code maps to a catalogue entry other than code "0000". The entry's free-text and
            /// photo requirements must also be met. A missing exception, an unknown code and "0000"
            /// all give the same missing message.
            /// </summary>
            internal (bool IsCorrect, string Desc) CheckVisitExceptionCorrect()
            {
                bool exception_is_correct = true;
                string result = string.Empty;

                var CurrentJsonException = PVisit.Exceptions?.FirstOrDefault(e => (e.PackageIdent == null));

                if (CurrentJsonException == null)
                {
                    result = "Poikkeama puuttuu.";
                    exception_is_correct = false;
                    return (exception_is_correct, result);
                }

                var corresponding_Exception = Utils.GetExceptions(ExceptionContext.NONE).FirstOrDefault(e =>
                            e.Code == CurrentJsonException.Code);

                // The photo check runs after the text check and overwrites its message. Example:
                // RequiresFreeText and RequiresPhoto both true, Info empty, Images null gives
                // false with the photo message.
                if (corresponding_Exception != null && corresponding_Exception?.Code != "0000")
                {
                    if (corresponding_Exception.RequiresFreeText && string.IsNullOrEmpty(CurrentJsonException.Info))
                    {
                        result = "Poikkeama vaatii kuvauksen";
                        exception_is_correct = false;
                    }

                    // With a photo required, Images must be non-null and non-empty. With no photo
                    // required, Images is not checked.
                    if (!corresponding_Exception.RequiresPhoto || CurrentJsonException.Images != null)
                    {
                        if (corresponding_Exception.RequiresPhoto && CurrentJsonException.Images?.Count == 0)
                        {
                            result = "Poikkeama vaatii kuvanoton";
                            exception_is_correct = false;
                        }
                    }
                    else
                    {
                        result = "Poikkeama vaatii kuvanoton";
                        exception_is_correct = false;
                    }
                }
                else
                {
                    result = "Poikkeama puuttuu.";
                    exception_is_correct = false;
                }

                return (exception_is_correct, result);
            }
            /// <summary>
            /// Collects the pick visits paired with this drop visit in the selected route. Ids with
            /// no matching visit are ignored, and only visits neither Visited nor Departed remain.
            /// If any remain, it shows a dialog listing their place names and returns false. Its
            /// button handler does nothing, so the dialog only informs.
            /// </summary>
            public virtual bool CheckAllLoadsAreDone(JsonVisit currentUnloadVisit)
            {
                var selectedRouteFrag = SelectedRouteFragment.Current;

                var unsuccsesfull_load_visits = selectedRouteFrag.SelectedRoute.VisitPairs.Where(vp => vp.dropVisitId == currentUnloadVisit.VisitId).Select(vp =>
                    vp.pickVisitId).ToList().Select(id => selectedRouteFrag.SelectedRoute.Visits.FirstOrDefault(v => v.VisitId == id)).Where(v => v != null
                        ).Where(lv => lv.Visited != true && lv.Departed == null
                        );
                if (unsuccsesfull_load_visits.Count() > 0)
                {
                    var places = string.Join(", ", unsuccsesfull_load_visits.Select(uv => uv.PlaceName).ToList());

                    utils.YesNoDialog yesNo = new utils.YesNoDialog("Virhe", $"Suorita lastauspaikka valmiiksi ennen purkutehtävää ({places})",
                        (SenderAlert, args) =>
                        {
                            return;
                        }, SelectedRouteFragment.Current.Activity);
                    yesNo.Show();

                    return false;
                }
                return true;
            }

            /// <summary>
            /// Gets all the packages.
            /// </summary>
            public List<JsonPlannedPackage> GetAllPkgs()
            {
                var pkgs = new List<JsonPlannedPackage>();
                pkgs.AddRange(this.PUnloadVisitPackages);
                var packages = this.PVisit.Packages?.Where(p => p.Unplanned == true).ToList();
                if (packages != null)
                {
                    foreach (var package in packages)
                    {
                        if (!pkgs.Contains(package))
                        {
                            pkgs.Add(package);
                        }
                    }
                }

                return pkgs;

            }

            /// <summary>
            /// Counts only planned unload packages with both a cargo name and an identity that are
            /// marked UnloadScanned. Unplanned extras from GetAllPkgs are not included.
            /// </summary>
            internal virtual int GetScannedCount()
            {
                return this.PUnloadVisitPackages.Count(pp => pp.CargoName != null && pp.PackageIdentity != null && !pp.Unplanned && pp.UnloadScanned);
            }

            public string UnloadDeliveryType
            {
                get
                {
                    return this.unloadDeliveryType;
                }
                // Matches the title against the configured delivery types. On a match it stores
                // the ident and saves. With no match the ident already on PVisit stays and nothing
                // is saved, but UnloadDeliveryTypeObj becomes null and the raw value is still
                // kept.
                set
                {
                    var result = CalvaTo.Managers.DeliveryTypeMngr.GetDeliveryTypeMngr().GetDeliveryTypes().FirstOrDefault(dt => dt.title == value);
                    if (result != null)
                    {
                        this.PVisit.DeliveryTypeIdent = result.ident;
                        SavePVisit();
                    }
                    UnloadDeliveryTypeObj = result;
                    this.unloadDeliveryType = value;
                }
            }

            public CalvaTo.Managers.ConfigMngr.Deliverymethod UnloadDeliveryTypeObj { get; private set; }

            public string UnloadDeliveryPlaceType
            {
                get
                {
                    return this.unloadDeliveryPlaceType;
                }
                // Unlike UnloadDeliveryType, an unmatched or null title clears
                // DeliveryPlaceTypeIdent, and the visit is saved in both cases.
                set
                {
                    var result = CalvaTo.Managers.DeliveryTypeMngr.Instance.GetDeliveryPlaceTypes().FirstOrDefault(dt => dt.title == value);
                    if (result != null)
                    {
                        this.PVisit.DeliveryPlaceTypeIdent = result.ident;
                    }
                    else
                    {
                        this.PVisit.DeliveryPlaceTypeIdent = null;
                    }
                    this.SavePVisit();
                    UnloadDeliveryPlaceTypeObj = result;
                    this.unloadDeliveryPlaceType = value;


                }
            }

            public CalvaTo.Managers.ConfigMngr.Deliveryplacement UnloadDeliveryPlaceTypeObj { get; private set; }

            public string UnloadDeliveryPlaceTypeInfo { get; internal set; }

            /// <summary>
            /// Stored on PVisit as a string and converted through Utils on each read and write. The
            /// setter does not save, so the value persists only with a later visit save.
            /// </summary>
            public DateTime? NextDelivDate
            {
                get => CalvaTo.Utils.ParseDefaultDateTime(this.PVisit.NextDelivDate);
                internal set => this.PVisit.NextDelivDate = Utils.DateTime2String(value);
            }

            internal void SetUnloadDeliveryType(string delivTypeStr)
            {
                UnloadDeliveryType = delivTypeStr;
            }

            /// <summary>
            /// A null argument clears the ident and then still passes through the setter, which
            /// looks up a null title and saves.
            /// </summary>
            internal void SetUnloadDeliveryPlaceType(string delivPlaceTypeStr)
            {
                if (delivPlaceTypeStr == null)
                {
                    this.PVisit.DeliveryPlaceTypeIdent = null;
                    this.UnloadDeliveryPlaceType = null;
                    return;
                }
                this.UnloadDeliveryPlaceType = delivPlaceTypeStr;
            }

            /// <summary>
            /// With both content type and Base64 present, a signed acknowledgement is appended to
            /// the existing list, which must already exist. Otherwise the whole list is replaced by
            /// one unsigned acknowledgement, and any earlier signatures are discarded.
            /// </summary>
            internal void AddSignature((string signatureName, string contentTypeString, string base64SignatureString, List<string> rotaionList) signatureArgs)
            {
                if (signatureArgs.contentTypeString != null && signatureArgs.base64SignatureString != null)
                {
                    this.PVisit.CustomerAcknowledgements.Add(new JsonCustomerAcknowledgement()
                    {
                        SignTime = Utils.GetDateNow(),
                        SignerName = signatureArgs.signatureName,
                        Signature = new JsonSignature()
                        {
                            ContentType = new JsonContentType { ContentType = signatureArgs.contentTypeString },
                            Base64 = signatureArgs.base64SignatureString
                        }
                    });
                }
                else
                {
                    this.PVisit.CustomerAcknowledgements = new List<JsonCustomerAcknowledgement>() { new JsonCustomerAcknowledgement()
                    {
                        SignTime = Utils.GetDateNow(),
                        SignerName = signatureArgs.signatureName,
                        Signature = null
                    } };
                }
                this.SaveCustomerAcks();
            }
            /// <summary>
            /// Unlike AddSignature, this always replaces the list with a single acknowledgement,
            /// signed or not, and saves through the handler with a copied list.
            /// </summary>
            internal void SetSignature((string signatureName, string contentTypeString, string base64SignatureString, List<string> rotaionList) signatureArgs)
            {
                if (signatureArgs.contentTypeString != null && signatureArgs.base64SignatureString != null)
                {
                    this.PVisit.CustomerAcknowledgements =
                        new List<JsonCustomerAcknowledgement>() { new JsonCustomerAcknowledgement()
                        {
                             SignTime = Utils.GetDateNow(),
                             SignerName = signatureArgs.signatureName,
                             Signature = new JsonSignature()
                             {
                                 ContentType = new JsonContentType { ContentType = signatureArgs.contentTypeString },
                                 Base64 = signatureArgs.base64SignatureString
                             }
                        } };
                }
                else
                {
                    this.PVisit.CustomerAcknowledgements = new List<JsonCustomerAcknowledgement>() { new JsonCustomerAcknowledgement()
                    {
                        SignTime = Utils.GetDateNow(),
                        SignerName = signatureArgs.signatureName,
                        Signature = null
                    } };
                }

                this.SaveCustomerAcks2();
            }

            /// <summary>
            /// The captured visit is the one held when posting, so a later reassignment of PVisit
            /// does not change what gets written.
            /// </summary>
            protected virtual void SaveCustomerAcks()
            {
                // The write is posted to the database handler, so it runs later and saves the
                // visit object held when it was posted.
                var dBase = DatabaseManager.GetDatabaseManager();
                var visit = this.PVisit;
                dBase.Handler.Post(() => { dBase.SetPlaceCustomerAcknowledgement(visit); });
            }

            protected virtual void SaveCustomerAcks2()
            {
                // Need a copy because of a bug / differing behaviour in diferent devices.
                var cAcks = this.PVisit.CustomerAcknowledgements.ToList();
                // The lambda reads this.PVisit when it runs, not when posted. If the
                // UnloadSuccesfull getter replaces PVisit in between, the newer object is written
                // with the acknowledgements copied earlier.
                var dBase = DatabaseManager.GetDatabaseManager();
                dBase.Handler.Post(() =>
                {
                    dBase.SetPlaceCustomerAcknowledgement(this.PVisit, cAcks);
                });
            }

            /// <summary>
            /// Unlike the direct SaveVisitState calls elsewhere here, a failed save is logged and
            /// not thrown, so the property setters that use it do not fail.
            /// </summary>
            public virtual void SavePVisit()
            {
                try
                {
                    DatabaseManager.GetDatabaseManager().SaveVisitState(PVisit);
                }
                catch (Exception E)
                {
                    Utils.Log(E);
                }
            }

            /// <summary>
            /// Reading this property has side effects. It reloads the visit from the database and
            /// replaces the PVisit reference, then puts back the in-memory package list copied
            /// before the reload. Unsaved scan state on packages therefore survives, while the
            /// other fields come from storage.
            /// </summary>
            public virtual bool? UnloadSuccesfull
            {
                get
                {
                    var dBase = DatabaseManager.GetDatabaseManager();
                    var packages = PVisit.Packages.ToList();
                    this.PVisit = dBase.GetLatestVisitData(this.PVisit);
                    this.PVisit.Packages = packages;
                    return this.PVisit.SuccessfullVisit;
                }
                set
                {
                    this.PVisit.SuccessfullVisit = value;
                    DatabaseManager.GetDatabaseManager().SaveVisitState(PVisit);
                }
            }
            public List<CalvaTo.DataModels.Package> PFreeScanningPackages { get; internal set; }

            public ActionEvent ActionEvent { get; internal set; }

            /// <summary>
            /// Does the same as the UnloadSuccesfull setter, for internal callers.
            /// </summary>
            internal virtual void MarkVisitSuccess(bool success)
            {
                this.PVisit.SuccessfullVisit = success;
                DatabaseManager.GetDatabaseManager().SaveVisitState(PVisit);
            }
            /// <summary>
            /// Restores the highlight for a success choice already saved on the visit, and does
            /// nothing when none is stored. Buttons are found by their caption text. The chosen
            /// button gets its own background and the other one is reset to the neutral drawable.
            /// </summary>
            internal void CheckUserSavedVisitSuccessSelection(DecisionPhase sphase
                , (string Caption, int BackgroundRessourceId) successfull, (string Caption, int BackgroundRessourceId) unsuccessfull)
            {
                if (!this.PVisit.SuccessfullVisit.HasValue)
                {
                    return;
                }
                var successButton = sphase.Buttons.FirstOrDefault(btn => btn.Text == successfull.Caption);
                var failureButton = sphase.Buttons.FirstOrDefault(btn => btn.Text == unsuccessfull.Caption);

                if (this.PVisit.SuccessfullVisit.Value)
                {
                    successButton.Background = WizardFragment.Current.Activity.GetDrawable(successfull.BackgroundRessourceId);
                    failureButton.Background = WizardFragment.Current.Activity.GetDrawable(Resource.Drawable.alert2_layout_padding);
                }
                else if (!this.PVisit.SuccessfullVisit.Value)
                {
                    failureButton.Background = WizardFragment.Current.Activity.GetDrawable(unsuccessfull.BackgroundRessourceId);
                    successButton.Background = WizardFragment.Current.Activity.GetDrawable(Resource.Drawable.alert2_layout_padding);

                }

            }
            /// <summary>
            /// Runs only when every linked load visit is finished. It merges all packages into
            /// PVisit, sets OverflowMarked and saves before leaving the wizard. The route fragment
            /// is looked up before PopBackStack so the reference is still held after popping. The
            /// visit is saved and removed from the route only when the place-visited request
            /// reports success.
            /// </summary>
            public void OverFlowActions()
            {
                if (CheckAllLoadsAreDone(PVisit))
                {

                    this.PVisit.Packages = GetAllPkgs();
                    var db = DatabaseManager.GetDatabaseManager();
                    this.PVisit.OverflowMarked = true;
                    db.SaveVisitState(PVisit);

                    var fm = SelectedRouteFragment.Current.FragmentManager;
                    Fragment selectedRouteFrag = fm.FindFragmentByTag("selectedRouteFragment");
                    fm.PopBackStack();

                    if (RoutesManager.GetRoutesManager().SendPlaceVisitedRequest(PVisit, SelectedRouteFragment.Current.SelectedRoute, RoutesActivity.CurrentRoutesAct))
                    {
                        ((SelectedRouteFragment)selectedRouteFrag).SaveAndRemoveSelectedVisit(PVisit);
                    }
                }
            }

            /// <summary>
            /// Replaces the adapter's phases, blocks the calling thread for 100 ms and then moves
            /// the pager to selectedInd with a smooth scroll.
            /// </summary>
            public void SetPhases(List<WizardFragment.Phase> phases, int selectedInd)
            {
                WizardFragment.Current.Adapter.SetPhases(phases);
                System.Threading.Thread.Sleep(100);
                WizardFragment.Current.Viewpager.SetCurrentItem(selectedInd, true);
            }
        }
    }
}
