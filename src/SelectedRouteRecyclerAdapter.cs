/*
 * Feeds a RecyclerView with the unvisited visits of the presented route, one row per visit. The
 * constructor or Set stores the route and presentation, and UpdateVisits then filters the visits,
 * sets HasBarcodes through CheckBarCodes, loads the scan-need map and computes row sizes before
 * any row is bound. OnBindViewHolder builds each row from that state: a place-name text and info
 * icon added at bind time, one or two action buttons chosen by ActionEvent, barcode drawables from
 * RouteScanNeed, additional-info icons and a highlight for packages with changed delivery data.
 * Button taps go back to the owning fragment through ButtonClick, which casts frag to
 * SelectedRouteFragment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using CalvaTo.Fragments;
using CalvaTo.Managers;
using CalvaTo.utils;

using LWidget = Android.Widget;
using RecyclerView = AndroidX.RecyclerView.Widget.RecyclerView;
using System.Threading.Tasks;
using Button = Android.Widget.Button;
using Fragment = AndroidX.Fragment.App.Fragment;
using Realms;
using Application = Android.App.Application;

using Google.Android.Material.Chip;
using SearchView = AndroidX.AppCompat.Widget.SearchView;
using System.Threading;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;
using Activity = Android.App.Activity;
using View = Android.Views.View;

namespace CalvaTo 
{
    /// <summary>
    /// Rows, ItemCount and GetVisitAt all index the adapter's own filtered visit list. RemoveVisit,
    /// SetVisits and UpdateVisited change that list without raising any RecyclerView notification;
    /// in this class only Set calls NotifyDataSetChanged.
    /// </summary>
    class SelectedRouteRecyclerAdapter : RecyclerView.Adapter
    {
        #region Fields

        // Event handler for item clicks:
        public event EventHandler<AdapterClickEventArgs> ItemClick;

        // Event handler for item long clicks:
        public event EventHandler<AdapterClickEventArgs> ItemLongClick;

        // Underlying data set (a list of visits):
        private List<JsonVisit> visits;
        /// <summary>
        /// Owning fragment, set only by the constructor. Its Activity supplies the context,
        /// drawables and UI thread for binding, and ButtonClick casts it to SelectedRouteFragment.
        /// </summary>
        private Fragment frag;

        /// <summary>
        /// Route taken from Presentation in UpdateVisits. It is used for barcode checks, the cancel
        /// state and info-icon pair lookups, while the row highlight reads SelectedRoute instead.
        /// </summary>
        private JsonRoute jRoute;

        /// <summary>
        /// Refreshed in UpdateVisits. If GetRouteScanNeed throws, the previous map is kept, which
        /// is null on the first call.
        /// </summary>
        private Dictionary<JsonVisit, RouteScanNeed.EntityScanStatus> mScanNeedMap;

        // Info icon click delegates, kept per icon so each icon detaches its own handler.
        private readonly Dictionary<ImageView, EventHandler> mInfoClickDelegs = new Dictionary<ImageView, EventHandler>();

        // Row backgrounds as first seen, restored when a row is not highlighted.
        private readonly Dictionary<View, Drawable> mRowBackgrounds = new Dictionary<View, Drawable>();

        // Image dimensions
        private int mDestHeight, 
            mDestWidth, 
            mIconHeight, 
            mIconWidth;

        #endregion

        #region Constructors

        /// <summary>
        /// Replaces the route and presentation and rebuilds the visit list and sizes. The refresh
        /// is posted to the UI thread of the active activity, so the RecyclerView update runs there
        /// whichever thread calls Set.
        /// </summary>
        public void Set(JsonRoute selectedRoute, IRouteUIPresentation presentation)
        {
            SelectedRoute = selectedRoute;
            Presentation = presentation;
            UpdateVisits();
            Utils.GetActiveActivity().RunOnUiThread(() => NotifyDataSetChanged());
        }

        public SelectedRouteRecyclerAdapter
        (Fragment frag,
         JsonRoute selectedRoute,
         IRouteUIPresentation presentation)
        {
            SelectedRoute = selectedRoute;
            Presentation = presentation;
            // frag is assigned before UpdateVisits because DecideDimensions reads frag.Activity.
            // With a null frag that call would log the exception and leave all four sizes at zero.
            this.frag = frag;
            UpdateVisits();
        }

        public void UpdateVisits()
        {
            // Keeps only visits whose Visited is false, in route order. Example: visits A
            // (visited), B and C give the list B, C, so position 0 is B.
            visits = Presentation.JRoute.Visits.Where(v => !v.Visited).ToList();
            jRoute = Presentation.JRoute;
            // HasBarcodes is written on the same JsonVisit objects the route holds, so the route's
            // visits carry the new flags as well.
            CheckBarCodes(visits, jRoute);

            try
            {
                // Failures are only logged. Binding does not read mScanNeedMap; it queries
                // RouteScanNeed.Instance directly.
                mScanNeedMap = RouteScanNeed.GetRouteScanNeed(SelectedRoute).GetRouteScanMap();
            }
            catch (Exception ex)
            {
                Utils.Log(NLog.Level.ERROR, ex.Message);
            }

            // The four size fields are filled by ref. If the calculation throws, they keep their
            // previous values.
            DecideDimensions(ref mDestHeight,
                             ref mDestWidth,
                             ref mIconHeight,
                             ref mIconWidth);
        }

        /// <summary>
        /// Repeats the barcode check on the list and route already held. It does not refilter
        /// visits or notify the RecyclerView.
        /// </summary>
        public void UpdateBarCodes()
        {
            CheckBarCodes(visits, jRoute);
        }

        /// <summary>
        /// Sets HasBarcodes for each visit when any related package has a non-null PackageIdentity.
        /// LASTAUS visits check pairs whose pickVisitId matches, PURKU visits check pairs whose
        /// dropVisitId matches plus their own Packages, and LASTAUSPURKU checks both sides. Any
        /// other ActionEvent leaves HasBarcodes false. Example: a PURKU visit with null Packages
        /// and one drop pair whose planPkgs hold an identified package ends with true.
        /// </summary>
        private void CheckBarCodes(List<JsonVisit> visits, JsonRoute jRoute)
        {
            // The flags are cleared at the end of each iteration, so one visit's result never
            // carries into the next.
            bool commonVisitHasPackages = false, 
                commonVisitHasPlannedPackages = false, 
                commonVisitHasUnplannedPackages = false;

            foreach (var v in visits)
            {
                v.HasBarcodes = false;
                if (v.ActionEvent == ActionEvent.LASTAUS)
                {
                    var visitPairs = jRoute.VisitPairs.Where(vp => vp.pickVisitId == v.VisitId);
                    commonVisitHasPlannedPackages = visitPairs.Any(vp => vp.planPkgs.Any(jp => jp.PackageIdentity != null));
                    commonVisitHasUnplannedPackages = visitPairs.Any(vp => vp.unplPkgs.Any(jp => jp.PackageIdentity != null));
                }
                else if (v.ActionEvent == ActionEvent.PURKU)
                {
                    var visitPairs = jRoute.VisitPairs.Where(vp => vp.dropVisitId == v.VisitId);
                    commonVisitHasPlannedPackages = visitPairs.Any(vp => vp.planPkgs.Any(jp => jp.PackageIdentity != null));
                    commonVisitHasUnplannedPackages = visitPairs.Any(vp => vp.unplPkgs.Any(jp => jp.PackageIdentity != null));
                    if (v.Packages != null && v.Packages.Count > 0)
                    {
                        commonVisitHasPackages = v.Packages.Any(p => p.PackageIdentity != null);
                    }
                }
                else if (v.ActionEvent == ActionEvent.LASTAUSPURKU)
                {
                    var visitPairs = jRoute.VisitPairs.Where(vp => vp.pickVisitId == v.VisitId);
                    commonVisitHasPlannedPackages = visitPairs.Any(vp => vp.planPkgs.Any(jp => jp.PackageIdentity != null));
                    commonVisitHasUnplannedPackages = visitPairs.Any(vp => vp.unplPkgs.Any(jp => jp.PackageIdentity != null));
                    // The pick-side result is written at once because the drop-side check below
                    // overwrites the same flags. Without this step, a package found only on the
                    // pick side would be lost.
                    if (commonVisitHasPlannedPackages || commonVisitHasUnplannedPackages)
                    {
                        v.HasBarcodes = true;
                    }

                    visitPairs = jRoute.VisitPairs.Where(vp => vp.dropVisitId == v.VisitId);
                    commonVisitHasPlannedPackages = visitPairs.Any(vp => vp.planPkgs.Any(jp => jp.PackageIdentity != null));
                    commonVisitHasUnplannedPackages = visitPairs.Any(vp => vp.unplPkgs.Any(jp => jp.PackageIdentity != null));
                    if (v.Packages != null && v.Packages.Count > 0)
                    {
                        commonVisitHasPackages = v.Packages.Any(p => p.PackageIdentity != null);
                    }
                }
                if (commonVisitHasPackages || commonVisitHasPlannedPackages || commonVisitHasUnplannedPackages)
                {
                    v.HasBarcodes = true;
                }
                commonVisitHasPackages = false;
                commonVisitHasPlannedPackages = false;
                commonVisitHasUnplannedPackages = false;
            }
        }

        #endregion

        /// <summary>
        /// Removes the visit by reference. The caller has to raise the matching RecyclerView
        /// notification.
        /// </summary>
        public void RemoveVisit(JsonVisit jv)
        {
            visits.Remove(jv);
        }

        /// <summary>
        /// ElementAt throws ArgumentOutOfRangeException for a position outside 0..Count-1.
        /// </summary>
        public JsonVisit GetVisitAt(int position)
        {
            return visits.ElementAt(position);
        }

        /// <summary>
        /// Stores a new filtered list built from the argument; the argument list itself is not
        /// kept.
        /// </summary>
        public void SetVisits(List<JsonVisit> adapterVisits)
        {
            visits = adapterVisits.Where(v => !v.Visited).ToList();
        }

        #region Overridden recycler adapter methods

        // Create ViewTypeHolder
        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            // attachToRoot is false so the RecyclerView attaches the row itself, while the
            // parent's layout params still apply.
            var itemView = LayoutInflater.From(parent.Context).
                           Inflate(Resource.Layout.recyclerview_selectedroute_row, parent, false);

            // The holder receives OnClick and OnLongClick, so row taps surface as this adapter's
            // ItemClick and ItemLongClick events.
            var vh =  new SelectedRouteRecyclerAdapterViewHolder(itemView, OnClick, OnLongClick);

            return vh;
        }

        /// <summary>
        /// ViewHolder is created by Adapter, and we do the setup here
        /// </summary>
        /// <param name="viewHolder"></param>
        /// <param name="position"></param>
        public override void OnBindViewHolder(RecyclerView.ViewHolder viewHolder, int position)
        {
            // Holders are reused, so each bind clears the views added at bind time and resets
            // every visibility, enabled state, drawable and background an earlier visit may have
            // changed.
            var visit = visits[position];

            SelectedRouteRecyclerAdapterViewHolder holder = viewHolder as SelectedRouteRecyclerAdapterViewHolder;

            // Removes the text and icon added by the previous bind. Without it, a reused row would
            // gain one more text and icon pair on every bind.
            holder.TextLayout.RemoveAllViews();

            // A missing name falls back to a fixed text. The name is wrapped in font markup, and
            // HazMat visits get an extra red bold marker.
            string placeName  = visit.PlaceName != null ? visit.PlaceName.ToUpper() : "Nimi puuttuu";
            string txt = $"<font color=\"#1976d2\"> {placeName} </font>";

            // IsHazMat is nullable, and null counts as false.
            if (visit.IsHazMat != null && visit.IsHazMat == true)
            {
                txt = txt + " <font color=\"red\"><b>vak</b></font>";
            }
            
            LWidget.TextView textView1;
            LWidget.LinearLayout.LayoutParams layoutParams1, layoutParamsImg;
            LWidget.ImageView infoImageView;

            if (!string.IsNullOrWhiteSpace(visit.TimeFrame))
            {
                holder.TimeFrame.Visibility = ViewStates.Visible;
                holder.TimeFrame.Text = visit.TimeFrame;
            }
            else
            {
                holder.TimeFrame.Visibility = ViewStates.Gone;
            }

            // Created on every bind with the fragment's activity as context, so frag must be
            // attached to an activity while rows are bound.
            textView1 = new LWidget.TextView(frag.Activity)
            {
                TextSize = 24,
                Gravity = GravityFlags.Left | GravityFlags.CenterVertical
            };

            textView1.TextFormatted = Utils.CallCorrectFromHtmlMethod(txt);
            layoutParams1 = new LWidget.LinearLayout.LayoutParams(LWidget.LinearLayout.LayoutParams.MatchParent, LWidget.LinearLayout.LayoutParams.WrapContent);
            holder.TextLayout.AddView(textView1, 0, layoutParams1);
            // The fixed sizes from DecideDimensions replace the MatchParent and WrapContent
            // values. The weight of 1 lets the text take the space left beside the icon.
            textView1.LayoutParameters.Height = mDestHeight;
            textView1.LayoutParameters.Width = mDestWidth;
            textView1.SetPadding(5, 0, 5, 0);
            ((LWidget.LinearLayout.LayoutParams)textView1.LayoutParameters).Weight = 1;
            textView1.SetMaxLines(3);

            // A new icon is created on every bind, so the click handler attached below never
            // stacks on an older view.
            infoImageView = new LWidget.ImageView(frag.Activity)
            {
                CropToPadding = false
            };
            infoImageView.SetImageDrawable(frag.Activity.GetDrawable(Resource.Drawable.ic_twotone_info_24));
            infoImageView.SetBackgroundColor(Android.Graphics.Color.Transparent);
            infoImageView.SetColorFilter(Android.Graphics.Color.Argb(255, 25, 118, 210));
            // These 50 by 50 params are overwritten right after with mIconHeight and mIconWidth.
            layoutParamsImg = new LWidget.LinearLayout.LayoutParams(50, 50);
            holder.TextLayout.AddView(infoImageView, 1, layoutParamsImg);
            infoImageView.LayoutParameters.Height = mIconHeight;
            infoImageView.LayoutParameters.Width = mIconWidth;
            infoImageView.SetPadding(0, 10, 5, 5);
            infoImageView.Visibility = ViewStates.Visible;
            ((LWidget.LinearLayout.LayoutParams)infoImageView.LayoutParameters).Weight = 0;
            ((LWidget.LinearLayout.LayoutParams)infoImageView.LayoutParameters).Gravity = GravityFlags.CenterVertical;
            // Tapping the icon starts navigation to this bind's visit.
            infoImageView.Click += delegate 
            {
                Utils.NavigateToVisit(visit);
            };

            // Handle all needed tagged items here
            holder.ActionButton.Tag = position;

            // Button's text and background depends on ActionEvent

            if (visit.ActionEvent == ActionEvent.LASTAUS)
            {
                // LASTAUS and PURKU each get one button with their own drawable and text resource.
                // LASTAUSPURKU is handled in the block below.
                holder.ActionButton.Visibility = ViewStates.Visible;
                holder.ActionButton.Background = frag.Activity.GetDrawable(Resource.Drawable.shape_loading_button);
                holder.ActionButton.Text = frag.GetText(Resource.String.act_loading_done);
            }
            else if (visit.ActionEvent == ActionEvent.PURKU)
            {
                holder.ActionButton.Visibility = ViewStates.Visible;
                holder.ActionButton.Background = frag.Activity.GetDrawable(Resource.Drawable.shape_rounded_button);
                holder.ActionButton.Text = frag.GetText(Resource.String.act_unloading_done);
            }

            // With muutto two buttons
            if (visit.ActionEvent == ActionEvent.LASTAUSPURKU)
            {
                // The branches are tested in order, and each nullable flag counts only when it is
                // non-null and true. A done load hides the first button, a done unload hides the
                // second, and with neither done both buttons show.
                if (visit.IsLoadDone != null && (bool)visit.IsLoadDone)
                {
                    holder.ActionButton.Visibility = ViewStates.Gone;
                    holder.ActionButton2.Visibility = ViewStates.Visible;
                }
                else if (visit.IsUnloadDone != null && (bool)visit.IsUnloadDone)
                {
                    holder.ActionButton.Visibility = ViewStates.Visible;
                    holder.ActionButton2.Visibility = ViewStates.Gone;
                }
                else if (visit.IsUnloadDone != null && (bool)visit.IsUnloadDone && visit.IsLoadDone != null && (bool)visit.IsLoadDone)
                {
                    holder.ActionButton.Visibility = ViewStates.Gone;
                    holder.ActionButton2.Visibility = ViewStates.Gone;
                }
                else
                {
                    holder.ActionButton.Visibility = ViewStates.Visible;
                    holder.ActionButton2.Visibility = ViewStates.Visible;
                }
                holder.ActionButton.Background = frag.Activity.GetDrawable(Resource.Drawable.shape_loading_button);
                holder.ActionButton.Text = frag.GetText(Resource.String.act_loading_done);
                holder.ActionButton2.Background = frag.Activity.GetDrawable(Resource.Drawable.shape_rounded_button);
                holder.ActionButton2.Text = frag.GetText(Resource.String.act_unloading_done);
                // The second button carries its own position tag, which its click handler reads.
                holder.ActionButton2.Tag = position;
            }
            else
            {
                // Single-button events hide the second button and the second info icon, because a
                // reused row may have shown them for a LASTAUSPURKU visit.
                holder.ActionButton2.Visibility = ViewStates.Gone;
                holder.InfoImg2.Visibility = ViewStates.Gone;
            }

            // Action events and infos for small info icon-images:
            SetupInfoImgs(holder, visit);

            // For a cancelled route both action buttons are disabled. Otherwise they are enabled
            // again.
            if (jRoute.Cancel != null && (bool)jRoute.Cancel)
            {
                // Cancel is nullable, and null counts as not cancelled. The else branch re-enables
                // both buttons because a reused row may come from a cancelled route.
                holder.ActionButton.Enabled = false;
                holder.ActionButton2.Enabled = false;
            }
            else
            {
                holder.ActionButton.Enabled = true;
                holder.ActionButton2.Enabled = true;
            }

            // A button shows the barcode drawable at its start and end when RouteScanNeed reports
            // planned scans still needed for that side. Otherwise the drawables are cleared, which
            // also removes icons left from an earlier bind.
            if (visit.ActionEvent == ActionEvent.LASTAUSPURKU)
            {
                // 2 buttons - check both
                if (RouteScanNeed.Instance.NeedsLoadUnloadVisitPlannedScannings(visit, UnitsScanFragment.ScanMode.Load))
                {
                    var drawable = frag.Activity.GetDrawable(Resource.Drawable.ic_barcode_2);
                    holder.ActionButton.SetCompoundDrawablesRelativeWithIntrinsicBounds(drawable, null, drawable, null);
                }
                else
                {
                    holder.ActionButton.SetCompoundDrawablesRelativeWithIntrinsicBounds(null, null, null, null);
                }
                if (RouteScanNeed.Instance.NeedsLoadUnloadVisitPlannedScannings(visit, UnitsScanFragment.ScanMode.Unload))
                {
                    var drawable = frag.Activity.GetDrawable(Resource.Drawable.ic_barcode_2);
                    holder.ActionButton2.SetCompoundDrawablesRelativeWithIntrinsicBounds(drawable, null, drawable, null);
                }
                else
                {
                    holder.ActionButton2.SetCompoundDrawablesRelativeWithIntrinsicBounds(null, null, null, null);
                }
            }
            else
            {
                if (RouteScanNeed.Instance.NeedsPlannedScannings(visit))
                {
                    var drawable = frag.Activity.GetDrawable(Resource.Drawable.ic_barcode_2);
                    holder.ActionButton.SetCompoundDrawablesRelativeWithIntrinsicBounds(drawable, null, drawable, null);
                }
                else
                {
                    holder.ActionButton.SetCompoundDrawablesRelativeWithIntrinsicBounds(null, null, null, null);
                }
            }

            // The handler is attached once per holder, guarded by HasOnClickListeners. That is why
            // it reads the position from Tag at click time instead of capturing this bind's
            // position or visit.
            if (!holder.ActionButton.HasOnClickListeners)
            {
                holder.ActionButton.Click += delegate (object sender, EventArgs e)
                {
                    // Some Android devices (e.g. HTC One M8) cause position -1 at place
                    int position = (int)((Button)sender).Tag;
                    var visit = visits[position];

                    // LASTAUS and LASTAUSPURKU report a load on the first button, and PURKU
                    // reports an unload. The last argument tells the fragment whether the visit
                    // has both steps.
                    if (visit.ActionEvent == ActionEvent.LASTAUS || visit.ActionEvent == ActionEvent.LASTAUSPURKU)
                    {
                        ButtonClick(position,
                                    holder.ItemView,
                                    ActionEvent.LASTAUS,
                                    visit.ActionEvent == ActionEvent.LASTAUSPURKU);
                    }
                    else
                    {
                        ButtonClick(position, holder.ItemView, ActionEvent.PURKU, visit.ActionEvent == ActionEvent.LASTAUSPURKU);
                    }

                    // Greys the first button for about a second as press feedback.
                    ItemPressed(sender, holder.ActionButton);

                };
            }
            // The second button gets its handler only once it is visible; a holder that never
            // shows it never gets one.
            if (holder.ActionButton2.Visibility == ViewStates.Visible && !holder.ActionButton2.HasOnClickListeners)
            {
                holder.ActionButton2.Click += delegate (object sender, EventArgs e)
                {
                    // Some Android devices (e.g. HTC One M8) cause position -1 at place
                    int position = (int)((Button)sender).Tag;
                    ButtonClick(position, holder.ItemView, ActionEvent.PURKU, visits[position].ActionEvent == ActionEvent.LASTAUSPURKU);
                    ItemPressed(sender, holder.ActionButton);
                };
            }

            CheckChangedDeliveryData(holder, visit);
        }

        /// <summary>
        /// Highlights the row when any planned package in the visit's pairs has DeliveryDataChanged
        /// true. LASTAUS checks pick pairs, PURKU checks drop pairs and LASTAUSPURKU checks both;
        /// unplanned packages are not examined. A null SelectedRoute or VisitPairs leaves pairs
        /// null, which counts as no change.
        /// </summary>
        private void CheckChangedDeliveryData(SelectedRouteRecyclerAdapterViewHolder holder, 
                                              JsonVisit visit)
        {
            IEnumerable<JsonVisitPair> pairs = null, pairs2 = null;

            switch (visit.ActionEvent)
            {
                case ActionEvent.LASTAUS:
                    pairs = SelectedRoute?.VisitPairs?.Where(vp => vp.pickVisitId == visit.VisitId);
                    break;
                case ActionEvent.PURKU:
                    pairs = SelectedRoute?.VisitPairs?.Where(vp => vp.dropVisitId == visit.VisitId);
                    break;
                case ActionEvent.LASTAUSPURKU:
                    {
                        pairs = SelectedRoute?.VisitPairs?.Where(vp => vp.pickVisitId == visit.VisitId);
                        pairs2 = SelectedRoute?.VisitPairs?.Where(vp => vp.dropVisitId == visit.VisitId);
                        break;
                    }
            }

            bool hasAnyPlannedPkgInPairs = pairs != null && pairs.SelectMany(l => l.planPkgs).Any(p => p.DeliveryDataChanged == true);
            bool hasAnyPlannedPkgInPairs2 = pairs2 != null && pairs2.SelectMany(l => l.planPkgs).Any(p => p.DeliveryDataChanged == true);

            View rowLayout = holder.ListViewParentLayout;
            // Caches the first background seen for each row view, so a reused row that was
            // highlighted before gets its own drawable back.
            if (!mRowBackgrounds.ContainsKey(rowLayout))
            {
                mRowBackgrounds[rowLayout] = rowLayout.Background;
            }

            if (hasAnyPlannedPkgInPairs || hasAnyPlannedPkgInPairs2)
            {
                // The highlight is set on a new drawable so the row's own background stays intact.
                holder.ListViewParentLayout.Background = new ColorDrawable(Android.Graphics.Color.ParseColor("#FFE0BA"));
            }
            else
            {
                holder.ListViewParentLayout.Background = mRowBackgrounds[rowLayout];
            }
        }

        /// <summary>
        /// Model shown by InfoDataFragment. SetupInfoIcon replaces the default Name according to
        /// which pair matched.
        /// </summary>
        class UnloadAdditionalInfo : UiInfo
        {
            public InfoField AdditionalInfoText { get; set; } = new InfoField
            {
                Name = "Purun lisätieto",
                Value = null
            };
        }

        /// <summary>
        /// Shows up to two info icons. InfoImg holds load info for LASTAUS, unload info for PURKU
        /// and load info for LASTAUSPURKU, where InfoImg2 holds the unload info. Invisible keeps an
        /// icon's space and Gone removes it.
        /// </summary>
        private void SetupInfoImgs(SelectedRouteRecyclerAdapterViewHolder holder, JsonVisit visit)
        {
            // Both lookups go through SelectedRouteFragment.Current rather than this adapter's
            // route, so that fragment and its SelectedRoute must be set during binding.
            var (hasUnloadInfo, unloadInfo) = GetUnloadInfos(visit);
            var (hasLoadInfo, loadInfo) = HasLoadInfos(visit);

            holder.InfoImg2.Visibility = ViewStates.Invisible;

            switch (visit.ActionEvent)
            {
                case ActionEvent.LASTAUS:
                    {
                        holder.InfoImg.Visibility = ViewStates.Invisible;
                        holder.InfoImg2.Visibility = ViewStates.Gone;
                        holder.ActionButton2.Visibility = ViewStates.Gone;

                        if (hasLoadInfo)
                        {
                            holder.InfoImg.Visibility = ViewStates.Visible;
                            SetupInfoIcon(holder, visit, holder.InfoImg, loadInfo);
                        }
                        break;
                    }
                case ActionEvent.PURKU:
                    {
                        // For an unload stop the icon is shown when info exists.
                        if (hasUnloadInfo)
                        {
                            holder.InfoImg.Visibility = ViewStates.Visible;
                            SetupInfoIcon(holder, visit, holder.InfoImg, unloadInfo);
                        }

                        else
                            holder.InfoImg.Visibility = ViewStates.Invisible;

                        holder.InfoImg2.Visibility = ViewStates.Gone;
                        holder.ActionButton2.Visibility = ViewStates.Gone;
                        break;
                    }
                case ActionEvent.LASTAUSPURKU:
                    {
                        holder.InfoImg.Visibility = ViewStates.Invisible;
                        if (hasUnloadInfo)
                        {
                            holder.InfoImg2.Visibility = ViewStates.Visible;
                            SetupInfoIcon(holder, visit, holder.InfoImg2, unloadInfo);
                        }
                        if (hasLoadInfo)
                        {
                            holder.InfoImg.Visibility = ViewStates.Visible;
                            SetupInfoIcon(holder, visit, holder.InfoImg, loadInfo);
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Detaches the handler last attached to this image view, so a reused icon fires only the
        /// handler from the latest bind.
        /// </summary>
        private void ClearInfoIconClickAction(SelectedRouteRecyclerAdapterViewHolder holder, ImageView actionInfoImg)
        {
            if (mInfoClickDelegs.TryGetValue(actionInfoImg, out EventHandler deleg))
            {
                actionInfoImg.Click -= deleg;
            }
        }

        /// <summary>
        /// The new handler is stored on the holder and in mInfoClickDelegs, and the map entry is
        /// what lets the next bind detach it. Map entries stay for the adapter's lifetime.
        /// </summary>
        private void SetupInfoIcon(SelectedRouteRecyclerAdapterViewHolder holder,
                                   JsonVisit visit,
                                   ImageView actionInfoImg,
                                   string infos)
        {
            ClearInfoIconClickAction(holder, actionInfoImg);
            holder.ClickDeleg = delegate (object sender, EventArgs e)
            {
                // The pair chosen for the text check prefers the drop pair. The title, however, is
                // set by the pick check last, so when both pairs exist the second Name assignment
                // is the one shown.
                var dropPair = jRoute.VisitPairs.FirstOrDefault(vp => vp.dropVisitId == visit.VisitId);
                var pickPair = jRoute.VisitPairs.FirstOrDefault(vp => vp.pickVisitId == visit.VisitId);
                var pair = dropPair ?? pickPair;

                var infoFragment = new InfoDataFragment<UnloadAdditionalInfo>(false);
                infoFragment.Data = new UnloadAdditionalInfo();

                // The info string is shown only when the chosen pair has an additionalInfos list;
                // otherwise the value is an empty string.
                if (pair?.additionalInfos != null)
                {
                    infoFragment.Data.AdditionalInfoText.Value = infos;
                }
                else
                {
                    infoFragment.Data.AdditionalInfoText.Value = "";
                }

                if (dropPair != null)
                    infoFragment.Data.AdditionalInfoText.Name = $"Purun lisätieto";

                if (pickPair != null)
                    infoFragment.Data.AdditionalInfoText.Name = $"Lastauksen lisätieto";

                // Shown through the fragment manager of RoutesActivity.CurrentRoutesAct, so that
                // activity must be current when the icon is tapped.
                FragmentTransaction ft = RoutesActivity.CurrentRoutesAct.SupportFragmentManager.BeginTransaction();
                infoFragment.Show(ft, "infoFragment");
            };
            actionInfoImg.Click += holder.ClickDeleg;
            mInfoClickDelegs[actionInfoImg] = holder.ClickDeleg;
        }

        /// <summary>
        /// Collects additionalInfos from pairs that drop at this visit and have showDrop true; a
        /// null info list counts as empty. Example: matching infos "A" and "B" give (true, "A\nB"),
        /// and none gives (false, "").
        /// </summary>
        private (bool,string) GetUnloadInfos(JsonVisit visit)
        {
            IEnumerable<JsonAdditionalInfo> unloadInfos = SelectedRouteFragment
                                                          .Current
                                                          .SelectedRoute
                                                          .VisitPairs
                                                          .Where(vp => vp.dropVisitId == visit.VisitId)
                                                          .SelectMany(pair => pair.additionalInfos ?? Enumerable.Empty<JsonAdditionalInfo>())
                                                          .Where(ai => ai.showDrop.HasValue && ai.showDrop.Value);

            // The query is lazy and runs twice, once for Count and once for Join.
            return (unloadInfos.Count() > 0, string.Join('\n', unloadInfos.Select(ai => ai.info)));
        }

        /// <summary>
        /// Works like GetUnloadInfos, but uses pairs whose pickVisitId matches and infos with
        /// showPick true.
        /// </summary>
        private (bool,string) HasLoadInfos(JsonVisit visit)
        {
            IEnumerable<JsonAdditionalInfo> loadInfos = SelectedRouteFragment
                                                          .Current
                                                          .SelectedRoute
                                                          .VisitPairs
                                                          .Where(vp => vp.pickVisitId == visit.VisitId)
                                                          .SelectMany(pair => pair.additionalInfos ?? Enumerable.Empty<JsonAdditionalInfo>())
                                                          .Where(ai => ai.showPick.HasValue && ai.showPick.Value);

            return (loadInfos.Count() > 0, string.Join('\n', loadInfos.Select(ai => ai.info)));
        }

        // Calculate text and icon dimensions:
        private void DecideDimensions(ref int destHeight, 
                                      ref int destWidth,
                                      ref int iconHeight,
                                      ref int iconWidth)
        {
            // Text width is 8/11 and icon width 1.5/11 of screen width, with square icons and a
            // fixed text height of 180 px. Example: a 1080 px wide screen gives 785 px of text and
            // 147 by 147 px icons.
            try
            {
                var screenWidth = frag.Activity.Resources.DisplayMetrics.WidthPixels;
                var screenHeight = frag.Activity.Resources.DisplayMetrics.HeightPixels;

                float ScaleWidthPixels = (8f / 11f) * screenWidth;

                destWidth = (int)ScaleWidthPixels;

                float ScaleIconWidthPixels = (1.5f / 11f) * screenWidth;
                iconWidth = (int)ScaleIconWidthPixels;

                destHeight = 180;

                iconHeight = iconWidth;
            }
            catch (Exception ex)
            {
                Utils.Log(ex);
            }
        }

        /// <summary>
        /// Saves the current background, greys the button, then restores the saved drawable on the
        /// UI thread after a one-second sleep on a pool thread.
        /// </summary>
        internal void ItemPressed(object sender, Button btn)
        {
            var oldGround = btn.Background;
            btn.Background = frag.Activity.GetDrawable(Resource.Drawable.shape_rounded_button_grey);

            Task.Run(() =>
            {
                Thread.Sleep(1000);
                frag.Activity.RunOnUiThread(() => { btn.Background = oldGround; });                        
            });
        }

        // Call ButtonClick delegate:
        private void ButtonClick(int position, View view, ActionEvent actEv, bool loadUnloadMode)
        {
            // position comes from the button's Tag. The visit at that index goes to
            // SelectedRouteFragment.AdapterClickHandler together with the row view and event; the
            // cast throws InvalidCastException if frag is a different fragment type.
            var visit = visits[position];

            ((SelectedRouteFragment)frag).AdapterClickHandler(visits[position], position, view, actEv, loadUnloadMode);
        }

        #endregion
        #region Overridden RecyclerAdapter methods

        // Return the length of the data set:
        public override int ItemCount
        {
            // Counts the filtered list, so visited visits never take up a row.
            get { return visits.Count; }
        }

        /// <summary>
        /// Used for the scan-need lookup and the highlight pairs. Presentation.JRoute supplies the
        /// visits and jRoute.
        /// </summary>
        public JsonRoute SelectedRoute { get; set; }
        public IRouteUIPresentation Presentation { get; set; }

        // Event handler for item clicks:
        void OnClick(AdapterClickEventArgs args) 
        { 
            // Raised by the holder. With no subscribers the click is simply ignored.
            ItemClick?.Invoke(this, args);
        }
        
        // Event handler for item long clicks:
        void OnLongClick(AdapterClickEventArgs args) 
        { 
            ItemLongClick?.Invoke(this, args);
        }

        #endregion

        /// <summary>
        /// Matches by VisitId rather than by reference, copies Visited onto the held visit and
        /// filters again. A visit marked visited leaves the list, so later positions move down by
        /// one without a notification here.
        /// </summary>
        internal void UpdateVisited(JsonVisit jv)
        {
            var vToChange = visits.Find(v => v.VisitId == jv.VisitId);
            if(vToChange != null)
            {
                vToChange.Visited = jv.Visited;
                visits = visits.Where(v => !v.Visited).ToList(); // Update visit list
            }
        }
    }
}
