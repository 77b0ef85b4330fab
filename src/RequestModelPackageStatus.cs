/*
 * Describes a package status report for Json.NET: each package with its scan time and images, a
 * status code, the place, a scan position and customer acknowledgements with signatures. The
 * nested classes give the JSON shape of each part. Images and signatures carry a header object H
 * with the content type, plus either inline base64 data or a URI. The class is not in opt-in mode,
 * so every public property is written, and members marked NullValueHandling.Ignore are dropped
 * when null.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

using static CalvaTo.Database;

namespace CalvaTo
{
    public class RequestModelPackageStatus : JsonBase
    {
        public class JsonPackage
        {

            [JsonProperty("ident")]
            public string PackageIdentity { get; set; }
            [JsonProperty("scanDt")]
            public string DateTimeScanned { get; set; }
            [JsonProperty("images")]
            public List<Image> images { get; set; }
        }

        /// <summary>
        /// Either Base64 or ImageUri is left out of the JSON when null, so one object can send
        /// inline data or a reference to it.
        /// </summary>
        public class ImageData
        {
            [JsonProperty("h")]
            public H h { get; set; }

            [JsonProperty("base64", NullValueHandling = NullValueHandling.Ignore)]
            public string Base64 { get => base64; set => base64 = value; }
            [JsonProperty("imageUri", NullValueHandling = NullValueHandling.Ignore)]
            public string ImageUri { get; set; }

                   private string base64;
        }

        /// <summary>
        /// An image can carry its data nested in imageData or as a bare imageUri, and either is
        /// omitted when null; description has no Ignore setting.
        /// </summary>
        public class Image
        {
            [JsonProperty("description")]
            public string description { get; set; }            
            [JsonProperty("imageData", NullValueHandling = NullValueHandling.Ignore)]
            public ImageData imageData { get; set; }
            [JsonProperty("imageUri", NullValueHandling = NullValueHandling.Ignore)]
            public string ImageUri { get; set; }      
        }

        /// <summary>
        /// One acknowledgement: a time string, a signature with its own content-type header and
        /// base64 data, and the signer's name.
        /// </summary>
        public class Customeracknowledgement
        {
            [JsonProperty("dt")]
            public string dt { get; set; }
            [JsonProperty("signature")]
            public Signature signature { get; set; }
            [JsonProperty("signerName")]
            public string signerName { get; set; }
        }

        public class Signature
        {
            [JsonProperty("h")]
            public H h { get; set; }
            [JsonProperty("base64")]
            public string base64 { get; set; } //base64 encoded content
        }

        /// <summary>
        /// Content-Type is not a valid C# name, so JsonProperty maps ContentType to it.
        /// </summary>
        public class H
        {
            [JsonProperty("Content-Type")]
            public string ContentType { get; set; }


        }
        /// <summary>
        /// Packages, Status and PlaceId have no Ignore setting; the delivery, vehicle, phone and
        /// route fields below are omitted from the JSON when null.
        /// </summary>
        [JsonProperty("packages")]
        public JsonPackage[] Packages { get; set; }

        [JsonProperty("status")]
        public int? Status { get; set; }

        [JsonProperty("placeId")]
        public int? PlaceId { get; set; }

        [JsonProperty("requestSenderIsFreeScan")]
        public bool? RequestSenderIsFreeScan { get; set; }

        /// <summary>
        /// Reuses JsonWgs84, so its Specified bits still decide whether lat and lon appear inside
        /// scanWgs84.
        /// </summary>
        [JsonProperty("scanWgs84")]
        public JsonWgs84 Wgs84 { get; set; }
        [JsonProperty("customerAcknowledgements")]
        public Customeracknowledgement[] customerAcknowledgements { get; set; }
        [JsonProperty("deliveryMethodIdent", NullValueHandling = NullValueHandling.Ignore)]
        public string DeliveryMethodIdent { get; set; }
        [JsonProperty("deliveryPlacementIdent", NullValueHandling = NullValueHandling.Ignore)]
        public string DeliveryPlacementIdent { get; set; }
        [JsonProperty("deliveryDescription", NullValueHandling = NullValueHandling.Ignore)]
        public string DeliveryDescription { get; set; }
        [JsonProperty("vehicleRegistrationNumber", NullValueHandling = NullValueHandling.Ignore)]
        public string VehicleRegistrationNumber { get; set; }
        [JsonProperty("phoneNumber", NullValueHandling = NullValueHandling.Ignore)]
        public string PhoneNumber { get; set; }
        [JsonProperty("routeIdent", NullValueHandling = NullValueHandling.Ignore)]
        public string RouteIdent { get; set; }
    }

}
