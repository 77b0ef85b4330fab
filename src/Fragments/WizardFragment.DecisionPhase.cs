/*
 * Builds the pages of a step-by-step wizard inside a ViewPager and keeps the fragment's title,
 * toolbar and page callbacks in step with the page shown. A DecisionPhase shows an optional
 * question and one button per named action. DecisionPhaseDelivPlaceType lists the same kind of
 * actions in a RecyclerView with single selection. ExceptionsPhase collects the packages of a
 * visit, either from the route's visit pairs in load mode or from the visit manager otherwise, and
 * JPPExepViewHolder shows each package and opens its details. When the pager changes page, the
 * previous phase gets OnExited and the new one OnSelected, and OnResume restores the last page and
 * then runs the actions queued by Add2OnResumeRunOnce.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using AndroidX.ViewPager.Widget;
using CalvaTo.Adapters;
using CalvaTo.NLog;
using Package = global::CalvaTo.DataModels.Package;
using ListItemDecoration = AndroidX.RecyclerView.Widget.DividerItemDecoration;

namespace CalvaTo.Fragments;

public partial class WizardFragment : FragmentLogger, ViewPager.IOnPageChangeListener
{

    /// <summary>
    /// Static, so these caches are shared by every WizardFragment instance for the life of the
    /// process.
    /// </summary>
    public static Dictionary<string, WizardFragment> CurrentCache { get; set; } = new Dictionary<string, WizardFragment>(); 
    public static Dictionary<string, List<Phase>> CurrentPhacesCache { get; set; } = new Dictionary<string, List<Phase>>(); 

    public IMenuItem MOverFlow { get; private set; }

    private static List<Phase> PickupSuccessfullLst = new List<Phase>();
     private static List<Phase> PickupUnsuccessfullLst = new List<Phase>();
     private static List<Phase> PickupMoveToOtherRouteLst = new List<Phase>();
     private static List<Phase> DropSuccessfullLst = new List<Phase>();
     private static List<Phase> DropSuccessfullLstNoDelivPlaceType = new List<Phase>();
     private static List<Phase> DropUnsuccessfullLst = new List<Phase>();
     private static List<Phase> FreeScannPickupLst = new List<Phase>();
     private static List<Phase> FreeScannDropLst = new List<Phase>();
     private static List<Phase> FreeScannDropLstNoDelivPlaceType = new List<Phase>();
     private static List<Phase> FreeExceptionDropLst = new List<Phase>();
     private static List<Phase> FreeExceptionDropLstNoDelivPlaceType = new List<Phase>();

    /// <summary>
    /// Set by Viewpager_PageSelected and used by OnResume to return to the same page and to decide
    /// whether the previous page gets OnExited.
    /// </summary>
    public Phase? LastPhase { get; private set; }
    public Phase? CurrentPhase { get; private set; }

    /// <summary>
    /// Variant of DecisionPhase that lists its named actions as rows in a RecyclerView instead of
    /// plain buttons; only one row is marked selected at a time.
    /// </summary>
    internal class DecisionPhaseDelivPlaceType : DecisionPhase
    {
        public LinearLayout? BottomControls { get; set; }
        public EditText? EditTextAdditionalInfo { get; set; }
        public Button? ReadyBtn { get; set; }
        public LinearLayout? TopControls { get; set; }
        public TextView? Info { get; set; }
        public ScrollView? ScrollView1 { get; set; }
        public RecyclerView? RecycleView { get; set; }
        public Action? OnExitedAction { get; set; }

        /// <summary>
        /// Row model for the list; Selected drives the row's background and Action runs when its
        /// button is tapped.
        /// </summary>
        public class DeliveryPlaceTypeUI
        {
            public bool Selected { get; set; }
            public string Name { get; set; }
            public Action Action { get; set; }
            public (int Right, int Top, int Left, int Bottom) Paddings { get; set; }
        }

        /// <summary>
        /// Filled by ProcessNamedActions from the base constructor; field initializers run before
        /// the base constructor, so the list already exists by then.
        /// </summary>
        public List<DeliveryPlaceTypeUI> DelivPlTypes { get; set; } = new List<DeliveryPlaceTypeUI>();

        public class DelivPlaceTypeVH : RecyclerView.ViewHolder
        {
            public Android.Widget.LinearLayout LLayout { get; }
            public DecisionPhaseDelivPlaceType Parent { get; }
            public Button Btn { get; set; }
            public DeliveryPlaceTypeUI? Item { get; private set; }

            /// <summary>
            /// Each holder owns one button placed in the row layout; the button is created here
            /// once and reused on every Bind.
            /// </summary>
            public DelivPlaceTypeVH(Android.Widget.LinearLayout ll, DecisionPhaseDelivPlaceType parent) : base(ll)
            {
                this.LLayout = ll;
                this.Parent = parent;
                this.Btn = new Android.Widget.Button(RoutesActivity.Current);
                Btn.Background = RoutesActivity.CurrentRoutesAct.GetDrawable(Resource.Drawable.yellow);

                // -1 and -2 are MatchParent and WrapContent, so the button spans the row width and
                // wraps its text height.
                Btn.LayoutParameters = new ViewGroup.LayoutParams(-1, -2);

                LLayout.AddView(Btn);
                Btn.Click += (s, e) =>
                {
                    // Marks the tapped item selected and runs its action, then rebinds every row
                    // so the old selection loses its highlighted background and the new one gains
                    // it.
                    Parent.SetSelected(this.Item);
                    this.Item?.Action();
                    Parent.Adapter?.NotifyDataSetChanged();
                };
            }

            /// <summary>
            /// Paints the row from the item's Selected flag and records the selected item in the
            /// parent, so LastSelected matches the data after each rebind.
            /// </summary>
            internal void Bind(DeliveryPlaceTypeUI item, FragmentActivity activity, VisitMngr visitMngr)
            {
                Item = item;
                if (item.Selected)
                {
                    Parent.LastSelected = item;
                    this.Btn.Background = Current.Activity.GetDrawable(Resource.Drawable.edittext_bg);
                }
                else
                {
                    Btn.Background = Current.Activity.GetDrawable(Resource.Drawable.yellow);
                }

                Btn.Text = item.Name;
                // In browsing mode rows are shown but can't be tapped.
                if (SelectedRouteFragment.BrowsingMode)
                {
                    Btn.Enabled = false;
                }
                else
                {
                    Btn.Enabled = true;
                }
            }
        }

        public GenericAdapter<DeliveryPlaceTypeUI, DelivPlaceTypeVH> Adapter { get; private set; }

        /// <summary>
        /// namedActions is a list, so this calls the list overload of the base constructor, which
        /// ends by calling the ProcessNamedActions override below.
        /// </summary>
        public DecisionPhaseDelivPlaceType(VisitMngr visitMngr, string name, Context context, bool addNxtPrev, string question, string selectedName = null, List<(string Name, Action action, bool changeDrawable, int drawableId, (int Right, int Top, int Left, int Bottom))> namedActions = null) : base(visitMngr, name, context, addNxtPrev, question, selectedName, namedActions)
        {
        }
        public View Layout { get; private set; }
        public override void OnExited()
        {
            OnExitedAction?.Invoke();
        }

        /// <summary>
        /// Inflates the layout only the first time; when the pager instantiates the page again the
        /// bottomControls view is already in LL, so the layout isn't added twice. This override
        /// doesn't call the base, so the OnSeleced callback isn't run here.
        /// </summary>
        public override void OnInstantiateItem(LayoutInflater inflater, ViewGroup container)
        {
            if (LL.FindViewById(Resource.Id.bottomControls) == null)
            {
                Init(inflater);
            }


        }

        private void Init(LayoutInflater inflater)
        {
            // Inflated with no parent; it gets its parent only when added to LL at the end of
            // Init.
            Layout = inflater.Inflate(Resource.Layout.fragment_decision_with_dropdown, null);
            BottomControls = Layout.FindViewById<LinearLayout>(Resource.Id.bottomControls);
            EditTextAdditionalInfo = Layout.FindViewById<EditText>(Resource.Id.editTextAdditionalInfo);
            ReadyBtn = Layout.FindViewById<Button>(Resource.Id.readyButton);
            TopControls = Layout.FindViewById<LinearLayout>(Resource.Id.topControls);
            Info = Layout.FindViewById<TextView>(Resource.Id.info);
            ScrollView1 = Layout.FindViewById<ScrollView>(Resource.Id.scrollView1);
            RecycleView = Layout.FindViewById<RecyclerView>(Resource.Id.recyclerView);

            // The adapter is built here, after the constructor has already filled DelivPlTypes, so
            // the initial rows appear once the adapter is set.
            SetUpRecyclerView();
#pragma warning disable CS0618 // Type or member is obsolete
            // Limits the additional info text to 100 characters.
            EditTextAdditionalInfo.SetFilters(new IInputFilter[] { new InputFilterLengthFilter(100) });
#pragma warning restore CS0618 // Type or member is obsolete

            // Invisible rather than Gone, so the button still keeps its space in the layout.
            ReadyBtn.Visibility = ViewStates.Invisible;
            LL.AddView(Layout);
        }
        DeliveryPlaceTypeUI LastSelected { get; set; }
        /// <summary>
        /// Clears the Selected flag of the previously chosen item and sets it on the new one.
        /// Example: with A selected, tapping B sets A.Selected false, B.Selected true and
        /// LastSelected to B; tapping A again while it is LastSelected just keeps it selected.
        /// </summary>
        private void SetSelected(DeliveryPlaceTypeUI item)
        {
            if (LastSelected != item)
            {
                if (LastSelected != null)
                {
                    LastSelected.Selected = false;
                }
            }
            LastSelected = item;

            item.Selected = true;
        }

        private void SetUpRecyclerView()
        {
            // Draws a vertical divider between rows.
            RecycleView.AddItemDecoration(new ListItemDecoration(Current.Activity, ListItemDecoration.Vertical));
            Adapter = new GenericAdapter<DeliveryPlaceTypeUI, DelivPlaceTypeVH>(
                    DelivPlTypes,
                    onBindViewHolder: (viewHolder, item) =>
                    {
                        viewHolder.Bind(item, Current.Activity, VisitMngr);

                    },
                    onCreateViewHolder: (parent, viewType) =>
                    {
                        // Each row is a horizontal LinearLayout matching the list width; the
                        // holder adds its own button to it.
                        var ll = new LinearLayout(parent.Context)
                        {
                            Orientation = Orientation.Horizontal
                        };
                        ll.LayoutParameters = new ViewGroup.LayoutParams(
                                    ViewGroup.LayoutParams.MatchParent,
                                    ViewGroup.LayoutParams.WrapContent
                                );

                        var viewHolder = new DelivPlaceTypeVH(ll, this);
                        return viewHolder;
                    }
                );
            var linearLayoutManager = new AndroidX.RecyclerView.Widget.LinearLayoutManager(Current.Activity);
            RecycleView.SetLayoutManager(linearLayoutManager);
            RecycleView.SetAdapter(Adapter);
            Adapter.NotifyDataSetChanged();
        }

        /// <summary>
        /// ReadyBtn is assigned in Init, so this relies on the page having been instantiated before
        /// it is selected.
        /// </summary>
        public override void OnSelected()
        {
            if (SelectedRouteFragment.BrowsingMode)
            {
                ReadyBtn.Enabled = false;
            }
            else
            {
                ReadyBtn.Enabled = true;
            }
            base.OnSelected();
        }

        /// <summary>
        /// Replaces the base behaviour: each named action becomes a list row instead of a button,
        /// and changeDrawable and drawableId aren't used. Each call appends to DelivPlTypes.
        /// </summary>
        protected override void ProcessNamedActions(Context context, List<(string Name, Action action, bool changeDrawable, int drawableId, (int Right, int Top, int Left, int Bottom) brdLeftPadding)> namedActionsLst)
        {
            if (namedActionsLst == null)
            {
                return;
            }

            foreach(var na in namedActionsLst)
            {
                var d = new DeliveryPlaceTypeUI() { Name = na.Name, Action = na.action, Paddings = na.brdLeftPadding};
                // The entry whose name equals the preselected name starts selected, so the list
                // opens with it highlighted.
                if (na.Name == SelectedStr)
                {
                    d.Selected = true;
                }

                DelivPlTypes.Add(d); 
            }

            // During construction Adapter is still null and the refresh is skipped;
            // SetUpRecyclerView refreshes once the adapter exists.
            Adapter?.NotifyDataSetChanged();
        }
    }

    /// <summary>
    /// A wizard page that shows an optional question followed by a button for each named action;
    /// tapping a button resets the others, highlights it if asked, runs its action and remembers
    /// its name.
    /// </summary>
    public class DecisionPhase : Phase
    {
        private Context context;

        /// <summary>
        /// Params-array overload; the only one that takes an OnSeleced callback. It doesn't assign
        /// the context field itself; ProcessNamedActions does.
        /// </summary>
        public DecisionPhase(VisitMngr visitMngr, string name, Context context, bool addNextPrev, string question, Action<DecisionPhase> onSeleced = null, string selectedName = null, params (string Name, Action action, bool changeDrawable, int drawableId, (int Right, int Top, int Left, int Bottom))[] namedActions) : base(name, context, addNextPrev)
        {
            this.VisitMngr = visitMngr;
            this.OnSeleced = onSeleced;
            this.SelectedStr = selectedName;
            // Passes the preselected name, which may be null, to the visit manager as soon as the
            // phase is built.
            VisitMngr.SetUnloadDeliveryPlaceType(SelectedStr);
            // The question is added to LL before the buttons, so it appears above them.
            SetQuestion(context, question);
            var namedActionsLst = namedActions.ToList();
            ProcessNamedActions(context, namedActionsLst);
        }
        /// <summary>
        /// List overload with no selection callback, so OnSeleced stays null for phases built this
        /// way.
        /// </summary>
        public DecisionPhase(VisitMngr visitMngr, string name, Context context, bool addNextPrev, string question, string selectedName = null, List<(string Name, Action action, bool changeDrawable, int drawableId, (int Right, int Top, int Left, int Bottom) braonPadding)> namedActions = null) : base(name, context, addNextPrev)
        {
            this.VisitMngr = visitMngr;
            this.SelectedStr = selectedName;
            VisitMngr.SetUnloadDeliveryPlaceType(SelectedStr);
            this.context = context;
            SetQuestion(context, question);
            ProcessNamedActions(context, namedActions);

        }
        /// <summary>
        /// Adds another set of buttons using the context kept from construction; earlier buttons
        /// stay in LL and in Buttons.
        /// </summary>
        public void SetNamedActions(List<(string Name, Action action, bool changeDrawable, int drawableId, (int Right, int Top, int Left, int Bottom))> namedActions = null)
        {
            ProcessNamedActions(context, namedActions);

        }
        public VisitMngr VisitMngr { get; }
        public Action<DecisionPhase> OnSeleced { get; }
        public override void OnInstantiateItem(LayoutInflater inflater, ViewGroup container)
        {
            base.OnInstantiateItem(inflater, container);
            CheckSelected();
        }

        public override void OnSelected()
        {
            CheckSelected();
        }

        /// <summary>
        /// Runs the callback given to the params constructor, if any, each time the page is
        /// instantiated or selected.
        /// </summary>
        private void CheckSelected()
        {
            this.OnSeleced?.Invoke(this);
        }
        public string SelectedStr { get; set; }
        public List<(string Name, Action action, bool changeDrawable, int drawableId, (int Right, int Top, int Left, int Bottom))> NamedActionsLst { get; private set; }

        /// <summary>
        /// Stores the list and context, then builds the buttons. A null list builds nothing.
        /// </summary>
        protected virtual void ProcessNamedActions(Context context, List<(string Name, Action action, bool changeDrawable, int drawableId, (int Right, int Top, int Left, int Bottom) brdLeftPadding)> namedActionsLst)
        {
            this.context = context;
            this.NamedActionsLst = namedActionsLst;
            DoProcessNamedActions();
        }

        /// <summary>
        /// For each tuple: a button named after it, a click handler, a starting background and then
        /// layout and registration in BasicButtonSetup.
        /// </summary>
        public void DoProcessNamedActions()
        {
            if (NamedActionsLst != null)
            {
                foreach (var na in NamedActionsLst)
                {
                    var btn = new AppCompatButton(context) { Text = na.Name };
                    btn.Click += (s, e) =>
                    {

                        // All buttons go back to the default look first, so only the tapped one
                        // can show its own drawable afterwards.
                        ButtonsToGray();
                        var confPath = true;
                        if (na.changeDrawable)
                        {
                            ((Button)s).Background = WizardFragment.Current.Activity.GetDrawable(na.drawableId);
                        }
                        if (confPath)
                        {
                            na.action();
                        }
                        // The name is recorded after the action has run, so the action still sees
                        // the previous SelectedStr.
                        SelectedStr = na.Name;
                    };

                    // A button starts highlighted only when it is the preselected one and its
                    // tuple asks for a drawable change; all others start yellow.
                    if (na.Name == SelectedStr && na.changeDrawable)
                    {
                        btn.Background = RoutesActivity.Current.GetDrawable(na.drawableId);
                    }
                    else
                    {
                        btn.Background = RoutesActivity.Current.GetDrawable(Resource.Drawable.yellow);
                    }

                    BasicButtonSetup(na, btn);
                }
            }
        }

        /// <summary>
        /// The unnamed fifth tuple element supplies both the view's edge positions and its margins;
        /// the button is then added to Buttons and to LL in list order.
        /// </summary>
        protected void BasicButtonSetup((string Name, Action action, bool changeDrawable, int drawableId, (int Right, int Top, int Left, int Bottom)) na, AppCompatButton btn)
        {
            btn.TextSize = 16;
            btn.Right = na.Item5.Right;
            btn.Top = na.Item5.Top;
            btn.Left = na.Item5.Left;
            btn.Bottom = na.Item5.Bottom;
            if (SelectedRouteFragment.BrowsingMode)
            {
                btn.Enabled = false;
            }
            else
            {
                btn.Enabled = true;
            }
            // Full width and wrap height, so the buttons stack as rows in LL.
            LinearLayout.LayoutParams bp = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.WrapContent);
            bp.SetMargins(na.Item5.Right, na.Item5.Top, na.Item5.Left, na.Item5.Bottom);
            Buttons.Add(btn);
            LL.AddView(btn, bp);
        }

        /// <summary>
        /// A blank or whitespace-only question adds nothing, so the buttons start at the top of the
        /// page.
        /// </summary>
        private void SetQuestion(Context context, string question)
        {
            if (!string.IsNullOrWhiteSpace(question))
            {
                var questionTxt = new TextView(context)
                {
                    Text = question
                };
                questionTxt.SetTextSize(Android.Util.ComplexUnitType.Sp, 20);
                questionTxt.Gravity = GravityFlags.Center;
                questionTxt.SetPadding(5, 15, 5, 15);
                LL.AddView(questionTxt);
            }
        }

        /// <summary>
        /// Actions registered with AddOnExitAction; they run each time the page is left, in the
        /// order they were added, and are never removed.
        /// </summary>
        private List<Action> OnExitActions = new List<Action>();

        public void AddOnExitAction(Action act)
        {
            OnExitActions.Add(act);
        }

        /// <summary>
        /// Runs the registered exit actions before the base exit handling.
        /// </summary>
        public override void OnExited()
        {
            foreach (var a in OnExitActions)
            {
                a.Invoke();
            }

            base.OnExited();
        }

        /// <summary>
        /// Every button built by DoProcessNamedActions, kept so that ButtonsToGray and
        /// SetOptionsEnabled can reach them.
        /// </summary>
        public List<Android.Widget.Button> Buttons = new List<Android.Widget.Button>();

        /// <summary>
        /// Resets every button except skipButton to the yellow background, fixed 30 edge values and
        /// visible. With no argument all buttons are reset.
        /// </summary>
        public void ButtonsToGray(Button skipButton = null)
        {
            foreach (var btn in Buttons)
            {
                if (skipButton == null || skipButton != btn)
                {
                    btn.Background = RoutesActivity.CurrentRoutesAct.GetDrawable(Resource.Drawable.yellow);
                    btn.Left = 30;
                    btn.Right = 30;
                    btn.Bottom = 30;
                    btn.Top = 30;
                    btn.Visibility = ViewStates.Visible;
                }
            }
        }

        /// <summary>
        /// Enables or disables every option button at once, independent of browsing mode.
        /// </summary>
        internal void SetOptionsEnabled(bool v)
        {
            foreach (var btn in Buttons)
            {
                btn.Enabled = v;
            }
        }
    }

    internal partial class ExceptionsPhase : Phase
    {
        /// <summary>
        /// In load mode the packages come from the route's visit pairs whose pick visit is this
        /// visit; in any other mode they are every package known to the visit manager.
        /// </summary>
        public ExceptionsPhase(VisitMngr visitMngr, string name, Context context, JsonVisit pVisit, JsonRoute pSelectedRoute, Dictionary<JsonVisit, List<JsonPlannedPackage>> pVisitsAndPackages, IRouteUIPresentation pPresentation, bool addNxtPrev = false) : base(name, context, addNxtPrev)
        {
            this.selectedRoute = pSelectedRoute;
            this.VisitMngr = visitMngr;
            this.Visit = pVisit;

            if (VisitMngr.MScanningMode == UnitsScanFragment.ScanMode.Load)
            {
                // Takes the drop visits mapped to the first key with this visit's id; if no key
                // matches, FirstOrDefault gives a default pair and visits is null.
                visits = pPresentation.LoadToDropMapping.Where(pair => pair.Key.VisitId == pVisit.VisitId).FirstOrDefault().Value;

                // Duplicates are removed before the dictionary is stored, so VisitsAndPackages
                // holds the cleaned version.
                pVisitsAndPackages = CalvaTo.utils.DuplicateCleaner.CleanDuplicates(pVisitsAndPackages);

                this.VisitsAndPackages = pVisitsAndPackages;

                this.PPackages = GetLoadPackages(pVisit, pVisitsAndPackages);
            }
            else
            {
                PPackages = VisitMngr.GetAllPkgs();
            }
        }

        /// <summary>
        /// Gathers planned and then unplanned packages of each matching visit pair, pair by pair.
        /// Example: two pairs for this pick visit, each with 2 planned and 1 unplanned, give 6
        /// packages ordered planned, unplanned, planned, unplanned.
        /// </summary>
        private List<JsonPlannedPackage> GetLoadPackages(JsonVisit pVisit, Dictionary<JsonVisit, List<JsonPlannedPackage>> pVisitsAndPackages)
        {
            var loadPackages = new List<JsonPlannedPackage>();
            var relevVisistPairs = selectedRoute.VisitPairs.Where(vp => vp.pickVisitId == pVisit.VisitId).ToList();
            relevVisistPairs.ForEach(vp =>
            {
                loadPackages.AddRange(vp.planPkgs);
                loadPackages.AddRange(vp.unplPkgs);
            });

            return loadPackages;
        }

        private List<JsonVisit> visits;

        /// <summary>
        /// Refreshes the package list when the wizard resumes, so scan colours reflect changes made
        /// while away.
        /// </summary>
        public override void OnResume()
        {
            base.OnResume();
            ExepGenPkgAdapter?.NotifyDataSetChanged();
        }

        public VisitMngr VisitMngr { get; }
        private JsonVisit Visit { get; set; }
        public JsonRoute selectedRoute { get; }
        public Dictionary<JsonVisit, List<JsonPlannedPackage>> VisitsAndPackages { get; set; }
        public List<JsonPlannedPackage> PPackages { get; set; }
        public List<Package> LoadPackages { get; }
        public GenericAdapter<JsonPlannedPackage, JPPExepViewHolder> ExepGenPkgAdapter { get; private set; }
        public List<JsonVisit> RouteVisits { get; set; }
        public View ExcepsLayout { get; private set; }
    }

    /// <summary>
    /// Row for one package in the exceptions list; tapping its text opens the package details.
    /// </summary>
    internal class JPPExepViewHolder : RecyclerView.ViewHolder
    {
        public TextView ItemTxt { get; set; }
        public TextView TextViewX { get; set; }
        public VisitMngr VisitMngr { get; private set; }
        public JsonPlannedPackage Item { get; private set; }
        public JsonVisit Visit { get; internal set; }

        public JPPExepViewHolder(View view) : base(view)
        {
            ItemTxt = view.FindViewById<TextView>(Resource.Id.ItemTxt);
            TextViewX = view.FindViewById<TextView>(Resource.Id.TextViewX);

            ItemTxt.Visibility = ViewStates.Visible;
            TextViewX.Visibility = ViewStates.Gone;
            // The details fragment gets the bound package when there is one; otherwise it falls
            // back to the identity shown in the text.
            ItemTxt.Click += delegate (object sender, EventArgs e)
            {
                var pacInfoFrag = new PackageInfoFragment(this, Visit);
                if (Item != null)
                {
                    pacInfoFrag.SetSelectedPackage(Item, VisitMngr.MScanningMode);
                }
                else
                {
                    pacInfoFrag.SetSelectedPackageIdent(ItemTxt.Text, VisitMngr.MScanningMode);
                }
                pacInfoFrag.Visit = Visit;
                Current.RoutesFragment.ShowFragment(pacInfoFrag, "packageInfoFragment");
            };
        }

        /// <summary>
        /// VisitMngr is set before Refresh because Refresh uses it to pick the colour.
        /// </summary>
        internal void Bind(JsonPlannedPackage item, FragmentActivity activity, JsonVisit visit, VisitMngr visitMngr)
        {
            VisitMngr = visitMngr;
            Item = item;
            Visit = visit;
            ItemTxt.Text = item.PackageIdentity;
            Refresh();
        }

        /// <summary>
        /// Colours the identity by whether the package still needs scanning, using its unplanned
        /// and different-route flags.
        /// </summary>
        public void Refresh()
        {
            ItemTxt.SetTextColor(VisitMngr.DecideNeedScanColor(Item.PackageIdentity, Item.Unplanned, Item.DifferentRoute));
        }
    }

    /// <summary>
    /// Wires the pager to the phase adapter and registers this fragment both as page change
    /// listener and on the PageSelected event, so a page change reaches OnPageSelected and
    /// Viewpager_PageSelected.
    /// </summary>
    public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
    {
        Container = container;
        // attachToRoot is false; the framework attaches the returned view itself.
        var viewPagerView = inflater.Inflate(Resource.Layout.fragment_view_pager, container, false);

        Viewpager = viewPagerView.FindViewById<ViewPager>(Resource.Id.viewpager);
        Viewpager.Adapter = Adapter;
        Viewpager.AddOnPageChangeListener(this);

        TitleText = viewPagerView.FindViewById<TextView>(Resource.Id.title);

        Viewpager.PageSelected += Viewpager_PageSelected;

        SetTitleText();

        return viewPagerView;
    }

    /// <summary>
    /// Calls OnExited on the previous phase only when the new phase has a different name, then
    /// always calls OnSelected on the new one. Example: moving between two phases both named "X"
    /// skips OnExited but still selects.
    /// </summary>
    private void Viewpager_PageSelected(object sender, ViewPager.PageSelectedEventArgs e)
    {
        var phase = this.Adapter.Phases.ElementAt(e.Position);

        if (LastPhase?.Name != phase.Name)
        {
            LastPhase?.OnExited();
        }
        LastPhase = phase;
        phase.OnSelected();
    }

    /// <summary>
    /// Shows a 1-based position. Example: current item 0 of 5 pages gives "TitleStr (1/5)".
    /// </summary>
    public void SetTitleText()
    {
        var index = Viewpager.CurrentItem;

        TitleText.Text = $"{TitleStr} ({index + 1}/{Viewpager.Adapter.Count})";
    }

    public void OnPageScrollStateChanged(int state)
    {
    }

    /// <summary>
    /// Refreshing while scrolling keeps the counter current during a drag.
    /// </summary>
    public void OnPageScrolled(int position, float positionOffset, int positionOffsetPixels)
    {
        SetTitleText();
    }

    public void OnPageSelected(int position)
    {
        SetTitleText();
    }

    /// <summary>
    /// Queues an action for the next OnResume; it runs once and is then dropped.
    /// </summary>
    internal void Add2OnResumeRunOnce(Action value)
    {
        runOnResume.Add(value);
    }

    /// <summary>
    /// Makes this the Current wizard, sets the toolbar title, resumes every phase, returns to the
    /// last page and then runs the queued one-time actions.
    /// </summary>
    public override void OnResume()
    {
        base.OnResume();
        Current = this;

        // An explicit ToolbarTitle wins; otherwise the title falls back to the selected route's
        // name when that fragment is attached to an activity.
        if(ToolbarTitle != null)
        {
            RoutesActivity.CurrentRoutesAct.SupportActionBar.Title = ToolbarTitle;
        }
        else if(SelectedRouteFragment.Current != null && SelectedRouteFragment.Current.Activity != null)
        {
            SelectedRouteFragment.Current.GetAct().SupportActionBar.Title = SelectedRouteFragment.Current.SelectedRoute.RouteName;
        }

        // Iterates over a copy of Phases, so a phase that changes the list during OnResume doesn't
        // break the loop.
        foreach (var ph in Adapter.Phases.ToList())
        {
            ph.OnResume();
        }
        // IndexOf gives -1 when LastPhase is null or no longer in the list.
        var lastPosition = Adapter.Phases.IndexOf(LastPhase);
        Viewpager.SetCurrentItem(lastPosition, true);
        // Queued actions run after the page is restored, so they see the pager on its final page;
        // the queue is cleared afterwards so each runs once.
        foreach (var r in runOnResume)
        {
            r();
        }
        runOnResume.Clear();
    }

    public void Next()
    {
        Viewpager.SetCurrentItem(Viewpager.CurrentItem + 1, true);
    }

    public void Previous()
    {
        Viewpager.SetCurrentItem(Viewpager.CurrentItem - 1, true);
    }

    /// <summary>
    /// Adds a row with a previous and a next button to ll. Both act on Current, the most recently
    /// resumed wizard, not on a fragment passed in.
    /// </summary>
    public static void AddPrevAndNextBtns(LinearLayout ll, Context context, bool showPrev = true, bool showNext = true)
    {
        var nextButton = new Button(context);
        nextButton.Text = "Seuraava";
        // Tags let other code find these buttons in the layout.
        nextButton.Tag = "NextButtonTag";
        nextButton.Click += (s, e) =>
        {
            Current.Next();
        };

        var previousButton = new Button(context);
        previousButton.Text = "Edellinen";
        previousButton.Tag = "PreviousButtonTag";
        previousButton.Click += (s, e) =>
        {
            Current.Previous();
        };

        var buttonLayout = new LinearLayout(context)
        {
            Orientation = Orientation.Horizontal
        };

        // Gone rather than Invisible, so a hidden button frees its space and the other takes the
        // whole row.
        previousButton.Visibility = showPrev ? ViewStates.Visible : ViewStates.Gone;
        nextButton.Visibility = showNext ? ViewStates.Visible : ViewStates.Gone;

        // Equal weights split the row in half; gravity pushes each button to its own side.
        var nextLayout = new LinearLayout.LayoutParams(
            ViewGroup.LayoutParams.WrapContent,
            ViewGroup.LayoutParams.WrapContent,
            1.0f) { Gravity = GravityFlags.Right };

        var prevLayout = new LinearLayout.LayoutParams(
            ViewGroup.LayoutParams.WrapContent,
            ViewGroup.LayoutParams.WrapContent,
            1.0f) { Gravity = GravityFlags.Left };

        buttonLayout.AddView(previousButton, prevLayout);
        buttonLayout.AddView(nextButton, nextLayout);

        ll.AddView(buttonLayout);
    }
    /// <summary>
    /// Sets the static mode and counts before opening the signature screen, which reads them from
    /// SignatureActivity.
    /// </summary>
    public void StartSignatureActivity(VisitMngr visitMngr)
    {
        SignatureActivity.SignMode = SignatureActivity.SignatureMode.Unload;
        (int, int) signStats = (visitMngr.GetScannedCount(), visitMngr.PVisit.Exceptions?.Count ?? 0);
        // Counts are the scanned total and the visit's exceptions, with 0 when the exception list
        // is null.
        SignatureActivity.SignStats = signStats;
        SignatureActivity.ShowSignatureActivity(Activity, args =>
        {
            // The signature result is handed to the visit manager when the signature screen
            // reports back.
            visitMngr.SetSignature(args);
        }, null, null);
    }
}
