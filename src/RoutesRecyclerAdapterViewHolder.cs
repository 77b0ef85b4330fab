/*
 * Holds one route row: its name, start date, frame and message icons. The holder subscribes itself
 * to route-message changes in its constructor and, through the adapter, to driver enablement
 * changes. SetEnablation picks the frame background and clickability from the route's start and
 * finish state and the driver setting, then refreshes the message icons. The SettingEnab flag lets
 * the message handler tell a refresh caused by binding apart from one raised by the messaging
 * singleton.
 */
using Android.Graphics;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using CalvaTo.Managers;
using CalvaTo.utils;
using System;


namespace CalvaTo
{
    #region viholliset
    public class RoutesRecyclerAdapterViewHolder : RecyclerView.ViewHolder
    {

        #region Message_icons,  mission_iv, mission_tc
        public TextView RouteName { get; set; }
      
        public ImageView MsgsImg { get; }

        public ImageView NewMsgsImg { get; }

        public TextView MsgsCount { get; }

        public TextView StartTime { get; set; }

        public FrameLayout Frame { get; set; }

        public RelativeLayout DateLayout { get; set; }

        #endregion

        public JsonRoute Route { get; internal set; }


        #region Message properties

        private MessagingMngr MsgMngr => MessagingMngr.Instance;
        #endregion

        public RoutesRecyclerAdapterViewHolder(View itemView, Action<AdapterClickEventArgs> clickListener, Action<AdapterClickEventArgs> longClickListener) : base(itemView)
        {
            RouteName = itemView.FindViewById<TextView>(Resource.Id.route_tv);

            MsgsImg = itemView.FindViewById<ImageView>(Resource.Id.messages_iv);
            NewMsgsImg = itemView.FindViewById<ImageView>(Resource.Id.newMessages_iv);
            MsgsCount = itemView.FindViewById<TextView>(Resource.Id.messagesCountLabel_tv);
            StartTime = itemView.FindViewById<TextView>(Resource.Id.time_tv);
            Frame = itemView.FindViewById<FrameLayout>(Resource.Id.routesFrame_frame);
            DateLayout = itemView.FindViewById<RelativeLayout>(Resource.Id.dateLayout_rLayout);

            // AdapterPosition is read when the click happens, so the reported position stays
            // correct after moves.
            itemView.Click += (sender, e) => clickListener(new AdapterClickEventArgs { View = itemView, Position = AdapterPosition });
            itemView.LongClick += (sender, e) => longClickListener(new AdapterClickEventArgs {View = itemView, Position = AdapterPosition });

            // Icon click handlers are wired only when the layout has a messages image.
            if (MsgsImg != null)
            {
                MsgsImg.Click += (sender, e) =>
                {
                    
                    // Route is null before the first bind, in which case null is passed on.
                    MsgMngr.ShowUI(Route?.RouteIdentity);
                };

                NewMsgsImg.Click += (sender, e) =>
                {
                    
                    MsgMngr.ShowUI(Route?.RouteIdentity);
                };
            }

            // Subscribed until the adapter leaves its list; every holder receives every route
            // message change and filters it by its own route.
            MsgMngr.RouteSpcMsgsChanged += Instance_NewRouteMsgs; ; ;
        }

        internal void Instance_NewRouteMsgs(string routeId)
        {
            // Ignores changes for other routes and for layouts that lack any of the three message
            // views.
            if (Route?.RouteIdentity == routeId && NewMsgsImg != null && MsgsImg != null && MsgsCount != null)
            {
                // The defaults hide everything and stay in place when the route has no messages.
                // With new messages, the count and the new-message icon show, e.g. NewMsgCount 3
                // gives "(3)"; with only read messages, the plain icon shows.
                ViewStates newMsgsImgVis = ViewStates.Gone;
                ViewStates msgsImgVis = ViewStates.Gone;
                ViewStates msgsCountVis = ViewStates.Gone;
                string msgTxt = "";
                if (MsgMngr.HasRouteMessages(Route.RouteIdentity))
                {
                    if (MsgMngr.HasNewRouteMessages(Route.RouteIdentity))
                    {
                        msgsCountVis = ViewStates.Visible;
                        newMsgsImgVis = ViewStates.Visible;
                        
                        msgTxt = $"({MsgMngr.NewMsgCount(Route.RouteIdentity)})";
                        
                    }
                    else
                    {
                        msgsImgVis = ViewStates.Visible;
                    }
                }
                // The values are computed first, then the view updates are posted to the UI thread
                // of RoutesActivity.Current.
                RoutesActivity.Current.RunOnUiThread(() =>
                {
                    MsgsCount.Text = msgTxt;
                    MsgsImg.Visibility = msgsImgVis;
                    NewMsgsImg.Visibility = newMsgsImgVis;
                    MsgsCount.Visibility = msgsCountVis;
                });

                // Skipped during SetEnablation, which runs from OnBindViewHolder, because
                // notifying there would rebind the row and call back into this method again.
                if (!SettingEnab)
                    RoutesActivity.Current.RunOnUiThread(() => { RoutesFragment.Current.RecyclerAdapter?.NotifyItemChanged(AbsoluteAdapterPosition); });
            }
            
        }

        public bool SettingEnab { get; private set; }

        public void SetEnablation()
        {
            // Set first, so the message refresh at the end does not request another rebind.
            SettingEnab = true;

            var routesFragment = RoutesFragment.Current;

            if (Route == null)
                return;

            #region background colours
            // The background is chosen in three steps, each later step overriding the earlier
            // ones: started or not, then finished, then the driver setting.
            if (Route.StartedSpecified)
            {
                if (routesFragment.Activity != null)
                    Frame.Background = routesFragment.Activity.GetDrawable(Resource.Drawable.buttonright);
            }
            else
            {
                if (routesFragment.Activity != null)
                    Frame.Background = routesFragment.Activity.GetDrawable(Resource.Drawable.buttonleft);
            }
            #endregion
            // A route with both Started and Finished set is shown disabled and takes no clicks.
            if (Route.Started != null && Route.Finished != null)
            {
                Frame.SetBackgroundResource(Resource.Drawable.buttondisabled);
                ItemView.Clickable = false;
                ItemView.Enabled = false;
            }
            else
            {
                // Clickable is reset here too, so a recycled holder that was once disabled
                // responds to clicks again.
                ItemView.Clickable = true;
                ItemView.Enabled = true;
            }

            // When RoutesFragmentEnabled is false, every row is disabled regardless of its route
            // state.
            if (!DriverInfoMngr.Instance.RoutesFragmentEnabled)
            {
                Frame.SetBackgroundResource(Resource.Drawable.buttondisabled);
                ItemView.Clickable = false;
                ItemView.Enabled = false;
            }
            
            Instance_NewRouteMsgs(Route.RouteIdentity);

            SettingEnab = false;
        }

        /// <summary>
        /// Handler for DriverInfoMngr.EnablationChanged; it reapplies the state to the currently
        /// bound route.
        /// </summary>
        internal void EnablationChanged(object sender, EventArgs e)
        {
            SetEnablation();
        }
    }
    #endregion
}
