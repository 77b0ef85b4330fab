/*
 * Keeps three cached place lists, one per backend places context, plus a selected working
 * terminal, in one lazily created instance. Each GetPlaces variant fetches its context only when
 * its list is still null or a refetch is forced, then returns the cached property. A failed fetch
 * therefore leaves the previous list, or null, in place. FetchPlacesAsync stores the response in
 * the property that matches the context and turns any failure into an error dialog on the UI
 * thread instead of letting it propagate. SetWorkingTerminal picks from the parcelStatus list, and
 * OnLogin clears that selection.
 */
using Android.Content;
using CalvaTo.NLog;
using CalvaTo.Printing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CalvaTo.Managers
{
    class PlacesMngr
    {
        static PlacesMngr instance;
        public static PlacesMngr Instance { get { return GetPlacesMngr(); } }

        private PlacesMngr() { }

        /// <summary>
        /// Creates the instance on the first call and returns that same instance on every later
        /// call; the Instance property delegates here.
        /// </summary>
        public static PlacesMngr GetPlacesMngr()
        {
            instance = (instance == null) ? new PlacesMngr() : instance;
            return instance;
        }

        public async Task<List<JsonPlace>> GetPlaces(bool forceFetch = false)
        {
            // If the fetch fails, Places keeps its old value, so a failure on the first call
            // returns null to the caller.
            if (Places == null | forceFetch)
            {
                await FetchPlacesAsync(BackendManager.PlacesContext.parcelStatus);
            }
            return Places;
        }

        public async Task<List<JsonPlace>> GetPlacesParcelStatusForDriver(bool forceFetch = false)
        {
            if (ParcelStatusForDriverPlaces == null | forceFetch)
            {
                await FetchPlacesAsync(BackendManager.PlacesContext.parcelStatusForDriver);
            }
            return ParcelStatusForDriverPlaces;
        }

        public async Task<List<JsonPlace>> GetPlacesUnitloadDeliveryTerminal(bool forceFetch = false)
        {
            if (UnitloadDeliveryTerminalPlaces == null | forceFetch)
            {
                await FetchPlacesAsync(BackendManager.PlacesContext.unitLoadDeliveryTerminal);
            }
            return UnitloadDeliveryTerminalPlaces;
        }

        public JsonPlace WorkingTerminal { get; set; }
        public List<JsonPlace> Places { get; set; }
        public List<JsonPlace> UnitloadDeliveryTerminalPlaces { get; set; }
        public List<JsonPlace> ParcelStatusForDriverPlaces { get; set; }

        /// <summary>
        /// Never throws to its callers: every exception is caught and reported through
        /// HandleFetchPlacesExceptions, and a non-success result or a null response model changes
        /// no list.
        /// </summary>
        private async Task FetchPlacesAsync(BackendManager.PlacesContext placesContext = BackendManager.PlacesContext.parcelStatus)
        {
            try
            {
                TerminalManagerResult result = await TerminalManager.Instance().GetPlacesAsync(placesContext);
                if (result.ResultType == TerminalManagerResult.ResultTypeEnum.Success)
                {
                    // If the data model is some other type, this cast throws and the generic catch
                    // below shows the action-failed dialog.
                    ResponseModelGetPlaces responseModel = (ResponseModelGetPlaces)result.BackendResponseDataModel;

                    if (responseModel != null)
                    {
                        // Any context other than unitLoadDeliveryTerminal and
                        // parcelStatusForDriver is stored in Places, which matches the default
                        // parameter value.
                        if (placesContext == BackendManager.PlacesContext.unitLoadDeliveryTerminal)
                        {
                            UnitloadDeliveryTerminalPlaces = responseModel.Places;
                        }
                        else if (placesContext == BackendManager.PlacesContext.parcelStatusForDriver)
                        {
                            ParcelStatusForDriverPlaces = responseModel.Places;
                        }
                        else
                        {
                            Places = responseModel.Places;
                        }
                    }
                }
            }
            catch (DictionaryExp e)
            {
                var problem = e.Problem;
                // A problem that has a title shows the backend's own text. For example, title "Not
                // found" with detail "Unknown terminal" becomes "Not found Unknown terminal".
                if (problem.ContainsKey("title"))
                {
                    string messageTitle = string.Empty;
                    string message = string.Empty;
                    problem.TryGetValue("title", out messageTitle);
                    problem.TryGetValue("detail", out message);
                    HandleFetchPlacesExceptions(false, messageTitle, message);
                }
                else
                {
                    HandleFetchPlacesExceptions(false);
                }
            }
            catch (System.Net.Http.HttpRequestException)
            {
                // Connection failures get their own connection-problem message; every other
                // failure falls back to the generic action-failed text.
                HandleFetchPlacesExceptions(true);
            }
            catch (Exception)
            {
                HandleFetchPlacesExceptions(false);
            }
        }

        private void HandleFetchPlacesExceptions(bool isHttpRequestException, string? messageTitle = null, string? message = null)
        {
            var act = Utils.GetActiveActivity();
            // The dialog is posted to the current activity's UI thread because this handler runs
            // inside an async continuation that may not be on that thread.
            act.RunOnUiThread(() =>
            {
                if (string.IsNullOrWhiteSpace(messageTitle) == false)
                {
                    // When the detail is blank, only the title is shown; otherwise the title and
                    // detail are joined with a single space.
                    string messageComposed = string.IsNullOrWhiteSpace(message) ? messageTitle ?? "" : $"{messageTitle} {message}";
                    ErrorDialogClass.ShowErrorDialog(act, messageComposed);
                }
                else if (isHttpRequestException)
                {
                    ErrorDialogClass.ShowErrorDialog(act, Error.ErrorTerminal_BackendActionFailedDueToConnectionProblem, null, false);
                }
                else
                {
                    ErrorDialogClass.ShowErrorDialog(act, Error.ErrorTerminal_ActionFailed, null, false);
                }
            });
        }

        internal void SetWorkingTerminal(int selectedId)
        {
            if (this.Places != null)
            {
                // Only Places is searched. An id that is not in the list sets WorkingTerminal to
                // null, while a null Places leaves the current selection unchanged.
                this.WorkingTerminal = (from p in this.Places.Cast<JsonPlace>() where p.Id == selectedId select p).FirstOrDefault();
            }
        }

        internal void OnLogin()
        {
            // Only the selection is reset; the cached lists survive a new login and are reused
            // until a forced fetch replaces them.
            this.WorkingTerminal = null;
        }
    }
}
