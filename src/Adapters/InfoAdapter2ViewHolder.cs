/*
 * Holds the views of one RecyclerView row showing an info text and a list of package identities,
 * and passes taps and long presses on the row to the listeners the adapter supplies. Bind must be
 * called for each item shown, and it rebuilds the identity list every time.
 */
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using System;
using CalvaTo.JsonModels;

namespace CalvaTo.Adapters
{
    public class InfoAdapter2ViewHolder : RecyclerView.ViewHolder
    {
        public TextView TVInfoTxt { get; }
        public LinearLayout LLBarcodes { get; }

        public InfoAdapter2ViewHolder(View itemView, Action<InfoAdapter2ClickEventArgs> clickListener, Action<InfoAdapter2ClickEventArgs> longClickListener) : base(itemView)
        {
            TVInfoTxt = itemView.FindViewById<TextView>(Resource.Id.textViewIBrwInfoTxt);
            LLBarcodes = itemView.FindViewById<LinearLayout>(Resource.Id.linearLayoutIBrwPackages);
            // AdapterPosition is read when the tap happens, not when the holder is built, so a
            // recycled holder reports the row it currently shows.
            itemView.Click += (sender, e) => clickListener(new InfoAdapter2ClickEventArgs { View = itemView, Position = base.AdapterPosition });
            itemView.LongClick += (sender, e) => longClickListener(new InfoAdapter2ClickEventArgs { View = itemView, Position = base.AdapterPosition });
        }

        internal void Bind(JsonAdditionalInfo item)
        {
            // Clearing first is needed because holders are reused; without it, identities from an
            // earlier item would stay below the new ones.
            LLBarcodes.RemoveAllViews();
            TVInfoTxt.Text = item.info;
            // One TextView at 14sp is added per identity string; an empty list leaves the layout
            // empty.
            foreach (var pi in item.packageIdentities)
            {
                var tv = new TextView(this.ItemView.Context)
                {
                    Text = pi
                };
                tv.SetTextSize(Android.Util.ComplexUnitType.Sp, 14);
                LLBarcodes.AddView(tv);
            }
        }
    }
}
