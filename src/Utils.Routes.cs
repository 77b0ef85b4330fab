using System.Globalization;
using Android.Content;

namespace CalvaTo
{
    /// <summary>
    /// The helpers that work on the routes screen: the driver's location, the visit screens and
    /// the navigation to a visit.
    /// </summary>
    public static partial class Utils
    {
        /// <summary>
        /// Writes the routes screen's last location into the target's member of that name, a
        /// JsonWgs84; without a location the member stays as it is.
        /// </summary>
        public static void HandleLocation(object target, string member)
        {
            var location = (RoutesActivity.Current as RoutesActivity)?.GetLocation();
            if (target == null || location == null)
            {
                return;
            }
            target.GetType().GetProperty(member).SetValue(target, new JsonWgs84 { Latitude = location["latitude"], Longitude = location["longitude"] });
        }

        /// <summary>
        /// Closes the screens opened over the route screen, back to it.
        /// </summary>
        public static void CloseAnyOpenedVisitUIs()
        {
            var fm = RoutesActivity.CurrentRoutesAct.SupportFragmentManager;
            while (!CheckIfFragmentIsDisplayed(fm, "selectedRouteFragment", out _) && fm.BackStackEntryCount > 0)
            {
                fm.PopBackStackImmediate();
            }
        }

        /// <summary>
        /// Asks the map app for the way to the visit: by its coordinates, else by its address.
        /// </summary>
        public static void NavigateToVisit(JsonVisit visit)
        {
            string query = visit.Wgs84?.Latitude != null && visit.Wgs84?.Longitude != null
                ? string.Format(CultureInfo.InvariantCulture, "{0},{1}", visit.Wgs84.Latitude, visit.Wgs84.Longitude)
                : $"{visit.Address}, {visit.PostalCode} {visit.Town}";
            var intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse("google.navigation:q=" + System.Uri.EscapeDataString(query)));
            RoutesActivity.CurrentRoutesAct.StartActivity(intent);
        }
    }
}
