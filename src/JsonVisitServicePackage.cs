/*
 * Models one package inside a visit for Json.NET in opt-in mode. PackageIdentity,
 * AllAttachedPackages and CargoName use the same mask pattern as JsonVisit. Their setters pass
 * specifiedMask, a bit and the field by ref to Specified.SetValue, and XxxSpecified companions
 * tell Json.NET whether to write each one. The other JSON members (task, unplanned, scanned,
 * unloadScanned, unitLoadIdent, images) have no Specified gate. ParentVisit, IsVirtualPkg,
 * DBGuidId and Exceptions carry no JsonProperty, so they stay on the object and never appear in
 * the JSON.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Collections.Specialized;
using static CalvaTo.Database;

namespace CalvaTo
{
    [JsonObject(MemberSerialization.OptIn)]
    public class JsonVisitServicePackage
    {
        /// <summary>
        /// Defaults to false, so unplanned is written as false unless a caller marks the package.
        /// </summary>
        [JsonProperty("unplanned")]
        public bool Unplanned { get; set; } = false;

        /// <summary>
        /// A reference to the owning JsonVisit, kept out of the JSON by opt-in mode.
        /// </summary>
        public JsonVisit ParentVisit { get; set; }
        public bool IsVirtualPkg { get; set; }

        /// <summary>
        /// A struct passed by ref to the Specified helpers; a fresh instance starts with all three
        /// bits clear.
        /// </summary>
        private BitVector32 specifiedMask;

        /// <summary>
        /// The chained masks give MaskPackageIdentity 1, MaskAllAttachedPackages 2 and
        /// MaskCargoName 4.
        /// </summary>
        private static readonly int MaskPackageIdentity = BitVector32.CreateMask();
        private static readonly int MaskAllAttachedPackages = BitVector32.CreateMask(MaskPackageIdentity);
        private static readonly int MaskCargoName = BitVector32.CreateMask(MaskAllAttachedPackages);

        /// <summary>
        /// The string != operator compares contents, so assigning an equal string leaves the field
        /// untouched.
        /// </summary>
        [JsonProperty("task")]
        public string Task
        {
            get
            {
                return task;
            }
            set
            {
                if (value != task)
                {
                    task = value;
                }
            }
        }

        public string DBGuidId
        { 
            get
            {
                return dbGuidId;
            }

            set
            {
                dbGuidId = value;
            }
        } 


        /// <summary>
        /// Unlike JsonVisit.Exceptions, this list has no JsonProperty, so it never appears in the
        /// package JSON.
        /// </summary>
        public List<JsonException> Exceptions
        {
            get
            {
                return exceptions;
            }
            set
            {
                if (value != exceptions)
                {
                    exceptions = value; 
                }
            }
        }

        /// <summary>
        /// Sent as ident; the setter records MaskPackageIdentity, which PackageIdentitySpecified
        /// reports back to Json.NET.
        /// </summary>
        [JsonProperty("ident")]
        public string PackageIdentity
        {
            get => packageIdentity;
            set =>
                Specified.SetValue(ref specifiedMask,
                    MaskPackageIdentity, 
                    ref packageIdentity, value);
        }

        public bool PackageIdentitySpecified
        {
            get => specifiedMask[MaskPackageIdentity];
            set => Specified.SetSpecified(ref specifiedMask, MaskPackageIdentity, ref packageIdentity, value);
        }

        [JsonProperty("allAttachedPackages")]
        public bool? AllAttachedPackages
        {
            get => allAttachedPackages;
            set => Specified.SetValue(ref specifiedMask, MaskAllAttachedPackages, ref allAttachedPackages, value);
        }

        public bool AllAttachedPackagesSpecified
        {
            get => specifiedMask[MaskAllAttachedPackages];
            set => Specified.SetSpecified(ref specifiedMask, MaskAllAttachedPackages, ref allAttachedPackages, value);
        }

        [JsonProperty("cargoName")]
        public string CargoName
        {
            get => cargoName;
            set => Specified.SetValue(ref specifiedMask, MaskCargoName, ref cargoName, value);
        }

        public bool CargoNameSpecified
        {
            get => specifiedMask[MaskCargoName];
            set => Specified.SetSpecified(ref specifiedMask, MaskCargoName, ref cargoName, value);
        }

        /// <summary>
        /// A plain bool with no mask bit, so scanned is always written, false by default;
        /// UnloadScanned below behaves the same way.
        /// </summary>
        [JsonProperty("scanned")]
        public bool Scanned
        {
            get
            {
                return scanned;
            }
            set
            {
                if (value != scanned)
                {
                    scanned = value;
                }
            }
        }


        [JsonProperty("unloadScanned")]
        public bool UnloadScanned
        {

            get
            {
                return unloadScanned;
            }
            set
            {

                if (value != unloadScanned)
                {
                    unloadScanned = value;
                }
            }
        }

        [JsonProperty("unitLoadIdent")]
        public string UnitLoadIdent
        {
            get
            {
                return unitLoadIdent;
            }
            set
            {
                if (value != unitLoadIdent)
                {
                    unitLoadIdent = value;
                }
            }
        }


        /// <summary>
        /// Holds images as a single string; its guard compares against the Images getter, which
        /// returns the same field.
        /// </summary>
        [JsonProperty("images")]
        public string Images
        {
            get
            {
                return images;
            }
            set
            {
                if (value != Images)
                {
                    images = value;
                }
            }
        }
        /// <summary>
        /// These must be fields because the Specified helpers take them by ref.
        /// </summary>
        private string packageIdentity;
        private bool? allAttachedPackages;
        private string cargoName;
        private bool scanned;
        private bool unloadScanned;
        private string unitLoadIdent;
        private string images;
        private List<JsonException> exceptions;
        private List<JsonPlannedPackage> packages;
        private string task;
        private string dbGuidId;
    }
}
