/*
 * Base class for fragments where a user attaches a delivery exception to a visit or a package.
 * InitExceptionComponents binds the spinner, info text and buttons. Spinner selection updates the
 * selected package's task and exception list and persists them. ExceptionChecks enforces free-text
 * and photo rules and uploads a photo before a subclass saves through PutExceptionToVisit.
 * Captured images and barcodes are mirrored into a static stash, so a fragment recreated with the
 * parameterless constructor gets back the lists of the last constructed instance.
 */
using Android.Content;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AndroidX.Fragment.App;
using CalvaTo.Managers;
using Newtonsoft.Json;
using static CalvaTo.Managers.IExceptionDataUser;
using AlertDialog = Android.App.AlertDialog;

namespace CalvaTo.Fragments
{
    public abstract class ExceptionFragmentBase : Fragment, IExceptionDataUser
    {

        /// <summary>
        /// Static, so one stash is shared by every instance of every subclass; the most recently
        /// constructed fragment replaces it, and the mirror callbacks below write into whatever it
        /// holds at the time.
        /// </summary>
        private static ConstructParams reStartStash = null;

        /// <summary>
        /// Carries the lists a fragment starts with and doubles as the stash object; after
        /// construction the fragment's lists and these lists are kept in step by the callbacks.
        /// </summary>
        public class ConstructParams {               
            public List<Java.IO.File> CapturedImages { get; set; }
            public List<string> Barcodes { get; set; }
        }

        /// <summary>
        /// Both lists are given four callbacks (add, add range, remove, clear) that replay each
        /// change into the stash, so later edits survive a restart.
        /// </summary>
        public ExceptionFragmentBase(ConstructParams cp) : base()
        {
            // Clear the stash while filling the lists, then stash the incoming parameters, so the
            // recreated fragment and the stash refer to the same ConstructParams.
            reStartStash = null;
            Barcodes = new EFBList<string>(CapturedBarcodeAddExtend, CapturedBarcodeAddRangeExtend,
                CapturedBarcodeRemoveExtend, CapturedBarcodeClearExtend);
            CapturedImages = new EFBList<Java.IO.File>(CapturedImgAddExtend, CapturedImgAddRangeExtend,
                CapturedImgRemoveExtend, CapturedImgClearExtend);
            if(cp != null) 
            {
                if(cp.CapturedImages != null)
                {
                    // The stash is empty while filling from cp, so the mirror callbacks do not
                    // write into cp's own lists; the distinct add keeps repeated entries out of
                    // the fragment list.
                    CapturedImages.AddRangeDistinct(cp.CapturedImages);
                }
                if(cp.Barcodes != null)
                {
                    Barcodes.AddRangeDistinct(cp.Barcodes);
                }
                reStartStash = cp;
            }
            else
                reStartStash = new ConstructParams() {CapturedImages = new List<Java.IO.File>(),
                                                      Barcodes = new List<string>()};
        }

        /// <summary>
        /// Android recreates fragments through a public parameterless constructor; this one feeds
        /// the current stash back through the main constructor, which reloads its lists and
        /// re-stashes the same object.
        /// </summary>
        public ExceptionFragmentBase() : this(reStartStash)
        {
    
        }

        /// <summary>
        /// This and the seven methods below use null-conditional calls, so while the stash is null
        /// (during construction) a change only affects the fragment's own list.
        /// </summary>
        public void CapturedImgAddExtend(Java.IO.File file)
        {
            reStartStash?.CapturedImages?.Add(file);
        }
        public void CapturedImgAddRangeExtend(List<Java.IO.File> lst)
        {
            reStartStash?.CapturedImages?.AddRange(lst);
        }
        public void CapturedImgRemoveExtend(Java.IO.File file)
        {
            reStartStash?.CapturedImages?.Remove(file);
        }
        public void CapturedImgClearExtend()
        {
            reStartStash?.CapturedImages?.Clear();
        }

