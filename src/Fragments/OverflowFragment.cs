/*
 * Shows scanned packages grouped under a four-part key in a list dialog. From there the user can
 * remove single packages, go back to scanning, create an overflow for the session's packages, or
 * cancel. OverflowFragment gives the static Items list to a GenericAdapter, and each OverflowVH
 * shows its key as text and adds one BarcodeRow per package to its Barcodes layout. Removing a row
 * deletes the package from the matching OverflowListItem, from OverflowMngr's store and from
 * SessionPkgs, and then refreshes the whole adapter.
 */
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using CalvaTo.Adapters;
using CalvaTo.Managers;
using CalvaTo.utils;
using Newtonsoft.Json;
using static CalvaTo.ResponseModelPackageStatus;
using static Android.Views.ViewGroup;

namespace CalvaTo.Fragments;

public class OverflowVH : RecyclerView.ViewHolder
{
    public LinearLayout Ll { get; set; }
    public TextView ItemTxt { get; set; }
    public LinearLayout Barcodes { get; set; }

    public IEnumerable<JsonPackagePlanOrderInfo> Pkgs { get; private set; }
    public (string, string, string, string) Key { get; private set; }

    public View ItemView { get; }
    public GenericAdapter<OverflowListItem, OverflowVH> Adapter { get; }

    public OverflowVH(View itemView, GenericAdapter<OverflowListItem, OverflowVH> adapter) : base(itemView)
    {
        Ll = itemView.FindViewById<LinearLayout>(Resource.Id.ll);
        ItemTxt = itemView.FindViewById<TextView>(Resource.Id.itemTxt);
        Barcodes = itemView.FindViewById<LinearLayout>(Resource.Id.barcodes);

        ItemView = itemView;
        Adapter = adapter;
    }

    public void Bind(IEnumerable<JsonPackagePlanOrderInfo> pkgs, (string, string, string, string) key)
    {
        this.Pkgs = pkgs;
        Key = key;

        // The key becomes three text lines: Item1, then Item2 and Item3 separated by a space, then
        // Item4. For example, ("A","B","C","D") shows as "A\nB C\nD".
        ItemTxt.Text = $"{Key.Item1}\n{Key.Item2} {Key.Item3}\n{Key.Item4}";


        LayoutInflater inflater = Utils.GetActiveActivity().GetSystemService(Context.LayoutInflaterService).JavaCast<LayoutInflater>();

        // View holders are recycled, so rows from the item bound before must be cleared first, or
        // its barcodes would stay under the new key.
        Barcodes.RemoveAllViews();
        foreach (var pkg in Pkgs)
        {
            // Each row keeps a reference to this holder, so its X handler reads the holder's Key
            // and Adapter at click time.
            var barcodeRow = new BarcodeRow(inflater, pkg, this);
            Barcodes.AddView(barcodeRow.Hll);
        }
    }

    public class BarcodeRow
    {
        public LinearLayout Hll { get; set; }
        public TextView Barcode { get; set; }
        public TextView X { get; set; }
        public JsonPackagePlanOrderInfo Pkg { get; }

        public BarcodeRow(LayoutInflater inflater, JsonPackagePlanOrderInfo pkg, OverflowVH overflowVH)
        {
            var view = inflater.Inflate(Resource.Layout.overflow_row, null);
            Hll = view.FindViewById<LinearLayout>(Resource.Id.hll);
            Barcode = view.FindViewById<TextView>(Resource.Id.barcode);
            X = view.FindViewById<TextView>(Resource.Id.X);

            Barcode.Text = pkg.PackageIdentity;
            Pkg = pkg;
            X.Click += (sender, e) =>
            {
                // The group is found by value equality of the four-string key tuple, so a group
                // built elsewhere with equal strings still matches.
                overflowVH.Adapter.Items
                    .FirstOrDefault(g => g.Key == overflowVH.Key)
                    .Pkgs.Remove(Pkg);
                OverflowMngr.Instance.RemovePkg(Pkg);
                OverflowMngr.Instance.SessionPkgs.Remove(Pkg);
                // A full refresh rebinds every visible holder, and Bind rebuilds their barcode
                // rows from the updated package lists.
                overflowVH.Adapter.NotifyDataSetChanged();
            };
        }
    }
}


public class OverflowListItem
{
    public OverflowListItem(List<JsonPackagePlanOrderInfo> pkgs, (string, string, string, string) key)
    {
        this.Pkgs = pkgs;
        Key = key;
    }

    public List<JsonPackagePlanOrderInfo> Pkgs { get; set; }
    public (string, string, string, string) Key { get; set; }
}


public class OverflowFragment : RecyclerControlFragment<OverflowListItem, OverflowVH>
{
    /// <summary>
    /// Static, so the list is shared by all instances; the parameterless constructor keeps whatever
    /// list was set last.
    /// </summary>
    public static List<OverflowListItem> Items { get; set; }

    public OverflowFragment(List<OverflowListItem> items)
    {
        Items = items;
    }
    public OverflowFragment() { }

    protected override void InitAdapter()
    {
        Adapter = new GenericAdapter<OverflowListItem, OverflowVH>(Items, (vh, item) =>
        {
            vh.Bind(item.Pkgs, item.Key);
        }, (parent, viewType) =>
        {
            var itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.overflow_listitem, parent, false);
            return new OverflowVH(itemView, Adapter);
        });

        // Runs once the adapter exists; an empty Items list closes the dialog right away.
        CheckIfNoScanns();
    }

    private void CheckIfNoScanns()
    {
        if (Items.Count == 0)
        {
            Dismiss();
        }
    }

    protected override void InitButtons()
    {
        AddBottomButton("Skannaus", () =>
        {
            Dismiss();
            // The flag is set after dismissing. The scan then continues in TerminalActivity when
            // it is the active activity, and in RoutesFragment.Current otherwise.
            OverflowMngr.Instance.HandlingScanningEnds = true;

            if (Utils.GetActiveActivity() is TerminalActivity)
            {
                TerminalActivity.Current.ContinueOverFlowScan();
            }
            else
            {
                RoutesFragment.Current.ContinueOverFlowScan();
            }
        });
        AddBottomButton("Muodosta ylivuoto", () =>
        {
            YesNoDialog dialog = new YesNoDialog("", "Haluatko varmasti muodostaa ylivuodon skannatuille koodeille?", (s, ea) =>
            {
                // An overflow is sent only when the session holds packages, otherwise a toast is
                // shown; in both cases the dialog closes.
                if (OverflowMngr.Instance.SessionPkgs.Count != 0)
                {
                    OverflowMngr.Instance.SendOverFlowForSessionPkgs();
                }
                else
                {
                    Utils.ShowToast("Ei kolleja joille muodostaa ylivuotoa", ToastLength.Long);
                }
                Dismiss();
            }
            , (s, ea) =>
            {
            }, Utils.GetActiveActivity());
            dialog.Show();
        });
        AddBottomButton("Peruuta", () =>
        {
            // Confirming only dismisses; this handler does not change OverflowMngr state.
            YesNoDialog dialog = new YesNoDialog("", "Haluatko perua tehdyt luennat?", (s, ea) =>
            {
                Dismiss();
            }
            , (s, ea) =>
            {
            }, Utils.GetActiveActivity());
            dialog.Show();
        });
    }
}
