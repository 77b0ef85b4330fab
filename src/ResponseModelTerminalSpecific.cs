/*
 * Defines the JSON response models that Newtonsoft.Json fills from server replies: package types,
 * places, and per-package status. The two list responses and the status response inherit JsonBase.
 * JsonPackageType can be turned into the data-model PackageType. Nullable members stay null when
 * their key is missing from the JSON, while non-nullable members keep their defaults.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

using CalvaTo.DataModels.TerminalSpecific;

namespace CalvaTo
{
    /// <summary>
    /// Holds a package type as received, before it is converted to the data-model type.
    /// </summary>
    public class JsonPackageType
    {
        public string TypeCode { get; set; }
        public string Name { get; set; }

        /// <summary>
        /// Returns Name, so the type prints as its name wherever it is used as a string, and prints
        /// as null when no name was sent.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Copies both fields into a new data-model PackageType without checking them, so null
        /// values are carried over unchanged; being internal, only this assembly can call it.
        /// </summary>
        internal DataModels.TerminalSpecific.PackageType ToDataPackageType()
        {
            return new DataModels.TerminalSpecific.PackageType { Name = Name, TypeCode = TypeCode };
        }
    }


    public class ResponseModelGetPackageTypes : JsonBase
    {
        public List<JsonPackageType> PackageTypes { get; set; }
    }




    /// <summary>
    /// Properties without a JsonProperty attribute, such as Id or PostCode, rely on Newtonsoft's
    /// default matching, which falls back to a case-insensitive name match.
    /// </summary>
    public class JsonPlace
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string StreetAddress { get; set; }
        public string PostCode { get; set; }
        public string Branch { get; set; }
        /// <summary>
        /// The bool? flags stay null when the reply omits them, so callers must tell a missing flag
        /// apart from false.
        /// </summary>
        public bool? IsTerminal { get; set; }
        public bool? SuggestNewUnitLoad { get; set; }
        [JsonProperty("routeSpecificUnitLoad")]
        public bool? RouteSpecificUnitLoad { get; set; }

        [JsonProperty("terminalSpecificUnitLoad")]
        public bool? TerminalSpecificUnitLoad { get; set; }

        [JsonProperty("addressSpecification")]
        public string AddressSpecification { get; set; }

        [JsonProperty("driveInstructions")]
        public string DriveInstructions { get; set; }

        [JsonProperty("telephone")]
        public string Telephone{ get; set; }

        /// <summary>
        /// Returns Name, so a place prints as its name, and prints as null when no name was sent.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }


    public class ResponseModelGetPlaces : JsonBase
    {
        public List<JsonPlace> Places { get; set; }
    }


    public class ResponseModelPackageStatus : JsonBase
    {
        [JsonProperty("packages")]
        public JsonPackagePlanOrderInfo[] Packages { get; set; }


        public class JsonPackagePlanOrderInfo
        {
            [JsonProperty("ident")]
            public string PackageIdentity { get; set; }


            [JsonProperty("orderExists")]
            public bool? OrderExists { get; set; }

            /// <summary>
            /// Turns a missing or null orderExists into false, so callers get a plain bool;
            /// JsonIgnore keeps this computed value out of serialized JSON.
            /// </summary>
            [JsonIgnore]
            public bool OrderDoesExist => OrderExists.HasValue ? OrderExists.Value : false;


            [JsonProperty("deliveryPlaceName")]
            public string DeliveryPlaceName { get; set; }

            [JsonProperty("deliveryAddress")]
            public string DeliveryAddress { get; set; }

            [JsonProperty("deliveryPostCode")]
            public string DeliveryPostCode { get; set; }

            [JsonProperty("deliveryBranch")]
            public string DeliveryBranch { get; set; }


            [JsonProperty("diversionPlaceName")]
            public string DiversionPlaceName { get; set; }
            [JsonProperty("diversionAddress")]
            public string DiversionAddress { get; set; }
            [JsonProperty("diversionPostCode")]
            public string DiversionPostCode { get; set; }
            [JsonProperty("diversionBranch")]
            public string DiversionBranch { get; set; }

            [JsonProperty("cargoName")]
            public string CargoName { get; set; }

            /// <summary>
            /// Reads the key "orderExist", which is separate from "orderExists" above, as a string;
            /// the two are filled independently.
            /// </summary>
            [JsonProperty("orderExist")]
            public string orderExist { get; set; }

            /// <summary>
            /// Non-nullable, so a missing key leaves it false rather than null.
            /// </summary>
            [JsonProperty("requiresSignature")]
            public bool RequiresSignature { get; set; }

            [JsonProperty("unitLoadIdent")]
            public string UnitLoadIdent { get; set; }


            /// <summary>
            /// Count of parcels in own package
            /// </summary>
            [JsonProperty("attachedParcelCount")]
            public int AttachedParcelCount { get; set; }


            [JsonProperty("trackingNumber")]
            public string TrackingNumber{ get; set; }

            [JsonProperty("unitLoadPurpose")]
            public string UnitLoadPurpose { get; set; }

            [JsonProperty("customerName")]
            public string CustomerName { get; set; }

            [JsonProperty("plannedDeliveryRoute")]
            public string PlannedDeliveryRoute { get; set; }

            [JsonProperty("destinationTerminal")]
            public string DestinationTerminal { get; set; }
            
            [JsonProperty("unitLoadPlace")]
            public string UnitLoadPlace { get; set; }

            /// <summary>
            /// Weight and the three dimensions are nullable, so each one stays null when the reply
            /// omits it rather than becoming zero.
            /// </summary>
            [JsonProperty("kg")]
            public float? Kg { get; set; }

            [JsonProperty("length")]
            public float? Length { get; set; }

            [JsonProperty("width")]
            public float? Width { get; set; }

            [JsonProperty("height")]
            public float? Height { get; set; }


            [JsonProperty("packageType")]
            public PackageType PackageType { get; set; }


            /// <summary>
            /// Stays null, not an empty array, when the reply has no additionalServices key.
            /// </summary>
            [JsonProperty("additionalServices")]
            public JsonModels.AdditionalService[] AdditionalServices { get; set; }


            /// <summary>
            /// When this package was created in this device.
            /// </summary>
            [JsonIgnore]
            public string DateTimeScanned { get; internal set; }
        }
    }
}
