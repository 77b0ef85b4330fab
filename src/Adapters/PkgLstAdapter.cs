/*
 * Lists parcel codes, with one text view per row built in code. Binding stores the row's code in
 * its holder, and the click handler made with the row reads that stored code. A recycled row
 * therefore reports the code it currently shows.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;

namespace CalvaTo.Adapters
{
    /// <summary>
    /// A list of parcel codes; tapping a row gives its code to the click handler.
    /// </summary>
    public class PkgLstAdapter : RecyclerView.Adapter
    {
        private readonly Activity activity;
        private readonly Action<string> onClick;

        public PkgLstAdapter(List<string> items, Activity activity, Action<string> onClick)
        {
            Items = items;
            this.activity = activity;
            this.onClick = onClick;
        }

        public List<string> Items { get; set; }

        /// <summary>
        /// The count is zero when Items is null, since the constructor keeps whatever list it was
        /// given.
        /// </summary>
        public override int ItemCount => Items?.Count ?? 0;

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var tv = new TextView(parent.Context);
            tv.SetTextSize(Android.Util.ComplexUnitType.Sp, 18);
            tv.SetPadding(10, 15, 10, 15);
            var holder = new PkgLstViewHolder(tv);
            // The handler reads holder.Ident when the row is tapped instead of capturing a
            // position, so it stays correct after the row is rebound.
            tv.Click += (s, e) => onClick?.Invoke(holder.Ident);
            return holder;
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var vh = (PkgLstViewHolder)holder;
            // The code is kept on the holder so that the click handler can read it.
            vh.Ident = Items[position];
            ((TextView)vh.ItemView).Text = vh.Ident;
        }

        private class PkgLstViewHolder : RecyclerView.ViewHolder
        {
            public PkgLstViewHolder(View view) : base(view)
            {
            }

            public string Ident { get; set; }
        }
    }
}
