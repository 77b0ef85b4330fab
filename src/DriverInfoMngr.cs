using System;

namespace CalvaTo
{
    /// <summary>
    /// Whether the driver may use the route list now; the rows follow a change.
    /// </summary>
    public class DriverInfoMngr
    {
        private static DriverInfoMngr instance;
        private bool routesFragmentEnabled = true;

        public static DriverInfoMngr Instance => instance ??= new DriverInfoMngr();

        public event EventHandler EnablationChanged;

        public bool RoutesFragmentEnabled
        {
            get => routesFragmentEnabled;
            set
            {
                if (routesFragmentEnabled != value)
                {
                    routesFragmentEnabled = value;
                    EnablationChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }
}