        public void CapturedBarcodeAddExtend(string bc)
        {
            reStartStash?.Barcodes?.Add(bc);
        }
        public void CapturedBarcodeAddRangeExtend(List<string> lst)
        {
            reStartStash?.Barcodes?.AddRange(lst);
        }
        public void CapturedBarcodeRemoveExtend(string bc) 
        {
            reStartStash?.Barcodes?.Remove(bc);
        }
        public void CapturedBarcodeClearExtend()
        {
            reStartStash?.Barcodes?.Clear();
        }

        /// <summary>
        /// When true, the photo requirement in ExceptionChecks counts as met without new captures
        /// and no upload is made; every spinner selection sets it back to false.
        /// </summary>
        public bool OldImgSet { get; set; }

        /// <summary>
        /// Nullable; ExceptionChecks reads it through Utils.NullBool with false as the fallback,
        /// and when it resolves to true all checks are skipped.
        /// </summary>
        public bool? BypassChecks { get; set; } = false;

        /// <summary>
        /// Set to true by SetPreviousException when there is nothing to restore; the next spinner
        /// event then forces position 0 and clears the flag instead of loading previous info.
        /// </summary>
        protected bool? mSelectionReset = false;

        public JsonVisit Visit { get; internal set; }

        public SubException SubExcept { get; set; }
        protected ExceptionContext mExceptionContext;
        protected Spinner mExceptionsSpinner;
        protected TextView mExceptionIntroTextView;
        protected EditText mExceptionInfo;
        protected ExceptionsAdapter mArrayAdapter;
        protected JsonPlannedPackage mSelectedPackage;
        protected String mIdent;
        protected UnitsScanFragment.ScanMode mScanningMode;
        protected Button mButtonDone;
        protected ImageButton mButtonRemoveException;
        protected ImageButton mButtonRemoveExceptionDisab;
        protected JsonException mCurrentException;

        protected AlertDialog mAlertDialog;

        protected List<SubException> mExceptions = null;

        protected ExceptionManager mExceptionManager;

        protected SubException mSelectedSubException;

        /// <summary>
        /// GetExceptions must run first because the adapter is built from mExceptions. The
        /// ItemSelected handler is attached last, after the adapter, the buttons and the initial
        /// selection of position 0 are in place.
        /// </summary>
        protected void InitExceptionComponents(View view, Func<string, bool> hasCodeException, ExceptionContext overrideContext = ExceptionContext.NONE) 
        {        
            GetExceptions(overrideContext);

            mExceptionManager = new ExceptionManager(this);
            mExceptionsSpinner = view.FindViewById<Spinner>(Resource.Id.spinnerExceptions);
            mExceptionIntroTextView = view.FindViewById<TextView>(Resource.Id.textViewExceptionIntro);
            mExceptionInfo = view.FindViewById<EditText>(Resource.Id.textViewDetails);
            mButtonRemoveException = view.FindViewById<ImageButton>(Resource.Id.buttonRemoveEx);
            mButtonRemoveExceptionDisab = view.FindViewById<ImageButton>(Resource.Id.buttonRemoveExDisab);
            mButtonRemoveException.Click += ButtonRemoveException_Click;
            mArrayAdapter = new ExceptionsAdapter(Activity, mExceptions, hasCodeException);
            mExceptionsSpinner.Adapter = mArrayAdapter;
            mExceptionsSpinner.SetSelection(0);
            mButtonDone = view.FindViewById<Button>(Resource.Id.buttonDoneLoading);
            mButtonDone.Text = GetString(Resource.String.save_exception);
            // The returned Task is discarded, so exceptions thrown after the first await in a
            // subclass's handler are not seen here.
            mButtonDone.Click += (object s, EventArgs e) => { ButtonDone_ClickAsync(s, e); };
            // In browsing mode the subclass decides what to show; otherwise the active remove
            // button is shown and the disabled one hidden.
            if (SelectedRouteFragment.BrowsingMode)
                SetBrowsingMode();
            else
            {
                mButtonRemoveException.Visibility = ViewStates.Visible;
                mButtonRemoveExceptionDisab.Visibility = ViewStates.Gone;
            }
            mExceptionsSpinner.ItemSelected += ExceptionsSpinner_ItemSelected;
        }


