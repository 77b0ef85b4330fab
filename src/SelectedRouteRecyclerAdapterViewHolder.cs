/*
 * Holds the views of one selected-route row. The constructor looks up the parent layout, two
 * action buttons, two info images, a text layout and a time-frame text by resource id. It keeps
 * them in properties so the adapter can fill them. The second button starts hidden, and taps and
 * long presses on the whole row go to the adapter's callbacks with the row's current position.
 */
using System;
using Android.Content;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using Java.Lang;
using CalvaTo.utils;
using Object = Java.Lang.Object;

namespace CalvaTo
{
    public class SelectedRouteRecyclerAdapterViewHolder : RecyclerView.ViewHolder
    {
        
        #region Properties
        
        internal EventHandler ClickDeleg { get; set; }
        
        public LinearLayout ListViewParentLayout { get; set; }
        
        public Button ActionButton { get; set; }
        
        public Button ActionButton2 { get; set; }
        public LinearLayout TextLayout { get; set; }
        
        public TextView TimeFrame { get; set; }
        
        public ImageView InfoImg { get; set; }
        
        public ImageView InfoImg2 { get; set; }

        #endregion

         public SelectedRouteRecyclerAdapterViewHolder(View itemView, Action<AdapterClickEventArgs> clickListener,
                Action<AdapterClickEventArgs> longClickListener) : base(itemView)
            {
                var parentLayout = itemView.FindViewById<Android.Widget.LinearLayout>(Resource.Id.ListViewParentLayout);
                ListViewParentLayout = parentLayout;
                var actionButton = itemView.FindViewById<Button>(Resource.Id.ListItemActionButton);
                ActionButton = actionButton;
                var actionButton2 = itemView.FindViewById<Button>(Resource.Id.ListItemActionButton2);
                ActionButton2 = actionButton2;
                var infoImg = itemView.FindViewById<ImageView>(Resource.Id.infoImg);
                InfoImg = infoImg;
                var infoImg2 = itemView.FindViewById<ImageView>(Resource.Id.infoImg2);
                InfoImg2 = infoImg2;
                // The constructor runs once per holder, not once per bind. Any row that shows this
                // button must hide it again before the holder is reused for a row that doesn't
                // need it.
                actionButton2.Visibility = ViewStates.Gone;
                var LinearLayout = itemView.FindViewById<Android.Widget.LinearLayout>(Resource.Id.TextLayout);
                TextLayout = LinearLayout;
                TimeFrame = itemView.FindViewById<TextView>(Resource.Id.TimeFrame);
                // Within ViewHolder.cs constructor
                itemView.Click += (sender, e) => clickListener(new AdapterClickEventArgs { View = itemView, Position = AdapterPosition });
                // AdapterPosition can be RecyclerView.NoPosition (-1) if the item was removed
                // before the event arrived.
                itemView.LongClick += (sender, e) => longClickListener(new AdapterClickEventArgs { View = itemView, Position = AdapterPosition });
            }
            
           
    }
}
