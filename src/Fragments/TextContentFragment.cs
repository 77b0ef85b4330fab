/*
 * Shows a frameless dialog with a title, a start line and a body text, closed by an OK button. The
 * caller sets Text, Title and StartText before the dialog is shown, because OnCreateView reads
 * them once when it builds the layout.
 */
using Android.OS;
using Android.Views;
using Android.Widget;

namespace CalvaTo.Fragments
{
    public class TextContentFragment : AndroidX.Fragment.App.DialogFragment
    {
        public string Text { get; set; }
        public string Title { get; set; }
        public string StartText { get; set; }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Setting the style here takes effect because OnCreate runs before OnCreateView builds
            // the view.
            SetStyle(AndroidX.Fragment.App.DialogFragment.StyleNoFrame, 1);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = null;
            try
            {
                view = inflater.Inflate(Resource.Layout.textcontent, container, false);

                Button okButton = view.FindViewById<Button>(Resource.Id.container_button_ok);
                LinearLayout scrollLayout = view.FindViewById<LinearLayout>(Resource.Id.logContainer);

                view.FindViewById<TextView>(Resource.Id.labelTextCForm).Text = Title;
                view.FindViewById<TextView>(Resource.Id.start_value).Text = StartText;

                okButton.Click += (sender, e) =>
                {
                    Dismiss();
                };

                // The body text goes into a TextView created in code and added to the logContainer
                // layout each time the view is built.
                TextView logtext = new TextView(Activity);
                logtext.Text = Text;
                scrollLayout.AddView(logtext);
            }
            catch (System.Exception ex)
            {
                // Only the message is logged; the rethrow keeps the original exception for the
                // caller.
                Utils.Log(NLog.Level.ERROR, ex.Message);
                throw;
            }

            return view;
        }
    }
}
