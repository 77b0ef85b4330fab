// Stand-in for Android.Net connectivity: the device's one network (Wi-Fi) is up or down as the
// host's `net on|off` says. While it is down, HTTP requests of the process fail to connect.
using System;
using System.Net;
using System.Net.Sockets;
using Android.StandIn;

namespace Android.Net
{
    public enum ConnectivityType
    {
        Mobile = 0,
        Wifi = 1
    }

    public partial class NetworkInfo : Java.Lang.Object
    {
        internal NetworkInfo()
        {
        }

        public bool IsConnected => Device.NetworkOn;
        public ConnectivityType Type => ConnectivityType.Wifi;
    }

    public partial class ConnectivityManager : Java.Lang.Object
    {
        /// <summary>Null while there is no network, as on a device.</summary>
        public NetworkInfo ActiveNetworkInfo => Device.NetworkOn ? new NetworkInfo() : null;
    }
}

namespace Android.StandIn
{
    /// <summary>
    /// The default proxy of every HttpClient and WebClient the app makes: bypassed while the network
    /// is on; while it is off, requests go to a closed local port and fail with HttpRequestException.
    /// </summary>
    public partial class NetworkSwitch : IWebProxy
    {
        readonly Uri nowhere;

        public NetworkSwitch()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            nowhere = new Uri("http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port);
            l.Stop();
        }

        public ICredentials Credentials { get; set; }

        public Uri GetProxy(Uri destination) => nowhere;

        public bool IsBypassed(Uri host) => Device.NetworkOn;

        public static void Install() => System.Net.Http.HttpClient.DefaultProxy = new NetworkSwitch();
    }
}
