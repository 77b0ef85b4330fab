/*
 * Base class for frameless dialog fragments that show a title, a recycler list and a row of bottom
 * buttons. Subclasses supply InitAdapter, which must assign Adapter, and InitButtons, which queues
 * buttons through AddBottomButton. OnCreateView calls these two in that order and then moves the
 * queued buttons into the bottom layout.
 */
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using CalvaTo.utils;
using CalvaTo.Adapters;
using Android.Graphics.Drawables;
using CalvaTo.Managers;

namespace CalvaTo.Fragments;

public abstract class RecyclerControlFragment<TItem, TViewHolder> : DialogFragment
where TViewHolder : RecyclerView.ViewHolder
{
    public LinearLayout BottomControls { get; set; }
    public LinearLayout TopControls { get; set; }
    public TextView RecyclerTitle { get; set; }
    public ScrollView ScrollView1 { get; set; }
    public RecyclerView RecycleView { get; set; }
    private List<Button> BottomButtons { get; set; } = new List<Button>();
    public LinearLayoutManager LayoutManager { get; private set; }
    public GenericAdapter<TItem, TViewHolder> Adapter { get; set; }

    public override void OnCreate(Bundle savedInstanceState)
    {
        base.OnCreate(savedInstanceState);

        SetStyle(DialogFragment.StyleNoFrame, 1);
    }

    public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
    {
        View view = inflater.Inflate(Resource.Layout.fragment_overflow, container, false);

        BottomControls = view.FindViewById<LinearLayout>(Resource.Id.bottom_controls);
        TopControls = view.FindViewById<LinearLayout>(Resource.Id.top_controls);
        RecyclerTitle = view.FindViewById<TextView>(Resource.Id.txt);
        ScrollView1 = view.FindViewById<ScrollView>(Resource.Id.scrollView1);
        RecycleView = view.FindViewById<RecyclerView>(Resource.Id.recyclerView);

        InitRecycler();
        InitButtons();
        // Only buttons queued before this loop appear. A later AddBottomButton call is held until
        // the view is created again.
        foreach (var btn in BottomButtons)
        {
            BottomControls.AddView(btn);
        }
        // InitButtons runs on every view creation, so the queue is cleared to stop a recreated
        // view from receiving the same buttons twice.
        BottomButtons.Clear();

        return view;
    }

    private void InitRecycler()
    {
        LayoutManager = new LinearLayoutManager(Activity);
        RecycleView.SetLayoutManager(LayoutManager);

        // InitAdapter must set Adapter here, because the next lines attach it and refresh it.
        InitAdapter();

        RecycleView.SetAdapter(Adapter);
        Adapter.NotifyDataSetChanged();
    }

    protected abstract void InitButtons();

    protected abstract void InitAdapter();

    public void AddBottomButton(string txt, Action action)
    {
        var btn = new Button(Activity)
        {
            Text = txt
        };
        btn.Click += (s, e) => action.Invoke();
        BottomButtons.Add(btn);
    }

    public void AddControls()
    {
        AddBottomButton("Skannaus", () =>
        {
        });
        AddBottomButton("Muodosta ylivuoto", () =>
        {
        });
        AddBottomButton("Peruuta", () =>
        {
        });
    }
}
