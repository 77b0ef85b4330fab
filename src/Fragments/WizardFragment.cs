/*
 * Builds the ordered lists of wizard phases for route pickups, route deliveries and free-scan
 * flows, and hosts the fragment that pages through them. Each static builder creates one visit
 * manager that all of its phases share, wires decision options whose callbacks swap the active
 * list on the static Current wizard, stores the lists in static fields and returns the one that
 * fits the visit's saved state. A wizard instance takes a list, wraps it in a PhaseAdapter and
 * registers itself and the list in caches keyed by its title. After recreation, OnCreate uses that
 * title to find the cached list again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.ViewPager.Widget;
using CalvaTo.Managers;
using static CalvaTo.Fragments.WizardFragment;

namespace CalvaTo.Fragments
{

    public partial class WizardFragment : NLog.FragmentLogger, ViewPager.IOnPageChangeListener
    {
        public bool Closing { get; private set; } = false;
        public JsonVisit WizardVisit;


        /// <summary>
        /// The delivery list that is active right now. The overflow dialog's cancel choice and the
        /// success/failure options read it, so it must track every swap of the delivery list.
        /// </summary>
        public static List<Phase> CurrentDropList { get; private set; }
        /// <summary>
        /// Set by the free-exception and free-delivery builders to the list they return; the
        /// free-pickup builder leaves it unchanged.
        /// </summary>
        public static List<Phase> CurrentPhaseList { get; private set; }
        /// <summary>
        /// Static, so the most recently constructed wizard decides the mode for every instance.
        /// </summary>
        public static WizardMode Mode { get; set; }

        /// <summary>
        /// The success option swaps the adapter to the scan, exceptions and summary phases. The
        /// failure option swaps it to the visit-exception and unsuccessful-summary phases. Both
        /// lists share the same first decision phase, so the user can go back and change the
        /// answer.
        /// </summary>
        public static List<Phase> GetWizardLoadPhases(Context context, JsonVisit pVisit, JsonRoute pSelectedRoute, Dictionary<JsonVisit, List<JsonPlannedPackage>> pVisitsAndPackages, IRouteUIPresentation pPresentation, bool ulMode = false, ActionEvent actEv = ActionEvent.LASTAUS)
        {
            // A single manager is shared by every phase built here, so marks, scans and exceptions
            // recorded in one phase are visible to the others and to the summary.
            VisitMngr VisitMngr = new VisitMngr("Nouto", context, pVisit, pSelectedRoute, pVisitsAndPackages, pPresentation);
            VisitMngr.ActionEvent = actEv;
            (int, int, int, int) qr = (15, 15, 15, 15);

            // The callback is handed the decision phase so the manager can restore the success or
            // failure choice already saved for this visit.
            var VisitSuccess = new DecisionPhase(VisitMngr, "Nouto", context, false, "", sphase =>
            {
                VisitMngr.CheckUserSavedVisitSuccessSelection(sphase, ("Nouto onnistuu", Resource.Drawable.ic_ok), ("Nouto ei onnistu", Resource.Drawable.ic_fail));
            },
            default(string), ("Nouto onnistuu", () =>
            {
                // Current must already point at the hosting wizard when the option is tapped,
                // because the static lists are built before any wizard exists.
                Current.Adapter.SetPhases(PickupSuccessfullLst);
                VisitMngr.MarkVisitSuccess(true);
                // Exception actions run only on the success path, after the visit is marked
                // successful.
                VisitMngr.VisitExceptionActions();
                // A short pause on the calling thread before paging forward, so the swapped phase
                // list is in place before Next runs.
                System.Threading.Thread.Sleep(100);
                Current.Next();
            },true, Resource.Drawable.ic_ok,qr), ("Nouto ei onnistu", () =>
            {
                Current.Adapter.SetPhases(PickupUnsuccessfullLst);
                VisitMngr.MarkVisitSuccess(false);
                System.Threading.Thread.Sleep(100);
                Current.Next();

            }, true, Resource.Drawable.ic_fail, qr));
            var LoadScanning = new LoadScanningPhase(VisitMngr, "Skannaus", context, pVisit, pSelectedRoute, pVisitsAndPackages, pPresentation, ulMode);
            var LoadExceptions = new ExceptionsPhase(VisitMngr, "Poikkeamat", context, pVisit, pSelectedRoute, pVisitsAndPackages, pPresentation);

            var VisitExceptions = new VisitExceptionsPhase(ExceptionContext.FOR_ROUTE_VISIT | ExceptionContext.FOR_PICK, "pick", VisitMngr, "Poikkeamat", context);
            var LoadSummary = new LoadSummaryPhase(VisitMngr, "Yhteenveto", context, pVisit, pSelectedRoute, pVisitsAndPackages, pPresentation);
            // The trailing false separates this summary from the successful one; it is used only
            // in the failed-pickup list.
            var LoadSummaryUnsucces = new LoadSummaryPhase(VisitMngr, "Yhteenveto", context, pVisit, pSelectedRoute, pVisitsAndPackages, pPresentation, false);
            PickupSuccessfullLst = new List<Phase>{VisitSuccess, LoadScanning, LoadExceptions, LoadSummary};
            PickupUnsuccessfullLst = new List<Phase>{ VisitSuccess, VisitExceptions, LoadSummaryUnsucces };
            // Assigned for a move to another route, but no branch of this method returns it.
            PickupMoveToOtherRouteLst = new List<Phase> { VisitSuccess, LoadSummary };

            // Check if the visit is success or not and return the corresponding list
            if(VisitMngr.PVisit.SuccessfullVisit != null)
            {
                // A saved true selects the success list and a saved false selects the failure
                // list. A null value, meaning no choice yet, falls through and also returns the
                // success list.
                if((bool)VisitMngr.PVisit.SuccessfullVisit)
                {
                    return PickupSuccessfullLst;
                }else if(!(bool)VisitMngr.PVisit.SuccessfullVisit)
                {
                    return PickupUnsuccessfullLst;
                }
            }
                return PickupSuccessfullLst;

        }

        /// <summary>
        /// Builds the delivery (drop) flow in the same way as the pickup builder, with added
        /// delivery-type and drop-place decisions. It can also add a third overflow option,
        /// depending on the visit's packages.
        /// </summary>
        public static List<Phase> GetWizardDeliveryPhases(Context context, JsonVisit pVisit, JsonRoute pSelectedRoute, List<JsonPlannedPackage> dropVisitPackages, IRouteUIPresentation pPresentation, bool ulMode = false, ActionEvent actEv = ActionEvent.LASTAUS)
        {
            // Unlike the pickup builder, this manager is built from the drop package list with the
            // "drop" task.
            VisitMngr VisitMngr = new VisitMngr("Toimitus", context, dropVisitPackages, pVisit, "drop" );
            VisitMngr.ActionEvent = actEv;
            (int, int, int, int) qr = (15, 15, 15, 15);

            bool enablenextLoadOption = false;
            // While browsing, the success/failure options are always disabled. Otherwise they are
            // enabled only when the manager reports every load of this visit as done.
            if (SelectedRouteFragment.BrowsingMode)
            {
                enablenextLoadOption = false;
            }else {

                enablenextLoadOption = VisitMngr.CheckAllLoadsAreDone(VisitMngr.PVisit);
                
            }

            //Used in capturing success visit type  
            string deliverySuccessStr = "Toimitus onnistuu";
            string deliveryUnsuccessStr = "Toimitus ei onnistu";

            //options for visit success phase that gets reussed in every visit success value
            (string, Action, bool, int, (int, int, int, int)) option1 = (deliverySuccessStr, () =>
            {
                // CurrentDropList is updated together with the adapter so a later cancel in the
                // overflow dialog restores this list rather than an older one.
                Current.Adapter.SetPhases(DropSuccessfullLst);
                CurrentDropList = DropSuccessfullLst;
                VisitMngr.UnloadSuccesfull = true;
                System.Threading.Thread.Sleep(100);
                Current.Next();
            }, true, Resource.Drawable.ic_ok, qr);

            (string, Action, bool, int, (int, int, int, int)) option2 = (deliveryUnsuccessStr, () =>
            {
                Current.Adapter.SetPhases(DropUnsuccessfullLst);
                CurrentDropList = DropUnsuccessfullLst;
                VisitMngr.UnloadSuccesfull = false;
                System.Threading.Thread.Sleep(100);
                Current.Next();

            }, true, Resource.Drawable.ic_fail, qr);

            (string, Action, bool, int, (int, int, int, int)) option3 = ("Ylivuoto", () =>
            {

                // The overflow option opens a two-choice question dialog. One choice runs the
                // manager's overflow actions; cancel re-applies CurrentDropList to the adapter.
                int question = Resource.String.ovrlTFQuestion;
                var overFlowActionsMap = new Dictionary<int, Action>
                {
                    {Resource.String.ovrlTFOption2, () =>
                    {
                        VisitMngr.OverFlowActions();

                    } },
                    {Resource.String.cancel, () =>
                    {

                        Current.Adapter.SetPhases(CurrentDropList);
                    } }
                };

                // Cast to the Android activity type expected by QuestionFragment; the same
                // activity's support fragment manager shows the dialog.
                var questionFragment = new QuestionFragment(
                    (Android.App.Activity)Current.Activity,
                    null,
                    question,
                    overFlowActionsMap);



                var transaction = Current.Activity.SupportFragmentManager.BeginTransaction();
                questionFragment.Show(transaction, "questionFragment");

            }, false, Resource.Drawable.yld, qr);

            // The overflow option is offered only when at least one package has both a cargo name
            // and an identity and that cargo name equals "PPA". Packages with a null name or
            // identity are skipped before Equals is called.
            bool withOptions = VisitMngr.PUnloadVisitPackages
                .Where(p => p.CargoName != null && p.PackageIdentity != null)
                .Any(p => p.CargoName.Equals("PPA"));

            Action<DecisionPhase> handleVisitSuccess = ((DecisionPhase sphase) =>
            {
                VisitMngr.CheckUserSavedVisitSuccessSelection(sphase, (deliverySuccessStr, Resource.Drawable.ic_ok), (deliveryUnsuccessStr, Resource.Drawable.ic_fail));
            });

            DecisionPhase VisitSuccess = withOptions ? new DecisionPhase(VisitMngr, "Toimitus", context, false, "", handleVisitSuccess,default(string), option1, option2, option3) : new DecisionPhase(VisitMngr, "Toimitus", context, false, "", handleVisitSuccess, default(string), option1, option2);


            // Disabling happens after construction, so the phase already holds all its options and
            // only their enabled state changes.
            if (!enablenextLoadOption) { VisitSuccess.SetOptionsEnabled(false); }

            var UnloadScanning = new UnloadScanningPhase(VisitMngr, "Skannaus", context, dropVisitPackages, pVisit);
            var UnloadExceptions = new ExceptionsPhase(VisitMngr, "Poikkeamat", context, pVisit, pSelectedRoute, null, pPresentation);
            var VisitExceptions = new VisitExceptionsPhase(ExceptionContext.FOR_ROUTE_VISIT | ExceptionContext.FOR_DROP, "drop", VisitMngr, "Poikkeamat", context);

            // Looks up the visit's saved delivery type by ident. The result is null when nothing
            // matches, and then the list without the drop-place phase is chosen below.
            var delType = DeliveryTypeMngr.Instance.GetDeliveryTypes().FirstOrDefault(dt => dt.ident == VisitMngr.PVisit.DeliveryTypeIdent);

            // The shared DeliveryTypeMngr singleton is bound to this visit's manager before option
            // lists are generated from it.
            var deliveryTypeMngr = DeliveryTypeMngr.Instance;
            deliveryTypeMngr.SetVisitMngr(VisitMngr);
            // Built with no options first, because the option factory needs this phase instance.
            // The options are attached right after with SetNamedActions.
            DecisionPhase DeliveryType = new DecisionPhase(VisitMngr, "Toimitustapa", context, true, "Valitse toimitustapa", delType?.title, default(List<(string, Action, bool, int, (int, int, int, int))>));
            // The list getters are lambdas, so they read the static fields when an option is
            // chosen. By then they hold the lists assigned later in this method.
            var delTypeActions = deliveryTypeMngr.GetDeliveryTypesAsOptions(VisitMngr, qr, 4, DeliveryType, () => DropSuccessfullLst, () => DropSuccessfullLstNoDelivPlaceType);
            DeliveryType.SetNamedActions(delTypeActions);
            // On leaving the delivery-type phase, an alert is shown when the chosen type needs a
            // signature and none has been given. Leaving the phase is not blocked.
            DeliveryType.AddOnExitAction(() =>
            {
                if (VisitMngr.UnloadDeliveryTypeObj != null)
                {
                    if (VisitMngr.UnloadDeliveryTypeObj.needSignature && !VisitMngr.SignatureGiven())
                        Utils.ShowAlert("Allekirjoitus puuttuu", null);
                }
            });

            // Title of the saved drop-place type, or an empty string when none matches.
            var delPlaceType = DeliveryTypeMngr.Instance.GetDeliveryPlaceTypes().FirstOrDefault(dt => dt.ident == VisitMngr.PVisit.DeliveryPlaceTypeIdent)?.title ?? "";
            var options = deliveryTypeMngr.GetDeliveryPlaceTypesAsOptions(VisitMngr, qr, 4);

            var deliveryPlaceTypePhase = new DecisionPhaseDelivPlaceType(VisitMngr, "Jättöpaikka", context, true, "Valitse jättöpaikka", delPlaceType, options);
            // On exit, the free-text info is written both to the manager and to the visit's
            // delivery description, and then the visit is saved. The same handler appears in each
            // builder that has a drop-place phase.
            deliveryPlaceTypePhase.OnExitedAction = () =>
            {
                deliveryPlaceTypePhase.VisitMngr.UnloadDeliveryPlaceTypeInfo = deliveryPlaceTypePhase.EditTextAdditionalInfo.Text;
                deliveryPlaceTypePhase.VisitMngr.PVisit.DeliveryDescription = deliveryPlaceTypePhase.EditTextAdditionalInfo.Text;
                deliveryPlaceTypePhase.VisitMngr.SavePVisit();

            };
            var UnloadSummary = new UnloadSummaryPhase(VisitMngr, "Yhteenveto");

            DropSuccessfullLst = new List<Phase> { VisitSuccess, UnloadScanning, UnloadExceptions, DeliveryType, deliveryPlaceTypePhase, UnloadSummary };
            DropSuccessfullLstNoDelivPlaceType = new List<Phase> { VisitSuccess, UnloadScanning, UnloadExceptions, DeliveryType, UnloadSummary };
            DropUnsuccessfullLst = new List<Phase> { VisitSuccess, VisitExceptions, UnloadSummary };
            // The drop-place phase is included only when the saved delivery type exists and has
            // needPlacement true. For example, delType null leads to the five-phase list without
            // "Jättöpaikka".
            CurrentDropList = delType == null || delType?.needPlacement == false ? DropSuccessfullLstNoDelivPlaceType : DropSuccessfullLst;
            // Same rule as the pickup builder. A saved failure also resets CurrentDropList, so
            // later overflow cancels restore the failure list.
            if (VisitMngr.PVisit.SuccessfullVisit != null)
            {
                if ((bool)VisitMngr.PVisit.SuccessfullVisit)
                {
                    return CurrentDropList;
                }
                else if (!(bool)VisitMngr.PVisit.SuccessfullVisit)
                {
                    CurrentDropList = DropUnsuccessfullLst;
                    return DropUnsuccessfullLst;

                }
            }

            return CurrentDropList;
        }


        /// <summary>
        /// Builds the delivery-type, drop-place and summary flow for a free exception. It reuses an
        /// existing manager when one is passed, so choices already made show up as the preselected
        /// titles.
        /// </summary>
        public static List<Phase> GetFreeExceptionPhases(Context context, bool onRoute = false, FreeScannVisitMngr deliveryPlaceAndMethodResult = null)
        {
            // A virtual visit stands in for a real route visit so the manager has a visit to save
            // into.
            var pVisit = new JsonVisit();
            pVisit.IsVirtualVisit = true;
            (int, int, int, int) qr = (15, 15, 15, 15);
            // A caller-supplied manager keeps its earlier delivery and place selections; otherwise
            // a fresh manager starts with none.
            var FreeScannVisitMngr = deliveryPlaceAndMethodResult != null ? deliveryPlaceAndMethodResult : new FreeScannVisitMngr("", context, pVisit);

            var deliveryTypeMngr = DeliveryTypeMngr.Instance;
            deliveryTypeMngr.SetVisitMngr(FreeScannVisitMngr);
            // The number passed to the factory is 3 here, while the route delivery builder passes
            // 4. No owning decision phase is given because this phase is created only afterwards.
            var delTypeActions = deliveryTypeMngr.GetDeliveryTypesAsOptions(FreeScannVisitMngr, qr, 3, default(DecisionPhase), () => FreeExceptionDropLst, () => FreeExceptionDropLstNoDelivPlaceType);

            string delType = FreeScannVisitMngr.UnloadDeliveryTypeObj?.title;
            bool? needPlacement = FreeScannVisitMngr.UnloadDeliveryTypeObj?.needPlacement;
            DecisionPhase DeliveryType = new DecisionPhase(FreeScannVisitMngr, "Toimitustapa", context, true, "Valitse toimitustapa", delType, delTypeActions);

            string delPlaceType = FreeScannVisitMngr.UnloadDeliveryPlaceTypeObj?.title;
            // The manager is bound again before the place-type options are built, so both option
            // sets use the same manager.
            deliveryTypeMngr.SetVisitMngr(FreeScannVisitMngr);
            var options = deliveryTypeMngr.GetDeliveryPlaceTypesAsOptions(FreeScannVisitMngr, qr, 4);
            var deliveryPlaceTypePhase = new DecisionPhaseDelivPlaceType(FreeScannVisitMngr, "Jättöpaikka", context, true, "Valitse jättöpaikka", delPlaceType, options);
            deliveryPlaceTypePhase.OnExitedAction = () =>
            {
                deliveryPlaceTypePhase.VisitMngr.UnloadDeliveryPlaceTypeInfo = deliveryPlaceTypePhase.EditTextAdditionalInfo.Text;
                deliveryPlaceTypePhase.VisitMngr.PVisit.DeliveryDescription = deliveryPlaceTypePhase.EditTextAdditionalInfo.Text;
                deliveryPlaceTypePhase.VisitMngr.SavePVisit();

            };
            var FreeScannSummary = new FreeExceptionSummaryPhase(FreeScannVisitMngr, "Yhteenveto", context, true);
            FreeScannSummary.OnRoute = onRoute;
            FreeExceptionDropLst = new List<Phase> { DeliveryType, deliveryPlaceTypePhase, FreeScannSummary };
            FreeExceptionDropLstNoDelivPlaceType = new List<Phase> { DeliveryType, FreeScannSummary };
            // The drop-place phase is included only when the manager's current delivery type needs
            // placement. A missing type falls back to false and gives the two-phase list.
            var returnLst = (needPlacement.NullBool(false)) ? FreeExceptionDropLst : FreeExceptionDropLstNoDelivPlaceType;
            CurrentPhaseList = returnLst;
            return returnLst;
        }


        //scan and place is used in free method and place is not used in free exceptions
        public static List<Phase> GetWizardForFreeDeliveryPhases(Context context, bool onRoute = false, RoutesActivity.ScannedPackageStatus status = RoutesActivity.ScannedPackageStatus.DeliveredPackage, bool usePlacePhace = false)
        {
            var pVisit = new JsonVisit();
            pVisit.IsVirtualVisit = true;
            var FreeScannVisitMngr = new FreeScannVisitMngr("", context, pVisit);
            var FreeScanning = new FreeScanningPhase(FreeScannVisitMngr, "Skannaus", context, null, pVisit);
            PlacePhase FreePlace = null;
            if (usePlacePhace) { FreePlace = new PlacePhase(FreeScannVisitMngr, "Paikka", context, true, status); }
            // An empty UpdatePhases keeps the scanning phase from changing the phase list in this
            // flow.
            FreeScanning.UpdatePhases = () => { };
            var FreeExceps = new FreeExcepsPhase(FreeScannVisitMngr, "Poikkeamat", "", context, true, status);

            (int, int, int, int) qr = (15, 15, 15, 15);

            var deliveryTypeMngr = DeliveryTypeMngr.Instance;
            deliveryTypeMngr.SetVisitMngr(FreeScannVisitMngr);
            var delTypeActions = deliveryTypeMngr.GetDeliveryTypesAsOptions(FreeScannVisitMngr, qr, 3, default(DecisionPhase), () => FreeScannDropLst, () => FreeScannDropLstNoDelivPlaceType);
            // No preselected delivery type, since the virtual visit starts empty.
            DecisionPhase DeliveryType = new DecisionPhase(FreeScannVisitMngr, "Toimitustapa", context, true, "Valitse toimitustapa", default(string), delTypeActions);
            deliveryTypeMngr.SetVisitMngr(FreeScannVisitMngr);
            var options = deliveryTypeMngr.GetDeliveryPlaceTypesAsOptions(FreeScannVisitMngr, qr, 4);
            var deliveryPlaceTypePhase = new DecisionPhaseDelivPlaceType(FreeScannVisitMngr, "Jättöpaikka", context, true, "Valitse jättöpaikka", default(string), options);
            deliveryPlaceTypePhase.OnExitedAction = () =>
            {
                deliveryPlaceTypePhase.VisitMngr.UnloadDeliveryPlaceTypeInfo = deliveryPlaceTypePhase.EditTextAdditionalInfo.Text;
                deliveryPlaceTypePhase.VisitMngr.PVisit.DeliveryDescription = deliveryPlaceTypePhase.EditTextAdditionalInfo.Text;
                deliveryPlaceTypePhase.VisitMngr.SavePVisit();

            };
            var FreeScannSummary = new FreeDeliverySummaryPhase(FreeScannVisitMngr, "Yhteenveto", context, true, status);
            FreeScannSummary.OnRoute = onRoute;

            if (FreePlace == null)
            {
                // For terminal unloads both lists are identical and leave out the delivery-type
                // and drop-place phases. A delivery-type choice therefore cannot switch to a
                // different set of phases.
                if (status == RoutesActivity.ScannedPackageStatus.UnloadToTerminal)
                {
                    FreeScannDropLst = new List<Phase> { FreeScanning, FreeExceps, FreeScannSummary };
                    FreeScannDropLstNoDelivPlaceType = new List<Phase> { FreeScanning, FreeExceps, FreeScannSummary };
                }
                else
                {
                    FreeScannDropLst = new List<Phase> { FreeScanning, FreeExceps, DeliveryType, deliveryPlaceTypePhase, FreeScannSummary };
                    FreeScannDropLstNoDelivPlaceType = new List<Phase> { FreeScanning, FreeExceps, DeliveryType, FreeScannSummary };
                }
            }
            else
            {
                if (status == RoutesActivity.ScannedPackageStatus.UnloadToTerminal)
                {
                    FreeScannDropLst = new List<Phase> { FreeScanning, FreePlace, FreeExceps, FreeScannSummary };
                    FreeScannDropLstNoDelivPlaceType = new List<Phase> { FreeScanning, FreePlace, FreeExceps, FreeScannSummary };
                }
                else
                {
                    FreeScannDropLst = new List<Phase> { FreeScanning, FreePlace, FreeExceps, DeliveryType, deliveryPlaceTypePhase, FreeScannSummary };
                    FreeScannDropLstNoDelivPlaceType = new List<Phase> { FreeScanning, FreePlace, FreeExceps, DeliveryType, FreeScannSummary };
                }   
            }
            // The list with the drop-place phase is returned and recorded in every case. The
            // shorter list is reached only through a delivery-type option's getter.
            CurrentPhaseList = FreeScannDropLst;
            return FreeScannDropLst;
        }




        /// <summary>
        /// Builds the free-pickup flow: scanning, an optional place phase, exceptions and the
        /// pickup summary. It stores the list in a static field but does not update
        /// CurrentPhaseList.
        /// </summary>
        public static List<Phase> GetWizardForFreePickupPhases(Context context, RoutesActivity.ScannedPackageStatus status,bool onRoute = false,bool usePlacePhace = false)
        {
            var pVisit = new JsonVisit();
            pVisit.IsVirtualVisit = true;
            var FreeScannVisitMngr = new FreeScannVisitMngr("", context, pVisit);
            var FreeScanning = new FreeScanningPhase(FreeScannVisitMngr, "Skannaus", context, null, pVisit);
            // Scanning begins as soon as the phase is instantiated, unlike the free-delivery flow.
            FreeScanning.StartScannOnInstantion = true;

            FreeScanning.UpdatePhases = () => { };
            // The place phase is always created but is added to the list only when usePlacePhace
            // is true.
            var FreePlace = new PlacePhase(FreeScannVisitMngr, "Paikka", context, true,status);
            var FreeExceps = new FreeExcepsPhase(FreeScannVisitMngr, "Poikkeamat", "Onko noudossa poikkeavaa? Lisää poikkeamat.", context, true, status);
            var FreeScannSummary = new FreePickupSummaryPhase(FreeScannVisitMngr, "Yhteenveto", context, true, status);
            FreeScannSummary.OnRoute = onRoute;

            if (usePlacePhace)
            {
                FreeScannPickupLst = new List<Phase> { FreeScanning, FreePlace, FreeExceps, FreeScannSummary };

            }
            else
            {
                FreeScannPickupLst = new List<Phase> { FreeScanning, FreeExceps, FreeScannSummary };
            }
            return FreeScannPickupLst;
        }
        /// <summary>
        /// Looks the routes fragment up by its tag on each access and returns null when no fragment
        /// has that tag.
        /// </summary>
        public RoutesFragment RoutesFragment { get { var rf = FragmentManager.FindFragmentByTag("routesFragment"); if (rf != null) { return (RoutesFragment)rf; } return null; } }
        private List<Action> runOnResume = new List<Action>();

        public bool DefaultConst { get; set; }
        /// <summary>
        /// Android recreates fragments through this constructor, so DefaultConst marks an instance
        /// whose phases must be restored from the static cache in OnCreate.
        /// </summary>
        public WizardFragment() { DefaultConst = true; } //Empty constructor HAS TO BE, used on OnActivityCreated restore
        /// <summary>
        /// Rebuilds a recreated wizard. It takes the phase list cached under TitleStr when one is
        /// present and not null; otherwise it keeps whatever SPhases currently holds. It then
        /// builds a new adapter, becomes Current and re-registers in both caches.
        /// </summary>
        public void DefaultInit()
        {
            var activity = Utils.GetActiveActivity();


            if(CurrentPhacesCache.ContainsKey(TitleStr))
            {
                var currentList = CurrentPhacesCache[TitleStr];
                if(currentList != null)
                {
                    SPhases = currentList;
                }

            }
            //Phases Used for adapter 
            Adapter = new PhaseAdapter(activity, SPhases);
            Current = this;

            AddToCurrentCache(this, TitleStr);
        }

        /// <summary>
        /// Menu taps are forwarded to the wizard's last phase, if one is set, before the base
        /// handling runs.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {   //used for pressing check mark button from dropdown menu from the wizard LastPhase
            LastPhase?.OnOptionsItemSelected(item);
            return base.OnOptionsItemSelected(item);
        }

        public static string Task { get; set; }
        public string TitleStr { get; set; }
        public static string ToolbarTitle { get; set; }

        /// <summary>
        /// Shared by all wizards; each constructor and DefaultInit overwrites it, and the cache
        /// stores it under the active title.
        /// </summary>
        public static List<Phase> SPhases { get; set; }
        //Used when unloading in failed pickup visist
        public static void OpenWizardForFreeException(Action<FreeScannVisitMngr> HandleRes, FreeScannVisitMngr deliveryPlaceAndMethodResult)
        {
            var activity = Utils.GetActiveActivity();

            var Phases = GetFreeExceptionPhases(activity, false, deliveryPlaceAndMethodResult);
            ((FreeExceptionSummaryPhase)Phases.FirstOrDefault(ph => ph.Name == "Yhteenveto")).HandleReady = HandleRes;
            var FreeWiz = new WizardFragment(activity, WizardFragment.WizardMode.Route, "drop", Phases, "Toimitustapa ja jättöpaikka", "Vapaa poikkeama");
            // The wizard is shown through the routes fragment's static Current instance under a
            // fixed tag.
            RoutesFragment.Current.ShowFragment(FreeWiz, "DelMethodAndPlaceWizardFragment");

        }

        /// <summary>
        /// Sets the static SPhases, Mode, Task and ToolbarTitle as well as this instance's adapter,
        /// so constructing a new wizard changes the state every other wizard reads.
        /// </summary>
        public WizardFragment(Context context, WizardMode mode, string task, List<Phase> phases, string titleStr, string toolbarTitle = null)
        {
            DefaultConst = false;
            SPhases = phases;
            Adapter = new PhaseAdapter(context, phases); Current = this; Mode = mode; Task = task;

            TitleStr = titleStr;
            ToolbarTitle = toolbarTitle;
            AddToCurrentCache(this, titleStr);
           
        }
        /// <summary>
        /// Both caches are keyed by title. Registering a second wizard with the same title replaces
        /// the earlier wizard and its phase list.
        /// </summary>
        private void AddToCurrentCache(WizardFragment wizardFragment, string titleStr)
        {
            CurrentCache[titleStr] = wizardFragment;
            CurrentPhacesCache[titleStr] = SPhases;
        }


        /// <summary>
        /// Only the title is saved. Phases cannot go into a Bundle, so restoring depends on the
        /// static cache still holding that title's list in the same process.
        /// </summary>
        public override void OnSaveInstanceState(Bundle outState) //NOTE: break OnCreateView() calls to set DefaultConst off to reinit WizardFragment
        {
            outState.PutString("TitleStr", TitleStr);
            base.OnSaveInstanceState(outState);
        }
        public override void OnCreate(Bundle savedInstanceState)
        {
            // Restoring happens only when there is saved state and the instance came from the
            // parameterless constructor. A wizard built with phases keeps the ones it was given.
            if (savedInstanceState != null)
            {
                var titleStr = savedInstanceState.GetString("TitleStr");
                if (titleStr != null)
                {
                    TitleStr = titleStr;
                }
                if (DefaultConst)
                {
                    DefaultInit();
                }
            }
            base.OnCreate(savedInstanceState);
            HasOptionsMenu = true;
        }


        public override void OnPause()
        {
            // Each time the wizard pauses, exceptions are switched back on for the units scan
            // fragment.
            UnitsScanFragment.ShowExceps = true;
            base.OnPause();
        }
        public override void OnDetach()
        {
            base.OnDetach();
        }

        /// <summary>
        /// Inflates the shared route overflow menu, then hides every item except the first
        /// menu_sign item. A later duplicate menu_sign item is hidden as well.
        /// </summary>
        public override void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {

             inflater.Inflate(Resource.Menu.overflow_route_menu, menu);
             base.OnCreateOptionsMenu(menu, inflater);
             bool visible = false;

            for (int i = 0; i < menu.Size(); i++)
            {
                IMenuItem item = menu.GetItem(i);
                if (item.ItemId == Resource.Id.menu_sign && visible == false)
                {
                    visible = true;
                    // Make the first occurrence of menu_sign visible
                    item?.SetVisible(true);
                }
                else
                {
                    // Hide other menu items
                    item?.SetVisible(false);
                }
            }
            
        }

        public ViewPager Viewpager { get; set; }
        public Android.Widget.Button NextBtn { get; private set; }
        public Android.Widget.Button PrevBtn { get; private set; }
        public PhaseAdapter Adapter { get; set; }
        /// <summary>
        /// The static reference that every builder's option callbacks use to swap phases and page
        /// forward. It points at the last wizard constructed or restored.
        /// </summary>
        public static WizardFragment Current { get; set; }
        public ViewGroup Container { get; private set; }
        public TextView TitleText { get; private set; }
        public IMenuItem MMenuSign { get; private set; }
    }
}
