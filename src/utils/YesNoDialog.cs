/*
 * Builds a dialog that cannot be dismissed by back or an outside tap, with a title, a message and
 * one to three buttons, and shows it on the activity's UI thread. Each constructor stores the
 * activity first, since the shared builder setup needs it, then adds its buttons. The two-button
 * and OK versions take their texts from the app's string resources; the three-button version takes
 * the caller's texts. YesNoNeutralDialog only takes the same three texts in another argument
 * order.
 */
using System;
using Android.App;
using Android.Content;

namespace CalvaTo.utils
{
    /// <summary>
    /// A question with yes and no buttons ("Kyllä", "Ei"), or an OK button alone, or three
    /// buttons with the caller's texts. Show opens it on the UI thread.
    /// </summary>
    public class YesNoDialog
    {
        protected readonly Activity mActivity;
        protected readonly AndroidX.AppCompat.App.AlertDialog.Builder mBuilder;

        public YesNoDialog(string title, string message, EventHandler<DialogClickEventArgs> yesSelected, EventHandler<DialogClickEventArgs> noselected, Activity act)
        {
            mActivity = act;
            // mActivity has to be set before this call, since Builder creates the dialog builder
            // on it.
            mBuilder = Builder(title, message);
            mBuilder.SetPositiveButton(act.GetString(Resource.String.yes), yesSelected);
            mBuilder.SetNegativeButton(act.GetString(Resource.String.no), noselected);
        }

        public YesNoDialog(string title, string message, EventHandler<DialogClickEventArgs> okSelected, Activity act)
        {
            mActivity = act;
            mBuilder = Builder(title, message);
            // With only a positive button and no cancel, the OK handler is the one way the dialog
            // closes.
            mBuilder.SetPositiveButton(act.GetString(Resource.String.ok), okSelected);
        }

        public YesNoDialog(string title, string message, string yesText, string noText, string neutralText,
                           EventHandler<DialogClickEventArgs> yesSelected, EventHandler<DialogClickEventArgs> noSelected, EventHandler<DialogClickEventArgs> neutralSelected, Activity act)
        {
            mActivity = act;
            mBuilder = Builder(title, message);
            mBuilder.SetPositiveButton(yesText, yesSelected);
            mBuilder.SetNegativeButton(noText, noSelected);
            mBuilder.SetNeutralButton(neutralText, neutralSelected);
        }

        private AndroidX.AppCompat.App.AlertDialog.Builder Builder(string title, string message)
        {
            var builder = new AndroidX.AppCompat.App.AlertDialog.Builder(mActivity);
            builder.SetTitle(title);
            builder.SetMessage(message);
            // Back and taps outside do not close the dialog, so the user has to answer with a
            // button.
            builder.SetCancelable(false);
            return builder;
        }

        public void Show()
        {
            // Show can be called from any thread; each call shows a dialog built from the same
            // builder.
            mActivity.RunOnUiThread(() => mBuilder.Show());
        }
    }

    /// <summary>
    /// Three buttons: the neutral text comes first, then the yes and no texts.
    /// </summary>
    public class YesNoNeutralDialog : YesNoDialog
    {
        /// <summary>
        /// The neutral text comes before the yes and no texts here; it is passed on to the base in
        /// yes, no, neutral order, while the handlers keep the base order.
        /// </summary>
        public YesNoNeutralDialog(string t1, string t2, string neutralText, string yesText, string noText,
                                  EventHandler<DialogClickEventArgs> yesSelected, EventHandler<DialogClickEventArgs> noSelected, EventHandler<DialogClickEventArgs> neutralSelected, Activity act)
            : base(t1, t2, yesText, noText, neutralText, yesSelected, noSelected, neutralSelected, act)
        {
        }
    }
}
