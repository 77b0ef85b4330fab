/*
 * Fills a list view with place names, one row per JsonPlace in the list given to the constructor.
 * GetView recycles rows by keeping a view holder in each row's Tag, so the layout is inflated and
 * its title looked up only when no holder is found.
 */
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using CalvaTo.DataModels;

namespace CalvaTo.Adapters
{
    public class TerminalsAdapter : BaseAdapter<List<JsonPlace>>
    {
        Context context;
        List<JsonPlace> terminals;

        public TerminalsAdapter(Context context, List<JsonPlace> terminals)
        {
            this.context = context;
            this.terminals = terminals;
        }

        /// <summary>
        /// Returns the position rather than the JsonPlace, so callers that need the place read it
        /// from their own list.
        /// </summary>
        public override Java.Lang.Object GetItem(int position)
        {
            return position;
        }

        public override long GetItemId(int position)
        {
            return position;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            View view = convertView;
            TerminalsAdapterViewHolder holder = null;
            if (view != null)
                holder = view.Tag as TerminalsAdapterViewHolder;

            if (holder == null)
            {
                holder = new TerminalsAdapterViewHolder();
                var inflater = context.GetSystemService(Context.LayoutInflaterService).JavaCast<LayoutInflater>();
                // Inflated with a null parent, so the root's layout parameters are not resolved
                // against the list view.
                view = inflater.Inflate(Resource.Layout.SelectTerminalsItemLayout, null);
                holder.Title = view.FindViewById<TextView>(Resource.Id.listItemPlaceName);

                view.Tag = holder;

            }

            var current_place_terminal = terminals[position];
            holder.Title.Text = current_place_terminal.Name;

            return view;
        }

        public override int Count => terminals.Count;

        /// <summary>
        /// The typed indexer throws NotSupportedException, so a place can be read only through the
        /// list.
        /// </summary>
        public override List<JsonPlace> this[int position] => throw new NotSupportedException();
    }
}
