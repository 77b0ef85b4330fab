/*
 * Json.NET model for a planned package on a visit. Its identity, unit load, type, cargo, pick and
 * drop needs, task and images go to the backend, while scan states, route flags and links to the
 * parent visit, unit load and child packages stay local. Several wire properties pair with a
 * public XSpecified flag, and all of those flags are kept as bits in one BitVector32. Json.NET
 * consults such a flag to decide whether to write the matching property, and sets it when that
 * property arrives in JSON. Setters pass the field by reference, together with its mask bit, to
 * the Specified helper.
 */
namespace CalvaTo
{
    using Newtonsoft.Json;
    using System.Collections.Generic;
    using System.Collections.Specialized;

    /// <summary>
    /// With opt-in serialization only members carrying JsonProperty are written or read, so the
    /// XSpecified flags never appear in JSON.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class JsonPlannedPackage
    {
        /// <summary>
        /// CreateMask with no argument yields 1, and each chained call shifts the previous mask
        /// left by one. The ten masks are therefore 1, 2, 4 and so on up to 512, in declaration
        /// order; for example, MaskCargoName is 32 and MaskDeliveryDataChanged is 512. Inserting a
        /// mask in the middle renumbers every mask after it, which matters only within one instance
        /// because the mask field is never serialized.
        /// </summary>
        private static readonly int MaskPackageIdentity = BitVector32.CreateMask();
        private static readonly int MaskUnitLoadIdentity = BitVector32.CreateMask(MaskPackageIdentity);
        private static readonly int MaskAllAttachedPackages = BitVector32.CreateMask(JsonPlannedPackage.MaskUnitLoadIdentity);
        private static readonly int MaskPickVisitId = BitVector32.CreateMask(JsonPlannedPackage.MaskAllAttachedPackages);
        private static readonly int MaskDropVisitId = BitVector32.CreateMask(JsonPlannedPackage.MaskPickVisitId);
        private static readonly int MaskCargoName = BitVector32.CreateMask(JsonPlannedPackage.MaskDropVisitId);
        private static readonly int MaskPickNeed = BitVector32.CreateMask(MaskCargoName);
        private static readonly int MaskDropNeed = BitVector32.CreateMask(MaskPickNeed);
        private static readonly int MaskPackageTypeName = BitVector32.CreateMask(MaskDropNeed);
        private static readonly int MaskDeliveryDataChanged = BitVector32.CreateMask(MaskPackageTypeName);
        /// <summary>
        /// Holds every Specified bit for this instance; BitVector32 is a struct, so it is passed by
        /// ref to the helper, and a copy would not carry changes back.
        /// </summary>
        private BitVector32 specifiedMask;

        /// <summary>
        /// Not sent to backend.
        /// Happens with a visit changed on schedule.
        /// </summary>
        [JsonIgnore()]
        public bool Unplanned { get; set; }
        [JsonIgnore()]
        public bool RemovedUnitLoad { get; set; }

        /// <summary>
        /// No UnitLoadIdentSpecified property exists, so Json.NET writes unitLoadIdent on every
        /// serialization, whatever its mask bit holds.
        /// </summary>
        [JsonProperty("unitLoadIdent")]
        public string UnitLoadIdent
        {
            get
            {
                return this.unitLoadIdent;
            }
            set
            {
                Specified.SetValue(ref this.specifiedMask, MaskUnitLoadIdentity, ref this.unitLoadIdent, value);
            }
        }
        /// <summary>
        /// Like UnitLoadIdent, this is written without a Specified check; the setter still passes
        /// MaskPackageTypeName, which is 256.
        /// </summary>
        [JsonProperty("packageTypeName")]
        public string PackageTypeName
        {
            get
            {
                return this.packageTypeName;
            }
            set
            {
                Specified.SetValue(ref this.specifiedMask, MaskPackageTypeName, ref this.packageTypeName, value);
            }
        }

        [JsonProperty("pickNeed")]
        public int? PickNeed { get; set; }
        /// <summary>
        /// Json.NET writes pickNeed only while this flag is true, and the flag reads bit 64 of the
        /// mask directly.
        /// </summary>
        public bool PickNeedSpecified
        {
            get
            {
                return this.specifiedMask[MaskPickNeed];
            }
            set
            {
                Specified.SetSpecified(ref this.specifiedMask, MaskPickNeed, ref this.pickNeed, value);
            }
        }

        [JsonProperty("dropNeed")]
        public int? DropNeed { get; set; }
        /// <summary>
        /// Same scheme as PickNeedSpecified, using bit 128 for dropNeed.
        /// </summary>
        public bool DropNeedSpecified
        {
            get
            {
                return this.specifiedMask[MaskDropNeed];
            }
            set
            {
                Specified.SetSpecified(ref this.specifiedMask, MaskDropNeed, ref this.dropNeed, value);
            }
        }

        /// <summary>
        /// Serialized under the wire name deliveryChanged; its flag below reads bit 512.
        /// </summary>
        [JsonProperty("deliveryChanged")]
        public bool? DeliveryDataChanged { get; set; }
        public bool DeliveryDataChangedSpecified
        {
            get
            {
                return this.specifiedMask[MaskDeliveryDataChanged];
            }
            set
            {
                Specified.SetSpecified(ref this.specifiedMask, MaskDeliveryDataChanged, ref this.deliveryDataChanged, value);
            }
        }

        /// <summary>
        /// Task has no Specified flag, so it is written whenever the package is serialized.
        /// </summary>
        [JsonProperty("task")]
        public string Task
        {
            get
            {
                return this.task;
            }
            set
            {
                if (value != this.task)
                {
                    this.task = value;
                }
            }
        }
        [JsonIgnore()]
        public string DBGuidId
        {
            get
            {
                return this.dbGuidId;
            }
            set
            {
                this.dbGuidId = value;
            }
        }

        /// <summary>
        /// ParentVisit, Packages, UnitLoad and Exceptions are object links kept out of JSON, so
        /// serializing a package does not walk into its visit or related packages.
        /// </summary>
        [JsonIgnore()]
        public JsonVisit ParentVisit { get; set; }

        [JsonIgnore()]
        public List<JsonPlannedPackage> Packages
        {
            get
            {
                return this.packages;
            }
            set
            {
                if (value != this.packages)
                {
                    this.packages = value;
                }
            }
        }

        [JsonIgnore()]
        public JsonPlannedPackage UnitLoad { get; set; }

        [JsonIgnore()]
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
        /// The wire name is ident; the setter passes MaskPackageIdentity, which is bit 1, and
        /// PackageIdentitySpecified reads that same bit.
        /// </summary>
        [JsonProperty("ident")]
        public string PackageIdentity
        {
            get
            {
                return this.packageIdentity;
            }
            set
            {
                Specified.SetValue(ref this.specifiedMask, JsonPlannedPackage.MaskPackageIdentity, ref this.packageIdentity, value);
            }
        }
        public bool PackageIdentitySpecified
        {
            get
            {
                return this.specifiedMask[JsonPlannedPackage.MaskPackageIdentity];
            }
            set
            {
                Specified.SetSpecified(ref this.specifiedMask, JsonPlannedPackage.MaskPackageIdentity, ref this.packageIdentity, value);
            }
        }

        /// <summary>
        /// Nullable, so an absent or null value stays distinct from false; its flag uses bit 4.
        /// </summary>
        [JsonProperty("allAttachedPackages")]
        public bool? AllAttachedPackages
        {
            get
            {
                return allAttachedPackages;
            }
            set
            {
                Specified.SetValue(ref this.specifiedMask, JsonPlannedPackage.MaskAllAttachedPackages, ref this.allAttachedPackages, value);
            }
        }
        public bool AllAttachedPackagesSpecified
        {
            get
            {
                return this.specifiedMask[JsonPlannedPackage.MaskAllAttachedPackages];
            }
            set
            {
                Specified.SetSpecified(ref this.specifiedMask, JsonPlannedPackage.MaskAllAttachedPackages, ref this.allAttachedPackages, value);
            }
        }

        /// <summary>
        /// Same pattern, with bit 32 for cargoName.
        /// </summary>
        [JsonProperty("cargoName")]
        public string CargoName
        {
            get { return this.cargoName; }
            set { Specified.SetValue(ref this.specifiedMask, JsonPlannedPackage.MaskCargoName, ref this.cargoName, value); }
        }
        public bool CargoNameSpecified
        {
            get { return this.specifiedMask[JsonPlannedPackage.MaskCargoName]; }
            set { Specified.SetSpecified(ref this.specifiedMask, JsonPlannedPackage.MaskCargoName, ref this.cargoName, value); }
        }

        private string packageIdentity;
        private bool? allAttachedPackages;
        private string unitLoadIdent;
        private string packageTypeName;
        private string cargoName;
        /// <summary>
        /// These are local scan and routing state, changed only through their properties and never
        /// serialized.
        /// </summary>
        private bool scanned;
        private bool differentRoute;
        private bool unloadScanned;
        /// <summary>
        /// For relevant loading information.
        /// </summary>
        [JsonIgnore()]
        public int? LoadVisitId { get; set; }
        /// <summary>
        /// For relevant unloading information.
        /// </summary>
        [JsonIgnore()]
        public int? DropVisitId { get; set; }
        private List<JsonException> exceptions;
        private List<JsonPlannedPackage> packages;
        [JsonIgnore()]
        public bool DifferentRoute
        {
            get
            {
                return this.differentRoute;
            }
            set
            {
                if (value != this.differentRoute)
                {
                    this.differentRoute = value;
                }
            }
        }

        [JsonIgnore()]
        public bool Scanned
        {
            get
            {
                return this.scanned;
            }
            set
            {
                if (value != this.scanned)
                {
                    this.scanned = value;
                }
            }
        }
        [JsonIgnore()]
        public bool UnloadScanned
        {
            get
            {
                return this.unloadScanned;
            }
            set
            {
                if (value != this.unloadScanned)
                {
                    this.unloadScanned = value;
                }
            }
        }

        /// <summary>
        /// Load mode returns Scanned; every other ScanMode value returns UnloadScanned.
        /// </summary>
        public bool IsScanned(UnitsScanFragment.ScanMode mode)
        {
            switch (mode)
            {
                case UnitsScanFragment.ScanMode.Load:
                    return Scanned;
                default:
                    return UnloadScanned;
            }
        }

        private string task;
        private string dbGuidId;
        /// <summary>
        /// Backing fields handed by ref to SetSpecified for the need and delivery-changed flags.
        /// </summary>
        private int pickNeed;
        private int dropNeed;
        private bool? deliveryDataChanged;

        [JsonIgnore()]
        public bool IsVirtualPkg { get; set; }
        /// <summary>
        /// Images use the RequestModelPackageStatus.Image type and are written as images, with no
        /// Specified flag.
        /// </summary>
        [JsonProperty("images")]
        public List<RequestModelPackageStatus.Image> Images { get; set; }
    }
}
