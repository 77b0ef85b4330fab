/*
 * Lets callers reuse one RecyclerView adapter for any row type. The caller supplies a factory that
 * builds a holder and a binder that fills it. The adapter itself only counts Items and hands the
 * item at each position to the binder.
 */
using System;
using System.Collections.Generic;
using Android.Views;
using AndroidX.RecyclerView.Widget;

namespace CalvaTo.Adapters
{
    /// <summary>
    /// A list adapter over Items whose rows the caller makes and binds.
    /// </summary>
    public class GenericAdapter<TItem, TVH> : RecyclerView.Adapter where TVH : RecyclerView.ViewHolder
    {
        private readonly Action<TVH, TItem> onBindViewHolder;
        private readonly Func<ViewGroup, int, TVH> onCreateViewHolder;

        public GenericAdapter(IList<TItem> items, Action<TVH, TItem> onBindViewHolder, Func<ViewGroup, int, TVH> onCreateViewHolder)
        {
            Items = items ?? new List<TItem>();
            this.onBindViewHolder = onBindViewHolder;
            this.onCreateViewHolder = onCreateViewHolder;
        }

        public IList<TItem> Items { get; set; }

        /// <summary>
        /// Only the list reference is replaced. Nothing here tells the RecyclerView that the data
        /// changed, so the caller does that.
        /// </summary>
        public void SetItems(IList<TItem> items)
        {
            Items = items;
        }

        /// <summary>
        /// The count is zero when Items has been set to null through SetItems or the setter.
        /// </summary>
        public override int ItemCount => Items?.Count ?? 0;

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            return onCreateViewHolder(parent, viewType);
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            onBindViewHolder((TVH)holder, Items[position]);
        }
    }
}
