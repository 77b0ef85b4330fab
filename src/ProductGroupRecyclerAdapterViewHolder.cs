/*
 * Binds one row of the package-scanning list, either as a group key with a nested row for each
 * planned package or as a single package identity. The constructor finds the child views once and
 * shows the info icon only in Unload mode. SetContent then runs on each bind and rebuilds the
 * text, colours, nested rows and click handlers. Colours come from DecideNeedScanColor, which asks
 * the RouteScanNeed singleton whether an identity is scanned or still needs scanning for the
 * current visit. The remove marker appears only in Unload mode for scanned identities; after a
 * yes/no dialog its handler removes the scan and recolours the row.
 */
using Android.Views;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using System;
using System.Collections.Generic;

using System.Linq;
using Android.Widget;
using CalvaTo.utils;
using Android.Media;
using AndroidX.AppCompat.App;
using Symbol.XamarinEMDK.Barcode;
using CalvaTo.Managers;
using System.Net.WebSockets;
using Android.Graphics;

namespace CalvaTo
{
    public class ProductGroupRecyclerAdapterViewHolder : RecyclerView.ViewHolder
    {

        #region Fields

        #pragma warning disable IDE1006 // Naming Styles






        /// <summary>
        /// When true, a single-package row shows only the content key and leaves out the package
        /// type name.
        /// </summary>
        bool mHidePkgName;
        UnitsScanFragment.ScanMode mScanningMode;
        Action<AdapterClickEventArgs> mClickListener;
        View mItemView;
        /// <summary>
        /// Activity handed to each YesNoDialog that the remove handler creates; SetContent sets it.
        /// </summary>
        FragmentActivity mAct;
        /// <summary>
        /// Handlers attached by the last SetContent, kept so that the next bind can detach them
        /// before adding new ones; without this, a recycled holder would fire once for every
        /// earlier bind.
        /// </summary>
        EventHandler mIdentityClickHandler;
        EventHandler mXClickHandler;

        #endregion

        #region Products_tv, GroupArrow_iv

        /// <summary>
        /// Set to true when the bound content has at least one package and the row is laid out as a
        /// group.
        /// </summary>
        public bool IsGroup { get; set; }

        public TextView IdentityString { get; set; }

        public LinearLayout ProductIdentsLL { get; set; }

        public ImageView InfoIV { get; private set; }

        public LinearLayout LlPkgNX { get; set; }

        public TextView TextViewX { get; set; }

        /// <summary>
        /// Package passed to the last SetContent; it may be null, so readers use null-conditional
        /// access.
        /// </summary>
        public JsonPlannedPackage Jpkg { get; private set; }

        /// <summary>
        /// Adapter whose Packages list is updated after a unit-load scan is removed; it defaults to
        /// null.
        /// </summary>
        public IPkgAdapter Adapter { get; }

        public KeyValuePair<string, List<JsonPlannedPackage>> Content { get; private set; }

        #endregion

        #pragma warning restore IDE1006 // Naming Styles

        #region CTOR
        public ProductGroupRecyclerAdapterViewHolder(UnitsScanFragment.ScanMode scanningMode, View itemView, Action<AdapterClickEventArgs> clickListener,
                                                            Action<AdapterClickEventArgs> longClickListener, bool hidePackageName = false, IPkgAdapter adapter = null)
        : base(itemView)
        {
            mHidePkgName = hidePackageName;
            Adapter = adapter;
            IdentityString = itemView.FindViewById<TextView>(Resource.Id.productIdentity_tv);
            LlPkgNX = itemView.FindViewById<LinearLayout>(Resource.Id.packageIdentNX_llayout);
            TextViewX = itemView.FindViewById<TextView>(Resource.Id.XPackageIdent_tv);
            ProductIdentsLL = itemView.FindViewById<LinearLayout>(Resource.Id.productIdentities_llayout);
            InfoIV = itemView.FindViewById<ImageView>(Resource.Id.info_iv);
            

            mItemView = itemView;

            mScanningMode = scanningMode;

            mClickListener = clickListener;

            // Only Unload mode shows the info icon; Load, FreeException and every other mode hide
            // it.
            switch (mScanningMode)
            {
                case UnitsScanFragment.ScanMode.Load:
                    InfoIV.Visibility = ViewStates.Gone; 
                    break;
                case UnitsScanFragment.ScanMode.Unload:
                    InfoIV.Visibility = ViewStates.Visible; 
                    break;
                case UnitsScanFragment.ScanMode.FreeException:
                    InfoIV.Visibility = ViewStates.Gone; 
                    break;
                default:
                    InfoIV.Visibility = ViewStates.Gone; 
                    break;

            }
                // Subscribed once for the holder's lifetime; the handler reads Jpkg when clicked,
                // so it follows whatever package was bound last.
                InfoIV.Click += InfoIV_Click;

        }
        private void InfoIV_Click(object sender, EventArgs e)
        {
            // Jpkg is set by SetContent and may be null, so nothing is fetched without an identity.
            if (Jpkg?.PackageIdentity != null)
            {
                //hae info GTIN:stä
                BarcodeInfoMngr.Instance.FetchAndShowInfo(Jpkg.PackageIdentity, (AppCompatActivity)Utils.GetActiveActivity());                
            }
        }
        #endregion

