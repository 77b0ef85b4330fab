using Android.Content;
using Android.Widget;
using CalvaTo.NLog;

namespace CalvaTo
{
    /// <summary>
    /// Hears RouteService's results while the routes screen is on: a visit not sent is told to the
    /// driver.
    /// </summary>
    public class RouteReceiver : BroadcastReceiver
    {
        public RoutesActivity Act { get; set; }

        public override void OnReceive(Context context, Intent intent)
        {
            string routeIdent = intent.GetStringExtra("routeIdent");
            string placeName = intent.GetStringExtra("placeName");
            if (intent.GetBooleanExtra("sent", false))
            {
                Act.Log(Level.DEBUG, $"RouteReceiver - visit {placeName} of route {routeIdent} sent");
            }
            else
            {
                Toast.MakeText(Act, $"Käyntiä {placeName} ei saatu lähetettyä. Se lähetetään uudelleen myöhemmin.", ToastLength.Long).Show();
            }
        }
    }
}
