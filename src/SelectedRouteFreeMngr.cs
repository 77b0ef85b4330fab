using Android.Views;
using Android.Widget;
using CalvaTo.Fragments;

namespace CalvaTo
{
    /// <summary>
    /// The free delivery and the free pick-up on the route screen: parcels of the route's area
    /// that no visit names are scanned in a wizard, on this route.
    /// </summary>
    public class SelectedRouteFreeMngr
    {
        private static SelectedRouteFreeMngr instance;

        public static SelectedRouteFreeMngr Instance => instance ??= new SelectedRouteFreeMngr();

        public void SetHandlers(View view)
        {
            view.FindViewById<Button>(Resource.Id.buttonSelectedRouteFreeDelivery).Click += (s, e) =>
            {
                var act = RoutesActivity.CurrentRoutesAct;
                var phases = WizardFragment.GetWizardForFreeDeliveryPhases(act, onRoute: true);
                RoutesFragment.Current.ShowFragment(new WizardFragment(act, WizardFragment.WizardMode.Route, "drop", phases, "Vapaa toimitus", "Vapaa luenta"), "WizardFragment");
            };
            view.FindViewById<Button>(Resource.Id.buttonSelectedRouteFreePickup).Click += (s, e) =>
            {
                var act = RoutesActivity.CurrentRoutesAct;
                var phases = WizardFragment.GetWizardForFreePickupPhases(act, RoutesActivity.ScannedPackageStatus.GroundLoading, onRoute: true);
                RoutesFragment.Current.ShowFragment(new WizardFragment(act, WizardFragment.WizardMode.Route, "pick", phases, "Vapaa nouto", "Vapaa luenta"), "WizardFragment");
            };
        }
    }
}
