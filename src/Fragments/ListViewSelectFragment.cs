/*
 * Shows a list of items and returns the one chosen, either as a full fragment or as a dialog. Both
 * forms build their view through ListSelectView.Create, passing in what a choice and a cancel
 * should do: the fragment pops the back stack on cancel, and the dialog dismisses itself. Items
 * and the return handler must be set before the view is created, because the rows are built only
 * once from Items.
 */
using System;
using System.Collections.Generic;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace CalvaTo.Fragments
{
    /// <summary>
    /// A titled list to pick one item from; each item is shown by its ToString. The choice goes to
    /// ItemReturnWithItem, then ItemSelected closes the list.
    /// </summary>
    public class ListViewSelectFragment<T> : AndroidX.Fragment.App.Fragment
    {
        /// <summary>
        /// A handler gets the chosen item itself, not its index.
        /// </summary>
        public delegate void ReturnHandlerWithItem(T item);

        /// <summary>
        /// Read once when the view is built; changing it later does not change the rows on screen.
        /// </summary>
        public List<T> Items { get; set; }
        public ReturnHandlerWithItem ItemReturnWithItem { get; set; }
        /// <summary>
        /// Runs after the item handler, so the handler sees the choice before the caller reacts to
        /// the list closing.
        /// </summary>
        public Action ItemSelected { get; set; }

        private readonly string title;
        private readonly bool showCancel;

        public ListViewSelectFragment(string title, bool showCancel = true)
        {
            this.title = title;
            this.showCancel = showCancel;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // Cancel pops the back stack, so the fragment must have been added with a back stack
            // entry for cancel to close it.
            return ListSelectView.Create(inflater, container, title, Items, showCancel, item =>
            {
                ItemReturnWithItem?.Invoke(item);
                ItemSelected?.Invoke();
            }, () => FragmentManager.PopBackStack());
        }
    }

    /// <summary>
    /// The same list as a dialog; a chosen item closes it.
    /// </summary>
    public class ListViewSelectDialogFragment<T> : AndroidX.Fragment.App.DialogFragment
    {
        public List<T> Items { get; set; }
        public Action<T> ItemReturnWithItem { get; set; }

        private readonly string title;

        public ListViewSelectDialogFragment(string title)
        {
            this.title = title;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return ListSelectView.Create(inflater, container, title, Items, true, item =>
            {
                // The dialog is dismissed first and the item is handed on after that.
                Dismiss();
                ItemReturnWithItem?.Invoke(item);
            }, Dismiss);
        }
    }

    /// <summary>
    /// Builds the list view of the two list fragments: one row a item.
    /// </summary>
    internal static class ListSelectView
    {
        public static View Create<T>(LayoutInflater inflater, ViewGroup container, string title, List<T> items, bool showCancel, Action<T> select, Action cancel)
        {
            var view = inflater.Inflate(Resource.Layout.list_select, container, false);
            view.FindViewById<TextView>(Resource.Id.list_select_title).Text = title;
            var rows = view.FindViewById<LinearLayout>(Resource.Id.list_select_items);
            // A null item list gives an empty list with only the title and the cancel button.
            foreach (var item in items ?? new List<T>())
            {
                var row = (TextView)inflater.Inflate(Resource.Layout.list_select_row, rows, false);
                // A null item gives a row with no text that still returns null when tapped.
                row.Text = item?.ToString();
                // Each loop pass has its own item variable, so each row returns its own item.
                row.Click += (s, e) => select(item);
                rows.AddView(row);
            }
            var btnCancel = view.FindViewById<Button>(Resource.Id.list_select_cancel);
            // When hidden, the cancel button still has its handler, but it cannot be tapped.
            btnCancel.Visibility = showCancel ? ViewStates.Visible : ViewStates.Gone;
            btnCancel.Click += (s, e) => cancel();
            return view;
        }
    }
}
