/*
 * Drives the visit-exception page of a route wizard, plus a few helpers for that wizard.
 * VisitExceptionsPhase builds the page when it is instantiated, then fills its spinner from a
 * catalogue of reasons that Utils supplies. Picking a reason writes one visit-level JsonException
 * through VisitMngr. That can open a date picker for a next delivery attempt or start a photo
 * capture whose upload is attached to the exception. OnSelected restores the saved exception into
 * the widgets and OnExited saves it back, so the page view must exist before the phase is
 * selected. ExepViewHolder shows one exception row, and VisitMngr picks scan colours and collects
 * magazine unit counts for a pick visit.
 */
using Android.Content;
using Android.Views;
using AndroidX.ViewPager.Widget;
using Java.Lang;
using System;
using System.Collections.Generic;
using static AndroidX.ViewPager.Widget.ViewPager;
using CalvaTo.NLog;
using Android.Widget;
using Android.Net.Wifi;
using Android.Views.InputMethods;
using Android.OS;
using System.Threading.Tasks;
using System.Linq;
using static AndroidX.RecyclerView.Widget.RecyclerView;
using AndroidX.RecyclerView.Widget;
using Android.App;
using Android.Graphics;
using Java.IO;
using AndroidX.Core.Content;
using CalvaTo.Managers;
using Android.Util;
using Android.Provider;
using Double = System.Double;
using File = Java.IO.File;
using Uri = Android.Net.Uri;

namespace CalvaTo.Fragments
{
    public partial class WizardFragment : FragmentLogger, IOnPageChangeListener
    {
        #region Exit options:
        internal partial class UnloadSummaryPhase : Phase
        {
            /// <summary>
            /// Waits 1.5 seconds on a pool thread, then enables BtnReady on the UI thread, so the
            /// button cannot be pressed the moment it appears. Any exception thrown while enabling,
            /// for example from a button whose view is gone, is logged and not rethrown.
            /// </summary>
            protected void EnableDoneBtnWithDelay()
            {
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    await System.Threading.Tasks.Task.Delay(1500);

                    WizardFragment.Current.Activity.RunOnUiThread(new Action(() =>
                    {
                        try
                        {
                            BtnReady.Enabled = true;
                        }
                        catch (System.Exception ex)
                        {
                            Utils.Log(ex);
                        }
                    }));
                });
            }