        /// <summary>
        /// An override context other than NONE takes precedence over mExceptionContext.
        /// </summary>
        protected virtual void GetExceptions(ExceptionContext overrideContext)
        {
            if (overrideContext == ExceptionContext.NONE)
            {
                mExceptions = Utils.GetExceptions(mExceptionContext);
            }
            else 
            {
                mExceptions = Utils.GetExceptions(overrideContext);
            }
        }

        protected virtual void SetBrowsingMode() 
        { 
        }
        public JsonPlannedPackage MSelectedPackage { get { return mSelectedPackage; } }
        public UnitsScanFragment.ScanMode MScanningMode { get { return mScanningMode; } }
        public SelectedRouteFragment SelectedRouteFrag
        {
            get
            {
                return (SelectedRouteFragment)FragmentManager.FindFragmentByTag("selectedRouteFragment");
            }
        }

        /// <summary>
        /// Builds a signed acknowledgement and sends the selected sub-exception, free text,
        /// package, ident and uploaded image URI to the route fragment. Each exception it returns
        /// is also forwarded to RouteScanNeed for the selected visit; a null result is passed back
        /// without forwarding.
        /// </summary>
        protected virtual List<JsonException> PutExceptionToVisit(SubException item)
        {
            var acknowledge = GetAck();
            bool isPickup = false;
            // Every fragment except PackageInfoFragment reports the exception as a pickup.
            if (!(this is PackageInfoFragment))
            {
                isPickup = true;
            }
            var task = GetTaskBasedOnFragment();

            // Only ProductGroupInfoFragment and UnloadCargoFragment report the LOADING context.
            var exContext = this is ProductGroupInfoFragment || this is UnloadCargoFragment ? ExContext.LOADING : ExContext.NONE;

            var exlst = SelectedRouteFragment.Current.UpdateExceptiontoVisit(item.Code, task, mExceptionInfo.Text, mSelectedPackage, 
                mIdent, imageUri, acknowledge, isPickup, exContext: exContext);
            if (exlst != null)
            {
                foreach (var ex in exlst)
                    RouteScanNeed.Instance.UpdateException(SelectedRouteFrag.SelectedVisit, ex);
            }
            return exlst;
        }

        /// <summary>
        /// Restores an earlier exception into the spinner. It does nothing when a real
        /// sub-exception (code other than "0000") is already selected, so a user's choice is not
        /// overwritten. A null comparison means there is nothing to restore: the spinner and text
        /// are cleared and mSelectionReset is raised.
        /// </summary>
        protected virtual void SetPreviousException(Func<JsonException, bool> comparison)
        {
            if (mSelectedSubException != null)
            {
                if (!mSelectedSubException.Code.Equals("0000"))
                {
                    return;
                }
            }
            string task = GetTaskBasedOnFragment();
            if (comparison != null)
            {
                JsonException jex = null;
                // For a single package the package's exceptions are reloaded from the database,
                // then the one for this fragment's task is looked up; if the visit lacks a
                // matching code and ident it is added to the visit and the visit is saved.
                if (this is PackageInfoFragment)
                {
                    DataBaseMngr.UpdateJsonPkgExceptions(mSelectedPackage);
                    SetSelected(mSelectedPackage, "");
                    var pkgEx = mSelectedPackage.Exceptions?.FirstOrDefault((e) => e.Task == task);
                    if (pkgEx != null)
                    {
                        var visitEx = Visit.Exceptions?.FirstOrDefault((e) => e.Code == pkgEx.Code && e.PackageIdent == pkgEx.PackageIdent);
                        if (visitEx == null)
                        {
                            EnsureExceptions();
                            Visit.Exceptions.Add(pkgEx);
                            SelectedRouteFrag.UpdateVisit(Visit);
                        }
                        jex = pkgEx;
                    }
                }
                else
                {
                    // Other fragments look only at visit-level exceptions (no CargoName) for this
                    // task that also pass the caller's comparison.
                    jex = Visit.Exceptions?.FirstOrDefault((e) => e.CargoName == null && e.Task == task && comparison(e));
                }
                
                if (jex != null)
                {
                    // mCurrentException is set even if the code is not in the adapter; the spinner
                    // and text change only when a position is found.
                    int pos = mArrayAdapter.GetItemPositionByCode(jex.Code);
                    mCurrentException = jex;
                    if (pos != -1)
                    {
                        mExceptionsSpinner.SetSelection(pos);
                        mExceptionInfo.Text = jex.Info;
                    }
                }
            } 
            else 
            {
                mExceptionsSpinner.SetSelection(0);
                mExceptionInfo.Text = "";
                mSelectionReset = true;
            }
        }

