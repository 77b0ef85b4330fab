// Stand-in for Android.Locations: one GPS provider whose fixes come from the host's `gps` command.
using System.Collections.Generic;
using System.Linq;
using Android.OS;
using Android.StandIn;

namespace Android.Locations
{
    public enum Accuracy
    {
        NoRequirement = 0,
        Fine = 1,
        Coarse = 2
    }

    public enum Power
    {
        NoRequirement = 0,
        Low = 1,
        Medium = 2,
        High = 3
    }

    public enum Availability
    {
        OutOfService = 0,
        TemporarilyUnavailable = 1,
        Available = 2
    }

    public partial class Criteria : Java.Lang.Object
    {
        public Accuracy Accuracy { get; set; }
        public Power PowerRequirement { get; set; }
    }

    public partial class Location : Java.Lang.Object
    {
        public Location(string provider)
        {
            Provider = provider;
        }

        public string Provider { get; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public interface ILocationListener
    {
        void OnLocationChanged(Location location);
        void OnProviderDisabled(string provider);
        void OnProviderEnabled(string provider);
        void OnStatusChanged(string provider, Availability status, Bundle extras);
    }

    public partial class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";

        readonly List<ILocationListener> listeners = new List<ILocationListener>();
        Location last;

        /// <summary>
        /// The criteria and enabledOnly are ignored: the answer is always the one GPS provider,
        /// where Android filters the providers by both.
        /// </summary>
        public IList<string> GetProviders(Criteria criteria, bool enabledOnly) => new List<string> { GpsProvider };

        /// <summary>
        /// minTimeMs and minDistanceM are ignored here, so every fix reaches each listener, where
        /// Android throttles updates by them.
        /// </summary>
        public void RequestLocationUpdates(string provider, long minTimeMs, float minDistanceM, ILocationListener listener)
        {
            if (provider != GpsProvider)
            {
                throw new System.ArgumentException("provider doesn't exist: " + provider);
            }
            lock (listeners)
            {
                if (!listeners.Contains(listener))
                {
                    listeners.Add(listener);
                }
            }
        }

        /// <summary>A fix from the GPS: every registered listener hears of it on the main thread.</summary>
        public int Fix(double latitude, double longitude)
        {
            var location = new Location(GpsProvider) { Latitude = latitude, Longitude = longitude };
            List<ILocationListener> all;
            lock (listeners)
            {
                last = location;
                all = listeners.ToList();
            }
            foreach (var l in all)
            {
                Device.Post(() => l.OnLocationChanged(location));
            }
            return all.Count;
        }
    }
}
