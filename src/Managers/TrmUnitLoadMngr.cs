/*
 * Manages the terminal's unit-load workflow: it switches the main content area to the unit-load
 * creation fragments, loads and caches places, package types, constant routes and sittings from
 * the backend, turns backend unit loads into printable records, and prints them with a memory
 * check first. Every fetch goes through DoFetchStuff, which either reports errors itself or, in
 * centralized mode, collects them in WebExceptionsList for the caller. Bulk printing runs in
 * order: confirm with the user, FetchData, stop on the first collected error, fetch the prints,
 * then CheckLowMemory chooses one batch or two. The cached lists live on a single shared instance,
 * so ToPrints depends on the lists that FetchData has already loaded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Provider;
using Android.Widget;
using AndroidX.Fragment.App;
using CalvaTo.Fragments;
using CalvaTo.JsonModels;
using CalvaTo.NLog;
using CalvaTo.utils;
using Newtonsoft.Json;
using static CalvaTo.ErrorDialogClass;
using Activity = Android.App.Activity;

namespace CalvaTo.Managers
{
    public class TrmUnitLoadMngr
    {
        /// <summary>
        /// Lazily created by GetTrmUnitLoadMngr; the private constructor means Instance is the only
        /// way to reach the shared caches.
        /// </summary>
        private static TrmUnitLoadMngr instance;
        private TrmUnitLoadMngr() { }
        /// <summary>
        /// Resolved again on every access, so it always reflects the terminal manager's current
        /// singleton instance.
        /// </summary>
        protected ITerminalManager TerminalManager { get { return CalvaTo.TerminalManager.Instance(); } }
        /// <summary>
        /// Cached backend lists; each stays null until its fetch succeeds, and FetchData uses that
        /// null to decide what still needs loading.
        /// </summary>
        List<JsonPackageType> _packageTypes;
        List<JsonConstantRoute> _constantRoutes;
        List<JsonSitting> _sittings;
        /// <summary>
        /// These fragment instances are set outside this class; the *SpecificActions methods show
        /// whichever instance is currently assigned.
        /// </summary>
        internal static CreateUnitLoadsForSittingFragment CreateUnitLoadsForSittingFragment { get; set; }
        internal static CreateUnitLoadForTerminalFragment CreateUnitLoadForTerminalFragment { get; set; }
        internal static CreateUnitLoadForRouteFragment CreateUnitLoadForRouteFragment { get; set; }
        public static TrmUnitLoadMngr Instance
        {
            get
            {
                return GetTrmUnitLoadMngr();
            }
        }
        /// <summary>
        /// Can be null when no TerminalActivity is current; DoFetchStuff then falls back to
        /// RoutesActivity.Current.
        /// </summary>
        public TerminalActivity TermActivity
        {
            get
            {
                return TerminalActivity.Current;
            }
        }
        /// <summary>
        /// Printed record for a unit load bound to a delivery place; ToPrints copies the address
        /// fields from the matching place.
        /// </summary>
        public class UnitLoadDeliveryPlacePrint : UnitLoadPrint
        {
            public string DeliveryName { get; set; }
            public string StreetAddress { get; set; }
            public string PostalCode { get; set; }
            public string Branch { get; set; }
        }
        /// <summary>
        /// Printed record for a unit load bound to a terminal; it carries the whole place object.
        /// </summary>
        public class UnitLoadTerminalPrint : UnitLoadPrint
        {
            public JsonPlace Terminal { get; set; }
        }
        /// <summary>
        /// Printed record for a unit load bound to a constant route; DeliveryRouteTerminal stays
        /// null when no place matches the route's terminal id.
        /// </summary>
        public class UnitLoadRoutePrint : UnitLoadPrint
        {
            public string ConstantRouteName { get; set; }
            public JsonPlace DeliveryRouteTerminal { get; set; }
        }
        /// <summary>
        /// Base record shared by all print kinds; ToPrints gives every record in one batch the same
        /// PrintingDateTime.
        /// </summary>
        public class UnitLoadPrint
        {
            /// <summary>
            /// Formats with minute precision and a 24-hour clock, using the format field below.
            /// </summary>
            public string PrintingDateTimeStr { get { return PrintingDateTime.ToString(Format); } }
            readonly string Format = "yyyy-MM-dd HH:mm";
            public DateTime PrintingDateTime { get; set; }
            public string UnitLoadCode { get; set; }
            public string PkgTypeName { get; set; }
        }
        public static TrmUnitLoadMngr GetTrmUnitLoadMngr()
        {
            // Creates the instance on first use and returns the same one afterwards.
            instance = instance != null ? instance : new TrmUnitLoadMngr();
            return instance;
        }

        /// <summary>
        /// Titles the action bar and shows the activity's own platform-from-package fragment in the
        /// main content area.
        /// </summary>
        public void PostSpecificActions()
        {
            TermActivity.SupportActionBar.Title = TermActivity.GetString(Resource.String.TrmReceiveMobilePackage_createUnitLoadForPlatform);
            TermActivity.ShowFragmentOnTarget(Resource.Id.MainContentFragment, TermActivity.CreatePlatformFromPackageFragment, nameof(CreatePlatformFromPackageFragment));
        }
        /// <summary>
        /// The three methods below follow the same pattern: set a fixed action bar title, then show
        /// the matching static fragment, tagged with its name. CheckFragments later compares
        /// against those same tags.
        /// </summary>
        internal void SittingSpecificActions()
        {
            TermActivity.SupportActionBar.Title = "Kattaukset";
            TermActivity.ShowFragmentOnTarget(
                Resource.Id.MainContentFragment,
                CreateUnitLoadsForSittingFragment,
                nameof(CreateUnitLoadsForSittingFragment));
        }
        internal void TerminalSpecificActions()
        {
            TermActivity.SupportActionBar.Title = "Terminaalikohtainen kuljetusyksikkö";
            TermActivity.ShowFragmentOnTarget(
                Resource.Id.MainContentFragment,
                CreateUnitLoadForTerminalFragment,
                nameof(CreateUnitLoadForTerminalFragment));
        }
        internal void RouteSpecificActions()
        {
            TermActivity.SupportActionBar.Title = "Reittikohtainen kuljetusyksikkö";
            TermActivity.ShowFragmentOnTarget(
                Resource.Id.MainContentFragment,
                CreateUnitLoadForRouteFragment,
                nameof(CreateUnitLoadForRouteFragment));
        }

        /// <summary>
        /// Filled only by fetches that run with centralizedExcep set. Printings clears it before
        /// FetchData and reads it afterwards.
        /// </summary>
        List<Exception> WebExceptionsList = new List<Exception>();
        
        /// <summary>
        /// Asks before bulk printing. Yes starts the asynchronous Printings chain; No hands control
        /// back to the activity's platform handler. Exceptions thrown while building or showing the
        /// dialog are only logged.
        /// </summary>
        internal void PrintAllApplicableUnitLoads()
        {
            try
            {
                YesNoDialog yesNoDialog = new YesNoDialog(
                    "",
                    "Haluatko varmasti muodostaa kuljetusyksiköt kaikille terminaaleille ja reiteille?",
                    (s, e) =>
                    {
                        Printings();
                    },
                    (s, e) =>
                    {
                        TermActivity.CreatePlatformHandler(null);
                    },
                    TermActivity);
                yesNoDialog.Show();
            }
            catch (Exception ex)
            {
                Utils.Log(ex);
            }
        }
        /// <summary>
        /// After a places fetch, this and _placesList refer to the same list.
        /// </summary>
        public List<JsonPlace> SortedPlaces { get => _sortedPlaces; set => _sortedPlaces = value; }
        List<JsonPlace> _placesList;
        List<JsonPlace> _sortedPlaces;

        public List<JsonPackageType> PackageTypes { get => _packageTypes; set => _packageTypes = value; }
        public List<JsonConstantRoute> ConstantRoutes { get => _constantRoutes; set => _constantRoutes = value; }
        public List<JsonSitting> Sittings { get => _sittings; set => _sittings = value; }

        /// <summary>
        /// Returns null and shows a long toast when routes are not loaded yet, so callers must
        /// check for null before they use the result.
        /// </summary>
        public static List<JsonConstantRoute> GetConstantRoutes()
        {
            TrmUnitLoadMngr mngr = Instance;

            if (mngr.ConstantRoutes == null)
            {
                Toast.MakeText(TerminalActivity.Current, "Kuljetusyksikkötyyppien haku epäonnistui, yritä myöhemmin uudestaan", ToastLength.Long).Show();
                return null;
            }
            return mngr.ConstantRoutes;
        }
        /// <summary>
        /// Same contract as GetConstantRoutes, but for package types.
        /// </summary>
        public static List<JsonPackageType> GetPkgTypes()
        {
            TrmUnitLoadMngr mngr = Instance;

            if (mngr.PackageTypes == null)
            {
                Toast.MakeText(TerminalActivity.Current,"Kuljetusyksikkötyyppien haku epäonnistui, yritä myöhemmin uudestaan",ToastLength.Long).Show();
                return null;
            }
            return mngr.PackageTypes;
        }

        /// <summary>
        /// Loads only the lists that are still null, one after another and in a fixed order:
        /// places, package types, routes, sittings. Each fetch runs in centralized mode, so
        /// failures are collected in WebExceptionsList instead of opening dialogs, and a failed
        /// fetch does not stop the ones after it. ShowProgress is passed through to each fetch.
        /// </summary>
        public async Task FetchData(Action<bool> ShowProgress = null)
        {
            if (_sortedPlaces == null)
            {
                // Places take two parameterless callbacks, so the bool progress callback is split
                // into a show call and a hide call.
                await FetchPlacesAsync(() =>
                      {
                          ShowProgress?.Invoke(true);
                      },
                       () =>
                    {
                        ShowProgress?.Invoke(false);
                    },
                    true);
            }
            if (_packageTypes == null)
            {
                await FetchPackageTypesAsync(b =>
                  {
                      ShowProgress?.Invoke(b);
                  }, true);
            }
            if (_constantRoutes == null)
            {
                await FetchRoutesAsync(b =>
                  {
                      ShowProgress?.Invoke(b);
                  }, true);
            }
            if (_sittings == null)
            {
                await FetchSittingsAsync(b =>
                  {
                      ShowProgress?.Invoke(b);
                  }, true);
            }
        }
        /// <summary>
        /// Refetches sittings even when they are already cached; setResult replaces the list on
        /// success.
        /// </summary>
        public async Task ForceUpdateSittingData(Action<bool> ShowProgress = null)
        {
            await FetchSittingsAsync(b =>
            {
                ShowProgress?.Invoke(b);
            }, true);
        }
        public async Task FetchSittingsAsync(Action<bool> showProgress = null, bool centralizedExcep = false)
        {
            // Goes through the activity's terminalManager field rather than the TerminalManager
            // property, so this fetch needs a current TerminalActivity.
            Func<bool, Task<TerminalManagerResult>> fetchAction = communicatingWithBackendService =>
             {
                 communicatingWithBackendService = true;
                 var result = TermActivity.terminalManager.GetSittingsAsync();
                 communicatingWithBackendService = false;
                 return result;
             };

            Action<TerminalManagerResult> setResult = res =>
            {
                // The cast assumes a successful result carries a sittings response model.
                ResponseModelGetSittings resp = 
                    (ResponseModelGetSittings)res.BackendResponseDataModel;
                _sittings = resp.Sittings;
            };

            await DoFetchStuff(showProgress, fetchAction, setResult, () => _sittings == null, centralizedExcep);
        }
        /// <summary>
        /// Unlike the other fetchers, it takes separate show and hide actions, and it always
        /// requests places for the unit-load delivery terminal context.
        /// </summary>
        public async Task FetchPlacesAsync(Action ShowProgressBar, Action HideProgressBar, bool centralizedExcep)
        {
            Func<bool, Task<TerminalManagerResult>> fetchAction = async communicatingWithBackendService =>
              {
                  communicatingWithBackendService = true;
                  var result = await TerminalManager.GetPlacesAsync(BackendManager.PlacesContext.unitLoadDeliveryTerminal);
                  communicatingWithBackendService = false;
                  return result;
              };
            Action<TerminalManagerResult> setResult = res =>
            {
                var resp = (ResponseModelGetPlaces)res.BackendResponseDataModel;
                // A null response model leaves the cached places unchanged, so FetchData will try
                // again next time.
                if (resp != null)
                {
                    _placesList = resp.Places;
                    _sortedPlaces = _placesList;
                }
            };
            // Adapts the two actions into the Action<bool> that DoFetchStuff expects.
            await DoFetchStuff(
                b =>
                {
                    if (b)
                        ShowProgressBar();
                    else
                    {
                        HideProgressBar();
                    }
                },
                fetchAction,
                setResult,
                () => _sortedPlaces != null,
                centralizedExcep);
        }

        /// <summary>
        /// Both code creators get their code from the route stub data manager built over the shared
        /// database manager.
        /// </summary>
        internal string CreateUnitLoadCodeForRoute(string unitLoadType, string route)
        {
            var smgr = StubDataManager.GetRouteStubDataManager(DatabaseManager.GetDatabaseManager());
            return smgr.CreateStubUnitLoad();
        }
        internal string CreateUnitLoadCodeForTerminal(string unitLoadType, string terminal)
        {
            var smgr = StubDataManager.GetRouteStubDataManager(DatabaseManager.GetDatabaseManager());
            return smgr.CreateStubUnitLoad();
        }
        /// <summary>
        /// Same shape as the other fetchers; a null response model leaves _packageTypes as it was.
        /// </summary>
        public async Task FetchPackageTypesAsync(Action<bool> ShowProgress = null, bool centralizedExcep = false)
        {
            Func<bool, Task<TerminalManagerResult>> fetchAction = async communicatingWithBackendService =>
               {
                   communicatingWithBackendService = true;
                   var result = await TerminalManager.GetPackageTypesAsync();
                   communicatingWithBackendService = false;
                   return result;
               };
            Action<TerminalManagerResult> setResult = res =>
            {
                var resp = (ResponseModelGetPackageTypes)res.BackendResponseDataModel;
                if (resp != null)
                {
                    _packageTypes = resp.PackageTypes;
                }
            };
            await DoFetchStuff(ShowProgress, fetchAction, setResult, () => _packageTypes == null, centralizedExcep);
        }
        /// <summary>
        /// Like the sittings fetch, this goes through TermActivity.terminalManager.
        /// </summary>
        internal async Task FetchRoutesAsync(Action<bool> showProgress = null, bool centralizedExcep = false)
        {
            Func<bool, Task<TerminalManagerResult>> fetchAction = communicatingWithBackendService =>
            {
                communicatingWithBackendService = true;
                var result = TermActivity.terminalManager.GetConstantRoutesAsync();
                communicatingWithBackendService = false;
                return result;
            };

            Action<TerminalManagerResult> setResult = res =>
            {
                var resp = (ResponseModelConstantRoutes)res.BackendResponseDataModel;
                // Replaces the cached routes with the list from the response.
                _constantRoutes = resp.constantRoutes;
            };
            await DoFetchStuff(showProgress, fetchAction, setResult, () => _constantRoutes == null, centralizedExcep);
        }
        /// <summary>
        /// Shared fetch pipeline. It shows or hides progress on the UI thread, awaits fetchAction,
        /// turns a non-success result into an exception, stores the data through setResult, and
        /// then hides progress. Errors are routed by type: DictionaryExp, HttpRequestException,
        /// then any other exception. With centralizedExcep set, each error is only added to
        /// WebExceptionsList and progress is not hidden here; otherwise HandleFetchExceptions shows
        /// a dialog.
        /// </summary>
        private async Task DoFetchStuff(
            Action<bool> showProgress,
            Func<bool, Task<TerminalManagerResult>> fetchAction,
            Action<TerminalManagerResult> setResult,
            Func<bool> ListIsNull,
            bool centralizedExcep = false)
        {
            bool communicatingWithBackendService = false;
            try
            {
                // Android UI work must run on the UI thread, so an activity is needed even when
                // the terminal activity is absent.
                var act = TermActivity ?? (Activity)RoutesActivity.Current;
                act.RunOnUiThread(() =>
                {
                    // The predicate is checked on the UI thread before the fetch and decides
                    // whether the indicator starts hidden or shown.
                    if (ListIsNull())
                    {
                        showProgress?.Invoke(false);
                        return;
                    }
                    showProgress?.Invoke(true);
                });
                var result = await fetchAction(communicatingWithBackendService);
                // A non-success result is thrown to the handlers below, which report it and hide
                // the progress indicator. Because the result is dereferenced here first, the null
                // check below never protects this line.
                if (result.ResultType != TerminalManagerResult.ResultTypeEnum.Success)
                    throw new Exception(result.Message);
                if (result != null)
                    setResult(result);
                // Reached only after a successful store, so failures leave hiding to the catch
                // handlers.
                act.RunOnUiThread(() => showProgress?.Invoke(false));
            }
            catch (DictionaryExp dictExc)
            {
                if (centralizedExcep)
                {
                    WebExceptionsList.Add(dictExc);
                }
                else
                {
                    // A problem dictionary with a title gives the dialog the backend's own title
                    // and detail; without one, a generic message is used.
                    Dictionary<string, string> problem = dictExc.Problem;
                    if (problem.ContainsKey("title"))
                    {
                        string messageTitle = "";
                        string message = "";
                        // A missing detail leaves message null, and HandleFetchExceptions then
                        // shows the title alone.
                        problem.TryGetValue("title", out messageTitle);
                        problem.TryGetValue("detail", out message);
                        HandleFetchExceptions(false, communicatingWithBackendService, showProgress, messageTitle, message);
                    }
                    else
                    {
                        HandleFetchExceptions(false, communicatingWithBackendService, showProgress);
                    }
                }
            }
            catch (HttpRequestException httpException)
            {
                if (centralizedExcep)
                {
                   WebExceptionsList.Add(httpException);
                }
                else
                    HandleFetchExceptions(true, communicatingWithBackendService, showProgress);
            }
            catch (Exception ex)
            {
                if (centralizedExcep)
                {
                    WebExceptionsList.Add(ex);
                }
                else
                {
                    HandleFetchExceptions(false, communicatingWithBackendService, showProgress);
                }
            }
        }

        /// <summary>
        /// Runs on the current active activity's UI thread. It hides progress, then picks a message
        /// in a fixed order: a backend title first, then the connection error for HTTP failures,
        /// then the generic failure. For example, title "Not found" with detail "item" shows "Not
        /// found item". If the active activity is a TerminalActivity, it then returns to the main
        /// fragment.
        /// </summary>
        private void HandleFetchExceptions(bool isHttpRequestException, bool backendRelatedException, Action<bool> ShowProgress, string messageTitle = null, string message = null)
        {
            Activity act = Utils.GetActiveActivity();
            act.RunOnUiThread(() =>
            {
                ShowProgress?.Invoke(false);
                if (!string.IsNullOrWhiteSpace(messageTitle))
                {
                    string mt = string.IsNullOrWhiteSpace(message) ? (messageTitle ?? "") : messageTitle + " " + message;
                    ShowErrorDialog(act, mt);
                }
                else if (isHttpRequestException)
                {
                    ShowErrorDialog(act, Error.ErrorTerminal_BackendActionFailedDueToConnectionProblem);
                }
                else
                {
                    ShowErrorDialog(act, Error.ErrorTerminal_ActionFailed);
                }
                if (act is TerminalActivity)
                {
                    TermActivity.ReturnToMainFragment();
                }
            });
        }

        /// <summary>
        /// Fetch print for all the platform contents
        /// </summary>
        /// <returns></returns>
        public async Task<(List<UnitLoadPrint>, bool)> FetchUnitLoadPrintsAsync()
        {
            try
            {
                // An empty BarCodeInfo requests unit loads for all platform contents. A
                // non-success status gives an alert plus an empty list and false; an exception is
                // passed to HandleWebReqExp and also gives an empty list and false.
                var (_, jsonUnitloads, jsonPlaces, resp) = await BackendManager.NewUnitLoad(new BarCodeInfo());
                if(resp.IsSuccessStatusCode)
                    return (ToPrints(jsonUnitloads, jsonPlaces), true);
                else
                {
                    Utils.ShowAlert($"{resp.StatusCode} {resp.RequestMessage}", TermActivity);
                    return (new List<UnitLoadPrint>(), false);
                }
            }
            catch (Exception e)
            {
                Utils.HandleWebReqExp(e, true);
            }
            return (new List<UnitLoadPrint>(), false);
        }
        /// <summary>
        /// Fetch prints for a route or a terminal
        /// </summary>
        /// <param name="bci"></param>
        /// <returns></returns>
        public async Task<(List<UnitLoadPrint>, bool)> FetchUnitLoadPrintsAsync(BarCodeInfo bci)
        {
            try
            {
                // Same flow as the overload above, but the barcode info narrows the request to one
                // route or terminal.
                var (_, jsonUnitloads, jsonPlaces, resp) = await BackendManager.NewUnitLoad(bci);
                if (resp.IsSuccessStatusCode)
                    return (ToPrints(jsonUnitloads, jsonPlaces), true);
                else
                {
                    Utils.ShowAlert($"{resp.StatusCode} {resp.RequestMessage}", TermActivity);
                    return (new List<UnitLoadPrint>(), false);
                }
            }
            catch (Exception e)
            {
                Utils.HandleWebReqExp(e, true);
            }
            return (new List<UnitLoadPrint>(), false);
        }
        /// <summary>
        /// Builds one print per unit load. The first non-null id decides the kind, in this order:
        /// delivery place, then terminal place, then constant route. A unit load with none of the
        /// three produces no print. Package type names come from the cached _packageTypes and route
        /// names from _constantRoutes, so FetchData must have loaded both first. Ids that match
        /// nothing are collected and logged rather than printed.
        /// </summary>
        public List<UnitLoadPrint> ToPrints(
            List<BackendManager.JsonUnitload> jsonUnitloads,
            List<JsonPlace> jsonPlaces = null)
        {
            DateTime dt = DateTime.Now;
            List<UnitLoadPrint> prints = new List<UnitLoadPrint>();

            List<int?> missingTerminals = new List<int?>();
            List<int?> missingRoutes = new List<int?>();

            foreach (var ul in jsonUnitloads)
            {
                // A package type code with no match leaves PkgTypeName null and the print is still
                // made.
                JsonPackageType packageType = _packageTypes.FirstOrDefault(pt => pt.TypeCode == ul.packageType);
                if (ul.deliveryPlaceId != null)
                {
                    var place = jsonPlaces.FirstOrDefault(pl => pl.Id == ul.deliveryPlaceId);
                    if (place != null)
                    {
                        prints.Add(new UnitLoadDeliveryPlacePrint()
                        {
                            UnitLoadCode = ul.unitLoadIdent,
                            PrintingDateTime = dt,
                            DeliveryName = place.Name,
                            StreetAddress = place.StreetAddress,
                            Branch = place.Branch,
                            PostalCode = place.PostCode,
                            PkgTypeName = packageType?.Name
                        });
                    }
                    else
                    {
                        // Delivery places that are not found are collected in the terminal list as
                        // well, so the log shows both kinds under missing terminals.
                        missingTerminals.Add(ul.deliveryPlaceId);
                    }
                }
                else if (ul.terminalPlaceId != null)
                {
                    var place = jsonPlaces.FirstOrDefault(pl => pl.Id == ul.terminalPlaceId);
                    if (place != null)
                        prints.Add(new UnitLoadTerminalPrint()
                        {
                            UnitLoadCode = ul.unitLoadIdent,
                            PrintingDateTime = dt,
                            Terminal = place,
                            PkgTypeName = packageType?.Name
                        });
                    else
                        missingTerminals.Add(ul.terminalPlaceId);
                }
                else if (ul.constantRouteId != null)
                {
                    var reitti = _constantRoutes.FirstOrDefault(r => r.id == ul.constantRouteId);
                    // The route terminal is optional: a route print is still made when no place
                    // matches, with DeliveryRouteTerminal left null.
                    var reititaParas = jsonPlaces.FirstOrDefault(pl => pl.Id == ul.deliveryRouteTerminalId);

                    if (reitti != null) 
                        prints.Add(new UnitLoadRoutePrint()
                        {
                            UnitLoadCode = ul.unitLoadIdent,
                            PrintingDateTime = dt,
                            ConstantRouteName = reitti.name,
                            DeliveryRouteTerminal = reititaParas,
                            PkgTypeName = packageType?.Name
                        });
                    else
                        missingRoutes.Add(ul.constantRouteId);
                }
            }
            if (missingTerminals.Count > 0 || missingRoutes.Count > 0)
            {
                HandleMissings(missingTerminals, missingRoutes);
            }

            return prints;
        }
        /// <summary>
        /// Only writes an error log entry; nothing is shown to the user. For example, missing
        /// terminals 3 and 5 with no missing routes logs the header, then "Missing terminals: 3,5",
        /// then an empty line, because an interpolated null prints as nothing.
        /// </summary>
        private void HandleMissings(List<int?> missingTerminals, List<int?> missingRoutes)
        {
            string msg = "Unitload print all missing terminals or routes";
            string terminals = "Missing terminals: " + string.Join(',',missingTerminals);
            string routes = "Missing routes: " + string.Join(',', missingRoutes);

            string m1 = missingTerminals.Count > 0 ? terminals : null;
            string m2 = missingRoutes.Count > 0 ? routes : null;

            string message = $"{msg}\n{m1}\n{m2}";

            Utils.Log(Level.ERROR, message);
        }

        /// <summary>
        /// async void so the dialog's click handler can start it. State must be reset first,
        /// because FetchData's centralized fetches report their failures only through
        /// WebExceptionsList. Only the first collected error is shown, and any error at all stops
        /// the printing.
        /// </summary>
        private async void Printings()
        {
            WebExceptionsList.Clear();
            await FetchData();
            if (WebExceptionsList.Count != 0) { Utils.HandleWebReqExp(WebExceptionsList.FirstOrDefault(), true); return; }
            var (prints, succeeded) = await FetchUnitLoadPrintsAsync();
            if (succeeded)
            {
                // The print count is passed as the page count for the memory estimate.
                CheckLowMemory(prints.Count, () =>
                {
                    TerminalManager.PrintUnitLoads(TerminalActivity.Current, prints);
                },
                () =>
                {
                    // Integer division puts the smaller part first: 7 prints gives 3 now and 4
                    // later, and a single print gives 0 then 1.
                    int pageCount = prints.Count / 2;
                    List<UnitLoadPrint> firsthalf = prints.Take(pageCount).ToList();
                    List<UnitLoadPrint> secondhalf = prints.Skip(pageCount).ToList();
                    TerminalManager.PrintUnitLoads(TerminalActivity.Current, firsthalf);
                    // The second half is printed only if the user confirms in a dialog shown on
                    // the UI thread.
                    TerminalActivity.Current.RunOnUiThread(() =>
                    {
                        YesNoDialog dialog = new YesNoDialog(
                            "",
                            "Tulosta loput",
                            (a, ea) =>
                            {
                                TerminalManager.PrintUnitLoads(TerminalActivity.Current, secondhalf);
                            },
                            TerminalActivity.Current
                        );
                        dialog.Show();
                    });
                },
                () => { });
            }
        }

        /// <summary>
        /// Logs the estimate, then prints at once unless Android reports low memory or fewer than
        /// 250,000,000 bytes would remain. For example, 300,000,000 available minus 10,528,976
        /// needed leaves 289,471,024, so it prints directly. Otherwise the user chooses between a
        /// single batch, two batches, or cancelling. The cancel action passed in is not used by the
        /// dialog; its cancel button does nothing.
        /// </summary>
        internal void CheckLowMemory(int printcount, Action printAction, Action printInTwoPhases, Action cancel)
        {
            (long neededMem,long avail,bool low) = CheckNeededMemoryAvail(printcount);
            Utils.Log(Level.INFO,"Printing all unitloads, memory log:");
            Utils.Log(Level.INFO,$"Available memory {avail}");
            Utils.Log(Level.INFO,$"Memory needed {neededMem}");
            
            long memRemaining = (avail - neededMem);
            bool lowmem = low;

            if (lowmem || memRemaining < 250000000)
            {
                QuestionFragment lowMemQuestion = new QuestionFragment(
                        "",
                       "Laitteen vapaana oleva muisti ei ehkä riitä tulostukseen, voit yrittää tulostamista kerralla,yrittää tulostaa kahdessa erässä tai peruuttaa ja yrittää sulkea käyttämättömiä sovelluksia",
                       new Dictionary<string, Action>
                       {
                           {"Yritä tulostaa kerralla", () => printAction.Invoke() },
                           {"Tulosta kahdessa erässä", () => printInTwoPhases.Invoke() },
                           {"Peruuta", () => {} }
                       });
                lowMemQuestion.Show(TerminalActivity.Current.SupportFragmentManager, "lowMemQuestion");
            }
            else
            {
                printAction.Invoke();
            }
        }
        /// <summary>
        /// For 100 pages: 4,768,976 + 100 × 57,600 = 10,528,976 bytes needed. The available figure
        /// and the low-memory flag come straight from the memory info returned by
        /// Utils.GetMemoryInfo.
        /// </summary>
        internal static (long neededMem, long avail, bool low) CheckNeededMemoryAvail(int pageCount)
        {
            var aInfo = Utils.GetMemoryInfo();

            // Approximation, baseline is 4768976 bytes, each print page costs 57600 bytes

            var neededMem = 4768976 + pageCount * 57600;
            return (neededMem, aInfo.AvailMem, aInfo.LowMemory);
        }

        /// <summary>
        /// Compares the tag against the three fragment names used by this manager, checking the
        /// platform fragment first. On a match it calls Remove on a new fragment transaction and
        /// returns true; any other tag returns false.
        /// </summary>
        internal bool CheckFragments(string currentContentFragment)
        {
            if (currentContentFragment == nameof(CreatePlatformFromPackageFragment))
            {
                TermActivity.SupportFragmentManager.BeginTransaction().Remove(TermActivity.CreatePlatformFromPackageFragment);
                return true;
            }
            else if (currentContentFragment == nameof(CreateUnitLoadForTerminalFragment))
            {
                TermActivity.SupportFragmentManager.BeginTransaction().Remove(CreateUnitLoadForTerminalFragment);

                return true;
            }
            else if (currentContentFragment == nameof(CreateUnitLoadForRouteFragment))
            {
                TermActivity.SupportFragmentManager.BeginTransaction().Remove(CreateUnitLoadForRouteFragment);

                return true;
            }

            return false;
        }

        /// <summary>
        /// When parcels are attached, removal waits for a Yes in a dialog built on the UI thread;
        /// with none attached, removal is sent right away.
        /// </summary>
        internal void RemoveUnitLoad(string barcode, BackendManager.ResponseModelGetUnitLoad respModel)
        {
            if (respModel.attachedParcelCount != 0)
            {
                string question = "Kuljetusyksikköön on kiinnitetty kolleja. Haluatko varmasti poistaa kuljetusyksikön?";
                TermActivity.RunOnUiThread(() =>
                {
                    EventHandler<Android.Content.DialogClickEventArgs> YesAction = (senderAlert, args) =>
                    {
                        SendRemoveUnitload(barcode);
                    };
                    YesNoDialog YesNoquestDialog = new YesNoDialog("Kiinnitettyjä kolleja", question, YesAction, (senderAlert, args) => { }, TermActivity);
                    YesNoquestDialog.Show();
                });
            }
            else
            {
                SendRemoveUnitload(barcode);
            }
        }

        /// <summary>
        /// Runs the backend call on a thread-pool task and returns without waiting for it. All
        /// toasts and dialogs are marshalled back to the terminal activity's UI thread. A
        /// non-success response is both shown and logged; a DictionaryExp is shown through Utils
        /// and logged.
        /// </summary>
        void SendRemoveUnitload(string barcode)
        {
            Task.Run(async () =>
            {
                try
                {
                    var resp = await BackendManager.RemoveUnitLoad(barcode);
                    if (resp.Item2.IsSuccessStatusCode)
                    {
                        TermActivity.RunOnUiThread(() =>
                        {
                            Toast.MakeText(TermActivity, "Kuljetusyksikkö poistettu", ToastLength.Long).Show();
                        });
                    }
                    else
                    {
                        TermActivity.RunOnUiThread(() =>
                        {
                            string errMsg = $"Virhe palvelin palautti:{resp.Item1} {resp.Item2.ReasonPhrase}";
                            ErrorDialogClass.ShowErrorDialog(TermActivity, errMsg, null, (s, e) => { });
                            Utils.Log(Level.ERROR, errMsg);
                        });
                    }
                }
                catch (DictionaryExp dept)
                {
                    Utils.ShowDictionaryException(TermActivity, dept, false);
                    Utils.Log(dept);
                }
            }).ConfigureAwait(false);
        }
    }
}
