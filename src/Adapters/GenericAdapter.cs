using System;
using System.Collections.Generic;
using Android.Views;
using AndroidX.RecyclerView.Widget;

namespace CalvaTo.Adapters
{
    /// <summary>
    /// A list adapter made of two functions: one makes a row's view holder, the other binds an item
    /// to it. Items is the caller's list, so its changes show after NotifyDataSetChanged.
    /// </summary>
    public class GenericAdapter<TItem, TViewHolder> : RecyclerView.Adapter
        where TViewHolder : RecyclerView.ViewHolder
    {
        private readonly Action<TViewHolder, TItem> bind;
        private readonly Func<ViewGroup, int, TViewHolder> create;

        public IList<TItem> Items { get; set; }

        public GenericAdapter(IList<TItem> items, Action<TViewHolder, TItem> bind, Func<ViewGroup, int, TViewHolder> create)
        {
            Items = items;
            this.bind = bind;
            this.create = create;
        }

        public override int ItemCount => Items == null ? 0 : Items.Count;

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            return create(parent, viewType);
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            bind((TViewHolder)holder, Items[position]);
        }
    }
}
