using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.StandIn;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using AndroidX.ViewPager.Widget;
using Xunit;

namespace CalvaTo.Tests
{
    /// <summary>The list and pager stand-ins, with views built in code on the device's main looper.</summary>
    [Collection("host")]
    public class ListsTests
    {
        public ListsTests(HostFixture host)
        {
        }

        class TextAdapter : RecyclerView.Adapter
        {
            public readonly List<string> Items = new List<string> { "a", "b", "c" };
            public int Clicked = -1;

            public override int ItemCount => Items.Count;

            public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
            {
                var holder = new Holder(new TextView(parent.Context));
                holder.ItemView.Click += (s, e) => Clicked = holder.AdapterPosition;
                return holder;
            }

            public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position) => ((TextView)holder.ItemView).Text = Items[position];

            class Holder : RecyclerView.ViewHolder
            {
                public Holder(View itemView) : base(itemView)
                {
                }
            }
        }

        [Fact]
        public void RecyclerViewBindsEveryItemAgainAfterAChange()
        {
            var adapter = new TextAdapter();
            var list = new RecyclerView(Application.Context);
            Device.RunAndSettle(() =>
            {
                list.SetLayoutManager(new LinearLayoutManager(Application.Context));
                list.SetAdapter(adapter);
            });
            Assert.Equal(new[] { "a", "b", "c" }, list.Rows().Select(r => ((TextView)r).Text));

            Device.RunAndSettle(() =>
            {
                adapter.Items.RemoveAt(0);
                adapter.Items.Add("d");
                adapter.NotifyDataSetChanged();
            });
            Assert.Equal(new[] { "b", "c", "d" }, list.Rows().Select(r => ((TextView)r).Text));
            Device.RunAndSettle(() => list.ClickRow(2));
            Assert.Equal(2, adapter.Clicked);
        }

        [Fact]
        public void SpinnerTellsItemSelectedOnlyWhenTheSelectionChanges()
        {
            var spinner = new Spinner(Application.Context);
            var told = new List<int>();
            Device.RunAndSettle(() =>
            {
                spinner.ItemSelected += (s, e) => told.Add(e.Position);
                spinner.Adapter = new ArrayAdapter(Application.Context, Android.Resource.Layout.SimpleListItem1, new List<string> { "x", "y", "z" });
                spinner.SetSelection(0);
            });
            Assert.Equal(new[] { 0 }, told);
            Assert.Equal("x", spinner.Describe());

            Device.RunAndSettle(() => spinner.ClickRow(2));
            Device.RunAndSettle(() => spinner.SetSelection(2));
            Assert.Equal(new[] { 0, 2 }, told);
            Assert.Equal("z", spinner.SelectedItem.ToString());
        }

        class Pages : PagerAdapter
        {
            public readonly List<int> Made = new List<int>();

            public override int Count => 3;

            public override bool IsViewFromObject(View view, Java.Lang.Object @object) => view == @object;

            public override Java.Lang.Object InstantiateItem(ViewGroup container, int position)
            {
                Made.Add(position);
                var page = new TextView(container.Context) { Text = "p" + position };
                container.AddView(page);
                return page;
            }

            public override void DestroyItem(ViewGroup container, int position, Java.Lang.Object @object)
            {
                Made.Remove(position);
                container.RemoveView((View)@object);
            }
        }

        [Fact]
        public void PagerShowsTheCurrentPageAndKeepsItsNeighbours()
        {
            var pager = new ViewPager(Application.Context);
            var pages = new Pages();
            var selected = new List<int>();
            Device.RunAndSettle(() =>
            {
                pager.Adapter = pages;
                pager.PageSelected += (s, e) => selected.Add(e.Position);
                pager.SetCurrentItem(-1, true);
            });
            Assert.Equal(new[] { 0, 1 }, pages.Made);
            Assert.Equal("p0", ((TextView)pager.Children.Single()).Text);

            Device.RunAndSettle(() => pager.SetCurrentItem(5, true));
            Assert.Equal(2, pager.CurrentItem);
            Assert.Equal(new[] { 2 }, selected);
            Assert.Equal(new[] { 1, 2 }, pages.Made.OrderBy(p => p));
            Assert.Equal("p2", ((TextView)pager.Children.Single()).Text);
        }
    }
}