        /// <summary>
        /// The parameter shadows the field of the same name. In group mode the first child
        /// package's first exception without a CargoName is used, and a non-empty task must match
        /// it: with task "pick" and an exception task "drop" the result is null and nothing is
        /// selected.
        /// </summary>
        protected void SetSelected(JsonPlannedPackage mSelectedPackage, string task = "")
        {
            JsonException ex = null;
            if (EditingSinglePkgExceptions()) 
            {
                ex = mSelectedPackage.Exceptions?.FirstOrDefault();
            }
            else 
            {
                var pkg = mSelectedPackage.Packages.FirstOrDefault();
                ex = pkg.Exceptions.FirstOrDefault((ex) => ex.CargoName == null);
                ex = (task == "" ? ex : (ex.Task == task ? ex : null));
            }
            if (ex == null)
                return;
            var se = mExceptions.FirstOrDefault((e) => e.Code == ex.Code);
            if (se == null)
                return;
            var index = mExceptions.IndexOf(se);
            if (index == -1)
                return;
            // Selection errors are swallowed, and mCurrentException is only set if SetSelection
            // returned.
            try
            {
                mExceptionsSpinner.SetSelection(index);
                mCurrentException = ex;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Fetched from DatabaseManager on every access rather than cached.
        /// </summary>
        public IDatabaseManager DataBaseMngr { get { return DatabaseManager.GetDatabaseManager(); } }


        /// <summary>
        /// Visit.Exceptions may be null; callers that add to it must call this first.
        /// </summary>
        protected void EnsureExceptions()
        {
            if (Visit.Exceptions == null)
            {
                Visit.Exceptions = new List<JsonException>();
            }
        }

        /// <summary>
        /// Package and visit records are removed before the current exception is handled, then the
        /// spinner goes back to entry 0, which assumes mExceptions is not empty.
        /// RemoveCurrentException runs before RouteScanNeed is notified and reads
        /// mCurrentException, so the order matters. Subclass data is cleared in both branches.
        /// </summary>
        protected void ButtonRemoveException_Click(object sender, EventArgs e)
        {
            RemoveExceptionFromPkg();
            RemoveExceptionFromVisit();
            if (mCurrentException != null)
            {
                mExceptionsSpinner.SetSelection(0);
                this.mSelectedSubException = mExceptions.ElementAt(0);
                mExceptionInfo.Text = "";
                RemoveCurrentException();
                if (RouteScanNeed.Instance != null)
                {
                    RouteScanNeed.Instance.RemoveException(this.Visit, mCurrentException);
                }
            }
            else
            {
                mExceptionsSpinner.SetSelection(0);
                this.mSelectedSubException = mExceptions.ElementAt(0);
            }
            ClearSpecificExceptionData();
        }


        /// <summary>
        /// Matches the visit exception by the code of the package's first exception and the package
        /// identity, then removes it both from memory and from the database.
        /// </summary>
        protected virtual void RemoveExceptionFromVisit() {
            if (mSelectedPackage != null && mSelectedPackage.Exceptions != null && mSelectedPackage.Exceptions.Count > 0)
            {
                var pkgEx = mSelectedPackage.Exceptions.FirstOrDefault();
                var jsonException = Visit.Exceptions?.FirstOrDefault((ex) => ex.Code == pkgEx.Code && ex.PackageIdent == mSelectedPackage.PackageIdentity);
                if (jsonException != null)
                {
                    Visit.Exceptions.Remove(jsonException);
                    DatabaseManager.GetDatabaseManager().RemoveExceptionFromVisit(Visit, jsonException);
                }
            }
        }
        protected abstract void ClearSpecificExceptionData();

        /// <summary>
        /// The database record is removed before the in-memory list entry; any error from either
        /// step is swallowed.
        /// </summary>
        protected virtual void RemoveExceptionFromPkg()
        {
            try
            {
                if (mSelectedPackage != null)
                {
                    DatabaseManager.GetDatabaseManager().RemoveExceptionFromPkg(mSelectedPackage);
                    if (mCurrentException != null)
                    {
                        mSelectedPackage.Exceptions.Remove(mCurrentException);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Position 0 is treated as "no exception". For other positions the package and visit get
        /// the sub-exception; for 0 they are reset. The package update always runs before the visit
        /// update.
        /// </summary>
        protected virtual void ExceptionsSpinner_ItemSelected(object sender, Android.Widget.AdapterView.ItemSelectedEventArgs e)
        {
            ClearSpecificExceptionData();
            OldImgSet = false;
            // On a normal selection, fragments other than FreeExceptionFragment refill the info
            // text from the subclass's earlier record for the chosen code; when none is found the
            // text is cleared.
            if(mSelectionReset == false)
            {
                if (!(this is FreeExceptionFragment))
                {
                    var code = mExceptions.ElementAt(mExceptionsSpinner.SelectedItemPosition).Code;
                    var info = TryGetPreviousExceptionInfo(code);
                    if (info.Item1)
                        mExceptionInfo.Text = info.Item2 != null ? info.Item2 : "";
                    else
                        mExceptionInfo.Text = "";
                }
            }
            else 
            {
                // A pending reset forces the spinner back to position 0 and consumes the flag.
                mExceptionsSpinner.SetSelection(0);
                mSelectionReset = false;
            }
            // The selected sub-exception follows the event's position, not SelectedItemPosition,
            // and its intro text (or an empty string) is shown when the intro view exists.
            mSelectedSubException = mExceptions.ElementAt(e.Position);
            if(mExceptionIntroTextView != null)
            {
                if (mSelectedSubException.Intro != null)
                {
                    mExceptionIntroTextView.Text = mSelectedSubException.Intro;
                }
                else
                {
                    mExceptionIntroTextView.Text = "";
                }
            }
            if (e.Position != 0)
                PackageExceptionSet(sender, e, mExceptions.ElementAt(e.Position));
            else
                PackageExceptionReset(mExceptions.ElementAt(e.Position));
            if (e.Position != 0)
                VisitExceptionSet(sender, e, mExceptions.ElementAt(e.Position));
            else
                VisitExceptionReset(mExceptions.ElementAt(e.Position));
        }

        protected abstract Tuple<bool, string> TryGetPreviousExceptionInfo(string code);

        protected void VisitExceptionReset(SubException subException)
        {
            if (subException.ForRouteVisit)
            {
            }
        }

        /// <summary>
        /// Only for a group: when the sub-exception applies to the route visit, every child package
        /// is given the fragment's task and saved through SetPackageExceptionTask.
        /// </summary>
        protected void VisitExceptionSet(object sender, Android.Widget.AdapterView.ItemSelectedEventArgs e, SubException subException)
        {
            if (!EditingSinglePkgExceptions() && mSelectedPackage != null)
            {
                var task = GetTaskBasedOnFragment();
                if (mSelectedPackage.Packages != null)
                {
                    if (subException.ForRouteVisit)
                    {
                        foreach (var item in mSelectedPackage.Packages)
                        {
                            item.Task = task;
                            DatabaseManager.GetDatabaseManager().SetPackageExceptionTask(item, false, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only for a single package. The task comes from the pick/drop flags; if neither flag is
        /// set the package keeps its previous task. The package's exception list is replaced by one
        /// new exception carrying the code, the intro as info and that task, then saved.
        /// </summary>
        protected void PackageExceptionSet(object sender, Android.Widget.AdapterView.ItemSelectedEventArgs e, SubException subException)
        {
            if (EditingSinglePkgExceptions())
            {
                // An exception valid for both pick and drop gets no task.
                if (subException.ForPick && subException.ForDrop)
                {
                    mSelectedPackage.Task = null;
                }
                else if (subException.ForPick)
                {
                    mSelectedPackage.Task = "pick";
                }
                else if (subException.ForDrop)
                {
                    mSelectedPackage.Task = "drop";
                }
            
                mSelectedPackage.Exceptions = new List<JsonException>() 
                { 
                    new JsonException()
                    {
                        Code = subException.Code,
                        Info = subException.Intro,
                        Task = mSelectedPackage.Task
                    }
                };

                DatabaseManager.GetDatabaseManager().SetPackageExceptionTask(mSelectedPackage, false, false);
            }
        }

        /// <summary>
        /// Clears the task and exceptions of a single package and saves it, but only when entry 0
        /// is marked ForParcel.
        /// </summary>
        protected void PackageExceptionReset(SubException subException)
        {
            if (subException.ForParcel)
            {
                if (EditingSinglePkgExceptions())
                {
                    mSelectedPackage.Task = null;
                    mSelectedPackage.Exceptions = new List<JsonException>();
                    DatabaseManager.GetDatabaseManager().SetPackageExceptionTask(mSelectedPackage, false, false);
                }
            }
        }

        /// <summary>
        /// True for a selected package that has no child Packages; a group (Packages set) or no
        /// selection gives false.
        /// </summary>
        protected bool EditingSinglePkgExceptions()
        {
            return mSelectedPackage != null && mSelectedPackage.Packages == null ? true : false;
        }

        /// <summary>
        /// LASTAUS maps to "pick" and PURKU to "drop". For LASTAUSPURKU a package with a task keeps
        /// it; otherwise Scanned gives "pick", then UnloadScanned gives "drop", then the scan mode
        /// decides (Load is "pick", Unload is "drop"). Any other case returns "".
        /// </summary>
        private string GetTask()
        {
            var task = "";
            if (Visit.ActionEvent == ActionEvent.LASTAUS)
            {
                task = "pick";
            }
            else if (Visit.ActionEvent == ActionEvent.PURKU)
            {
                task = "drop";
            }
            else if (Visit.ActionEvent == ActionEvent.LASTAUSPURKU)
            {
                if (mSelectedPackage != null && string.IsNullOrEmpty(mSelectedPackage.Task))
                {
                    if (mSelectedPackage.Scanned)
                    {
                        task = "pick";
                    }
                    else if (mSelectedPackage.UnloadScanned)
                    {
                        task = "drop";
                    }
                    if (string.IsNullOrEmpty(task))
                    {
                        if (mScanningMode == UnitsScanFragment.ScanMode.Load)
                        {
                            task = "pick";
                        }
                        else if (mScanningMode == UnitsScanFragment.ScanMode.Unload)
                        {
                            task = "drop";
                        }
                    }
                }
                else if (mSelectedPackage != null)
                {
                    task = mSelectedPackage.Task;
                }
            }
            return task;
        }

        //Prevent exception duplication!
        protected void EnableDoneBtnWithDelay()
        {
            // Waits 1.5 s off the UI thread, then re-enables the button on the UI thread; any
            // error doing so is logged instead of thrown.
            Task.Run(async () =>
            {
                await Task.Delay(1500);
                Activity.RunOnUiThread(() =>
                {
                    try
                    {
                        mButtonDone.Enabled = true;
                    }
                    catch (Exception ex)
                    {
                        Utils.Log(ex);
                    }
                });
            });
        }

        protected abstract Task ButtonDone_ClickAsync(object sender, EventArgs e);

        /// <summary>
        /// Adding through CapturedImages also updates the stash. The map keeps one entry per code
        /// holding the file's hash code, and a second capture for the same code replaces the first.
        /// </summary>
        public void AddCapturedImg(string code, Java.IO.File file)
        {
            CapturedImages.Add(file);
            if (BarcodeToFileHashMap == null)
            {
                BarcodeToFileHashMap = new Dictionary<string, int>();
            }
            if (BarcodeToFileHashMap.ContainsKey(code))
            {
                BarcodeToFileHashMap.Remove(code);
            }
            BarcodeToFileHashMap.Add(code, file.GetHashCode());
        }

        /// <summary>
        /// Returns true when saving must stop because an alert was shown, and false to go on. Free
        /// text is checked before the photo. If a photo is required and none exists, a dialog lets
        /// the user start a capture for the package and stops the save. Otherwise the first
        /// captured image is uploaded and its URI is kept for PutExceptionToVisit.
        /// </summary>
        protected async Task<bool> ExceptionChecks()
        {
            if (Utils.NullBool(BypassChecks, false))
                return false;

            if (mSelectedSubException.RequiresFreeText)
            {
                if (mExceptionInfo.Text.Length == 0)
                {
                    SimpleAlertDialog("Syötä vaadittu lisätieto.");
                    return true;
                }
            }
            if (mSelectedSubException.RequiresPhoto)
            {
                if (!OldImgSet)
                {
                    if (CapturedImages == null || CapturedImages.Count == 0)
                    {
                        var alert = new AlertDialog.Builder(Activity);
                        alert.SetCancelable(false);
                        alert.SetMessage("Ota valokuva kollista.");
                        alert.SetPositiveButton(Activity.Resources.GetString(Resource.String.ok), (se, ev) =>
                        {
                            // The barcode is recorded before capture starts so the captured image
                            // can later be tied to this package.
                            CurrentImageBarcode = mSelectedPackage.PackageIdentity;
                            mExceptionManager.CaptureImage(mSelectedPackage.PackageIdentity, 4);
                        });
                        mAlertDialog = alert.Create();
                        mAlertDialog.Show();
                        return true;
                    }
                }
                if (!OldImgSet)
                {
                    var request = new NewFileRequest(CapturedImages[0], "image/jpeg");
                    var result = await request.SendNewFile();
                    // imageUri is set only when the result has a "success" entry holding a
                    // JsonImage; otherwise it keeps its previous value.
                    if (result.TryGetValue("success", out var obj))
                    {
                        if (obj is JsonImage)
                        {
                            imageUri = ((JsonImage)obj).ImageUri;
                        }
                    }
                }
            }
            return false;
        }


        public List<string> RemovedIdents { get; set; }
        /// <summary>
        /// Set to the package identity just before a photo capture is started from ExceptionChecks.
        /// </summary>
        public string CurrentImageBarcode { get; set; }

        /// <summary>
        /// Nothing is removed for a missing code or the "0000" code. A single package is removed as
        /// one entry; a group is removed package by package, and RouteScanNeed is told of each
        /// removal.
        /// </summary>
        protected virtual void RemoveCurrentException()
        {
            var task = GetTaskBasedOnFragment();
            if (mCurrentException != null && mCurrentException.Code != null &&
                !mCurrentException.Code.Equals("0000"))
            {
                if (EditingSinglePkgExceptions())
                {
                    SelectedRouteFrag.RemoveExceptionFromVisit(mSelectedPackage, mCurrentException, task);
                    RouteScanNeed.Instance.RemoveException(Visit, mCurrentException);
                }
                else if (mSelectedPackage != null)
                {
                    foreach (var pkg in mSelectedPackage.Packages)
                    {
                        SelectedRouteFrag.RemoveVisitExceptionFromVisit(pkg, mCurrentException, task);
                        RouteScanNeed.Instance.RemoveVisitException(Visit, pkg);
                    }
                }
            }
        }

        /// <summary>
        /// Filled by ExceptionChecks after a successful upload and passed to
        /// UpdateExceptiontoVisit.
        /// </summary>
        protected string imageUri;

        /// <summary>
        /// Builds a new acknowledgement on each call from the signer name, content type and base64
        /// signature properties, timestamped now and marked as an exception acknowledgement.
        /// </summary>
        public JsonCustomerAcknowledgement GetAck()
        {
            var acknowledge = new JsonCustomerAcknowledgement();
            acknowledge.SignTime = Utils.GetDateNow();
            acknowledge.SignerName = nameClarification;
            acknowledge.Signature = new JsonSignature();
            acknowledge.Signature.ContentType = new JsonContentType();
            acknowledge.Signature.ContentType.ContentType = contentType;
            acknowledge.Signature.Base64 = autographDataAsBase64String;
            acknowledge.ExceptionAck = true;
            return acknowledge;
        }

        public string nameClarification { get; set; }
        public string contentType { get; set; }
        public string autographDataAsBase64String { get; set; }

        /// <summary>
        /// For PackageInfoFragment the task follows the previous caller: UnloadCargoFragment gives
        /// "drop", ProductGroupInfoFragment and LoadEndPackagesFragment give "pick", and the wizard
        /// or its view holder gives WizardFragment.Task. Other fragments use their own type, and
        /// anything unmatched gives "".
        /// </summary>
        protected string GetTaskBasedOnFragment()
        {
            if (this is PackageInfoFragment)
            {
                var pif = this as PackageInfoFragment;
                if (pif.PreviousCaller is UnloadCargoFragment)
                {
                    return "drop";
                }
                if (pif.PreviousCaller is ProductGroupInfoFragment || pif.PreviousCaller is UnloadCargoFragment)
                {
                    return "pick";
                }
                if (pif.PreviousCaller is LoadEndPackagesFragment)
                {
                    return "pick";
                }
                if (pif.PreviousCaller is WizardFragment.JPPExepViewHolder || pif.PreviousCaller is WizardFragment)
                {
                    return WizardFragment.Task;
                }
            }
            else
            {
                if (this is UnloadCargoFragment)
                {
                    return "drop";
                }
                else if (this is ProductGroupInfoFragment)
                {
                    return "pick";
                }
            }
            return "";
        }

        protected void SimpleAlertDialog(string alertText)
        {
            var alert = new AlertDialog.Builder(Activity);
            alert.SetCancelable(false);
            alert.SetMessage(alertText);
            alert.SetPositiveButton(Activity.Resources.GetString(Resource.String.ok), (s, e) => { });
            mAlertDialog = alert.Create();
            mAlertDialog.Show();
        }

        public Android.App.Activity GetActivity()
        {
            return Activity;
        }

        /// <summary>
        /// Explicit interface implementation with an empty body, so it is reachable only through
        /// IExceptionDataUser.
        /// </summary>
        void IExceptionDataUser.SignatureAdded()
        {

        }

        /// <summary>
        /// Maps a code to the hash code of the last file captured for it, as filled by
        /// AddCapturedImg.
        /// </summary>
        protected Dictionary<string, int> BarcodeToFileHashMap { get; set; }
        public bool SettingPreviousData { get; set; } = false;
        public EFBList<string> Barcodes { get; set; }
        public EFBList<Java.IO.File> CapturedImages { get; set; }

        /// <summary>
        /// Re-enables the done button on every resume if the view has been bound.
        /// </summary>
        public override void OnResume()
        {
            if (mButtonDone != null)
                mButtonDone.Enabled = true;
            base.OnResume();
        }

        /// <summary>
        /// The disabled remove button stays hidden in both branches; the other exception controls
        /// follow UnitsScanFragment.ShowExceps.
        /// </summary>
        protected void HandleExceptionsVisibility()
        {
            if (!UnitsScanFragment.ShowExceps)
            {            
                mExceptionsSpinner.Visibility = ViewStates.Gone;
                mExceptionIntroTextView.Visibility = ViewStates.Gone;
                mExceptionInfo.Visibility = ViewStates.Gone;
                mButtonRemoveException.Visibility = ViewStates.Gone;
                mButtonRemoveExceptionDisab.Visibility = ViewStates.Gone;
            }
            else
            {
                mExceptionsSpinner.Visibility = ViewStates.Visible;
                mExceptionIntroTextView.Visibility = ViewStates.Visible;
                mExceptionInfo.Visibility = ViewStates.Visible;
                mButtonRemoveException.Visibility = ViewStates.Visible;
                mButtonRemoveExceptionDisab.Visibility = ViewStates.Gone;
            }
        }
    }
}
