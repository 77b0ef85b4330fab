/*
 * Shows routes in a RecyclerView, started routes first and then by planned start date, newest
 * first. Each holder it creates is kept in a list and subscribed to the driver-info enablement
 * event. When the adapter is detached, it unsubscribes every holder from that event and from the
 * route-message event the holder subscribed to itself. Clicks from holders are re-raised as
 * ItemClick and ItemLongClick, with this adapter as the sender.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Views;
using Android.Widget;

using AndroidX.RecyclerView.Widget;
using Android.Util;
using Android.App;
using Android.Graphics;
using CalvaTo.utils;
using Android.Content;

namespace CalvaTo
{
    class RoutesRecyclerAdapter : RecyclerView.Adapter
    {

        public event EventHandler<AdapterClickEventArgs> ItemClick;
        public event EventHandler<AdapterClickEventArgs> ItemLongClick;

        List<JsonRoute> routes;

        RoutesFragment routesFrag;

        /// <summary>
        /// Every holder ever created, so that OnDetachedFromRecyclerView can reach all of them to
        /// unsubscribe.
        /// </summary>
        readonly List<RoutesRecyclerAdapterViewHolder> holders = new List<RoutesRecyclerAdapterViewHolder>();

        public RoutesRecyclerAdapter(List<JsonRoute> pRoutes, RoutesFragment pRf)
        {
            SortAndSetRoutes(pRoutes);
            routesFrag = pRf;
        }

        private void SortAndSetRoutes(List<JsonRoute> pRoutes)
        {
            // order by started ones first, and then by date descending
            pRoutes.ForEach(r => 
            {
                // Only the part before 'T' is parsed, as year-month-day; routes without
                // PlannedStartDT keep whatever DateTimeForSorting they already hold.
                if (r.PlannedStartDT != null)
                { 
                    string[] dateParts = r.PlannedStartDT.Split('T')[0].Split('-');
                    r.DateTimeForSorting = new DateTime(int.Parse(dateParts[0]), int.Parse(dateParts[1]), int.Parse(dateParts[2]));
                }
            });

            // Sorting the bool in descending order puts routes with a non-null Started before
            // those with null; ToList builds a new list rather than reordering the caller's.
            this.routes = pRoutes.OrderByDescending(r => r.Started != null).ThenByDescending(r => r.DateTimeForSorting).ToList();
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {

            // attachToRoot is false because RecyclerView adds the inflated view itself.
            View itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.RecyclerRoutesLayout, parent, false);

            var vh = new RoutesRecyclerAdapterViewHolder(itemView, OnClick, OnLongClick);
           
            // Each created holder subscribes to the singleton event until the adapter leaves its
            // list.
            DriverInfoMngr.Instance.EnablationChanged += vh.EnablationChanged;
            holders.Add(vh);
            
            return vh;
        }

        /// <summary>
        /// A replaced or dropped adapter unsubscribes its holders from the singletons' events.
        /// </summary>
        public override void OnDetachedFromRecyclerView(RecyclerView recyclerView)
        {
            base.OnDetachedFromRecyclerView(recyclerView);
            foreach (var vh in holders)
            {
                DriverInfoMngr.Instance.EnablationChanged -= vh.EnablationChanged;
                Managers.MessagingMngr.Instance.RouteSpcMsgsChanged -= vh.Instance_NewRouteMsgs;
            }
        }


        public override void OnBindViewHolder(RecyclerView.ViewHolder viewHolder, int position)
        {
            JsonRoute route = routes[position];

            // Replace the contents of the view with that element
            RoutesRecyclerAdapterViewHolder holder = viewHolder as RoutesRecyclerAdapterViewHolder;
            holder.Route = route;

            holder.RouteName.Text = route.RouteName;
            // When PlannedStartDT is null StartTime is cleared.
            if(route.PlannedStartDT != null)
            {
                char[] splitBy = { 'T' };
                // Only the text before the first 'T', the date part, is shown.
                string[] splitted = routes[position].PlannedStartDT.Split(splitBy);
                holder.StartTime.Text = splitted[0];
            }
            else
            {
                holder.StartTime.Text = string.Empty;
            }

            // Applies the route's enabled state and message icons, and depends on Route having
            // been set above.
            holder.SetEnablation();
        }


        public override int ItemCount => routes.Count;

        public List<JsonRoute> Routes => routes;

        
        void OnClick(AdapterClickEventArgs args) => ItemClick?.Invoke(this, args);

        void OnLongClick(AdapterClickEventArgs args) => ItemLongClick?.Invoke(this, args);


        /// <summary>
        /// Replaces the pressed row's background with the pressedEffect drawable, and is skipped
        /// when the fragment has no activity.
        /// </summary>
        internal void ItemPressed(object sender, AdapterClickEventArgs e)
        {
            if (routesFrag.Activity != null)
            {
                e.View.Background = routesFrag.Activity.GetDrawable(Resource.Drawable.pressedEffect);
            }
                
        }
    }
}