        /// <summary>
        /// Called on every bind of a reused holder. Click handlers from the previous bind are
        /// detached before the new ones are added.
        /// </summary>
        internal void SetContent(KeyValuePair<string, List<JsonPlannedPackage>> content, FragmentActivity act, JsonPlannedPackage jpkg)
        {
            Jpkg = jpkg;
            
            mAct = act;
            
            // Hidden first, then SetXVisibility decides again in whichever branch runs.
            TextViewX.Visibility = ViewStates.Gone;

            if (mIdentityClickHandler != null)
                IdentityString.Click -= mIdentityClickHandler;
            if (mXClickHandler != null)
                TextViewX.Click -= mXClickHandler;
            // The method-group handler is also removed, because the single-package branch may have
            // attached it in an earlier bind.
            TextViewX.Click -= TextViewX_Click;

            Content = content;

            // The type name comes from the first package's UnitLoad, e.g. key "K1" with type name
            // "box" gives "K1 box". A null list, an empty list or a missing UnitLoad gives null,
            // and then only the key is shown.
            string contentPackageType = content.Value?.FirstOrDefault()?.UnitLoad?.PackageTypeName;

            IdentityString.Text = contentPackageType != null && contentPackageType.Length > 0 ? content.Key + " " + contentPackageType : content.Key;

            string contentKeyAsIdentity = content.Key;

            // Nested rows from the previous bind are cleared before rebuilding; otherwise they
            // would pile up on a recycled holder.
            ProductIdentsLL.RemoveAllViews();

            if (Content.Value != null && Content.Value.Count != 0)
            {
                IsGroup = true;

                IdentityString.SetTextColor(DecideNeedScanColor(contentKeyAsIdentity));

                // Must run before the visibility check below, which decides whether the group's
                // remove handler is attached.
                SetXVisibility(contentKeyAsIdentity, TextViewX);

                IdentityString.Clickable = true;

                // The handler captures the key at bind time but reads AdapterPosition when
                // clicked, so a moved row reports its current position.
                mIdentityClickHandler = (s, e) =>
                {
                    mClickListener(new ProductGroupItemEA() { View = mItemView, Position = this.AdapterPosition, Ident = contentKeyAsIdentity });
                };
                IdentityString.Click += mIdentityClickHandler;

                if(TextViewX.Visibility == ViewStates.Visible)
                {
                    mXClickHandler = (s, e) => { TextViewX_Click(content.Key, IdentityString, TextViewX); };
                    TextViewX.Click += mXClickHandler;
                }

                ProductIdentsLL.Visibility = ViewStates.Visible;

                // Each package becomes a horizontal row holding its identity text and a remove
                // marker. The foreach variable is captured per iteration, so each row's handlers
                // act on their own package.
                foreach (JsonPlannedPackage pkg in content.Value)
                {
                    TextView tv = new TextView(act)
                    {
                        Text = "  " + pkg.PackageIdentity + " " + pkg.PackageTypeName,
                        Clickable = true,
                        LongClickable = true,
                        TextAlignment = TextAlignment.TextStart
                    };

                    tv.SetTextSize(Android.Util.ComplexUnitType.Sp, 20);

                    Android.Util.DisplayMetrics displayMetrics = RoutesActivity.CurrentRoutesAct.Resources.DisplayMetrics;

                    // Converts 14 sp to pixels for the left indent; at a scaled density of 2 this
                    // gives 28 px.
                    int actionBarHeight = (int)Android.Util.TypedValue.ApplyDimension(Android.Util.ComplexUnitType.Sp, 14F, displayMetrics);

                    tv.SetPadding(actionBarHeight, 0, 0, 0);

                    tv.Click += (s, e) => { mClickListener(new ProductGroupItemEA() { View = mItemView, Position = this.AdapterPosition, Ident = pkg.PackageIdentity }); };

                    // A nested row passes Unplanned but not DifferentRoute, so an unplanned
                    // package here is always orange.
                    tv.SetTextColor(DecideNeedScanColor(pkg.PackageIdentity, pkg.Unplanned));
                   
                    TextView tvX = new TextView(act)
                    {
                        Text = "✕ "
                    };

                    tvX.SetTextSize(Android.Util.ComplexUnitType.Sp, 26);

                    SetXVisibility(pkg.PackageIdentity, tvX);

                    tvX.Enabled = true;
                    tvX.Click += (s, e) => { TextViewX_Click(pkg.PackageIdentity, tv, tvX); };

                    // Runs after the text colour is set and changes only the background.
                    SetDataChangedColor(tv, pkg);

                    LinearLayout productLL = new LinearLayout(act);

                    productLL.Orientation = Orientation.Horizontal;

                    // A weight of 1 lets the identity text take the free width, which pushes the
                    // marker to the right edge.
                    LinearLayout.LayoutParams tvParams = new LinearLayout.LayoutParams(
                        LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent, 1.0f);

                    // Fixed box of 90 by 100 raw pixels for the marker; these values are not
                    // scaled by density.
                    LinearLayout.LayoutParams tvXParams = new LinearLayout.LayoutParams(90, 100);

                    tvXParams.RightMargin = 15;

                    tvX.SetPadding(0, -5, 15, 5);

                    productLL.AddView(tv, 0, tvParams);

                    productLL.AddView(tvX, 1, tvXParams);

                    ProductIdentsLL.AddView(productLL);

                }

            }
            else
            {
                // Replaces the text set above: with mHidePkgName it shows only the key, otherwise
                // the key plus jpkg's type name. A null jpkg gives the key followed by a space.
                IdentityString.Text = mHidePkgName ? content.Key : content.Key + " " + jpkg?.PackageTypeName;

                SetXVisibility(content.Key, TextViewX);

                mIdentityClickHandler = (s, e) => { mClickListener(new ProductGroupItemEA() { View = mItemView, Position = this.AdapterPosition, Ident = contentKeyAsIdentity }); };
                IdentityString.Click += mIdentityClickHandler;

                SetDataChangedColor(IdentityString, jpkg);

                // Removing before adding keeps exactly one subscription of this handler, however
                // many times the holder is rebound.
                TextViewX.Click -= TextViewX_Click;

                TextViewX.Click += TextViewX_Click;

                // With a package, the colour accounts for Unplanned and DifferentRoute; without
                // one, only the scan state of the key counts.
                if (jpkg != null)
                    IdentityString.SetTextColor(DecideNeedScanColor(jpkg.PackageIdentity, jpkg.Unplanned, jpkg.DifferentRoute));
                else
                    IdentityString.SetTextColor(DecideNeedScanColor(content.Key));
            }

        }

