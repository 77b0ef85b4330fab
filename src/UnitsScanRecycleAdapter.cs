/*
 * Shows scan progress as one row per group of packages that share a cargo name and an unplanned
 * flag. One extra row is added at the end when some unit-load entries have no package pointing to
 * them. The constructor splits the input into unit-load entries and regular packages, links each
 * package to its unit-load entry and builds the groups. Binding turns each group into a title with
 * counts, and the scan mode decides which scanned flag is counted. Calling SetPackages and then
 * UpdateProductGroups refreshes the groups.
 */
using Android.Views;
using AndroidX.RecyclerView.Widget;
using CalvaTo.Managers;
using CalvaTo.utils;

namespace CalvaTo
{
	 using System;
 using System.Collections.Generic;
 using System.Linq;

 internal class UnitsScanRecycleAdapter : RecyclerView.Adapter
    {
        #region fields
        List<JsonPlannedPackage> mPackages;
        /// <summary>
        /// A cargo name with both planned and unplanned packages yields two keys, and so two rows.
        /// </summary>
        Dictionary<Tuple<string, bool>, List<JsonPlannedPackage>> mProductGroups;
        UnitsScanFragment.ScanMode mScanMode;
        List<JsonPlannedPackage> mOrphanUnitLoadPkgs; //UnitLoads without packages
        public event EventHandler<AdapterClickEventArgs> ItemClick;
        public event EventHandler<AdapterClickEventArgs> ItemLongClick;
        private int mItemCount;
        #endregion
        #region Properties

        public Dictionary<Tuple<string, bool>, List<JsonPlannedPackage>> ProductGroups {
            get => mProductGroups;
            set => mProductGroups = value;
        }

        public List<JsonPlannedPackage> UnitLoadPkgs { get; set; }
        public List<JsonPlannedPackage> OrphanUnitLoadPkgs { get => mOrphanUnitLoadPkgs; set => mOrphanUnitLoadPkgs = value; }
        #endregion
//Activity needed for getstring()
        Android.App.Activity mActivity;
        
        
        /// <summary>
        /// Package objects are populated by UnitsViewModel.PackagesList
        /// </summary>
        /// <param name="packages"></param>
        /// <param name="scanningMode">Load / Unload</param>
        public UnitsScanRecycleAdapter(List<JsonPlannedPackage> packages, UnitsScanFragment.ScanMode scanningMode = UnitsScanFragment.ScanMode.Load, Android.App.Activity act = null)
        {
            // The trailing delivery-units row reads its label through this activity, so it must be
            // passed whenever orphan unit-load entries exist.
            mActivity = act;
            // UnitLoad-packages are specified by their UnitLoadNumber (or something like that)
            // 1 unit load may have 1..n packages, they are displayed within the header
            UnitLoadPkgs = packages.Where(p => p.CargoName == null && p.UnitLoadIdent == null).ToList();

            // UnitLoads, which don't have any packages in the list; those are orphans on list
            mOrphanUnitLoadPkgs = UnitLoadPkgs.Where(str => packages.Where(p => p.UnitLoadIdent == str.PackageIdentity).Count() == 0).ToList();

            // The regular packages are displayed in the list below, sorted by package type ("ProductGroup"). Other grouping should be possible.
            mPackages = packages.Where(p => p.CargoName != null).ToList();

            // Group packages by ProductGroup - should come from server in future...
             mProductGroups = this.SortPackagesByProductGroupLinq(mPackages);
            // Example: 3 groups and 2 orphan entries give 4 rows, and the extra row comes last.
            mItemCount = (mOrphanUnitLoadPkgs.Count == 0) ? mProductGroups.Count : mProductGroups.Count + 1;

            // Link the above packages to UnitLoad-packages to get access to external identifiers and other info
            mPackages.ForEach(c => {
                // A null on either side never matches, so such packages get a null UnitLoad.
                var group = UnitLoadPkgs.FirstOrDefault(ul => {
                    if (ul.PackageIdentity != null && c.UnitLoadIdent != null)
                    {
                        return ul.PackageIdentity == c.UnitLoadIdent;
                    }
                    return false;
                });
                c.UnitLoad = group;
            });
            this.mScanMode = scanningMode;
            
        }

