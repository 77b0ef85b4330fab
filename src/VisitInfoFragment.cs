/*
 * Android fragment that shows one visit's address, place name and info text, with a done button
 * that acts as a back press. The host must call SetSelectedVisit before the view is created,
 * because OnCreateView reads Visit at once. OnCreateView also casts the hosting activity to
 * RoutesActivity to put the place name in its action bar title.
 */
namespace CalvaTo
{
    using System;
    using Android.OS;
    using AndroidX.Fragment.App;
    using Android.Views;
    using Android.Widget;

    public class VisitInfoFragment : Fragment
    {
        private Button mButtonDone;
        public JsonVisit Visit { get; internal set; }
        public bool ChangedDeliv { get; private set; }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        // Inflate the layout for this fragment
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.fragment_visitinfo, container, false);

            mButtonDone = view.FindViewById<Button>(Resource.Id.buttonDone);
            mButtonDone.Text = GetString(Resource.String.GernericDone);
            mButtonDone.Click += ButtonDone_ClickAsync;

            PopulateViewWithData(view, Visit);

            // The cast throws InvalidCastException if the fragment is hosted by any other
            // activity.
            var routesActivity = (RoutesActivity)Activity;
            routesActivity.SupportActionBar.Title = Visit.PlaceName;
            return view;
        }

        private void ButtonDone_ClickAsync(object sender, EventArgs e)
        {
            // Delegates to the activity's back handling instead of closing the fragment itself.
            this.Activity.OnBackPressed();
        }

        public void SetSelectedVisit(object visit, bool changedDeliv)
        {
            Visit = (JsonVisit)visit;
            ChangedDeliv = changedDeliv;
        }
        private void PopulateViewWithData(View view, JsonVisit selectedStop)
        {
            Utils.Log(NLog.Level.TRACE, "VisitInfoFragment - PopulateViewWithData()");
            TextView textViewAddress = view.FindViewById<TextView>(Resource.Id.textView_address);
            TextView textViewName = view.FindViewById<TextView>(Resource.Id.textView_name);
            TextView textViewInformation = view.FindViewById<TextView>(Resource.Id.textView_information);

            string addressText = FormAddressText(selectedStop);

            textViewAddress.Text = addressText;
            // When ChangedDeliv is true, a fixed note is appended on its own line under the place
            // name.
            textViewName.Text = selectedStop.PlaceName + (ChangedDeliv ? "\n - Toimitustiedot muuttuneet" : "");
            textViewInformation.Text = selectedStop.Info;
            // Both scan map views are always hidden here.
            HideScanNeedInfo(view);
        }

        private string FormAddressText(JsonVisit selectedStop)
        {
            // Each of the three parts adds exactly one line, left blank when its Specified flag is
            // false, so the address always spans three lines. For example, with only the address
            // and town set, the text is the address, then an empty line, then the town.
            string addressText = "";
            addressText += selectedStop.AddressSpecified ? selectedStop.Address + "\n" : "\n";
            addressText += selectedStop.PostalCodeSpecified ? selectedStop.PostalCode + "\n" : "\n";
            addressText += selectedStop.TownSpecified ? selectedStop.Town + "\n" : "\n";
            return addressText;
        }

        private void HideScanNeedInfo(View view)
        {
            view.FindViewById<TextView>(Resource.Id.textView_scanmap_header).Visibility = ViewStates.Gone;
            view.FindViewById<TextView>(Resource.Id.textView_scanmap).Visibility = ViewStates.Gone;
        }

        private void SetScanNeedInfo(View view, JsonVisit selectedStop)
        {
            // Builds the text from the RouteScanNeed singleton's scan map for this visit,
            // formatted against the same visit.
            string scanMap = Managers.RouteScanNeed.Instance.GetVisitScanMap(selectedStop).ToString(selectedStop);

            view.FindViewById<TextView>(Resource.Id.textView_scanmap).Text = scanMap;
        }
    }
}
