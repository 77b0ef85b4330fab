/*
 * Shows one package row. The constructor finds the text view and the scanned image in the inflated
 * row, and it passes taps and long presses to the two callbacks the adapter supplies, together
 * with the row's position at that moment.
 */
using System;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using CalvaTo.utils;

namespace CalvaTo
{
    public class PackageViewHolder : RecyclerView.ViewHolder
    {
        #region Properties
        public TextView PackageText { get; set; }
        public ImageView ScannedImage { get; set; }

        #endregion
        public PackageViewHolder(View itemView, Action<AdapterClickEventArgs> clickListener,
            Action<AdapterClickEventArgs> longClickListener) : base(itemView)
        {
            var packageText = itemView.FindViewById<TextView>(Resource.Id.packageText);
            PackageText = packageText;
            var scanned = itemView.FindViewById<ImageView>(Resource.Id.itemScanned);
            ScannedImage = scanned;
            // Within ViewHolder.cs constructor
            itemView.Click += (sender, e) => clickListener(new AdapterClickEventArgs { View = itemView, Position = AdapterPosition });
            // Both handlers read AdapterPosition when the event fires, not when they are attached,
            // so a recycled holder reports the row it shows now.
            itemView.LongClick += (sender, e) => longClickListener(new AdapterClickEventArgs { View = itemView, Position = AdapterPosition });
        }
            
           
    }
}
