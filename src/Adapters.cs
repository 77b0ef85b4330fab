/*
 * Adapters that feed Android list and recycler views with plan exceptions, files, load-list stops,
 * ongoing routes and product groups. The BaseAdapter subclasses inflate a row once and store a
 * small holder in the view's Tag, so a recycled row only has its text and colour rebound. The
 * RecyclerView adapters create holders that turn row taps into AdapterClickEventArgs and raise
 * them through each adapter's ItemClick and ItemLongClick events. LoadRecyclerAdapter derives each
 * stop's scan counts from a visit-to-packages dictionary on every bind.
 * ProductGroupRecyclerAdapter builds, once in its constructor, a dictionary of unit loads and
 * loose packages whose enumeration order gives the row positions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using CalvaTo.Fragments;
using CalvaTo.utils;
using static Android.Views.View;

namespace CalvaTo;

/// <summary>
/// PLANS-EXCEPTION LIST: ADAPTER
/// </summary>
public class ExceptionsAdapter : BaseAdapter<List<SubException>>
{

    Context context;
    List<SubException> exceptions;
    /// <summary>
    /// Called with each row's code on every bind; true makes that row's title orange.
    /// </summary>
    Func<string, bool> hasExceptionCodeFunc;
    /// <summary>
    /// The list is kept by reference, so the caller's later edits to it show up once the owning
    /// view redraws.
    /// </summary>
    public ExceptionsAdapter(Context context, List<SubException> excs, Func<string, bool> hasCodeException)
    {
        this.context = context;
        this.exceptions = excs;
        this.hasExceptionCodeFunc = hasCodeException;
    }
    /// <summary>
    /// Returns the position itself rather than the exception; callers must index their own list to
    /// get the item.
    /// </summary>
    public override Java.Lang.Object GetItem(int position)
    {
        return position;
    }

    public override long GetItemId(int position)
    {
        return position;
    }

    /// <summary>
    /// Reuses convertView only when its Tag holds this adapter's holder type; otherwise a fresh row
    /// is inflated and tagged.
    /// </summary>
    public override View GetView(int position, View convertView, ViewGroup parent)
    {
       
        var view = convertView;

        ExceptionsAdapterViewHolder viewHolder = null;

        if (view != null)
        {
            viewHolder = view.Tag as ExceptionsAdapterViewHolder;
        }

        if (viewHolder == null)
        {
            viewHolder = new ExceptionsAdapterViewHolder();

            var inflater = (LayoutInflater)context.GetSystemService(Context.LayoutInflaterService).JavaCast<LayoutInflater>();

            // The static BrowsingMode is read only when a row is inflated, choosing between the
            // two row layouts.
            view = SelectedRouteFragment.BrowsingMode ? inflater.Inflate(Resource.Layout.plans_exceptions_list_item_bm, null) : inflater.Inflate(Resource.Layout.plans_exceptions_list_item, null);

            viewHolder.Title = view.FindViewById<TextView>(Resource.Id.exceptions_list_item_title);
            // Captured before any SetTextColor call so a recycled row that was orange can be given
            // the layout's own colours back.
            viewHolder.DefaultColors = viewHolder.Title.TextColors;

            view.Tag = viewHolder;
        }

        SubException sub = exceptions[position];

        viewHolder.Title.Text = sub.Title;

        // Rows with a matching code are orange; others get the layout's original text colours back.
        if (hasExceptionCodeFunc(sub.Code))
        {
            viewHolder.Title.SetTextColor(Color.Orange);
        }
        else
        {
            viewHolder.Title.SetTextColor(viewHolder.DefaultColors);
        }
        return view;
    }

    public override int Count => exceptions.Count;


    /// <summary>
    /// Indexing is unsupported; use GetItemPositionByCode or the list passed to the constructor.
    /// </summary>
    public override List<SubException> this[int position] => throw new NotSupportedException();

    /// <summary>
    /// Finds the first exception with this code. With codes ["A","B"], "B" gives 1; an unknown code
    /// makes FirstOrDefault return null, and IndexOf(null) gives -1 unless the list holds a null
    /// entry. Duplicate codes resolve to the first match.
    /// </summary>
    internal int GetItemPositionByCode(string code)
    {
        var match = exceptions.FirstOrDefault(ex => ex.Code == code);

        return exceptions.IndexOf(match);
    }
}
/// <summary>
/// Holder stored in the row's Tag; as a Java.Lang.Object it can be kept there across recycling.
/// </summary>
internal class ExceptionsAdapterViewHolder : Java.Lang.Object
{
    public TextView Title { get; set; }
    public Android.Content.Res.ColorStateList DefaultColors { get; set; }
}




/// <summary>
/// PLANS-EXCEPTION LIST: ADAPTER - FILE EXPLORER
/// </summary>
internal class FileListAdapter : BaseAdapter<FileSystemInfo>
{

    Context context;
    List<FileSystemInfo> files;
    public FileListAdapter(Context context, List<FileSystemInfo> files)
    {
        this.context = context;
        this.files = files;
    }
    public override Java.Lang.Object GetItem(int position)
    {
        return position;
    }

    public override long GetItemId(int position)
    {
        return position;
    }

    public override View GetView(int position, View convertView, ViewGroup parent)
    {

        var view = convertView;

        FileListAdapterViewHolder viewHolder = null;

        if (view != null)
        {
            viewHolder = view.Tag as FileListAdapterViewHolder;
        }

        if (viewHolder == null)
        {
            viewHolder = new FileListAdapterViewHolder();

            var inflater = (LayoutInflater)context.GetSystemService(Context.LayoutInflaterService).JavaCast<LayoutInflater>();

            // Inflating against parent with attachToRoot false applies the parent's layout
            // parameters without adding the row to it.
            view = inflater.Inflate(Resource.Layout.file_list_item, parent, false);
            viewHolder.Title = view.FindViewById<TextView>(Resource.Id.file_list_item_title);

            view.Tag = viewHolder;
        }

        viewHolder.Title.Text = files[position].Name;
        return view;
    }

    public override int Count => files.Count;


    /// <summary>
    /// Unlike GetItem, the indexer returns the actual file entry.
    /// </summary>
    public override FileSystemInfo this[int position] => files[position];
}
internal class FileListAdapterViewHolder : Java.Lang.Object
{
    public TextView Title { get; set; }
}


/// <summary>
/// LOAD LIST: DESTINATION LIST ADAPTER CLASS
/// </summary>
class LoadRecyclerAdapter : RecyclerView.Adapter
{
    public event EventHandler<AdapterClickEventArgs> ItemClick;
    public event EventHandler<AdapterClickEventArgs> ItemLongClick;

    /// <summary>
    /// The load-side visit: paired with each stop for the database lookup and handed to
    /// InfoFragment.
    /// </summary>
    JsonVisit loadVisit;
    List<JsonVisit> stops;
    public List<JsonVisit> Stops { get => stops; }
    /// <summary>
    /// Keyed by stop; CountScanns2 looks up each bound stop here, and a missing key or null list
    /// shows as zero counts.
    /// </summary>
    Dictionary<JsonVisit, List<JsonPlannedPackage>> visitsAndPackages;
    public Dictionary<JsonVisit, List<JsonPlannedPackage>> VisitsAndPackages { get => visitsAndPackages; }
    FragmentActivity loadActivity;
    /// <summary>
    /// Replaces the load visit, stops and package map together, then redraws every row.
    /// </summary>
    public void Set(JsonVisit pLoadVisit, List<JsonVisit> visits, Dictionary<JsonVisit, List<JsonPlannedPackage>> pVisitsAndPackages)
    {
        loadVisit = pLoadVisit;
        visitsAndPackages = pVisitsAndPackages;
        stops = visits;
        NotifyDataSetChanged();
    }
    public LoadRecyclerAdapter(FragmentActivity act, JsonVisit pLoadVisit, List<JsonVisit> pStops, Dictionary<JsonVisit, List<JsonPlannedPackage>> pVisitsAndPackages)
    {
        loadActivity = act;
        loadVisit = pLoadVisit;
        visitsAndPackages = pVisitsAndPackages;
        stops = pStops;
    }
    /// <summary>
    /// Only stops is assigned; the other fields stay null until Set supplies the load visit and
    /// package map, and loadActivity is assigned only by the other constructor.
    /// </summary>
    public LoadRecyclerAdapter(List<JsonVisit> stops) => this.stops = stops;
    /// <summary>
    /// Row and text taps go straight to the public events; the info button is handled here, reading
    /// the stop at tap time.
    /// </summary>
    public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
    {
        return new LoadRecyclerAdapterViewHolder(LayoutInflater.From(parent.Context).Inflate(Resource.Layout.load_list_item, parent, false),
        
            destClickListener: (AdapterClickEventArgs args) => { ItemClick?.Invoke(this, args); },
            destLongClickListener: (AdapterClickEventArgs args) => { ItemLongClick?.Invoke(this, args); },
             infoClickListener: (AdapterClickEventArgs args) =>
             {
                 // AdapterPosition is negative when the holder is no longer bound to an item, so
                 // no stop can be looked up.
                 if (args.Position < 0) return;
                 var visit = stops[args.Position];

                 // InfoFragment takes its visits from these static fields, so they must be set
                 // before the fragment is shown.
                 InfoFragment.MLoadVisit = loadVisit;
                 InfoFragment.MDropVisit = visit;
                 InfoFragment infoFragment = new InfoFragment();
                 FragmentTransaction ft = loadActivity.SupportFragmentManager.BeginTransaction();
                 infoFragment.Show(ft, "infoFragment");
             });
    }
    /// <summary>
    /// Builds the row text from the counts. With finished 3, all 5, unplanned 0 the suffix is "
    /// 3/5"; with unplanned 2 it is " 3/5 (2)". Each typed unit load adds an indented line such as
    /// "Pallet (1/2)"; a newline and indent follow the name even when there are none.
    /// </summary>
    public override void OnBindViewHolder(RecyclerView.ViewHolder viewHolder, int position)
    {
        var stop = stops[position];
        (var finished, var all, var unplanned, var ulcPackages) = CountScanns2(stop);

        LoadRecyclerAdapterViewHolder holder = viewHolder as LoadRecyclerAdapterViewHolder;

        string numData = (unplanned == 0) ? $" {finished}/{all}" : $" {finished}/{all} ({unplanned})";
        string ulcLines = string.Join(Environment.NewLine + "  ", ulcPackages.Select(uls => $"{uls.TypeName} ({uls.Finished}/{uls.All})"));
        string destName = $"{stop.PlaceName}" + numData + Environment.NewLine + "  " + ulcLines;
        holder.Destination.Text = destName;

        SetInfoVisibility(stop, holder.BtnInfo);
    }
    /// <summary>
    /// Shows the info button when the visit pair has any additional info flagged showPick, hides it
    /// otherwise; with no pair found the button keeps its current visibility.
    /// </summary>
    private void SetInfoVisibility(JsonVisit stop, ImageButton btn)
    {
        var vp = DatabaseManager.GetDatabaseManager().GetVisitPair(loadVisit.VisitId, stop.VisitId);
        if (vp != null)
        {
            btn.Visibility =
                vp.additionalInfos.Where(ai => ai.showPick == true).Count() > 0 ? ViewStates.Visible : ViewStates.Gone;
        }
    }
    /// <summary>
    /// Restores a pressed row's background to the standard list drawable.
    /// </summary>
    internal void ItemPressed(object sender, AdapterClickEventArgs e)
    {
        e.View.Background = loadActivity.GetDrawable(Resource.Drawable.listview_background);
    }
    (int, int, int, List<(string TypeName, int Finished, int All, string TypeCode, IGrouping<string, JsonPlannedPackage> Group)>) CountScanns2(JsonVisit stop)
    {
        // Returns (finished, all, unplanned, typed unit-load lines) for one stop; the counts mix
        // top-level planned packages with the contents of unit loads that have no type name.
        if (visitsAndPackages.Keys.Contains(stop))
        {
            var packages = visitsAndPackages[stop];
            if (packages != null)
            {
                // Top-level packages: they have a cargo name and identity, no parent unit load,
                // and are planned.
                var ulcs = packages.Where(pp => pp.CargoName != null && pp.PackageIdentity != null && pp.UnitLoadIdent == null && !pp.Unplanned);
                var notUnplannedUlcs = ulcs.Where(pp => !pp.Unplanned);
                var notUnplannedFound = notUnplannedUlcs.Where(pp => pp.Scanned);
                var unplannedUlcs = ulcs.Where(pp => pp.Unplanned);
                // Packages whose identity starts with "LPKY", grouped by type name into (type,
                // scanned, total, first identity, group). Three "Pallet" packages with one scanned
                // give ("Pallet", 1, 3, ...).
                var ulcList = packages.Where(p => p.PackageIdentity != null && p.PackageIdentity.StartsWith("LPKY")).GroupBy(ul => ul.PackageTypeName).Select(g => (g.FirstOrDefault().PackageTypeName, g.Where(ul => ul.Scanned).Count(), g.Count(), g.FirstOrDefault().PackageIdentity, Group: g));
                // Typed groups become the display lines; untyped groups are not listed but their
                // contents are counted below.
                var ulcPackages = ulcList.Where(ulc => !string.IsNullOrWhiteSpace(ulc.PackageTypeName)).ToList();
                var noTypeUlcList = ulcList.Where(ulc => string.IsNullOrWhiteSpace(ulc.PackageTypeName)).ToList();
                // Children are packages whose UnitLoadIdent matches the identity of a member of an
                // untyped group.
                var children = packages.Where(pp => (noTypeUlcList.Any(ul => ul.Group.Where(g => g.PackageIdentity == pp.UnitLoadIdent).FirstOrDefault() != null)));
                var scannedChildrenInUlcs = children.Where(pp => pp.Scanned);
                // With 4 top-level packages (2 scanned) and an untyped unit load holding 3
                // children (1 scanned), this gives finished 3 and all 7.
                return ((notUnplannedFound.Count() + scannedChildrenInUlcs.Count()), (notUnplannedUlcs.Count() + children.Count()), unplannedUlcs.Count(), ulcPackages);
            }
        }
        // Stop missing from the map, or mapped to null: zero counts and no unit-load lines.
        return (0, 0, 0, new());
    }
    /// <summary>
    /// A null stop list shows as an empty list rather than throwing.
    /// </summary>
    public override int ItemCount =>
        stops == null ? 0 : stops.Count;
}
public class LoadRecyclerAdapterViewHolder : RecyclerView.ViewHolder
{
    public TextView Destination { get; set; }
    public ImageButton BtnInfo { get; set; }

    public LoadRecyclerAdapterViewHolder(View itemView, Action<AdapterClickEventArgs> destClickListener,
                            Action<AdapterClickEventArgs> destLongClickListener,
                            Action<AdapterClickEventArgs> infoClickListener) : base(itemView)
    {
        //TextView
        Destination = itemView.FindViewById<TextView>(Resource.Id.row_tv_destination_item_store);
        //ImageButton
        BtnInfo = itemView.FindViewById<ImageButton>(Resource.Id.row_btn_destination_info);

        // Position is read from AdapterPosition when the tap happens, so it matches the row's
        // current place after inserts or moves.
        itemView.Click += (sender, e) => destClickListener(new AdapterClickEventArgs { View = itemView, Position = base.AdapterPosition });
        itemView.LongClick += (sender, e) => destLongClickListener(new AdapterClickEventArgs { View = itemView, Position = base.AdapterPosition });
        // Taps on the destination text raise the same click and long-click callbacks as taps on
        // the row.
        Destination.Click += (sender, e) => destClickListener(new AdapterClickEventArgs { View = itemView, Position = base.AdapterPosition });
        Destination.LongClick += (sender, e) => destLongClickListener(new AdapterClickEventArgs { View = itemView, Position = base.AdapterPosition });

        BtnInfo.Click += (sender, e) => infoClickListener(new AdapterClickEventArgs { View = itemView, Position = base.AdapterPosition });
    }
}

/// <summary>
/// LOAD LIST: ONGOING ROUTES ADAPTER CLASS
/// </summary>
internal class OnGoingRoutesAdapter : BaseAdapter<JsonRoute>
{
    Context context;
    List<JsonRoute> routes;
    public OnGoingRoutesAdapter(Context context, List<JsonRoute> _routes)
    {
        this.context = context;
        routes = _routes;
    }
    public override Java.Lang.Object GetItem(int position)
    {
        return position;
    }

    public override long GetItemId(int position)
    {
        return position;
    }

    /// <summary>
    /// Same recycling scheme as the other list adapters: inflate once, tag the holder, then rebind
    /// only the route name.
    /// </summary>
    public override View GetView(int position, View convertView, ViewGroup parent)
    {
        var view = convertView;

        OnGoingRoutesViewHolder viewHolder = null;

        if (view != null)
        {
            viewHolder = view.Tag as OnGoingRoutesViewHolder;
        }

        if (viewHolder == null)
        {
            viewHolder = new OnGoingRoutesViewHolder();

            var inflater = (LayoutInflater)context.GetSystemService(Context.LayoutInflaterService).JavaCast<LayoutInflater>();

            view = inflater.Inflate(Resource.Layout.ongoingroutes_listview_row, null);

            viewHolder.RouteName = view.FindViewById<TextView>(Resource.Id.rtOnGoingRouteName);

            view.Tag = viewHolder;
        }

        viewHolder.RouteName.Text = routes[position].RouteName;
        return view;
    }

    public override int Count => routes.Count;


    /// <summary>
    /// Returns the route itself, unlike GetItem, which returns the position.
    /// </summary>
    public override JsonRoute this[int position] => routes[position];
}
internal class OnGoingRoutesViewHolder : Java.Lang.Object
{
    public TextView RouteName { get; set; }
}

/// <summary>
/// PRODUCT GROUP LIST CLASS
/// loading/unloading
/// </summary>
public class ProductGroupRecyclerAdapter : RecyclerView.Adapter, IPkgAdapter
{
    public event EventHandler<AdapterClickEventArgs> ItemClick;
    public event EventHandler<AdapterClickEventArgs> ItemLongClick;


    List<JsonPlannedPackage> mPackages;
    List<string> mUnitIds;
    List<JsonPlannedPackage> mSinglePacks;
    /// <summary>
    /// Key is a unit-load identifier mapped to its packages, or a loose package's identity mapped
    /// to null; one entry per row.
    /// </summary>
    Dictionary<string, List<JsonPlannedPackage>> mRecyclerItems;

    FragmentActivity mAct;
    UnitsScanFragment.ScanMode mScanningMode;

    public List<JsonPlannedPackage> Packages => mPackages;
    /// <summary>
    /// Posts the refresh through RunOnUiThread, so callers on other threads can use it.
    /// </summary>
    public void NotifyDSetChanged()
    {
        mAct.RunOnUiThread(() =>
        {
            NotifyDataSetChanged();
        });
    }

    public Dictionary<string, List<JsonPlannedPackage>> MRecyclerItems => mRecyclerItems;
    /// <summary>
    /// Packages A and B in unit U1, C loose with identity "C", D loose with no identity give {U1:
    /// [A, B], C: null}; D gets no row. The map is built once, so later changes to the package list
    /// add no rows.
    /// </summary>
    public ProductGroupRecyclerAdapter(UnitsScanFragment.ScanMode scanningMode, List<JsonPlannedPackage> packages, FragmentActivity act)
    {
        mScanningMode = scanningMode;
        mAct = act;
        mPackages = packages; ;
        mUnitIds = packages.Where(p => p.UnitLoadIdent != null).Select(p => p.UnitLoadIdent).Distinct().ToList();
        mSinglePacks = packages.Where(p => p.UnitLoadIdent == null).ToList();
        mRecyclerItems = mUnitIds.ToDictionary(uId => uId, uId => mPackages.Where(p => p.UnitLoadIdent != null && p.UnitLoadIdent == uId).ToList());
        foreach (var p in mSinglePacks)
        {
            // Loose packages without an identity, or whose identity is already a key, do not get
            // their own row.
            if (p.PackageIdentity != null && !mRecyclerItems.Keys.Contains(p.PackageIdentity)) mRecyclerItems.Add(p.PackageIdentity, null);
        }
    }

    /// <summary>
    /// Inflation failures are logged at fatal level and rethrown, so the exception still reaches
    /// the caller.
    /// </summary>
    public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
    {
        try
        {
            View itemView = null;

            int resource = Resource.Layout.product_group_layout;


            itemView = LayoutInflater.From(parent.Context).Inflate(resource, parent, false);

            return new ProductGroupRecyclerAdapterViewHolder(mScanningMode, itemView, OnClick, OnLongClick, false, this);
        }
        catch (Exception e)
        {
            Utils.Log(NLog.Level.FATAL, e.Message + " " + e.StackTrace);
            throw;
        }


    }
    public override void OnBindViewHolder(RecyclerView.ViewHolder viewHolder, int position)
    {
        // ElementAt walks the dictionary from its start on every bind, taking the entry at this
        // position in enumeration order.
        var rItem = mRecyclerItems.ElementAt(position);
        ProductGroupRecyclerAdapterViewHolder holder = viewHolder as ProductGroupRecyclerAdapterViewHolder;
        // Only rows without packages are treated as a single package, found by matching its
        // identity to the key; unit-load rows pass null.
        var singlePackage = rItem.Value == null || rItem.Value.Count == 0 ? mPackages.FirstOrDefault(p => p.PackageIdentity == rItem.Key) : null;

        holder.SetContent(rItem, mAct, jpkg: singlePackage);
    }

    public override int ItemCount =>
           mRecyclerItems.Count;
    private void OnClick(AdapterClickEventArgs args)
    {
        ItemClick?.Invoke(this, args);
    }
    private void OnLongClick(AdapterClickEventArgs args)
    {
        ItemLongClick?.Invoke(this, args);
    }
}

/*
 * A class that is an eventargs whitch contains a single product group identified by all of the packages it contains and wheter it is scanned or not
 */
public class ProductGroupItemEA : AdapterClickEventArgs
{
    /// <summary>
    /// Identity string of the product group the event refers to.
    /// </summary>
    public string Ident { get; set; }
}