        private Dictionary<Tuple<string, bool>, List<JsonPlannedPackage>> SortPackagesByProductGroupLinq(List<JsonPlannedPackage> packagesList)
        {
            // GroupBy yields keys in the order they first appear in the sorted list, and
            // ToDictionary adds them in that order, so groups follow cargo-name order.
            var grouped = packagesList.OrderBy(x => x.CargoName).GroupBy(x => new Tuple<string, bool>(x.CargoName, x.Unplanned))
                .ToDictionary(x => x.Key, x => x.ToList());
            return grouped;
        }

        /// <summary>
        /// In case of updated package content
        /// </summary>
        /// <param name="pkgs"></param>
        public void SetPackages(List<JsonPlannedPackage> pkgs)
        {
            // This only replaces the list. Groups stay as they were until UpdateProductGroups
            // runs, and the new packages are not linked to unit-load entries.
            mPackages = pkgs.Where(p => p.CargoName != null).ToList();
        }

        public void UpdateProductGroups()
        {
            mProductGroups = this.SortPackagesByProductGroupLinq(mPackages);
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {

            var recyclerHolder = holder as PackageViewHolder;
            // Positions below the group count are group rows, and the one position after them is
            // the delivery-units row.
            if (position < mProductGroups.Count)
            {
                var pkgType = mProductGroups.ElementAt(position);
                var unplanned = pkgType.Key.Item2;
                var pkgs = mProductGroups.ElementAt(position).Value;
                // The totals count only packages with an identity, while checkedCount counts every
                // package in the group whose scanned flag for the current mode is set.
                var amount = pkgs.Where(p => p.PackageIdentity != null && p.Unplanned == false).Count();
                var unplannedAmount = pkgs.Where(p => p.PackageIdentity != null && p.Unplanned == true).Count();
                Func<string,bool> NeedsScanning = ident => RouteScanNeed.Instance.PkgNeedsScanning(mScanMode, ident, RouteScanNeed.CurrentVisitId.Value);
                var scannedCount = pkgs.Where(p => p.PackageIdentity != null && NeedsScanning(p.PackageIdentity)).Count();
                
                // Unit-load idents are de-duplicated, so a unit load holding several packages of
                // this group adds at most one.
                var scannedUnitLoadPkgs = pkgs
                    .Where(p => p.UnitLoadIdent != null)
                    .Select(p => p.UnitLoadIdent!)
                    .Where(NeedsScanning)
                    .Distinct();
                var scannedUnitLoadPkgCount = scannedUnitLoadPkgs.Count();

                // Example: 2 packages and 1 distinct unit load pass the lookup, which gives [3].
                var scannedUnitLoadPkgsCount = scannedCount + scannedUnitLoadPkgCount;
                var checkedCount = pkgs.Where(p => (this.mScanMode == UnitsScanFragment.ScanMode.Load ? p.Scanned : p.UnloadScanned)).Select(p => 1).ToList().Sum();


                var title = "";
                // Example: key ("Box", false) with 5 identified planned packages, 2 flagged
                // scanned, gives "Box 2/5".
                if (!unplanned)
                { 
                    title = $"{pkgType.Key.Item1} {checkedCount}/{amount}";
                    
                }
                else
                {
                    title = $"{pkgType.Key.Item1} {checkedCount}/{unplannedAmount}";
                }

                // The bracket appears only when a unit-load ident passes the lookup, yet its
                // number also includes the packages that pass.
                if (scannedUnitLoadPkgCount != 0)
                {
                    title += $" [{scannedUnitLoadPkgsCount}]";
                }

                
                recyclerHolder!.PackageText!.Text = (title);
            }
            else
            {
				
                recyclerHolder!.PackageText!.Text = mActivity.GetString(Resource.String.delivery_units);
            }

        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var view = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.unit_list_block, parent, false);
            return new PackageViewHolder(view, OnClick, OnLongClick);
        }

      
        public override int ItemCount {
            get
            {
                // This is recomputed on each call, so it follows UpdateProductGroups.
                if (this.mOrphanUnitLoadPkgs.Count != 0)
                {
                    return this.mProductGroups.Count + 1;
                }
                return this.mProductGroups.Count;
            }
        }

        void OnClick(AdapterClickEventArgs args) => ItemClick?.Invoke(this, args);
        void OnLongClick(AdapterClickEventArgs args) => ItemLongClick?.Invoke(this, args);
    }
}
