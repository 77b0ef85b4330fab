using System.Collections.Generic;
using Android.Views;
using Android.Widget;
using CalvaTo.Fragments;
using static CalvaTo.RoutesActivity;

namespace CalvaTo
{
    /// <summary>
    /// The free work of the route screen, outside the route's planned stops: free delivery (the
    /// "Vapaa luenta" wizard), free pick-up and a free exception, each on the selected route.
    /// </summary>
    public class SelectedRouteFreeMngr
    {
        public static SelectedRouteFreeMngr Instance { get; } = new SelectedRouteFreeMngr();

        public void SetHandlers(View view)
        {
            view.FindViewById<Button>(Resource.Id.buttonFreeDelivery).Click += (s, e) => OpenFreeDelivery();
            view.FindViewById<Button>(Resource.Id.buttonFreePickup).Click += (s, e) => OpenFreePickup();
            view.FindViewById<Button>(Resource.Id.buttonFreeException).Click += (s, e) => OpenFreeException();
        }

        private static void Show(AndroidX.Fragment.App.Fragment fragment, string tag)
        {
            RoutesFragment.Current.ShowFragment(fragment, tag);
        }

        public void OpenFreeDelivery()
        {
            var act = CurrentRoutesAct;
            var phases = WizardFragment.GetWizardForFreeDeliveryPhases(act, true, ScannedPackageStatus.DeliveredPackage);
            Show(new WizardFragment(act, WizardFragment.WizardMode.Route, "drop", phases, "Vapaa toimitus", "Vapaa luenta"), "WizardFragment");
        }

        public void OpenFreePickup()
        {
            var act = CurrentRoutesAct;
            var phases = WizardFragment.GetWizardForFreePickupPhases(act, ScannedPackageStatus.DriverReturnPickup, true);
            Show(new WizardFragment(act, WizardFragment.WizardMode.Route, "pick", phases, "Vapaa nouto", "Vapaa luenta"), "WizardFragment");
        }

        public void OpenFreeException()
        {
            FreeExceptionFragment.SignList = new List<(string, string, string, string)>();
            // The form asks the activity in use; the terminal side sets its own.
            FreeExceptionFragment.ActivityInUse = () => CurrentRoutesAct;
            var fragment = new FreeExceptionFragment
            {
                OnRoute = true,
                SelectedRouteIdent = SelectedRouteFragment.Current?.SelectedRoute?.RouteIdentity
            };
            Show(fragment, "freeExceptionFragment");
        }
    }
}
