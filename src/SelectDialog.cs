using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;

namespace CalvaTo
{
    /// <summary>
    /// A list of names to pick one from; the handler gets the value at the picked name's index.
    /// "Peruuta" runs the cancel handler.
    /// </summary>
    public class SelectDialog<T>
    {
        private readonly AndroidX.AppCompat.App.AlertDialog.Builder mBuilder;
        private readonly Activity mActivity;

        public SelectDialog(string title, string text, EventHandler<object> selected, EventHandler<DialogClickEventArgs> cancelled, List<string> names, List<T> values, Activity act)
        {
            mActivity = act;
            mBuilder = new AndroidX.AppCompat.App.AlertDialog.Builder(act);
            mBuilder.SetTitle(title);
            mBuilder.SetMessage(text);
            mBuilder.SetItems(names.ToArray(), (s, e) => selected?.Invoke(s, values[e.Which]));
            mBuilder.SetNegativeButton(act.GetString(Resource.String.cancel), cancelled);
        }

        public void Show()
        {
            mActivity.RunOnUiThread(() => mBuilder.Show());
        }
    }
}
