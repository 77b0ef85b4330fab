/*
 * Builds and posts an exception report. The constructors copy the given lists into read-only
 * properties, Body turns them into the JSON shape the exceptions endpoint takes, and SendException
 * posts it through ResultParser so the caller gets a result dictionary. The second constructor
 * spreads one signer's signature over every barcode and marks the report as on route. The reply is
 * parsed as ExceptionResponse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CalvaTo.BackendConnection.Parser;
using Newtonsoft.Json;

namespace CalvaTo
{
    /// <summary>
    /// A free exception: the codes it is for, its type, text, photos, terminal, signatures and, on
    /// a route, the delivery. SendException posts it; "success" holds the ExceptionResponse.
    /// </summary>
    public class ExceptionRequest
    {
        private static readonly string exceptionAddr = BackendManager.siteLinkForProd + "exceptions";

        public List<string> Barcodes { get; }
        public SubException SubException { get; }
        public string AdditionalInfo { get; }
        public List<Java.IO.File> CapturedImages { get; }
        public JsonPlace Terminal { get; }
        /// <summary>
        /// Each entry is one barcode with its signer, the image content type and the signature data
        /// as base64.
        /// </summary>
        public List<(string Barcode, string SignerName, string ContentType, string Base64)> Signatures { get; }
        public string RouteIdent { get; }
        /// <summary>
        /// This value is sent as given; the wizard constructor always sets it to true.
        /// </summary>
        public bool OnRoute { get; }
        public string DeliveryMethodIdent { get; }
        public string DeliveryPlacementIdent { get; }
        public string DeliveryDescription { get; }

        public ExceptionRequest(List<string> barcodes, SubException subException, string additionalInfo, List<Java.IO.File> capturedImages,
            JsonPlace terminal, List<(string, string, string, string)> signList, string routeIdent, bool onRoute,
            string deliveryMethodIdent, string deliveryPlacementIdent, string deliveryDescription)
        {
            // The lists are copied, so later changes to the caller's lists do not alter the
            // request. Null lists become empty, so Body never meets a null list.
            Barcodes = barcodes?.ToList() ?? new List<string>();
            SubException = subException;
            AdditionalInfo = additionalInfo;
            CapturedImages = capturedImages?.ToList() ?? new List<Java.IO.File>();
            Terminal = terminal;
            Signatures = signList?.ToList() ?? new List<(string, string, string, string)>();
            RouteIdent = routeIdent;
            OnRoute = onRoute;
            DeliveryMethodIdent = deliveryMethodIdent;
            DeliveryPlacementIdent = deliveryPlacementIdent;
            DeliveryDescription = deliveryDescription;
        }

        /// <summary>
        /// An exception of the free scanning wizard, sent later with its summary; the signer gives
        /// the signature for every code.
        /// </summary>
        public ExceptionRequest(List<string> barcodes, SubException subException, string additionalInfo, List<Java.IO.File> capturedImages,
            JsonPlace terminal, string nameClarification, string contentType, string autographDataAsBase64String)
            : this(barcodes, subException, additionalInfo, capturedImages, terminal,
                  autographDataAsBase64String == null ? null : barcodes?.Select(b => (b, nameClarification, contentType, autographDataAsBase64String)).ToList(),
                  null, true, null, null, null)
        {
        }

        /// <summary>
        /// Barcodes are cleaned: blank entries are dropped and the rest are trimmed and made
        /// distinct, so [" A1 ", "A1", ""] becomes ["A1"]. A terminal with id 0 is sent as null.
        /// Signatures without base64 data are left out.
        /// </summary>
        private object Body()
        {
            // Photo files are read when Body runs, that is, at send time. Only files that still
            // exist are read, so a photo deleted before sending is skipped instead of failing;
            // each one read is base64-encoded as JPEG.
            return new
            {
                barcodes = Barcodes.Where(b => !string.IsNullOrWhiteSpace(b)).Select(b => b.Trim()).Distinct().ToList(),
                code = SubException?.Code,
                info = AdditionalInfo,
                terminalPlaceId = Terminal == null || Terminal.Id == 0 ? (int?)null : Terminal.Id,
                images = CapturedImages.Where(f => f.Exists()).Select(f => new RequestModelPackageStatus.Image
                {
                    imageData = new RequestModelPackageStatus.ImageData
                    {
                        h = new RequestModelPackageStatus.H { ContentType = "image/jpeg" },
                        Base64 = Convert.ToBase64String(File.ReadAllBytes(f.AbsolutePath))
                    }
                }).ToList(),
                signatures = Signatures.Where(s => s.Base64 != null).Select(s => new
                {
                    packageIdent = s.Barcode,
                    signerName = s.SignerName,
                    signature = new JsonSignature { ContentType = new JsonContentType { ContentType = s.ContentType }, Base64 = s.Base64 }
                }).ToList(),
                routeIdent = RouteIdent,
                onRoute = OnRoute,
                deliveryMethodIdent = DeliveryMethodIdent,
                deliveryPlacementIdent = DeliveryPlacementIdent,
                deliveryDescription = DeliveryDescription
            };
        }

        /// <summary>
        /// Body is called inside the lambda given to Parse, so a failure while reading a photo
        /// becomes an exception entry in the result instead of being thrown.
        /// </summary>
        public Task<Dictionary<string, object>> SendException()
        {
            return ResultParser.Parse(async () =>
            {
                var (code, response) = await GenericJsonRequest<ExceptionResponse>.GetUnWrappedRequest().MakeJsonPostRequest(exceptionAddr, Body());
                return response;
            });
        }
    }

    /// <summary>
    /// The backend's answer to an exception: what to do when the place or parcel has had enough
    /// of them.
    /// </summary>
    public class ExceptionResponse : JsonBase
    {
        /// <summary>
        /// Enough stays null when the reply has no such field.
        /// </summary>
        [JsonProperty("enough")]
        public EnoughType Enough { get; set; }
    }

    public class EnoughType
    {
        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("instruction")]
        public string Instruction { get; set; }
    }
}
