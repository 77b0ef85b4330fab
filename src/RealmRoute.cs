using Realms;
using System;
using System.Collections.Generic;

namespace CalvaTo
{
    /// <summary>
    /// A route as stored on the device. Times are kept as the strings the backend sends.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class RealmRoute : RealmObject
    {
        /// <summary>
        /// Defaults to a new GUID string; JsonRoute.DBGuidId carries it.
        /// </summary>
        [PrimaryKey]
        [Preserve]
        public string ID { get; set; } = Guid.NewGuid().ToString();

        [Preserve]
        public string RouteIdentity { get; set; }

        [Preserve]
        public string RouteName { get; set; }

        [Preserve]
        public string PlannedStartDT { get; set; }

        [Preserve]
        public string Started { get; set; }

        [Preserve]
        public string Finished { get; set; }

        [Preserve]
        public bool? Cancel { get; set; }

        /// <summary>
        /// Sends still owed to the backend, kept over restarts.
        /// </summary>
        [Preserve]
        public bool NeedToSendRouteStarted { get; set; }

        [Preserve]
        public bool NeedToSendRouteEnd { get; set; }

        [Preserve]
        public bool NeedToRouteForget { get; set; }

        [Preserve]
        public IList<RealmVisit> Visits { get; }

        [Preserve]
        public IList<RealmVisitPair> VisitPairs { get; }
    }
}
