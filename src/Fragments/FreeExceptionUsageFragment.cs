/*
 * Lets the user report an exception for scanned packages. A button opens a multi-select list of
 * ScannedPackages, and the chosen identities are appended to the barcode field. Done builds an
 * ExceptionRequest, passes it to DoneHandler and triggers back navigation on the routes activity.
 * Constructor arguments are also kept in a static stash, so the parameterless constructor, which
 * Android uses when it recreates a fragment, restores the same activity getter, packages, context
 * and handler. OnStart registers a back-button handler with the routes activity, and OnDestroy
 * removes it with an equal tuple.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using Java.IO;
using Java.Lang;
using Android.Content.Res;
using CalvaTo;
using Android.Provider;
using CalvaTo.DataModels;

namespace CalvaTo.Fragments
{
    internal class FreeExceptionUsageFragment : FreeExceptionFragment
    {

        public FreeExceptionUsageFragment(ConstructParams cp)
        {
            // The stash is written even when cp is null, so a null argument also clears what later
            // re-creations will pick up.
            ReStartStash = cp;
            if (cp != null)
            {
                ActivityInUse = cp.ActivityInUse;
                ScannedPackages = cp.ScannedPackages;
                ExcepsContext = cp.ExcepsContext;
                DoneHandler = cp.DoneHandler;
            }
            done_pressed = false;
        }

        /// <summary>
        /// Reuses whichever params were stashed last; if none were ever stashed, the copied
        /// properties keep their default values.
        /// </summary>
        public FreeExceptionUsageFragment() : this(ReStartStash)
        {
        }

        public class ConstructParams 
        {       
            public Func<Android.App.Activity> ActivityInUse { get; set; }
            public List<Package> ScannedPackages { get; set; }
            public ExceptionContext ExcepsContext { get; set; }
            public Action<ExceptionRequest> DoneHandler { get; set; }
        }

        // Start into the fragment again after screen rotation or similar.
        private static ConstructParams ReStartStash = null;

        private bool done_pressed;

        public Action<ExceptionRequest> DoneHandler { get; set; }

        public AppCompatButton ButtonSelectBarcodes { get; set; }    
        public ExceptionRequest ExceptionRequest { get; set; }
        public List<Package> ScannedPackages { get; set; }

        public ExceptionContext ExcepsContext { get; internal set; }
        public SelectItemFragment<Package> SelItemFrg { get; private set; }

        /// <summary>
        /// ExceptionContext.NONE means no override was given, so the context from the construct
        /// params is used.
        /// </summary>
        protected override void GetExceptions(ExceptionContext overrideContext)
        {
            if (overrideContext == ExceptionContext.NONE)
                mExceptions = Utils.GetExceptions(ExcepsContext);
            else
                mExceptions = Utils.GetExceptions(overrideContext);
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            
            mExceptionContext = ExcepsContext;
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);

            ButtonSelectBarcodes = view.FindViewById<AppCompatButton>(Resource.Id.buttonSelectBarcodes);
            ButtonSelectBarcodes.Visibility = ViewStates.Visible;

            ButtonSelectBarcodes.Click += ButtonSelectBarcodes_Click;
        }

        private void ButtonSelectBarcodes_Click(object sender, EventArgs e)
        {
            SelItemFrg = new SelectItemFragment<Package>();
            
            // InfoTxt is set through the type name, so it is static and applies to every
            // SelectItemFragment<Package>, not only this instance.
            SelectItemFragment<Package>.InfoTxt = "Valitse viivakoodit";
            SelItemFrg.SetItems(ScannedPackages);
            SelItemFrg.ItemToString = (pkg) => pkg.PackageIdentity;
            SelItemFrg.HandleSelected = (selection) =>
            {
                // An empty selection leaves the barcode field untouched.
                if (selection.Count() > 0)
                {
                    var addValue = string.Join(',', selection.Select(s => s.PackageIdentity));
                    var existingText = editTextBarcode.Text;
                    // Appends rather than replaces, and does not remove duplicates: an existing
                    // "A1" plus selected B2 and B3 gives "A1,B2,B3", while a blank field gives
                    // "B2,B3".
                    editTextBarcode.Text = string.IsNullOrWhiteSpace(existingText) ? addValue : string.Join(',', existingText, addValue);
                }
            };

            // The selection dialog is shown through the routes activity's fragment manager rather
            // than this fragment's own.
            var transaction = RoutesActivity.CurrentRoutesAct.SupportFragmentManager.BeginTransaction();

            SelItemFrg.Show(transaction, "selectItemFragment");
        }

        protected override async Task ButtonDone_ClickAsync(object sender, EventArgs e)
        {
            // Ignores repeated taps while a request is being built. The flag is cleared only when
            // input validation fails, so after a successful submit further presses do nothing.
            if (done_pressed)
                return;
            done_pressed = true;

            if (!CheckInputs())
            {
                done_pressed = false;
                return;
            }

            FormException();

            // With no DoneHandler the request is still built into ExceptionRequest but is not
            // delivered anywhere.
            DoneHandler?.Invoke(ExceptionRequest);

            ((Android.App.Activity)RoutesActivity.CurrentRoutesAct).OnBackPressed();
        }

        private void FormException()
        {
            // If terminals is null, the terminal argument becomes null instead of an indexed
            // element.
            ExceptionRequest = new ExceptionRequest(Barcodes, mSelectedSubException,
                                                    editTextAdditionalInfo.Text,
                                                    CapturedImages, 
                                                    terminals?[selectedTerminalPosition], 
                                                    nameClarification, contentType, autographDataAsBase64String);
        }

        public override void OnStart()
        {
            // Registration and removal pass separately built (this, HandleBackButtonPressed)
            // tuples; they match because delegates to the same method on the same instance compare
            // equal.
            RoutesActivity.CurrentRoutesAct.RegisterFragmentBackBtnHandler((this, HandleBackButtonPressed));

            base.OnStart();
        }

        public override void OnDestroy() 
        {
            RoutesActivity.CurrentRoutesAct.RemoveFragmentBackBtnHandler((this, HandleBackButtonPressed));
            base.OnDestroy();
        }

        private async Task<bool> HandleBackButtonPressed() 
        {
            // While visible, pops the activity's back stack and reports the press as handled;
            // otherwise it returns false.
            if (IsVisible)
            {
                Activity?.SupportFragmentManager.PopBackStack();
                return true;
            }
            return false;
        }
    }
}
