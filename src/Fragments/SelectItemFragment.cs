/*
 * A generic multi-select dialog. Before it is shown, the caller sets the items with SetItems, a
 * formatter in ItemToString and a callback in HandleSelected. Each item is wrapped in a Selection
 * holding a flag. Tapping a row's text flips the flag and the highlight, and Ready passes the
 * flagged items to HandleSelected and dismisses. Current and InfoTxt are static, so they are
 * shared by every instance with the same T. The layout manager and view holders take their
 * activity from WizardFragment.Current.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using CalvaTo.Adapters;
using CalvaTo.utils;
using static Android.Views.ViewGroup;

namespace CalvaTo.Fragments;

class SelectItemFragment<T> : DialogFragment
{

    public void SetItems(List<T> items)
    {
        // Every item starts unselected. Calling this again replaces the wrapper list and drops
        // earlier selections, so call it before the view is created, since the adapter takes this
        // list.
        Items = items.Select(t => new Selection() { Item = t, Selected = false }).ToList();
    }
    public List<Selection> Items { get; set; }
    public Func<T, string> ItemToString { get; set; }
    public static string InfoTxt { get; set; }
    public Action<IEnumerable<T>> HandleSelected { get; set; }
    public LinearLayout BottomControls { get; set; }
    public LinearLayout AddInfoLayout { get; set; }
    public EditText EditTextAdditionalInfo { get; set; }
    public LinearLayout ButtonContainer { get; set; }
    public Button Btn1 { get; set; }
    public Button Btn2 { get; set; }
    public Button Ready { get; set; }
    public LinearLayout TopControls { get; set; }
    public TextView Info { get; set; }
    public TextView RecyclerTitle { get; set; }
    public ScrollView ScrollView1 { get; set; }
    public RecyclerView RecycleView { get; set; }

    public override void OnCreate(Bundle savedInstanceState)
    {
        base.OnCreate(savedInstanceState);

        SetStyle(DialogFragment.StyleNoFrame, 1);
        // Static per closed generic type, so a SelectItemFragment<int> and a
        // SelectItemFragment<string> each keep their own Current.
        SelectItemFragment<T>.Current = this;
    }

    public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
    {
        View view = inflater.Inflate(Resource.Layout.favorite_route_selection, container, false);

        BottomControls = view.FindViewById<LinearLayout>(Resource.Id.bottom_controls);
        AddInfoLayout = view.FindViewById<LinearLayout>(Resource.Id.additionalInfo);
        EditTextAdditionalInfo = view.FindViewById<EditText>(Resource.Id.editTextAdditionalInfo);
        ButtonContainer = view.FindViewById<LinearLayout>(Resource.Id.buttonContainer);
        Btn1 = view.FindViewById<Button>(Resource.Id.button1);
        Btn2 = view.FindViewById<Button>(Resource.Id.button2);
        Ready = view.FindViewById<Button>(Resource.Id.ready);
        TopControls = view.FindViewById<LinearLayout>(Resource.Id.top_controls);
        Info = view.FindViewById<TextView>(Resource.Id.info);
        RecyclerTitle = view.FindViewById<TextView>(Resource.Id.txt);
        ScrollView1 = view.FindViewById<ScrollView>(Resource.Id.scrollView1);
        RecycleView = view.FindViewById<RecyclerView>(Resource.Id.recyclerView);

        SetupRecyclerView();

        // The additional-info field is always hidden in this dialog.
        EditTextAdditionalInfo.Visibility = ViewStates.Gone;
        // When InfoTxt is null, the layout's own text stays.
        if (InfoTxt != null)
        {
            Info.Text = InfoTxt;
        }

        Ready.Text = "Valmis";
        Ready.Click += Ready_Click;

        return view;
    }

    private void Ready_Click(object sender, EventArgs e)
    {
        // The query is deferred and runs when the handler enumerates it, keeping the list order.
        // With three items where the second and third are toggled, the handler gets those two in
        // that order.
        var selectedItems = Items
        .Where(i => i.Selected)
        .Select(i => i.Item);

        HandleSelected(selectedItems);

        this.Dismiss();
    }

    public GenericAdapter<Selection, ItemVH> Adapter { get; private set; }
    public static SelectItemFragment<T> Current { get; private set; }

    private void SetupRecyclerView()
    {
        // The adapter wraps the same Selection objects that Ready reads, so a toggle made in a row
        // is what Ready sees.
        Adapter = new GenericAdapter<Selection, ItemVH>(Items, (viewHolder, item) =>
        {
            viewHolder.Bind(item);
        }, (parent, viewType) =>
        {
            var itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.favorite_select_item, parent, false);
            return new ItemVH(itemView, this, WizardFragment.Current.Activity);
        });
        var layoutManager = new LinearLayoutManager(WizardFragment.Current.Activity);
        RecycleView.SetLayoutManager(layoutManager);

        RecycleView.SetAdapter(Adapter);
        Adapter.NotifyDataSetChanged();
    }



    public class Selection
    {
        public T Item { get; set; }
        public bool Selected { get; set; }
    }


    public class ItemVH : RecyclerView.ViewHolder
    {
        private SelectItemFragment<T> selectItemFragment;
        private AndroidX.Fragment.App.FragmentActivity activity;

        public Selection ItemSelection { get; private set; }
        public TextView ItemTxt { get; }
        public TextView TextViewX { get; }
        public bool Selected { get; set; }

        public ItemVH(View view, SelectItemFragment<T> selectItemFragment, AndroidX.Fragment.App.FragmentActivity activity) : base(view)
        {
            ItemTxt = view.FindViewById<TextView>(Resource.Id.itemTxt);
            TextViewX = view.FindViewById<TextView>(Resource.Id.textViewX);

            // The remove mark is not used in this dialog.
            TextViewX.Visibility = ViewStates.Gone;
            ItemTxt.Click += (s, e) =>
            {
                // The flag lives on the bound Selection, not on the holder, so it survives when
                // the row is recycled and rebound.
                ItemSelection.Selected = !ItemSelection.Selected;
                SetBackground();
            };

            this.selectItemFragment = selectItemFragment;
            this.activity = activity;
        }

        private void SetBackground()
        {
            if (ItemSelection.Selected)
            {
                Android.App.Activity activity = Utils.GetActiveActivity();
                ItemTxt.Background = activity.GetDrawable(Resource.Drawable.selected_category);
            }
            else
            {
                ItemTxt.Background = null;
            }
        }

        public void Bind(Selection tpl)
        {
            ItemSelection = tpl;
            ItemTxt.Text = selectItemFragment.ItemToString(tpl.Item);
            // The highlight is reapplied on each bind because a recycled holder still shows the
            // background of its previous item.
            SetBackground();
        }
    }
}