            //draws buttons gray, indicating that their use is not proper
            private void ButtonsToGray()
            {
                // The yes and no buttons get a plain light gray background, which replaces any
                // drawable background they had.
                var btnsToGray = new List<Button>();
                btnsToGray.Add(BtnYes);
                btnsToGray.Add(BtnNo);

                foreach (var btn in btnsToGray)
                {
                    btn.SetBackgroundColor(Color.LightGray);
                }
            }
        }
        #endregion

        #region Visit exceptions
        /// <summary>
        /// One wizard page where a single visit-level exception reason is chosen. Its widgets come
        /// from InitExceptionComponents, and its state lives in CurrentJsonException, which
        /// VisitMngr persists.
        /// </summary>
        internal class VisitExceptionsPhase : Phase, IExceptionDataUser
        {
            /// <summary>
            /// This constructor loads the reason catalogue at once, but it leaves VisitMngr, Task
            /// and Context unset. Code paths that reach VisitMngr need the other constructor.
            /// </summary>
            public VisitExceptionsPhase(ExceptionContext exceptionContext, string name, Context context, bool addNxtPrev = false)
                : base(name, context, addNxtPrev)
            {
                mExceptionContext = exceptionContext;
                mExceptions = Utils.GetExceptions(mExceptionContext);
            }
            /// <summary>
            /// The reason catalogue. Spinner positions index straight into this list, so it must
            /// stay in the same order as the adapter's items.
            /// </summary>
            private List<SubException> mExceptions;
            private ExceptionContext mExceptionContext { get; set; }
            public string Task { get; }
            public ExceptionManager mExceptionManager { get; private set; }
            public Spinner ExceptionsSpinner { get; set; }
            public ImageButton RemoveExceptionButton { get; set; }
            public ImageButton RemoveExceptionButtonDisab { get; set; }
            public TextView TextViewExceptionIntro { get; set; }
            public EditText EditTextAdditionalInfo { get; set; }
            public Button ButtonReady { get; set; }
            public LinearLayout LlNextDelivDate { get; set; }
            public EditText EditTextNextDelivDate { get; set; }
            public ExceptionsAdapter mArrayAdapter { get; private set; }
            public VisitMngr VisitMngr { get; }
            public Context Context { get; }

            public View ExcepsView { get; set; }

            public bool FreeScanUsage { get; set; }

            /// <summary>
            /// The catalogue is not loaded here. InitExceptionComponents fills it when the page
            /// view is built.
            /// </summary>
            public VisitExceptionsPhase(ExceptionContext exceptionContext, string task, VisitMngr visitMngr, string name, Context context, bool addNxtPrev = false, bool freeScanUsage = false) :
                base(name, context, addNxtPrev)
            {
                mExceptionContext = exceptionContext;
                Task = task;
                VisitMngr = visitMngr;
                Context = context;
                FreeScanUsage = freeScanUsage;
            }

            #region JsonException implementations
            /// <summary>
            /// Restores any saved exception. UpdateSpinner is raised first so that the programmatic
            /// SetSelection is not taken as a user choice. A match needs the code both in the
            /// catalogue and in the adapter, where -1 means not found. Only then are the info and
            /// next-date fields copied in. The ItemSelected handler is attached here and detached
            /// in OnExited, so each visit to the page has exactly one subscription.
            /// </summary>
            public override void OnSelected()
            {
                CurrentJsonException = VisitMngr.GetVisitException();
                if (CurrentJsonException != null)
                {
                    UpdateSpinner = true;
                    SubException currentSubException =
                        mExceptions.FirstOrDefault((SubException e) => e.Code == CurrentJsonException.Code);

                    if (currentSubException != null)
                    {
                        int itemPosByCode = mArrayAdapter.GetItemPositionByCode(currentSubException.Code);
                        if (itemPosByCode != -1)
                        {
                            ExceptionsSpinner.SetSelection(itemPosByCode);
                            EditTextAdditionalInfo.Text = (CurrentJsonException.Info);
                            EditTextNextDelivDate.Text = (CurrentJsonException.NextAttemptDateTxt);
                        }
                    }
                    // A background task clears UpdateSpinner again after the restore, so later
                    // spinner changes are handled as user choices.
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        System.Threading.Tasks.Task.Delay(400);
                        UpdateSpinner = false;
                    });
                }
                ExceptionsSpinner.ItemSelected += ExceptionsSpinner_ItemSelected;
                base.OnSelected();
            }

            /// <summary>
            /// Detaches the spinner handler and copies the typed info text into the current
            /// exception. It then saves the visit, so edits made on the page reach storage when the
            /// wizard leaves it.
            /// </summary>
            public override void OnExited()
            {
                ExceptionsSpinner.ItemSelected -= ExceptionsSpinner_ItemSelected;
                if (CurrentJsonException != null) { CurrentJsonException.Info = EditTextAdditionalInfo.Text; }
                VisitMngr.SavePVisit();
                base.OnExited();
            }

            /// <summary>
            /// Takes the exception view out of LL and LL out of the pager, reversing what
            /// OnInstantiateItem added.
            /// </summary>
            public override void DestroyItem(ViewGroup container, Java.Lang.Object view)
            {
                LL.RemoveView(ExcepsView);
                ((ViewPager)container).RemoveView(LL);
            }

            /// <summary>
            /// If LL already contains a view with the photo progress id, the page counts as built
            /// and nothing is inflated again.
            /// </summary>
            public override void OnInstantiateItem(LayoutInflater inflater, ViewGroup container)
            {
                if (LL.FindViewById(Resource.Id.pb_ExceptionAdapterPhoto) != null)
                {
                    return;
                }
                ExcepsView = inflater.Inflate(Resource.Layout.layout_visit_exceptions, null);

                // The predicate passed here always returns false, and the adapter created below
                // replaces this one with another always-false predicate.
                InitExceptionComponents(ExcepsView, (str) => false);

                mArrayAdapter = new ExceptionsAdapter(Current.Activity, mExceptions, (code) => new Tuple<bool, string>(false, "").Item1);
                ExceptionsSpinner.Adapter = mArrayAdapter;
                ExceptionsSpinner.SetSelection(0);

                LL.AddView(ExcepsView);
            }

            /// <summary>
            /// Loads the catalogue, using the phase's own context unless overrideContext is
            /// something other than NONE. It makes sure PVisit.Exceptions is at least an empty
            /// list, then binds every widget from the inflated view. In browsing mode the controls
            /// are disabled.
            /// </summary>
            protected void InitExceptionComponents(View view, System.Func<string, bool> hasCodeException, ExceptionContext overrideContext = ExceptionContext.NONE)
            {
                if (overrideContext == ExceptionContext.NONE)
                {
                    mExceptions = Utils.GetExceptions(mExceptionContext);
                }
                else
                {
                    mExceptions = Utils.GetExceptions(overrideContext);
                }

                if (VisitMngr.PVisit.Exceptions == null)
                {
                    VisitMngr.PVisit.Exceptions = new List<JsonException>();
                }

                List<JsonException> exceptionsList =
                    new List<JsonException>(VisitMngr.PVisit.Exceptions.Where((ex) => ex.PackageIdent == null).ToList());

                // The manager gets this phase as its data user, so captured photos come back
                // through AddCapturedImg.
                mExceptionManager = new ExceptionManager(this);

                ExceptionsSpinner = view.FindViewById<Spinner>(Resource.Id.spExceptions);

                TextViewExceptionIntro = view.FindViewById<TextView>(Resource.Id.tvExceptIntro);
                EditTextAdditionalInfo = view.FindViewById<EditText>(Resource.Id.etExceptAdditionalInfo);
                RemoveExceptionButton = view.FindViewById<ImageButton>(Resource.Id.ibRemoveException);
                RemoveExceptionButtonDisab = view.FindViewById<ImageButton>(Resource.Id.ibRemoveExceptionWhenBrowsing);
                RemoveExceptionButton.Click += ButtonRemoveException_Click;

                mArrayAdapter = new ExceptionsAdapter(Current.Activity, mExceptions, hasCodeException);
                ExceptionsSpinner.Adapter = mArrayAdapter;
                // Position 0 is the catalogue's first entry, which is the resting state of the
                // spinner.
                ExceptionsSpinner.SetSelection(0);

                LlNextDelivDate = view.FindViewById<LinearLayout>(Resource.Id.llNextDelivDate);
                EditTextNextDelivDate = view.FindViewById<EditText>(Resource.Id.etNextDeliveryPicker);
                // today is captured once, when the page is built, so the picker limits are
                // relative to that moment and not to each click.
                DateTime today = DateTime.Now;

                EditTextNextDelivDate.Click += (s, e) =>
                {
                     // The Android date picker counts months from zero, hence Month - 1. Min and
                     // max are milliseconds since the Unix epoch, so only the range from today to
                     // seven days later can be chosen. Built on the 10th, for example, the last
                     // day offered is the 17th.
                     new DatePickerDialog(
                                                   Current.Activity,
                                                   DatePickerCallBack,
                                                   today.Year,
                                                   today.Month - 1,
                                                   today.Day)
                                                {
                                                    DatePicker =
                                                        {
                                                            MinDate = (long)(today - new DateTime(1970, 1,1)).TotalMilliseconds,
                                                            MaxDate = (long)(today.AddDays(7.0) - new DateTime(1970,1,1)).TotalMilliseconds
                                                        }
                                                }.Show();
                };

                // Browsing mode shows the disabled remove icon in place of the live one. Otherwise
                // the live icon is shown and the disabled one hidden.
                if (SelectedRouteFragment.BrowsingMode)
                {
                    SetBrowsingMode();
                }
                else
                {
                    RemoveExceptionButton.Visibility = ViewStates.Visible;
                    RemoveExceptionButtonDisab.Visibility = ViewStates.Gone;
                }
            }

            public Uri MActCurrentCapturedImage { get; private set; }
            /// <summary>
            /// Starts the device camera app with a FileProvider URI as the output target, so the
            /// camera writes the full image to a file made by Utils.CreateImageFile. The result
            /// comes back to the activity with request code 5. Without camera permission nothing
            /// happens.
            /// </summary>
            public void ToPictureTaking()
            {
                var act = RoutesActivity.CurrentRoutesAct;
                try
                {
                    Intent intent = new Intent(MediaStore.ActionImageCapture);
                    if (RoutesActivity.CurrentRoutesAct.CheckCameraPermission())
                    {
                        File photoFile = Utils.CreateImageFile("lp_kolli_", act);
                        MActCurrentCapturedImage =
                        FileProvider.GetUriForFile(
                         act,
                        act.ApplicationContext.PackageName + ".fileprovider",
                         photoFile);
                        intent.PutExtra(MediaStore.ExtraOutput, MActCurrentCapturedImage);
                        int RequestCode = 5;
                        Utils.Log(NLog.Level.TRACE, $"Starting to take picture with phones default camera app, requestCode: {RequestCode}");
                        act.StartActivityForResult(intent, RequestCode);
                    }
                }
                catch (System.Exception ex)
                {
                    // Any failure is logged and shown to the user in a cancellable dialog whose
                    // message is the exception text.
                    Utils.Log(ex);
                    AlertDialog.Builder errorDialog = new AlertDialog.Builder(act);
                    errorDialog.SetCancelable(true);
                    errorDialog.SetTitle(act.Resources.GetString(Resource.String.str_error_on_photo_capturing));
                    errorDialog.SetMessage(ex.Message);
                    errorDialog.Show();
                }
            }

            /// <summary>
            /// Stores the picked date on the current exception as a yyyy-MM-dd string, so the 5th
            /// of March gives a month part of 03 and a day part of 05. It then pushes the exception
            /// to VisitMngr, shows the formatted text and saves the visit. It depends on
            /// CurrentJsonException being set, which is the case once a reason has made the date
            /// row visible.
            /// </summary>
            private void DatePickerCallBack(object sender, DatePickerDialog.DateSetEventArgs e)
            {
                SelectedDate = e.Date;
                CurrentJsonException.NextAttemptDate = e.Date.ToString("yyyy-MM-dd");
                VisitMngr.UpdateVisitException(CurrentJsonException);
                EditTextNextDelivDate.Text = CurrentJsonException.NextAttemptDateTxt;
                VisitMngr.SavePVisit();
            }

            public DateTime SelectedDate { get; set; }

            public SubException SelectedException { get; private set; }
            public JsonException CurrentJsonException { get; private set; }

            /// <summary>
            /// True in the process of updating UI from SAVED json
            /// </summary>
            public bool UpdateSpinner { get; set; } = false;

            /// <summary>
            /// Runs for user choices only. While UpdateSpinner is true the restore in OnSelected is
            /// under way and the event is ignored.
            /// </summary>
            private void ExceptionsSpinner_ItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
            {
                if (UpdateSpinner)
                {
                    return;
                }
                //no date to be set
                VisitMngr.NextDelivDate = null;

                // The selected position is used directly as an index into mExceptions, which is
                // why the list and the adapter order must agree.
                SelectedException = mExceptions.ElementAt(ExceptionsSpinner.SelectedItemPosition);
                // Any real reason reuses the existing exception object or creates one, and then
                // stamps it with the reason code and this phase's task. It decides whether the
                // next-date row applies, hands the result to VisitMngr, and shows the reason's
                // intro text.
                if (SelectedException != null && SelectedException.Code != "0000")//0000 is pick from here
                {
                    if (CurrentJsonException == null)
                    {
                        CurrentJsonException = new JsonException();
                    }
                    CurrentJsonException.Code = SelectedException.Code;
                    CurrentJsonException.Task = Task;
                    CheckReceiverNotPresent(CurrentJsonException);
                    VisitMngr.UpdateVisitException(CurrentJsonException);

                    TextViewExceptionIntro.Text = SelectedException.Intro;
                    TextViewExceptionIntro.Visibility = ViewStates.Visible;

                    // A reason that needs a photo opens the camera; the photo comes to AddCapturedImg.
                    if (SelectedException.RequiresPhoto && CurrentJsonException.Images == null)
                    {
                        new ExceptionManager(this).CaptureImage(CurrentJsonException.Code, RoutesActivity.ExceptionBaseImageCaptureRequestCode);
                    }
                }
                else if (SelectedException.Code == "0000")
                {
                    CurrentJsonException = null;
                    VisitMngr.RemoveVisitException();
                }
            }

            /// <summary>
            /// Only the codes 2011, 2029 and 2030 show the next-delivery-date row. Any other code
            /// hides it and clears the date both in the exception and in the field, so a stale date
            /// is not kept. The clear acts on CurrentJsonException, the same object its caller
            /// passes in.
            /// </summary>
            private void CheckReceiverNotPresent(JsonException currentJsonException)
            {
                if (currentJsonException.Code == "2011" ||
                            currentJsonException.Code == "2029" || currentJsonException.Code == "2030")
                {
                    LlNextDelivDate.Visibility = ViewStates.Visible;
                }
                else
                {
                    LlNextDelivDate.Visibility = ViewStates.Gone;
                    CurrentJsonException.NextAttemptDate = null;
                    EditTextNextDelivDate.Text = null;
                }
            }

            /// <summary>
            /// Both branches reset the spinner to the first entry. When an exception exists, the
            /// info text is also cleared and the exception is removed from VisitMngr and forgotten.
            /// </summary>
            protected void ButtonRemoveException_Click(object sender, System.EventArgs e)
            {
                if (CurrentJsonException != null)
                {
                    ExceptionsSpinner.SetSelection(0);
                    SelectedException = mExceptions[0];
                    EditTextAdditionalInfo.Text = "";
                    VisitMngr.RemoveVisitException();
                    CurrentJsonException = null;
                }
                else
                {
                    ExceptionsSpinner.SetSelection(0);
                    SelectedException = mExceptions[0];
                }
            }

            /// <summary>
            /// Locks the spinner, info field and remove button, and swaps in the disabled remove
            /// icon, so a route being browsed cannot be changed.
            /// </summary>
            protected void SetBrowsingMode()
            {
                RemoveExceptionButton.Enabled = false;
                ExceptionsSpinner.Enabled = false;
                EditTextAdditionalInfo.Enabled = false;
                RemoveExceptionButton.Visibility = ViewStates.Gone;
                RemoveExceptionButtonDisab.Visibility = ViewStates.Visible;
            }

            #endregion

            #region IExceptionDataUser implementations
            /// <summary>
            /// This phase keeps no barcodes or signature; the interface members are no-ops and the
            /// properties return null. A photo is uploaded and put on the visit exception.
            /// </summary>
            async void IExceptionDataUser.AddCapturedImg(string code, File file)
            {
                // The upload result is used only when it holds a JsonImage under "success" and an
                // exception is current. The new image then replaces any earlier image list instead
                // of adding to it.
                var result = await new NewFileRequest(file, "image/jpeg").SendNewFile();
                if (CurrentJsonException != null && result.TryGetValue("success", out var img) && img is JsonImage jsonImage)
                {
                    CurrentJsonException.Images = new List<JsonImage> { jsonImage };
                    VisitMngr.UpdateVisitException(CurrentJsonException);
                }
            }

            void IExceptionDataUser.SignatureAdded()
            { }

            Activity IExceptionDataUser.GetActivity()
            {
                // The wizard's hosting activity serves as the activity for exception capture work.
                return Current.Activity;
            }

            void IExceptionDataUser.CapturedImgAddExtend(File file)
            {}
            void IExceptionDataUser.CapturedImgRemoveExtend(File file)
            {}
            void IExceptionDataUser.CapturedImgClearExtend()
            {}
            void IExceptionDataUser.CapturedBarcodeAddExtend(string bc)
            {}
            void IExceptionDataUser.CapturedBarcodeRemoveExtend(string bc)
            {}
            void IExceptionDataUser.CapturedBarcodeClearExtend()
            {}
            void IExceptionDataUser.CapturedImgAddRangeExtend(List<File> lst)
            {}
            void IExceptionDataUser.CapturedBarcodeAddRangeExtend(List<string> lst)
            {}

            string IExceptionDataUser.CurrentImageBarcode { get => null; set { } }
            SubException IExceptionDataUser.SubExcept { get => null; set { } }
            IExceptionDataUser.EFBList<string> IExceptionDataUser.Barcodes { get => null; set { } }
            IExceptionDataUser.EFBList<Java.IO.File> IExceptionDataUser.CapturedImages { get => null; set { } }
            string IExceptionDataUser.nameClarification { get => null; set { } }
            string IExceptionDataUser.contentType { get => null; set { } }
            string IExceptionDataUser.autographDataAsBase64String { get => null; set { } }
            List<string> IExceptionDataUser.RemovedIdents { get => null; set { } }
            #endregion

        }


        /// <summary>
        /// Shows one saved exception in a list row, with its catalogue title and a remove control.
        /// </summary>
        internal class ExepViewHolder : ViewHolder
        {
            public TextView ItemTxt { get; set; }
            public TextView TextViewX { get; set; }

            public VisitMngr VisitMngr { get; private set; }

            /// <summary>
            /// Current unload item
            /// </summary>
            public JsonException Item { get; private set; } = null;
            public JsonVisit Visit { get; internal set; }

            public List<SubException> MExceptions { get; }
            public VisitExceptionsPhase LoadVisitExceptionsPhase { get; }

            public ExepViewHolder(View view, List<SubException> mExceptions, WizardFragment.VisitExceptionsPhase
                 loadVisitExceptionsPhase) : base(view)
            {
                ItemTxt = view.FindViewById<TextView>(Resource.Id.txtException);
                TextViewX = view.FindViewById<TextView>(Resource.Id.textViewX);
                // The remove mark is always made visible, so every bound row can be deleted.
                TextViewX.Visibility = ViewStates.Visible;

                ItemTxt.Click += (object sender, EventArgs e) =>
                {
                };

                // The removal uses the VisitMngr and Item given by the latest Bind call, so a row
                // has to be bound before a tap can remove anything.
                TextViewX.Click += (object sender, EventArgs e) =>
                {
                    VisitMngr.RemoveException(Item);
                };

                MExceptions = mExceptions;
                LoadVisitExceptionsPhase = loadVisitExceptionsPhase;
            }

            /// <summary>
            /// Records the manager and item for later clicks, and shows the matching catalogue
            /// title. A code missing from the catalogue shows "no title".
            /// </summary>
            internal void Bind(JsonException item, WizardFragment.VisitMngr visitMngr)
            {
                VisitMngr = visitMngr;
                Item = item;
                SubException ex = MExceptions.FirstOrDefault((i) => i.Code == item.Code);
                ItemTxt.Text = ex?.Title ?? "no title";
                Refresh();
            }

            public void Refresh()
            {
            }
        }
        #endregion

        #region VisitMngr
        public partial class VisitMngr
        {
            /// <summary>
            /// The load-side constructor. It uses "pick" mode and Load scanning and keeps the
            /// route, the visit-to-package map and the presentation. GetMagazineUnits reads
            /// PPresentation, so it needs this constructor.
            /// </summary>
            public VisitMngr(string name, Android.Content.Context context, JsonVisit pVisit, JsonRoute pSelectedRoute,
                                Dictionary<JsonVisit, List<JsonPlannedPackage>> pVisitsAndPackages, IRouteUIPresentation pPresentation)
            {
                Name = name;
                Context = context;
                PVisit = pVisit;
                PSelectedRoute = pSelectedRoute;
                PLoadVisitsAndPackages = pVisitsAndPackages;
                PPresentation = pPresentation;
                MScanningMode = UnitsScanFragment.ScanMode.Load;
                Mode = "pick";
            }

            /// <summary>
            /// The unload-side constructor. It takes the mode from the caller and uses Unload
            /// scanning. The route and presentation are left unset.
            /// </summary>
            public VisitMngr(string name, Android.Content.Context context, List<JsonPlannedPackage> pDropVisitPackages,
                JsonVisit pVisit, string mode = null)
            {
                Name = name;
                Context = context;
                PUnloadVisitPackages = pDropVisitPackages;
                PVisit = pVisit;
                Mode = mode;
                MScanningMode = UnitsScanFragment.ScanMode.Unload;
            }

            public string Name { get; }
            public string Mode { get; }
            public JsonRoute PSelectedRoute { get; }

            /// <summary>
            /// Maps the two flags to a colour: load only is red, both flags give dark green, unload
            /// only is orange, and neither gives black.
            /// </summary>
            public Color DecideColor(bool load, bool unload)
            {
                if (load && !unload)
                {
                    return Color.Red;
                }

                if (load && unload)
                {
                    return Color.DarkGreen;
                }

                if (!load && unload)
                {
                    return Color.Orange;
                }
                return Color.Black;
            }

            /// <summary>
            /// Reads the visit with the same id from RouteScanNeed and gives its exception list to
            /// both PVisit and jv. The two visits then refer to one list. jv must have a VisitId,
            /// since its Value is read.
            /// </summary>
            public void UpdateExceptionsFromRSN(JsonVisit jv)
            {
                RouteScanNeed.Instance.GetVisit(out JsonVisit _jv, jv.VisitId.Value);
                PVisit.Exceptions = _jv.Exceptions;
                jv.Exceptions = _jv.Exceptions;
            }

            /// <summary>
            /// Unplanned packages are coloured by the flags alone: orange on this route and dark
            /// green on another. Otherwise the scan state for the current scanning mode decides:
            /// scanned is dark green, needing a scan is red, and anything else is black.
            /// RouteScanNeed.CurrentVisitId must have a value when this branch is reached.
            /// </summary>
            public Color DecideNeedScanColor(string pkgIdent, bool unplanned = false, bool differentRoute = false)
            {
                if (unplanned && !differentRoute)
                {
                    return Color.Orange;
                }
                if (unplanned && differentRoute)
                {
                    return Color.DarkGreen;
                }

                var rsn = RouteScanNeed.Instance;
                int visitId = RouteScanNeed.CurrentVisitId.Value;

                if (rsn.PkgIsScanned(MScanningMode, pkgIdent, visitId))
                {
                    return Color.DarkGreen;
                }
                if (rsn.PkgNeedsScanning(MScanningMode, pkgIdent, visitId))
                {
                    return Color.Red;
                }
                return Color.Black;
            }

            /// <summary>
            /// Returns type-name and count pairs for the magazine units that belong to this pick
            /// visit. Package types are fetched first so that Code2TypeName can turn codes into
            /// names.
            /// </summary>
            internal async Task<List<(string, int)>> GetMagazineUnits()
            {
                await TrmUnitLoadMngr.Instance.FetchPackageTypesAsync(null, false);
                List<(string TypeCode, int Count)> magazingUnits = new List<(string TypeCode, int Count)>();

                List<JsonVisitPair> jsonVisitPairs =
                     SelectedRouteFragment.Current.SelectedRoute.VisitPairs.Where((JsonVisitPair vp) => vp.pickVisitId == PVisit.VisitId).ToList();

                // The presentation maps each load visit to its drop visits, and the entry for this
                // visit is found by visit id.
                var loadVis2DropVisPair =
                    PPresentation.
                         LoadToDropMapping.
                            FirstOrDefault((pair) =>
                             pair.Key.VisitId == PVisit.VisitId);

                // With no matching mapping entry the default pair has a null Value, so an empty
                // list is used instead.
                List<JsonVisit> dropVisits = loadVis2DropVisPair.Value ?? new List<JsonVisit>();

                IDatabaseManager dbMngr = DatabaseManager.GetDatabaseManager();

                // Each drop visit has its magazine units restored from the database before they
                // are read, and only units whose PickVisitId is this visit are kept. A unit whose
                // code has no known type name keeps its raw code, so a code with no match and a
                // count of 3 gives the pair (code, 3).
                foreach (JsonVisit dv in dropVisits)
                {
                    dbMngr.RestoreVisitMagazineUnits(dv);
                    foreach (JsonMagazineUnit unit in dv.MagazineUnits)
                    {
                        if (unit.PickVisitId == PVisit.VisitId)
                        {
                            string name = Code2TypeName(unit.TypeCode);
                            magazingUnits.Add((name == null ? unit.TypeCode : name, unit.Count));
                        }
                    }
                }
                return magazingUnits;
            }

            /// <summary>
            /// Looks up the type name for a package type code in the package types cached by
            /// TrmUnitLoadMngr. It returns null when that list is not loaded or has no entry for
            /// the code.
            /// </summary>
            public static string Code2TypeName(string typeCode)
            {
                List<JsonPackageType> ptList = TrmUnitLoadMngr.Instance.PackageTypes;
                if (ptList != null)
                {
                    JsonPackageType found = ptList.FirstOrDefault((JsonPackageType t) => t.TypeCode == typeCode);
                    return found?.Name;
                }
                return null;
            }
        }

        #endregion
    }
}
