/*
 * Lists packages for unloading, with one row per unit load and one row per package outside any
 * unit load. Rows live in a dictionary where a unit-load ident maps to that unit's packages and a
 * single package's identity maps to null. Binding hands each row to the holder, along with the
 * matching package for single rows. Row clicks are raised as ItemClick and ItemLongClick.
 */
using Android.Views;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using CalvaTo.Managers;
using CalvaTo.utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalvaTo
{
    internal class UnloadAdapter : RecyclerView.Adapter, IPkgAdapter
    {

        private Dictionary<string, List<JsonPlannedPackage>> mRecyclerItems;
        private FragmentActivity mAct;
        private UnitsScanFragment.ScanMode mScanningMode;

        private Android.Content.Context context;
        private List<JsonPlannedPackage> mPackages;
        private List<string> mUnitIds;
        private List<JsonPlannedPackage> mSinglePacks;
        public List<JsonPlannedPackage> Packages {
            get
            {
                return mPackages;
            }
        }
        public void NotifyDSetChanged()
        {
			// RunOnUiThread lets code on a worker thread request a refresh, because the
			// RecyclerView must be notified on the UI thread.
			mAct.RunOnUiThread(() => NotifyDataSetChanged());
            
        }
        
		public UnloadAdapter(UnitsScanFragment.ScanMode scanningMode, List<JsonPlannedPackage> packages, FragmentActivity act)
        {
            mPackages = packages;
            mScanningMode = scanningMode;
            mAct = act;
            // Example: A and B in unit U1, plus C with identity "C" and no unit, give rows U1 →
            // [A, B] and C → null, so ItemCount is 2.
            mUnitIds = [.. packages.Where(p => p.UnitLoadIdent != null).Select(p => p.UnitLoadIdent).Distinct()];
            mSinglePacks = packages.Where(p => p.UnitLoadIdent == null).ToList();
            // Line items by UnitId, so places of unit
            mRecyclerItems = mUnitIds.ToDictionary(uId => uId,
                    uId => mPackages.Where(p => p.UnitLoadIdent != null && p.UnitLoadIdent == uId).ToList());

            //Get all packages without UnitIds (single items) into items.
            foreach (var pkg in this.mSinglePacks)
            {
                // Single packages without an identity get no row. An identity that equals an
                // existing key is skipped, so that key keeps its unit-load row.
                if (pkg.PackageIdentity != null && !this.mRecyclerItems.Keys.Contains(pkg.PackageIdentity))
                {
                    this.mRecyclerItems.Add(pkg.PackageIdentity, null);

                }
            }

        }

        public (string, List<JsonPlannedPackage>?) GetElementAt(int pos)
        {
            // Row order is the dictionary's enumeration order, and the list is null for
            // single-package rows.
            var el = this.mRecyclerItems.ElementAt(pos);
            return (el.Key, el.Value);
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder viewHolder, int position)
        {
            var rItem = this.mRecyclerItems.ElementAt(position);
            var holder = viewHolder as ProductGroupRecyclerAdapterViewHolder;
            // For single rows the package is looked up by identity in the full list, and unit rows
            // pass null.
            var pkg = rItem.Value == null || rItem.Value.Count == 0 ? this.mPackages.FirstOrDefault(p => p.PackageIdentity == rItem.Key) : null;



            holder.SetContent(rItem, this.mAct, pkg);
        }

        /// <summary>
        /// Every holder uses the single_item layout and is built in Unload mode, whatever mode the
        /// constructor received, with this adapter passed along.
        /// </summary>
        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var id = Resource.Layout.single_item;
            var view = LayoutInflater.From(parent.Context).Inflate(id, parent, false);
            //options: load, unload, expanded
            return new ProductGroupRecyclerAdapterViewHolder(UnitsScanFragment.ScanMode.Unload, view, OnClick, OnLongClick,false, this);
        }

        public override int ItemCount => this.mRecyclerItems.Count;
        public event EventHandler<AdapterClickEventArgs> ItemClick;
        public event EventHandler<AdapterClickEventArgs> ItemLongClick;

		public Dictionary<string, List<JsonPlannedPackage>> MRecyclerItems { get => mRecyclerItems;}

		internal void SetPackages(List<JsonPlannedPackage> pkgs)
		{
			// All packages are kept, as the constructor keeps them, so single rows of unit-load
			// packages without a cargo name still find theirs. mRecyclerItems is not rebuilt, so
			// the rows themselves stay unchanged.
			mPackages = pkgs;
		}

		internal void UpdateProductGroups()
		{
			
		}

		void OnClick(AdapterClickEventArgs args) => ItemClick?.Invoke(this, args);
		void OnLongClick(AdapterClickEventArgs args) => ItemLongClick?.Invoke(this, args);


	}
}
