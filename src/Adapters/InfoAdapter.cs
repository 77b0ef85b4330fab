/*
 * Shows a list of additional infos. Each row is built in code as a vertical layout holding a text
 * view and a nested layout for parcel codes, and InfoAdapter2ViewHolder.Bind fills those views.
 * Clicks reported by a holder are raised again as this adapter's ItemClick event.
 */
using System;
using System.Collections.Generic;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;

namespace CalvaTo.Adapters
{
    /// <summary>
    /// The additional infos of a visit pair: each row its text and the parcel codes it is about.
    /// </summary>
    public class InfoAdapter : RecyclerView.Adapter
    {
        private readonly List<JsonAdditionalInfo> infos;

        public InfoAdapter(List<JsonAdditionalInfo> infos)
        {
            // A null list is treated as empty, so ItemCount never reads from null.
            this.infos = infos ?? new List<JsonAdditionalInfo>();
        }

        public event EventHandler<InfoAdapter2ClickEventArgs> ItemClick;

        public override int ItemCount => infos.Count;

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var row = new LinearLayout(parent.Context) { Orientation = Orientation.Vertical };
            row.SetPadding(10, 15, 10, 15);
            // The ids make these views findable by id inside the row, as they would be in an
            // inflated layout.
            var info = new TextView(parent.Context) { Id = Resource.Id.textViewIBrwInfoTxt };
            info.SetTextSize(Android.Util.ComplexUnitType.Sp, 16);
            var codes = new LinearLayout(parent.Context) { Id = Resource.Id.linearLayoutIBrwPackages, Orientation = Orientation.Vertical };
            row.AddView(info);
            row.AddView(codes);
            // The first callback forwards holder clicks to ItemClick subscribers. The second is
            // given a handler that does nothing.
            return new InfoAdapter2ViewHolder(row, e => ItemClick?.Invoke(this, e), e => { });
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            ((InfoAdapter2ViewHolder)holder).Bind(infos[position]);
        }
    }

    public class InfoAdapter2ClickEventArgs : EventArgs
    {
        public View View { get; set; }
        public int Position { get; set; }
    }
}
