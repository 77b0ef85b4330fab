using System.Collections.Generic;

namespace CalvaTo
{
    /// <summary>
    /// A list adapter over planned parcels, which its rows read and refresh from any thread.
    /// </summary>
    public interface IPkgAdapter
    {
        List<JsonPlannedPackage> Packages { get; }
        void NotifyDSetChanged();
    }
}
