/*
 * Holds one stored route stop as a Realm object: scalar fields for the place, address,
 * coordinates, planned and actual times and outcome flags, plus to-many lists of packages,
 * exceptions, acknowledgements and magazine units that Realm supplies.
 */
using CalvaTo.DataModels;
using Realms;
using System;
using System.Collections.Generic;

namespace CalvaTo
{
    /// <summary>
    /// A stop of a stored route with its own packages (unplanned ones met there), exceptions,
    /// acknowledgements and magazine units.
    /// </summary>
    [Preserve(AllMembers = true)]
    public class RealmVisit : RealmObject
    {
        /// <summary>
        /// Each new instance starts with a fresh GUID string as its key, so stored visits only
        /// share a key when ID is set by hand.
        /// </summary>
        [PrimaryKey]
        [Preserve]
        public string ID { get; set; } = Guid.NewGuid().ToString();

        /// <summary>
        /// Nullable, so a stop without a numeric id can still be stored; readers must check for
        /// null before using it.
        /// </summary>
        [Preserve]
        public int? VisitId { get; set; }

        [Preserve]
        public int? PlaceId { get; set; }

        [Preserve]
        public string PlaceName { get; set; }

        [Preserve]
        public string Address { get; set; }

        [Preserve]
        public string PostalCode { get; set; }

        [Preserve]
        public string Town { get; set; }

        [Preserve]
        public string CustomerName { get; set; }

        /// <summary>
        /// Latitude and Longitude are nullable separately, so a usable position needs both to have
        /// values.
        /// </summary>
        [Preserve]
        public double? Latitude { get; set; }

        [Preserve]
        public double? Longitude { get; set; }

        /// <summary>
        /// Times are kept as strings, not DateTime, so any parsing or comparison is left to the
        /// reader.
        /// </summary>
        [Preserve]
        public string PlannedArrivalDT { get; set; }

        [Preserve]
        public string PlannedDepartureDT { get; set; }

        [Preserve]
        public string Info { get; set; }

        [Preserve]
        public string DeliveryDescription { get; set; }

        /// <summary>
        /// Nullable flags have three states: null means not given, which is not the same as false.
        /// </summary>
        [Preserve]
        public bool? IsHazMat { get; set; }

        [Preserve]
        public bool? RequiresSignature { get; set; }

        [Preserve]
        public string OrderEarliestDT { get; set; }

        [Preserve]
        public string OrderLatestDT { get; set; }

        [Preserve]
        public string Arrived { get; set; }

        [Preserve]
        public string Departed { get; set; }

        /// <summary>
        /// The name of the visit's ActionEvent member.
        /// </summary>
        [Preserve]
        public string ActionEvent { get; set; }

        [Preserve]
        public bool? SuccessfullVisit { get; set; }

        /// <summary>
        /// The idents of the delivery placement and method chosen at the stop.
        /// </summary>
        [Preserve]
        public string DeliveryPlaceType { get; set; }

        [Preserve]
        public string DeliveryType { get; set; }

        [Preserve]
        public bool? OverflowMarked { get; set; }

        [Preserve]
        public bool? IsLoadDone { get; set; }

        [Preserve]
        public bool? IsUnloadDone { get; set; }

        [Preserve]
        public bool? IsTerminal { get; set; }

        /// <summary>
        /// The list has no setter; Realm supplies it, and items are added to it within a write
        /// transaction instead of assigning a new list.
        /// </summary>
        [Preserve]
        public IList<RealmPlannedPackage> Packages { get; }

        [Preserve]
        public IList<RealmException> Exceptions { get; }

        [Preserve]
        public IList<RealmCustomerAcknowledgement> CustomerAcknowledgements { get; }

        [Preserve]
        public IList<RealmMagazineUnit> MagazineUnits { get; }
    }
}
