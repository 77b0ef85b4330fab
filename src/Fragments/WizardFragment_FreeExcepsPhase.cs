/*
 * The FreeExcepsPhase part lets the user record exceptions for freely scanned packages and lists
 * the ones already recorded. InputException_Click turns the phase's Status into a drop or pick
 * context, adds the parcel flag, and opens a FreeExceptionUsageFragment. That fragment's done
 * handler passes the finished ExceptionRequest to FreeVisitMngr.AddException. SetupRecyclerView
 * binds FreeVisitMngr.FreeExceptions to a list. Each row shows the sub-exception title, shows its
 * barcodes when tapped, and asks the manager to remove it when its delete view is tapped.
 */
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using CalvaTo.Adapters;
using CalvaTo.DataModels;
using CalvaTo.NLog;
using CalvaTo.utils;
using Newtonsoft.Json;
using static AndroidX.ViewPager.Widget.ViewPager;
using static CalvaTo.RoutesActivity;

namespace CalvaTo.Fragments;


public partial class WizardFragment : FragmentLogger, IOnPageChangeListener
{
    public partial class FreeExcepsPhase : Phase
    {
        private void InputException_Click(object sender, EventArgs e)
        {

            ExceptionContext context = ExceptionContext.NONE;

            // Statuses not listed here leave the context at NONE, so only FOR_PARCEL ends up set
            // after the OR below. For example, DeliveredPackage gives FOR_DROP | FOR_PARCEL, and
            // GroundLoading gives FOR_PICK | FOR_PARCEL.
            switch(Status)
            {
                case RoutesActivity.ScannedPackageStatus.DeliveredPackage:
                    context = ExceptionContext.FOR_DROP;
                    break;
                case RoutesActivity.ScannedPackageStatus.UnloadToTerminal:
                    context = ExceptionContext.FOR_DROP;
                    break;
                case RoutesActivity.ScannedPackageStatus.GroundLoading:
                    context = ExceptionContext.FOR_PICK;
                    break;
                case RoutesActivity.ScannedPackageStatus.DriverReturnPickup:
                    context = ExceptionContext.FOR_PICK;
                    break;
                case RoutesActivity.ScannedPackageStatus.DeliveryLoading:
                    context = ExceptionContext.FOR_PICK;
                    break;
            }

            // The parcel flag is ORed in for every status, so the fragment always gets a flag
            // combination and never a single drop or pick value.
            context |= ExceptionContext.FOR_PARCEL;

            // The fragment works on the packages published in PFreeScanningPackages and passes its
            // result back only through DoneHandler.
            FreeExceptionUsageFragment freeExceptionUsageFragment = new FreeExceptionUsageFragment(new FreeExceptionUsageFragment.ConstructParams()
            {
                ActivityInUse = () => RoutesActivity.Current,
                ScannedPackages = FreeVisitMngr.PFreeScanningPackages,
                ExcepsContext = context,
                DoneHandler = (ExceptionRequest ex) =>
                {
                    FreeVisitMngr.AddException(ex);
                }
            });

            // The images and the static SignList are reset before the fragment is shown, so data
            // left from an earlier use does not carry into this exception.
            freeExceptionUsageFragment.CapturedImages?.Clear();
            FreeExceptionFragment.SignList = new List<(string InvoiceAddr, string LastName, string FirstName, string Title)>();
            RoutesFragment.Current.ShowFragment(freeExceptionUsageFragment, "freeExceptionUsageFragment");
        }

        #region RecyclerView

        private void SetupRecyclerView()
        {
            // A null list is replaced with an empty one before binding, so the adapter always
            // receives a list object.
            if (FreeVisitMngr.FreeExceptions == null)
            {
                FreeVisitMngr.FreeExceptions = new List<ExceptionRequest>();
            }
            Adapter = new GenericAdapter<ExceptionRequest, JFExceptionViewHolder>(FreeVisitMngr.FreeExceptions, (viewHolder, item) =>
            {
                viewHolder.Bind(item);
            },
            (ViewGroup parent, int viewType) =>
            {
                // Each row holder gets this phase and the wizard's activity along with the
                // inflated row view.
                return new JFExceptionViewHolder(LayoutInflater
                   .From(parent.Context).Inflate(Resource.Layout.FreeExceptionUsageItemRow, parent, false), this, WizardFragment.Current.Activity);
            });


            var linearLayoutManager = new LinearLayoutManager(WizardFragment.Current.Activity);
            RecycleView.SetLayoutManager(linearLayoutManager);
            RecycleView.SetAdapter(Adapter);
            Adapter.NotifyDataSetChanged();
        }

        #endregion

        /// <summary>
        /// Row holder for one recorded exception. Its click handlers are attached once in the
        /// constructor and act on whichever exception Bind stored last.
        /// </summary>
        public class JFExceptionViewHolder : RecyclerView.ViewHolder
        {
            public TextView ItemTxt { get; set; }
            public TextView TextViewX { get; set; }
            public ExceptionRequest Item { get; private set; }
            public FreeExcepsPhase FDEPhase { get; }
            public FragmentActivity Activity { get; }

            public JFExceptionViewHolder(View view, FreeExcepsPhase FDEPhase, FragmentActivity activity) : base(view)
            {
                this.FDEPhase = FDEPhase;
                Activity = activity;
                ItemTxt = view.FindViewById<TextView>(Resource.Id.textViewStartDate);
                TextViewX = view.FindViewById<TextView>(Resource.Id.textViewDelete);

                // The delete view is forced visible, so every row offers removal.
                TextViewX.Visibility = ViewStates.Visible;

                // Item is read when the click happens, not when the handler is attached, so a
                // reused holder shows the barcodes of its current exception.
                ItemTxt.Click += (object sender, EventArgs e) =>
                {
                    Utils.ShowAlert(string.Join('\n', Item.Barcodes));
                };

                TextViewX.Click += (object sender, EventArgs e) =>
                {
                    // Removal goes through the phase-level FreeVisitMngr, reached through the type
                    // name and not through the FDEPhase instance.
                    FreeExcepsPhase.FreeVisitMngr.RemoveFreeDeliveryException(Item);
                };
            }

            internal void Bind(ExceptionRequest excep)
            {
                Item = excep;
                // The row text is the sub-exception's title. The barcodes appear only on tap.
                ItemTxt.Text = excep.SubException.Title;
                Refresh();
            }

            public void Refresh()
            {

            }
        }
    }
}
