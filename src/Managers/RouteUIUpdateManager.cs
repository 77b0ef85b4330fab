namespace CalvaTo.Managers
{
    /// <summary>
    /// Tells the open route screen that its route was stored anew: the screen takes the stored
    /// route, its departed visits done.
    /// </summary>
    public class RouteUIUpdateManager
    {
        private static RouteUIUpdateManager instance;

        public static RouteUIUpdateManager Instance => instance ??= new RouteUIUpdateManager();

        public void RouteUpdated(bool updated, JsonRoute route)
        {
            var srf = SelectedRouteFragment.Current;
            if (updated && route != null && srf != null && srf.IsAdded && srf.SelectedRoute?.RouteIdentity == route.RouteIdentity)
            {
                Utils.GetActiveActivity().RunOnUiThread(() =>
                {
                    srf.SetSelectedRoute(route);
                    srf.UpdateAdapter();
                });
            }
        }
    }
}