        /// <summary>
        /// Gives a #FFE0BA background when DeliveryDataChanged is true and #FFFFFF for null or
        /// false, which also resets the background of a recycled view.
        /// </summary>
        private void SetDataChangedColor(View tv, JsonPlannedPackage pkg)
        {
            if (pkg?.DeliveryDataChanged == true)
            {
                tv.SetBackgroundColor(Android.Graphics.Color.ParseColor("#FFE0BA"));
            }
            else
            {
                tv.SetBackgroundColor(Android.Graphics.Color.ParseColor("#FFFFFF"));
            }
        }

        /// <summary>
        /// The marker shows only in Unload mode, and then only when the identity is scanned for the
        /// current visit; every other mode hides it.
        /// </summary>
        private void SetXVisibility(string contentKeyAsIdentity, TextView textViewX)
        {
            if (mScanningMode == UnitsScanFragment.ScanMode.Unload)
            {
                var id = (int)RouteScanNeed.CurrentVisitId;

                var scanned = RouteScanNeed.Instance.PkgIsScanned(mScanningMode, contentKeyAsIdentity, id);

                textViewX.Visibility = scanned ? ViewStates.Visible : ViewStates.Gone;
            }
            else
            {
                textViewX.Visibility = ViewStates.Gone;
            }
        }
        

        /// <summary>
        /// Event entry for the single-package row; it uses the bound package identity, or the
        /// content key when no package was bound.
        /// </summary>
        private void TextViewX_Click(object sender, EventArgs e)
        {
            TextViewX_Click(Jpkg?.PackageIdentity ?? Content.Key, IdentityString, TextViewX);
        }

