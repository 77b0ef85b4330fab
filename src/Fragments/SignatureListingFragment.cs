/*
 * A frameless dialog that lists packages waiting for a signature and lets the user remove each
 * one. The static Init must be called before the dialog is shown, because the adapter is built on
 * the static mPackages list and Done hands that list back to mSignatureActivity. Removing a row
 * asks for confirmation, records the package in SignatureActivity.Removeds and takes it off the
 * list on the UI thread. Current is set in OnCreate so the view holders can reach the fragment.
 */
using System;
using Android.OS;
using Android.Views;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using CalvaTo;
using CalvaTo.Adapters;
using CalvaTo.DataModels;
using CalvaTo.utils;
using AlertDialog = CalvaTo.utils.YesNoDialog;

namespace CalvaTo.Fragments;

class SignatureListingFragment : DialogFragment
{
    /// <summary>
    /// Static, so the list and activity given to Init are shared by every instance of this
    /// fragment.
    /// </summary>
    private static List<Package> mPackages;
    private static SignatureActivity mSignatureActivity;
    private global::AndroidX.RecyclerView.Widget.RecyclerView.LayoutManager layoutManager;

    private void Remove(Package pkg)
    {
        SignatureActivity.NullCheckRemoveds();
        // The package is recorded as removed before it leaves the displayed list.
        SignatureActivity.Removeds.Add(pkg);
        Activity.RunOnUiThread(() =>
        {
            mPackages.Remove(pkg);
            // The same list is passed back, then a full refresh redraws the rows without the
            // removed package.
            SignListAdapter.SetItems(mPackages);
            SignListAdapter.NotifyDataSetChanged();
        });
    }


    public GenericAdapter<Package, PkgViewHolder> SignListAdapter { get; set; }


    public static void Init(List<Package> packs, SignatureActivity signatureActivity)
    {
        mPackages = packs;
        mSignatureActivity = signatureActivity;
    }

    public override void OnCreate(Bundle savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
        SetStyle(DialogFragment.StyleNoFrame, 1);
        Current = this;
    }

    public RecyclerView RecyclerView { get; set; }
    public global::AndroidX.AppCompat.Widget.AppCompatButton ButtonDone { get; set; }
    public static SignatureListingFragment Current { get; private set; }

    public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
    {
        View view = inflater.Inflate(Resource.Layout.fragment_signature_listing, container, false);

        RecyclerView = view.FindViewById<RecyclerView>(Resource.Id.recyclerView);
        ButtonDone = view.FindViewById<global::AndroidX.AppCompat.Widget.AppCompatButton>(Resource.Id.buttonDone);

        InitRecyclerView();

        ButtonDone.Click += ButtonDone_Click;

        return view;
    }

    private void InitRecyclerView()
    {
        layoutManager = new LinearLayoutManager(Activity);
        RecyclerView.SetLayoutManager(layoutManager);

        SignListAdapter = new GenericAdapter<Package, PkgViewHolder>(mPackages, (viewHolder, item) =>
        {
            viewHolder.Bind(item, Activity);
        }, (parent, viewType) =>
        {
            var itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.signature_listitem, parent, false);
            return new PkgViewHolder(itemView);
        });

        RecyclerView.SetAdapter(SignListAdapter);
        SignListAdapter.NotifyDataSetChanged();
    }


    private void ButtonDone_Click(object sender, EventArgs e)
    {
        // The activity receives the list as it is after all removals made in this dialog.
        mSignatureActivity.UpdateRemoveds(mPackages);
        Dismiss();
    }

    public class PkgViewHolder : RecyclerView.ViewHolder
    {
        private FragmentActivity mAct;
        /// <summary>
        /// Set while a confirmation dialog is open, so further taps on the same X do nothing until
        /// it closes.
        /// </summary>
        private bool handlingClick;

        public global::Android.Widget.TextView ItemTxt { get; set; }
        public global::Android.Widget.TextView TextViewX { get; set; }
        public Package Pkg { get; set; }

        public PkgViewHolder(View view) : base(view)
        {
            ItemTxt = view.FindViewById<global::Android.Widget.TextView>(Resource.Id.itemTxt);
            TextViewX = view.FindViewById<global::Android.Widget.TextView>(Resource.Id.textViewX);

        }

        internal virtual void Bind(Package item, FragmentActivity activity)
        {
            this.Pkg = item;
            this.mAct = activity;
            ItemTxt.Text = item.PackageIdentity;

            TextViewX.Click += TextViewX_Click;
        }

        protected virtual void TextViewX_Click(object sender, EventArgs e)
        {
            {
                // On the first tap, the flag is set and the X is disabled. Both dialog outcomes
                // clear the flag and enable the X again, and only the yes branch removes the
                // package.
                if (!handlingClick)
                {
                    handlingClick = true;
                    // Disable button
                    global::Android.Widget.TextView tv = (global::Android.Widget.TextView)sender;
                    tv.Enabled = false;
                    AlertDialog dialog = new AlertDialog("", "Haluatko poistaa skannauksen?", (s, ea) =>
                    {
                        handlingClick = false;
                        tv.Enabled = true;
                        // Pkg is read when the user confirms, so the package removed is the one
                        // bound to this holder at that moment.
                        SignatureListingFragment.Current.Remove(Pkg);
                    }
                    , (s, ea) =>
                    {
                        tv.Enabled = true;
                        handlingClick = false;
                    }, mAct);
                    dialog.Show();
                }
            }
        }
    }
}
