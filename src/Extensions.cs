using System;
using System.Collections.Generic;
using System.Linq;

namespace CalvaTo
{
    /// <summary>
    /// Small helpers of the app's lists and values.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Adds the items that the list has no equal of (by the comparison) yet.
        /// </summary>
        public static void AddUnique<T>(this List<T> list, IEnumerable<T> items, Func<T, T, bool> equal)
        {
            if (items == null)
            {
                return;
            }
            foreach (var item in items)
            {
                if (!list.Any(l => equal(l, item)))
                {
                    list.Add(item);
                }
            }
        }

        public static bool JppCompareByPackageIdentity(JsonPlannedPackage a, JsonPlannedPackage b)
        {
            return a?.PackageIdentity == b?.PackageIdentity;
        }

        public static bool NullBool(this bool? value, bool nullValue)
        {
            return Utils.NullBool(value, nullValue);
        }

        public static void Log(this Exception ex)
        {
            Utils.Log(ex);
        }

        /// <summary>
        /// The list as a dialog over the activity the caller is in; the chosen item goes to the
        /// handler.
        /// </summary>
        public static void GetListSelectionFromDialogFragment<T>(this AndroidX.AppCompat.App.AppCompatActivity activity, Fragments.ListViewSelectDialogFragment<T> fragment, List<T> items, Action<T> handler)
        {
            fragment.Items = items;
            fragment.ItemReturnWithItem = handler;
            fragment.Show(activity.SupportFragmentManager, "ListViewSelectDialogFragment");
        }
    }
}
