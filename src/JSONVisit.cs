/*
 * Models one visit of a route for Json.NET in opt-in mode, so only members carrying JsonProperty
 * are read or written. Most scalar properties share one pattern. The setter hands the shared
 * specifiedMask, the property's bit and its backing field by reference to Specified.SetValue. A
 * companion XxxSpecified property reads that bit or calls Specified.SetSpecified. Json.NET looks
 * for a public bool named after a member plus Specified, and for ShouldSerialize methods, so those
 * companions and ShouldSerializePackages decide which members are emitted. Client-side state such
 * as Visited, ActionEvent and the JsonIgnore flags sits beside the JSON fields. JsonVisitPair and
 * JsonAdditionalInfo are smaller models that use default member serialization.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Collections.Specialized;
using static CalvaTo.Database;
using System.Runtime.CompilerServices;

namespace CalvaTo
{
    /// <summary>
    /// Opt-in mode means the XxxSpecified properties, the ShouldSerialize methods and any
    /// unattributed property are never written as JSON members themselves; the JsonIgnore
    /// attributes below only restate that.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class JsonVisit
    {
        [JsonIgnore]
        public bool? SuccessfullVisit { get; set; }

        /// <summary>
        /// BitVector32 is a struct, so it is passed by ref to the Specified helpers; a copy would
        /// lose any bit they set. Each Mask field below selects one bit of it, and a new instance
        /// starts with every bit clear.
        /// </summary>
        private BitVector32 specifiedMask;

        /// <summary>
        /// Each CreateMask call returns the next higher bit after its argument: MaskVisitId is 1,
        /// MaskPlaceId 2, MaskPlaceName 4, and so on up to MaskPlannedPackages at 32768. CreateMask
        /// throws once a chain would pass bit 31, so the vector can hold at most 32 flags.
        /// </summary>
        private static readonly int MaskVisitId = BitVector32.CreateMask();
        private static readonly int MaskPlaceId = BitVector32.CreateMask(MaskVisitId);
        private static readonly int MaskPlaceName = BitVector32.CreateMask(MaskPlaceId);
        private static readonly int MaskWgs84 = BitVector32.CreateMask(MaskPlaceName);
        private static readonly int MaskIsTerminal = BitVector32.CreateMask(MaskWgs84);
        private static readonly int MaskPlannedArrivalDT = BitVector32.CreateMask(MaskIsTerminal);
        private static readonly int MaskPlannedDepartureDT = BitVector32.CreateMask(MaskPlannedArrivalDT);
        private static readonly int MaskInfo = BitVector32.CreateMask(MaskPlannedDepartureDT);
        private static readonly int MaskDeliveryDescription = BitVector32.CreateMask(MaskInfo);
        private static readonly int MaskIsHazMat = BitVector32.CreateMask(MaskDeliveryDescription);
        private static readonly int MaskRequiresSignature = BitVector32.CreateMask(MaskIsHazMat);
        private static readonly int MaskRequiresOrderEarliestDT = BitVector32.CreateMask(MaskRequiresSignature);
        private static readonly int MaskRequiresOrderLatestDT = BitVector32.CreateMask(MaskRequiresOrderEarliestDT);
        private static readonly int MaskArrived = BitVector32.CreateMask(MaskRequiresOrderLatestDT);
        private static readonly int MaskDeparted = BitVector32.CreateMask(MaskArrived);
        private static readonly int MaskPlannedPackages = BitVector32.CreateMask(MaskDeparted);
        
        private static readonly int MaskActionEvent = BitVector32.CreateMask(MaskPlannedPackages);

        /// <summary>
        /// The address group continues the chain from MaskPlannedPackages: MaskAddress is 65536,
        /// MaskPostalCode 131072, MaskTown 262144 and MaskCustomerName 524288, which leaves bits 20
        /// to 31 free.
        /// </summary>
        private static readonly int MaskAddress = BitVector32.CreateMask(MaskPlannedPackages);
        private static readonly int MaskPostalCode = BitVector32.CreateMask(MaskAddress);
        private static readonly int MaskTown = BitVector32.CreateMask(MaskPostalCode);
        private static readonly int MaskCustomerName = BitVector32.CreateMask(MaskTown);


        /// <summary>
        /// Plain auto-property with no mask bit and no Specified companion, so nothing in this
        /// class gates whether it is written; the JSON name deliveryMethodIdent differs from the C#
        /// name.
        /// </summary>
        [JsonProperty("deliveryMethodIdent")]
        public string DeliveryTypeIdent { get; set; }

        [JsonProperty("deliveryPlacementIdent")]
        public string DeliveryPlaceTypeIdent { get; set; }

        [JsonIgnore]
        public bool? OverflowMarked
        {
            get { return overflowMarked; }
            set { overflowMarked = value; }

        }

        [JsonIgnore]
        public bool? IsLoadDone { get; set; }
        [JsonIgnore]
        public bool? IsUnloadDone { get; set; }

        [JsonIgnore]
        public bool HasBarcodes { get; set; } = false;

        /// <summary>
        /// Defaults to true. Setting it to false makes ShouldSerializePackages return false, so
        /// planPkgs is left out of the output while the packages list (JsonPackages) is still
        /// written.
        /// </summary>
        [JsonIgnore]
        public bool SerializePlanneds { get; set; } = true;

        /// <summary>
        /// Returns SerializePlanneds unchanged; ShouldSerializePackages forwards here, so the flag
        /// is read in a single place.
        /// </summary>
        public bool ShouldSerializePlannedPackages()
        {
            return this.SerializePlanneds;
        }

        /// <summary>
        /// Json.NET calls ShouldSerialize plus the member name before writing a member, so this
        /// gates only the Packages property (planPkgs).
        /// </summary>
        public bool ShouldSerializePackages()
        {
            return ShouldSerializePlannedPackages();
        }

        /// <summary>
        /// Assigns the backing fields directly and bypasses the setters, so the three lists start
        /// empty rather than null while specifiedMask stays all clear. CustomerAcknowledgements and
        /// MagazineUnits need no entry here because their getters create their lists on first read.
        /// </summary>
        public static JsonVisit GetInitializedVisit()
        {
            return new JsonVisit
            {
                unplannedPackages = new List<JsonPlannedPackage>(),
                plannedPackages = new List<JsonPlannedPackage>(),
                exceptions = new List<JsonException>()
            };
        }

        [JsonIgnore]
        public bool IsVirtualVisit { get; set; } = false;
        [JsonIgnore]
        public string DBGuidId { get; set; }

        [JsonIgnore]
        public bool Visited
        {
            get 
            {
                return visited;
            }
            set
            {
                if (value != visited)
                {
                    visited = value;
                }
            }
        }

        [JsonIgnore]
        public ActionEvent ActionEvent
        {
            get 
            {
                return actionEvent;
            }
            set
            {
                if (value != ActionEvent)
                {
                    actionEvent = value;
                }
            }
        }

        /// <summary>
        /// Serialized as exceptions with no Specified gate; it stays null unless
        /// GetInitializedVisit or the setter supplies a list.
        /// </summary>
        [JsonProperty("exceptions")]
        public List<JsonException> Exceptions
        {
            get
            {
                return this.exceptions;
            }
            set
            {
                if (value != this.exceptions)
                {
                    this.exceptions = value;
                }
            }
        }

        /// <summary>
        /// planPkgs is backed by plannedPackages. Its setter records MaskPlannedPackages, but no
        /// PackagesSpecified property exists, so output is gated only by ShouldSerializePackages.
        /// </summary>
        [JsonProperty("planPkgs")]
        public List<JsonPlannedPackage> Packages
        {
            get => plannedPackages;
            set
            {
                Specified.SetValue(ref specifiedMask, MaskPlannedPackages, ref plannedPackages, value);
            }
        }


        /// <summary>
        /// packages is backed by the separate unplannedPackages list and is not affected by
        /// SerializePlanneds.
        /// </summary>
        [JsonProperty("packages")]
        public List<JsonPlannedPackage> JsonPackages
        {
            get => unplannedPackages;
            set
            {
                Specified.SetValue(ref specifiedMask, MaskPlannedPackages, ref unplannedPackages, value);
            }
        }



        /// <summary>
        /// Setter template for every mask-tracked property: the mask, the property's bit and the
        /// backing field all go by ref to Specified.SetValue together with the new value, so the
        /// helper can update the field and the bit in place.
        /// </summary>
        [JsonProperty("visitId")]
        public int? VisitId
        {
            get => visitId;
            set => Specified.SetValue(ref specifiedMask, MaskVisitId, ref visitId, value);
        }

        /// <summary>
        /// Json.NET reads a public bool named VisitId plus Specified to decide whether to write
        /// VisitId. The getter only tests MaskVisitId, and the setter passes the backing field by
        /// ref as well, for Specified.SetSpecified.
        /// </summary>
        public bool VisitIdSpecified
        {
            get => specifiedMask[MaskVisitId];
            set => Specified.SetSpecified(ref specifiedMask, MaskVisitId, ref visitId, value);
        }

        [JsonProperty("placeId")]
        public int? PlaceId
        {
            get => placeId;
            set
            {
                Specified.SetValue(ref specifiedMask, MaskPlaceId, ref placeId, value);
            }
        }

        public bool PlaceIdSpecified
        {
            get => specifiedMask[MaskPlaceId];
            set => Specified.SetSpecified(ref specifiedMask, MaskPlaceId, ref placeId, value);
        }

        [JsonProperty("placeName")]
        public string PlaceName
        {
            get => placeName;
            set
            {
                Specified.SetValue(ref specifiedMask, MaskPlaceName, ref placeName, value);
            }
        }
        public bool PlaceNameSpecified
        {
            get => specifiedMask[MaskPlaceName];
            set => Specified.SetSpecified(ref specifiedMask, MaskPlaceName, ref placeName, value);
        }

        /// <summary>
        /// The address fields follow the same pattern and use the bits chained after
        /// MaskPlannedPackages.
        /// </summary>
        [JsonProperty("address")]
        public string Address
        {
            get => address;
            set
            {
                Specified.SetValue(ref specifiedMask, MaskAddress, ref address, value);
            }
        }

        public bool AddressSpecified
        {
            get => specifiedMask[MaskAddress];
            set => Specified.SetSpecified(ref specifiedMask, MaskAddress, ref address, value);
        }
        [JsonProperty("postalCode")]
        public string PostalCode
        {
            get => postalCode;
            set
            {
                Specified.SetValue(ref specifiedMask, MaskPostalCode, ref postalCode, value);
            }
        }

        public bool PostalCodeSpecified
        {
            get => specifiedMask[MaskPostalCode];
            set => Specified.SetSpecified(ref specifiedMask, MaskPostalCode, ref postalCode, value);
        }
        [JsonProperty("town")]
        public string Town
        {
            get => town;
            set
            {
                Specified.SetValue(ref specifiedMask, MaskTown, ref town, value);
            }
        }

        public bool TownSpecified
        {
            get => specifiedMask[MaskTown];
            set => Specified.SetSpecified(ref specifiedMask, MaskTown, ref town, value);
        }

        [JsonProperty("customerName")]
        public string CustomerName
        {
            get => customerName;
            set
            {
                Specified.SetValue(ref specifiedMask, MaskCustomerName, ref customerName, value);
            }
        }

        public bool CustomerNameSpecified
        {
            get => specifiedMask[MaskCustomerName];
            set => Specified.SetSpecified(ref specifiedMask, MaskCustomerName, ref customerName, value);
        }


        /// <summary>
        /// Holds a nested JsonWgs84, which tracks latitude and longitude with its own mask;
        /// Wgs84Specified covers only whether the object itself is written.
        /// </summary>
        [JsonProperty("wgs84")]
        public JsonWgs84 Wgs84
        {
            get => wgs84;
            set
            {
                Specified.SetValue(ref specifiedMask, MaskWgs84, ref wgs84, value);
            }
        }

        public bool Wgs84Specified
        {
            get => specifiedMask[MaskWgs84];
            set => Specified.SetSpecified(ref specifiedMask, MaskWgs84, ref wgs84, value);
        }

        [JsonProperty("isTerminal")]
        public bool? IsTerminal
        {
            get => isTerminal;
            set => Specified.SetValue(ref specifiedMask, MaskIsTerminal, ref isTerminal, value);
        }

        public bool IsTerminalSpecified
        {
            get => specifiedMask[MaskIsTerminal];
            set => Specified.SetSpecified(ref specifiedMask, MaskIsTerminal, ref isTerminal, value);
        }

        /// <summary>
        /// Planned and order times are kept as strings, so no date parsing or format checking
        /// happens in this class.
        /// </summary>
        [JsonProperty("planArriveDT")]
        public string PlannedArrivalDT
        {
            get => plannedArrivalDT;
            set => Specified.SetValue(ref specifiedMask, MaskPlannedArrivalDT, ref plannedArrivalDT, value);
        }

        public bool PlannedArrivalDTSpecified
        {
            get => specifiedMask[MaskPlannedArrivalDT];
            set => Specified.SetSpecified(ref specifiedMask, MaskPlannedArrivalDT, ref plannedArrivalDT, value);
        }

        /// <summary>
        /// Stored in the field plannedLatestDT, which only this property and
        /// PlannedDepartureDTSpecified touch.
        /// </summary>
        [JsonProperty("planDepartDT")]
        public string PlannedDepartureDT
        {
            get => plannedLatestDT;
            set => Specified.SetValue(ref specifiedMask, MaskPlannedDepartureDT, ref plannedLatestDT, value);
        }

        public bool PlannedDepartureDTSpecified
        {
            get => specifiedMask[MaskPlannedDepartureDT];
            set => Specified.SetSpecified(ref specifiedMask, MaskPlannedDepartureDT, ref plannedLatestDT, value);
        }

        [JsonProperty("info")]
        public string Info
        {
            get => info;
            set => Specified.SetValue(ref specifiedMask, MaskInfo, ref info, value);
        }

        public bool InfoSpecified
        {
            get => specifiedMask[MaskInfo];
            set => Specified.SetSpecified(ref specifiedMask, MaskInfo, ref info, value);
        }

        [JsonProperty("deliveryDescription")]
        public string DeliveryDescription
        {
            get => deliveryDescription;
            set => Specified.SetValue(ref specifiedMask, MaskDeliveryDescription, ref deliveryDescription, value);
        }

        public bool DeliveryDescriptionSpecified
        {
            get => specifiedMask[MaskDeliveryDescription];
            set => Specified.SetSpecified(ref specifiedMask, MaskDeliveryDescription, ref deliveryDescription, value);
        }

        /// <summary>
        /// Its Specified companion, IsHazMatSpecified, sits further down, after the order times.
        /// </summary>
        [JsonProperty("isHazMat")]
        public bool? IsHazMat
        {
            get => isHazMat;
            set => Specified.SetValue(ref specifiedMask, MaskIsHazMat, ref isHazMat, value);
        }

        /// <summary>
        /// RequiresSignature, OrderEarliestDT and OrderLatestDT set mask bits but have no Specified
        /// companions, so Json.NET does not consult those bits when writing them.
        /// </summary>
        [JsonProperty("requiresSignature")]
        public bool? RequiresSignature
        {
            get => requiresSignature;
            set => Specified.SetValue(ref specifiedMask, MaskRequiresSignature, ref requiresSignature, value);
        }



        [JsonProperty("orderEarliestDT")]
        public string OrderEarliestDT
        {
            get => orderEarliestDT;
            set => Specified.SetValue(ref specifiedMask, MaskRequiresOrderEarliestDT, ref orderEarliestDT, value);
        }

        [JsonProperty("orderLatestDT")]
        public string OrderLatestDT
        {
            get => orderLatestDT;
            set => Specified.SetValue(ref specifiedMask, MaskRequiresOrderLatestDT, ref orderLatestDT, value);
        }

        [JsonIgnore]
        public string TimeFrame { get; set; }

        public bool IsHazMatSpecified
        {
            get => specifiedMask[MaskIsHazMat];
            set => Specified.SetSpecified(ref specifiedMask, MaskIsHazMat, ref isHazMat, value);
        }

        /// <summary>
        /// Arrived and Departed hold timed-event objects, and each is gated by its own bit like the
        /// scalar fields.
        /// </summary>
        [JsonProperty("arrived")]
        public JsonTimedEvent Arrived
        {
            get => arrived;
            set => Specified.SetValue(ref specifiedMask, MaskArrived, ref arrived, value);
        }

        public bool ArrivedSpecified
        {
            get => specifiedMask[MaskArrived];
            set => Specified.SetSpecified(ref specifiedMask, MaskArrived, ref arrived, value);
        }

        [JsonProperty("departed")]
        public JsonTimedEvent Departed
        {
            get => departed;
            set => Specified.SetValue(ref specifiedMask, MaskDeparted, ref departed, value);
        }

        public bool DepartedSpecified
        {
            get => specifiedMask[MaskDeparted];
            set => Specified.SetSpecified(ref specifiedMask, MaskDeparted, ref departed, value);
        }

        [JsonIgnore]
        public string NextDelivDate { get; internal set; }


        /// <summary>
        /// The getter replaces a null field with an empty list, so reads never return null.
        /// Json.NET reads through the getter, so a visit that was never given acknowledgements is
        /// written as an empty array, and assigning null lasts only until the next read.
        /// </summary>
        [JsonProperty("customerAcknowledgements")]
        public List<JsonCustomerAcknowledgement> CustomerAcknowledgements
        {
            get
            {
                if (customerAcknowledgements == null)
                    customerAcknowledgements = new List<JsonCustomerAcknowledgement>();
                return customerAcknowledgements;
            }
            set
            {
                customerAcknowledgements = value;
            }
        }

        /// <summary>
        /// Uses the same lazy creation as CustomerAcknowledgements, so magazineUnits is written as
        /// an empty array when unset.
        /// </summary>
        [JsonProperty("magazineUnits")]
        public List<JsonMagazineUnit> MagazineUnits
        {
            get
            {
                if (magazineUnits == null)
                    magazineUnits = new List<JsonMagazineUnit>();
                return magazineUnits;
            }
            set
            {
                magazineUnits = value;
            }
        }

        #region Strings

        /// <summary>
        /// Backing fields for the mask-tracked properties; the Specified helpers take them by ref,
        /// which properties cannot be, so they must stay fields.
        /// </summary>
        private int? visitId;
        private int? placeId;
        private string placeName;
        
        private string address;
        private string postalCode;
        private string town;

        private string customerName;

        private JsonWgs84 wgs84;
        private bool? isTerminal;
        
        private string plannedArrivalDT;

        private string plannedLatestDT;
        
        private string info;
        private string deliveryDescription;
        private bool? isHazMat;
        private bool? requiresSignature;

        private string orderEarliestDT;
        private string orderLatestDT;

        private JsonTimedEvent arrived;
        private JsonTimedEvent departed;
        /// <summary>
        /// These three lists are null until a setter or GetInitializedVisit supplies them.
        /// </summary>
        private List<JsonPlannedPackage> plannedPackages;
        private List<JsonPlannedPackage> unplannedPackages;
        private List<JsonException> exceptions;

        private List<JsonCustomerAcknowledgement> customerAcknowledgements;
        private List<JsonMagazineUnit> magazineUnits;

        private ActionEvent actionEvent;
        private bool visited;

        private bool? overflowMarked;

        #endregion

    }

    /// <summary>
    /// Without opt-in mode, Json.NET writes every public property not marked JsonIgnore under its
    /// C# name: pickVisitId, dropVisitId, planPkgs, additionalInfos and allowMagazineUnitInput.
    /// PickVisit, DropVisit and unplPkgs stay on the client, so in JSON only the two ids link the
    /// pair to its visits.
    /// </summary>
    public class JsonVisitPair
    {
        [JsonIgnore]
        public string DBGuidId { get; set; }
        /// <summary>
        /// The two ids are non-nullable, so an unset id is written as 0.
        /// </summary>
        public int pickVisitId { get; set; }
        public int dropVisitId { get; set; }
        [JsonIgnore]
        public JsonVisit PickVisit { get; set; }
        [JsonIgnore]
        public JsonVisit DropVisit { get; set; }
        public List<JsonPlannedPackage> planPkgs { get; set; }

        [JsonIgnore]
        public List<JsonPlannedPackage> unplPkgs { get; set; }
        public List<JsonAdditionalInfo> additionalInfos { get; set; }



        [JsonProperty("allowMagazineUnitInput")]
        public bool? AllowMagazineUnitInput { get; set; }
    }

    /// <summary>
    /// One note tied to a set of package identities; because showPick and showDrop are nullable,
    /// null, true and false are three distinct JSON values.
    /// </summary>
    public class JsonAdditionalInfo
    {
        public bool? showPick { get; set; }

        public bool? showDrop { get; set; }
        public string info { get; set; }

        public List<string> packageIdentities { get; set; }
    }
}
