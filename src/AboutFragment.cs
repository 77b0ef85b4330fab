/*
 * Builds the about dialog's view: the title comes from the app name, the version from Utils, and
 * the service phone is read from private shared preferences. The close button dismisses the
 * dialog.
 */
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace CalvaTo
{
    /// <summary>
    /// "Tietoja" from the drawer: the app's version and the service phone given at log-in.
    /// </summary>
    public class AboutFragment : AndroidX.Fragment.App.DialogFragment
    {
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            Dialog?.SetTitle(GetString(Resource.String.appName));
            var view = inflater.Inflate(Resource.Layout.fragment_about, container, false);
            var prefs = Android.App.Application.Context.GetSharedPreferences("Brarolix", FileCreationMode.Private);
            view.FindViewById<TextView>(Resource.Id.about_version).Text = "Versio " + Utils.GetApplicationVersion();
            // The default is an empty string when no service phone is stored under this key, so
            // the label then ends right after the colon.
            view.FindViewById<TextView>(Resource.Id.about_service_phone).Text = "Palvelunumero: " + prefs.GetString("servicePhone", "");
            view.FindViewById<Button>(Resource.Id.about_close).Click += (s, e) => Dismiss();
            return view;
        }
    }
}