        /// <summary>
        /// Identities starting with "LPKY" go through RemoveUnitLoadScann and also reset the
        /// adapter's packages for that unit load; all others remove only their own scan. In both
        /// cases, once the user confirms, the text is recoloured and the marker hidden; declining
        /// does nothing.
        /// </summary>
        private void TextViewX_Click(string identityString, TextView tv, TextView x)
        {
            try
            {
                if (!identityString.StartsWith("LPKY"))
                {
                    YesNoDialog ynd = new YesNoDialog("", "Haluatko poistaa skannauksen?", (s, ea) =>
                    {
                        RouteScanNeed.Instance.RemoveScann(mScanningMode, identityString);
                        SetIdentityColor(tv, identityString);
                        x.Visibility = ViewStates.Gone;

                    }, (s, ea) => { }, mAct);

                    ynd.Show();
                }
                else if(identityString.StartsWith("LPKY"))
                {
                    YesNoDialog ynd = new YesNoDialog("", "Haluatko poistaa kuljetusyksikön skannauksen, ja kuljetusyksikköön liittyvät skannaukset?", (s, ea) =>
                    {
                        RouteScanNeed.Instance.RemoveUnitLoadScann(mScanningMode, identityString);

                        SetIdentityColor(tv, identityString);

                        x.Visibility = ViewStates.Gone;

                        // refresh adapter cursor:
                        var uls = Adapter.Packages.Where(p => p.UnitLoadIdent == identityString);
                        // Packages whose UnitLoadIdent matches are marked as not unload-scanned,
                        // so the redraw below shows them as unscanned.
                        foreach (var ul in uls)
                        {
                            ul.UnloadScanned = false;
                        }
                        // The data-set notification is posted to the UI thread of
                        // RoutesActivity.Current.
                        RoutesActivity.Current.RunOnUiThread(() => { Adapter.NotifyDSetChanged(); });
                        

                    }, (s, ea) => { }, mAct);

                    ynd.Show();
                }
            }
            catch (Exception ex)
            {
                // Errors raised while building or showing the dialog are logged, and the click is
                // otherwise dropped.
                Utils.Log(ex);
            }

        }

        /// <summary>
        /// Recolours using scan state only, ignoring Unplanned and DifferentRoute, since only the
        /// identity is known here.
        /// </summary>
        private void SetIdentityColor(TextView tv, string identityString)
        {
            var c = DecideNeedScanColor(identityString);

            tv.SetTextColor(c);
        }

        #region UTILS
        /// <summary>
        /// Formats pick and drop needs as "(pick-drop)" and leaves a part empty when its value is
        /// null, e.g. PickNeed 2 with no DropNeed gives "(2-)". A null package gives an empty
        /// string, and each result is logged at debug level.
        /// </summary>
        private string GetNeeds(JsonPlannedPackage pkg)
        {
            if(pkg == null)
            {
                return "";
            }

            string pickNeed = !pkg.PickNeed.HasValue ? "" : pkg.PickNeed.ToString();

            string dropNeed = !pkg.DropNeed.HasValue ? "" : pkg.DropNeed.ToString();

            string needsString = string.Format("({0}-{1})", pickNeed, dropNeed);
            Utils.Log(NLog.Level.DEBUG, pkg.PackageIdentity + ":" + needsString);

            return needsString;
        }

        /// <summary>
        /// Maps two flags to a colour: load only gives red, both give dark green, unload only gives
        /// orange and neither gives black.
        /// </summary>
        private Color DecideColor(bool load, bool unload)
        {
            if (load && !unload)
                return Color.Red;
            else if (load && unload)
                return Color.DarkGreen;
            else if (!load && unload)
                return Color.Orange;
            else
                return Color.Black;
        }
        #region enumroinnista
        /// <summary>
        /// Unplanned packages are coloured before any scan lookup: orange on the same route, dark
        /// green on a different route. DifferentRoute without Unplanned has no effect. Otherwise
        /// scanned takes priority over needs-scanning, so an identity that is both scanned and
        /// needed is dark green, and one that is neither is black.
        /// </summary>
        private Color DecideNeedScanColor(string pkgIdent, bool unplanned = false, bool differentRoute = false)
        {
            if (unplanned && !differentRoute)  // UNPLANNED = moreenisaatu (joka ei ole alunperin reitillä)
                return Color.Orange;
            else if (unplanned)
            {
                if (differentRoute)
                    return Color.DarkGreen;
            }
            
            var sc = RouteScanNeed.Instance;
            
            var id = (int)RouteScanNeed.CurrentVisitId;

            if (sc.PkgIsScanned(mScanningMode, pkgIdent, id))
                return Color.DarkGreen;
            
            else if (sc.PkgNeedsScanning(mScanningMode, pkgIdent, id))
                return Color.Red;

            return Color.Black;
        }



        #endregion
        #endregion
    }
}
