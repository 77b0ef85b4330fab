/*
 * Acts as the static gateway between the mobile app and the backend HTTP API. Methods build
 * request models from app state (scanned packages, barcode info, the working terminal, stored
 * preferences), send them through GenericJsonRequest, and return status codes, response messages
 * or deserialized JsonBase-derived bodies. Addresses are made by prefixing siteLinkForProd to path
 * constants from Constants. The private GetJsonPostResp and GetJsonGetResp helpers copy the HTTP
 * status into the body's HttpError, so callers inspect one object. Several calls check a static
 * stub flag first and, when it is set, return canned data from TerminalManagerStub instead of
 * making a request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Java.Lang;
using CalvaTo.JsonModels;
using CalvaTo.DataModels;
using CalvaTo.Fragments;
using CalvaTo.Managers;
using CalvaTo.utils;
using Android.Graphics;
using Newtonsoft.Json;

namespace CalvaTo
{
    /// <summary>
    /// Holds no instance state: the only shared state is the base address, the stub switches and
    /// UseFakeImg, all static.
    /// </summary>
    public static class BackendManager
    {
        /// <summary>
        /// Base address for every request built here, taken from the CALVATO_BACKEND environment
        /// variable when it is set and otherwise from the built-in default; being static readonly
        /// it is read once at type initialization, so changing the variable later has no effect.
        /// </summary>
        internal static readonly string siteLinkForProd = Environment.GetEnvironmentVariable("CALVATO_BACKEND") ?? "https://parcels.example:15214/mob/";

        /// <summary>
        /// When true, SendParcelProperties returns Accepted with an empty response message and
        /// sends nothing.
        /// </summary>
        private static bool parcelPropertiesStubDataOn = false;
        /// <summary>
        /// When true, RemoveUnitLoad returns OK with a null response message and sends nothing.
        /// </summary>
        private static bool removeUnitStubDataOn = false;
        /// <summary>
        /// Shared by NewUnitLoad and GetConstantRoutesAsync: when true, both return canned stub
        /// data instead of calling the backend.
        /// </summary>
        private static bool newUnitStubDataOn = false;
        /// <summary>
        /// When true, GetSittingsAsync returns the stub sittings list without a request.
        /// </summary>
        private static bool sittingsStubDataOn = false;

        #region private
        /// <summary>
        /// Parameter path is here without the site address
        /// </summary>
        /// <typeparam name="T">Should be JsonBase derived class</typeparam>
        /// <returns>Will deserialize T object from JSON response</returns>
        public static async Task<T> GetJsonPostRespWithPath<T, I>(string addrPath, I inputJsonModel, Newtonsoft.Json.JsonSerializerSettings jsonSerializerSettings = null)
            where T : JsonBase
            where I : JsonBase
        {
            // The path is appended by plain string concatenation, so it must fit directly after
            // the base address.
            return await GetJsonPostResp<T, I>(siteLinkForProd + addrPath, inputJsonModel, jsonSerializerSettings);
        }


        private static async Task<T> GetJsonPostResp<T, I>(string addr, I inputJsonModel, Newtonsoft.Json.JsonSerializerSettings jsonSerializerSettings = null)
            where T : JsonBase
            where I : JsonBase
        {
            // Only the status and the deserialized body are taken from the request layer's result.
            var (resultMess, resp) = await GenericJsonRequest<T>
                .GetUnWrappedRequest().MakeJsonPostRequest<I>(addr, inputJsonModel, jsonSerializerSettings);
            // A null body gives a null result and the status is dropped, so callers cannot tell a
            // failed request from an empty or undeserializable reply.
            if (resp != null)
            {
                resp.HttpError = resultMess;
                return resp;
            }
            return null;
        }

        /// <summary>
        /// The request layer returns a (status, body, message) triple; only the status and body are
        /// used here. A null body gives a null result.
        /// </summary>
        private static async Task<T> GetJsonGetResp<T>(string addr)
            where T : JsonBase
        {
            // The value tuple is turned into a reference Tuple before the null check; the check
            // that decides the result is on Item2, the body.
            var jsonResp = (await GenericJsonRequest<T>
                .GetUnWrappedRequest().MakeGetRequest(addr))
                .ToTuple();
            if (jsonResp != null && jsonResp.Item2 != null)
            {
                var (t1, t2, t3) = jsonResp;
                var t = t2;
                // Copies the HTTP status onto the body so callers get status and data together.
                t.HttpError = t1;
                return t;
            }
            return null;
        }

        /// <summary>
        /// Parameter path is here without the site address
        /// </summary>
        public static async Task<T> GetJsonRespWithPath<T>(string addrPath)
            where T : JsonBase
        {
            // Same concatenation rule as the POST variant: addrPath goes straight after the base
            // address.
            return await GetJsonGetResp<T>(siteLinkForProd + addrPath);
        }

        #endregion
        #region mobile - new exchange API


        // For debugging camera scan.
        private static bool UseFakeImg { get; set; } = false;
        /// <summary>
        /// Turns app packages into the wire model, optionally adds a customer acknowledgement,
        /// route identity and coordinates, then posts with null properties omitted. Returns null
        /// when no body comes back; otherwise HttpError holds the status.
        /// </summary>
        public static async Task<ResponseModelPackageStatus> PostParcelStatusForDriverAsync(
            IDictionary<string, Package> packages /* Note that these Packages differ from RequestModelPackageStatus.JsonPackage */,
            int? status,
            string nameClarification,
            string contentType,
            string autographDataAsBase64String,
            bool requestSenderIsFreeScan = true,
            bool setCoords = false,
            string deliveryMethodIdent = null,
            string deliveryPlacementIdent = null,
            string deliveryDescription = null,
            bool? onRoute = null,
            JsonWgs84 wgs84 = null,
            int? placeId = null)
        {

            // The dictionary key becomes PackageIdentity, not any identity stored inside the
            // Package value.
            List<RequestModelPackageStatus.JsonPackage> jsonPackages = packages.Select(kvp =>
            {
                List<RequestModelPackageStatus.Image> images = null;
                // Only the first image of a package is sent; a null or empty image list leaves
                // images null, which the serializer settings below drop from the JSON.
                if (kvp.Value.images != null && kvp.Value.images.Count != 0)
                {
                    var firstImage = kvp.Value.images.First();
                    images = new List<RequestModelPackageStatus.Image>
                    {
                        new RequestModelPackageStatus.Image()
                        {
                            // An image with no imageData is sent without data; otherwise its
                            // base64 is copied, or the fixed sample string is used when UseFakeImg
                            // is set. imageData.h must be non-null whenever imageData is present,
                            // since its ContentType is read unconditionally.
                            description = firstImage.description,
                            imageData = firstImage.imageData == null ? null : new RequestModelPackageStatus.ImageData
                            {
                                Base64 = UseFakeImg ? "iVBORw0KGgoAAAANSUhEUgAAAAUAAAAFCAYAAACNbyblAAAAHElEQVQI12P4//8/w38GIAXDIBKE0DHxgljNBAAO9TXL0Y4OHwAAAABJRU5ErkJggg==" : firstImage.imageData.Base64,
                                h = new RequestModelPackageStatus.H
                                {
                                    ContentType = firstImage.imageData.h.ContentType
                                }
                            },
                            ImageUri = firstImage.ImageUri
                        }
                    };
                }
                return new RequestModelPackageStatus.JsonPackage
                {
                    PackageIdentity = kvp.Key,
                    DateTimeScanned = kvp.Value.DateTimeScanned,
                    images = images
                };
            }).ToList();

            // Three outcomes: name and autograph both given gives a signed acknowledgement using
            // contentType; name only gives a signer name with no signature; no name gives null, so
            // an autograph without a name is not sent.
            RequestModelPackageStatus.Customeracknowledgement[] customeracknowledgements = null;
            if (nameClarification != null && autographDataAsBase64String != null)
            {
                customeracknowledgements = new[]{new RequestModelPackageStatus.Customeracknowledgement()
                    {
                        dt = Utils.GetDateNow(),
                        signature = new RequestModelPackageStatus.Signature
                        {
                            base64 = autographDataAsBase64String,
                            h = new RequestModelPackageStatus.H
                            {
                                ContentType = contentType
                            }
                        },
                        signerName = nameClarification,
                    }
                };
            }
            else if (nameClarification != null)
            {
                customeracknowledgements = new[]{new RequestModelPackageStatus.Customeracknowledgement()
                    {
                        dt = Utils.GetDateNow(),
                        signerName = nameClarification,
                    }
                };
            }
            // Phone number and vehicle registration are read from stored preferences on every
            // call.
            var parcelStatusForDriver = new RequestModelPackageStatus
            {
                Packages = jsonPackages.ToArray(),
                customerAcknowledgements = customeracknowledgements,
                Status = status,
                RequestSenderIsFreeScan = requestSenderIsFreeScan,
                DeliveryMethodIdent = deliveryMethodIdent,
                DeliveryPlacementIdent = deliveryPlacementIdent,
                DeliveryDescription = deliveryDescription,
                PhoneNumber = Utils.GetFromPrefs("driverPhoneNumber"),
                VehicleRegistrationNumber = Utils.GetFromPrefs("vehicleRegistrationNumber"),
                PlaceId = placeId,
            };
            // Only an explicit true adds RouteIdent; null and false both leave it unset.
            // SelectedRouteFragment.Current and its SelectedRoute must be non-null on this path.
            if (onRoute == true)
            {
                parcelStatusForDriver.RouteIdent = SelectedRouteFragment.Current.SelectedRoute.RouteIdentity;
            }
            if (setCoords)
            {
                // Explicit wgs84 is used as given; a null wgs84 defers to Utils.HandleLocation.
                SetLocation(parcelStatusForDriver, wgs84);
            }
            // Ignoring nulls keeps every unset optional field out of the request body instead of
            // sending it as null.
            var jsonSerializerSettings = new Newtonsoft.Json.JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore
            };
            return await GetJsonPostRespWithPath<ResponseModelPackageStatus, RequestModelPackageStatus>(Constants.actionParcelStatusForDriver, parcelStatusForDriver, jsonSerializerSettings);

        }

        /// <summary>
        /// Explicit coordinates win; otherwise Utils.HandleLocation receives the request and the
        /// property name "Wgs84".
        /// </summary>
        private static void SetLocation(RequestModelPackageStatus parcelStatusForDriver, JsonWgs84 wgs84 = null)
        {
            if (wgs84 == null)
            {
                Utils.HandleLocation(parcelStatusForDriver, "Wgs84");
                return;
            }
            parcelStatusForDriver.Wgs84 = wgs84;
        }

        internal static async Task<DriverBackendResult> DriverPostParcelStatusAsync(
            Package[] packages,
            int? status = null,
            string nameClarification = null,
            string contentType = null,
            string autographDataAsBase64String = null,
            bool requestSenderIsFreeScan = true,
            bool setCoords = false,
            string deliveryMethodIdent = null,
            string deliveryPlacementIdent = null,
            string deliveryDescription = null,
            bool? onRoute = null,
            int? placeId = null)
        {
            // ToDictionary keys by PackageIdentity, so two packages with the same identity or a
            // null identity throw before anything is sent.
            return await DriverPostParcelStatusAsync(packages.ToDictionary(p => p.PackageIdentity, p => p), status, nameClarification, contentType, autographDataAsBase64String, requestSenderIsFreeScan, setCoords, deliveryMethodIdent, deliveryPlacementIdent, deliveryDescription, onRoute, placeId);
        }

        internal static async Task<DriverBackendResult> DriverPostParcelStatusAsync(
                IDictionary<string, Package> packages,
                int? status = null,
                string nameClarification = null,
                string contentType = null,
                string autographDataAsBase64String = null,
                bool requestSenderIsFreeScan = true,
                bool setCoords = false,
                string deliveryMethodIdent = null,
                string deliveryPlacementIdent = null,
                string deliveryDescription = null,
                bool? onRoute = null,
                int? placeId = null)
        {
            Utils.Log(NLog.Level.INFO, "BackendManager - DriverPostParcelStatusAsync()");
            // wgs84 is passed as null, so when setCoords is true coordinates always come through
            // Utils.HandleLocation.
            var resp = await PostParcelStatusForDriverAsync(packages, status, nameClarification, contentType, autographDataAsBase64String, requestSenderIsFreeScan, setCoords, deliveryMethodIdent, deliveryPlacementIdent, deliveryDescription, onRoute, null, placeId);
            // PostParcelStatusForDriverAsync returns null when no body is deserialized; that is
            // reported as an error.
            if (resp == null)
            {
                Utils.Log(NLog.Level.INFO, "BackendManager - DriverPostParcelStatusAsync - no response body");
                // BackendResponseDataModel is null here, so consumers of an Error result must
                // handle a missing response model.
                return new DriverBackendResult
                {
                    ResultType = DriverBackendResult.ResultTypeEnum.Error,
                    BackendResponseDataModel = resp
                };
            }
            // The cast logs the numeric status code, e.g. 404 rather than NotFound.
            var logStr = $"BackendManager - DriverPostParcelStatusAsync - return code {(int)resp.HttpError}";
            Utils.Log(NLog.Level.INFO, logStr);
            // Only an exact 200 counts as Success; a 201 or 204 with a body still yields Error.
            return new DriverBackendResult
            {
                ResultType = resp.HttpError == System.Net.HttpStatusCode.OK ? DriverBackendResult.ResultTypeEnum.Success : DriverBackendResult.ResultTypeEnum.Error,
                BackendResponseDataModel = resp
            };
        }
        public static async Task<ResponseModelAttachUnitLoadToRouteChain> AttachNewUnitLoadToRouteChainAsync(string pCookie, string pPackageType)
        {
            // Request body linking a route chain, identified by its cookie, to a new unit load of
            // the given package type.
            RequestModelAttachUnitLoadToRouteChain message = new RequestModelAttachUnitLoadToRouteChain()
            {
                RouteChainCookie = pCookie,
                PackageType = pPackageType
            };
            return await GetJsonPostRespWithPath<ResponseModelAttachUnitLoadToRouteChain, RequestModelAttachUnitLoadToRouteChain>(Constants.actionAttachNewUnitLoadToRouteChain, message);
        }

        /// <summary>
        /// Attaches package to specific unit load.
        /// </summary>
        public static async Task<HttpStatusCode> AttachParcelAsync(string parcelBarCode, string unitLoadBarCode)
        {
            // terminalWorkPlaceId is null when no working terminal is selected.
            var reqAttachParcel = new RequestModelAttachParcel()
            {
                unitLoadIdent = unitLoadBarCode,
                parcelIdent = parcelBarCode,
                terminalWorkPlaceId = PlacesMngr.Instance.WorkingTerminal?.Id
            };
            // Only the HTTP status reaches the caller; any response body is not returned.
            return await GenericJsonRequest<JsonBase>.GetUnWrappedRequest()
                    .MakeStatusPostRequest(siteLinkForProd + Constants.actionAttachParcel, reqAttachParcel);
        }

        /// <summary>
        /// Deattaches package from unit load
        /// </summary>
        public static async Task<ResponseModelDetachParcel> DetachParcelAsync(string parcelBarCode)
        {
            // Uses the working terminal id the same way as attaching: null when none is selected.
            var req = new RequestModelDetachParcel()
            {
                parcelIdent = parcelBarCode,
                terminalWorkPlaceId = PlacesMngr.Instance.WorkingTerminal?.Id
            };

            return await GetJsonPostRespWithPath<ResponseModelDetachParcel, RequestModelDetachParcel>(Constants.actionDetachParcel, req);
        }

        /// <summary>
        /// Posting driver pakcage status
        /// </summary>
        /// <param name="packages"></param>
        /// <param name="status"></param>
        public static async Task<HttpStatusCode> PostParcelStatusAsync(Package[] packages, int status, int placeId)
        {
            // Each package contributes only identity and scan time; no images, acknowledgements,
            // route or coordinates are sent by this variant.
            var jsonPackages = new RequestModelPackageStatus.JsonPackage[packages.Length];
            int i = 0;
            foreach (var p in packages)
            {
                jsonPackages[i] = new RequestModelPackageStatus.JsonPackage
                {
                    PackageIdentity = p.PackageIdentity,
                    DateTimeScanned = p.DateTimeScanned
                };
                i++;
            }
            var statusToSend = new RequestModelPackageStatus
            {
                Packages = jsonPackages,
                Status = status,
                PlaceId = placeId
            };
            return await GenericJsonRequest<JsonBase>.GetUnWrappedRequest()
                    .MakeStatusPostRequest(siteLinkForProd + Constants.actionParcelStatus, statusToSend);
        }


        /// <summary>
        /// Fetches Package info
        /// </summary>
        /// <param name="barCode"></param>
        /// <param name="terminalId"> Pass null for the plain parcel lookup </param>
        public static async Task<(HttpStatusCode, ResponseModelGetParcel, HttpResponseMessage)> GetParcel(string barCode, int? terminalId = null)
        {
            // Without terminalId the plain lookup path is used; with one, the status-read path
            // takes the barcode and the terminal id as its two format arguments.
            var req = GenericJsonRequest<ResponseModelGetParcel>.GetUnWrappedRequest();
            string addr;
            if (!terminalId.HasValue)
            {
                addr = siteLinkForProd + string.Format(Constants.actionGetParcel, barCode);
            }
            else
            {
                addr = siteLinkForProd + string.Format(Constants.actionGetParcel4StatusRead, barCode, terminalId);
            }
            // The request layer's status, body and response message are returned unchanged.
            var (resultMess, resp, resp2)
                = await req.MakeGetRequest(addr);
            return (resultMess, resp, resp2);
        }


        /// <summary>
        /// One unit load entry in the new-unit-load response; property names as written are the
        /// JSON keys when serialized.
        /// </summary>
        public class JsonUnitload
        {
            #region prop

            /// <summary>
            /// Unitload barcode
            /// </summary>
            public string unitLoadIdent { get; set; }

            /// <summary>
            /// Unitload package type
            /// </summary>
            public string packageType { get; set; }

            /// <summary>
            /// place id
            /// </summary>
            public int? deliveryPlaceId { get; set; }

            /// <summary>
            /// place id
            /// </summary>
            public int? terminalPlaceId { get; set; }

            /// <summary>
            /// data
            /// </summary>
            public int? constantRouteId { get; set; }

            public string deliveryRouteTerminalName { get; set; }

            public long? deliveryRouteTerminalId { get; set; }
            #endregion
        }

        /// <summary>
        /// Body returned by the new-unit-load call; NewUnitLoad hands its two lists to the caller
        /// separately.
        /// </summary>
        public class ResponseModelNewUnitLoad : JsonBase
        {
            #region prop


            public List<JsonUnitload> unitLoads { get; set; }

            public List<JsonPlace> places { get; set; }
            #endregion
        }
        /// <summary>
        /// Request body for ActivateUnitLoad.
        /// </summary>
        public class JsonActivateUnitload
        {
            #region prop

            /// <summary>
            /// Unitload barcode
            /// </summary>
            public string unitLoadIdent { get; set; }

            /// <summary>
            /// Unitload package type
            /// </summary>
            public string packageType { get; set; }

            /// <summary>
            /// place id
            /// </summary>
            public int? terminalWorkPlaceId { get; set; }
            #endregion
        }

        /// <summary>
        /// Request body for RemoveUnitLoad.
        /// </summary>
        public class RequestModelRemoveUnitLoad : JsonBase
        {
            #region prop


            /// <example>UNIT74138</example>
            public string unitLoadIdent { get; set; }

            /// <example>1</example>
            public int? terminalWorkPlaceId { get; set; }
            #endregion
        }

        /// <summary>
        /// Builds the request from the scanned barcode info and working terminal, then either uses
        /// the stub response or posts it; returns status, unit loads, places and the response
        /// message, with both lists null when no body was parsed.
        /// </summary>
        public static async Task<(HttpStatusCode, List<JsonUnitload>, List<JsonPlace>, HttpResponseMessage)> NewUnitLoad(BarCodeInfo barCodeInfo)
        {
            var req = GenericJsonRequest<RequestNewUnitLoad>.GetUnWrappedRequest();
            var addr = siteLinkForProd + Constants.actionNewUnitLoad;
            RequestNewUnitLoad rnu = new RequestNewUnitLoad()
            {
                parcelIdent = barCodeInfo?.Barcode,
                packageType = barCodeInfo?.PackageType?.TypeCode,
                deliveryPlaceId = barCodeInfo?.Id,
                terminalPlaceId = barCodeInfo.SelectedTerminal?.Id,
                constantRouteId = barCodeInfo.SelectedConstantRoute?.id,
                sittingId = barCodeInfo.SelectedSitting?.Id,
                terminalWorkPlaceId = PlacesMngr.Instance.WorkingTerminal?.Id
            };
            (HttpStatusCode, HttpResponseMessage, string, ResponseModelNewUnitLoad) resp;

            // With the stub switch on, the request model still decides which canned response is
            // returned, see GetStubResp.
            if (newUnitStubDataOn)
            {
                var stubResp = GetStubResp(rnu);
                return (stubResp.Item1, stubResp.Item4?.unitLoads, stubResp.Item4?.places, stubResp.Item2);
            }
            else
                resp = await req.MakePostRequest<ResponseModelNewUnitLoad>(addr, rnu);
            // Item3, the third element of the result, is not passed on.
            return (resp.Item1, resp.Item4?.unitLoads, resp.Item4?.places, resp.Item2);
        }

        /// <summary>
        /// Sends the unit load code, package type and working terminal; any parsed body is ignored
        /// and only status and message are returned.
        /// </summary>
        public static async Task<(HttpStatusCode, HttpResponseMessage)> ActivateUnitLoad(string unitLoadCode, string packageType)
        {
            var req = GenericJsonRequest<JsonBase>.GetUnWrappedRequest();
            var addr = siteLinkForProd + Constants.activateUnitLoad;
            var r = new JsonActivateUnitload
            {
                unitLoadIdent = unitLoadCode,
                packageType = packageType,
                terminalWorkPlaceId = PlacesMngr.Instance.WorkingTerminal?.Id
            };
            var resp = await req.MakePostRequest<JsonBase>(addr, r);
            return (resp.Item1, resp.Item2);
        }
        /// <summary>
        /// The status is nullable so the stub and real paths share a return type; the reply is
        /// parsed as ResponseModelNewUnitLoad but only status and message are returned.
        /// </summary>
        public static async Task<(HttpStatusCode?, HttpResponseMessage)> RemoveUnitLoad(string code)
        {
            var req = GenericJsonRequest<RequestModelRemoveUnitLoad>.GetUnWrappedRequest();
            var addr = siteLinkForProd + Constants.actionRemoveUnitLoad;
            var r = new RequestModelRemoveUnitLoad
            {
                unitLoadIdent = code,
                terminalWorkPlaceId = PlacesMngr.Instance.WorkingTerminal?.Id
            };
            (HttpStatusCode, HttpResponseMessage, string, ResponseModelNewUnitLoad) resp;
            if (removeUnitStubDataOn)
            {
                var stubResp = GetStubRemoveResp(r);
                return (stubResp.Item1, stubResp.Item2);
            }
            else
                resp = await req.MakePostRequest<ResponseModelNewUnitLoad>(addr, r);

            return (resp.Item1, resp.Item2);
        }

        /// <summary>
        /// Fetches Information about specific unit load.
        /// </summary>
        /// <param name="unitLoadBarCode"></param>
        public static async Task<(HttpStatusCode, ResponseModelGetUnitLoad, HttpResponseMessage)> GetUnitLoad(string unitLoadBarCode)
        {

            // Delegates to UnitLoadUtils and repacks its first three results.
            var r = await UnitLoadUtils.GetUnitLoad(unitLoadBarCode);
            return (r.Item1, r.Item2, r.Item3);
        }
        /// <summary>
        /// Unit load details from the backend; GetUnitLoadType derives the load's kind from these
        /// fields or from fetched barcode info.
        /// </summary>
        public class ResponseModelGetUnitLoad : JsonBase
        {
            #region prop

            public bool foundUnitLoad { get; set; }

            public Deliveryplace deliveryPlace { get; set; }

            [JsonProperty("expectedParcels")]
            public List<ULExpectedparcel> expectedParcels { get; set; }

            public int attachedParcelCount { get; set; }

            public DeliveryTerminal deliveryTerminal { get; set; }

            public ConstantRoute constantRoute { get; set; }

            public bool isActive { get; set; }

            public bool isMagazine { get; set; }

            public PackageType packageType { get; set; }

            public enum UnitLoadType
            {
                Branch,
                Terminal,
                Route,
                Undefined
            }

            /// <summary>
            /// Exact, case-sensitive match on server purpose strings: "CONSTANT_ROUTE" maps to
            /// Route, while "constant_route", null or any unknown value maps to Undefined.
            /// </summary>
            public UnitLoadType ConvertPurpose(string purpose)
            {
                switch (purpose)
                {
                    case "DELIVERY_PLACE":
                        return UnitLoadType.Branch;
                    case "DELIVERY_TERMINAL":
                        return UnitLoadType.Terminal;
                    case "CONSTANT_ROUTE":
                        return UnitLoadType.Route;
                    default:
                        return UnitLoadType.Undefined;
                }
            }
            /// <summary>
            /// Gets UnitLoadType(Branch, Terminal or Route) by examining the fetched unit load info
            /// </summary>
            public async Task<UnitLoadType> GetUnitLoadType(string unitLoadCode = null)
            {

                // When a code is given, fetched barcode info takes precedence: if every package
                // has the same purpose and it converts to a known type, that type wins. For
                // example, purposes CONSTANT_ROUTE and CONSTANT_ROUTE collapse to one and give
                // Route; mixed purposes, no packages or an unknown purpose fall through to the
                // field checks.
                if (unitLoadCode != null)
                {
                    var unitLoadInfo = await BarcodeInfoMngr.Instance.FetchInfo(unitLoadCode);

                    var purposeSet = unitLoadInfo.Packages.Select(p => p.UnitLoadPurpose).Distinct();
                    if (purposeSet.Count() == 1)
                    {
                        var p = ConvertPurpose(purposeSet.First());
                        if (p != UnitLoadType.Undefined)
                        {
                            return p;
                        }
                    }
                }

                // Field fallback: a delivery place alone gives Branch; a route without a terminal
                // gives Route whatever deliveryPlace holds; a terminal without a route gives
                // Terminal; both route and terminal, or nothing set, give Undefined.
                if (deliveryPlace != null && constantRoute == null && deliveryTerminal == null)
                {
                    return UnitLoadType.Branch;
                }
                else if (constantRoute != null && deliveryTerminal == null)
                {
                    return UnitLoadType.Route;
                }
                else if (constantRoute == null && deliveryTerminal != null)
                {
                    return UnitLoadType.Terminal;
                }
                else
                {
                    return UnitLoadType.Undefined;
                }
            }
            #endregion
        }

        /// <summary>
        /// Terminal reference inside unit load details: id and display name only.
        /// </summary>
        public class DeliveryTerminal
        {
            #region prop

            public int id { get; set; }
            public string name { get; set; }
            #endregion
        }

        /// <summary>
        /// Constant route in unit load details, including the terminal where the route starts.
        /// </summary>
        public class ConstantRoute
        {
            #region prop

            public int id { get; set; }
            public string name { get; set; }
            public FirstTerminal firstTerminal { get; set; }
            #endregion
        }

        /// <summary>
        /// Starting terminal of a constant route.
        /// </summary>
        public class FirstTerminal
        {
            #region prop

            public int id { get; set; }
            public string name { get; set; }
            #endregion
        }

        /// <summary>
        /// Finding place description for given Barcode.
        /// </summary>
        public class Deliveryplace
        {
            #region prop

            public int id { get; set; }
            public string name { get; set; }
            public string address { get; set; }
            public string postCode { get; set; }
            public string branch { get; set; }
            #endregion
        }

        /// <summary>
        /// Pairs an expected parcel with the unit load it should be attached to.
        /// </summary>
        public class ULExpectedparcel
        {
            #region prop

            public string parcelIdent { get; set; }
            public string unitLoadIdent { get; set; }
            #endregion
        }
        /// <summary>
        /// Request body for AttachParcel; the terminal id is the current working terminal, or null
        /// when none is selected.
        /// </summary>
        public class ReqMdlAttachParcel : JsonBase
        {
            #region prop

            public string parcelIdent { get; set; }

            public string unitLoadIdent { get; set; }

            public int? terminalWorkPlaceId { get; set; }
            #endregion
        }
        /// <summary>
        /// Reply to AttachParcel, carrying the load's parcel count after attaching.
        /// </summary>
        public class RespMdlAttachParcel : JsonBase
        {
            #region prop
            public int attachedParcelCount { get; set; }

            #endregion
        }
        /// <summary>
        /// AttachParcel new model
        /// </summary>
        /// <param name="parcelBarCode"></param>
        /// <param name="unitLoadIdent"></param>
        public static async Task<(HttpStatusCode, HttpResponseMessage, RespMdlAttachParcel)> AttachParcel(string parcelBarCode, string unitLoadIdent)
        {
            // The body type is taken from MakePostRequest's type argument, RespMdlAttachParcel,
            // not from this generic type argument.
            var req = GenericJsonRequest<ResponseModelGetUnitLoad>.GetUnWrappedRequest();
            var addr = siteLinkForProd + Constants.actionAttachParcel;
            var reqAttachParcel = new ReqMdlAttachParcel()
            {
                parcelIdent = parcelBarCode,
                unitLoadIdent = unitLoadIdent,
                terminalWorkPlaceId = PlacesMngr.Instance.WorkingTerminal?.Id
            };
            var resp = await req.MakePostRequest<RespMdlAttachParcel>(addr, reqAttachParcel);
            // Item3 of the request result is dropped; the parsed body is returned last.
            return (resp.Item1, resp.Item2, resp.Item4);
        }

        /// <summary>
        /// Fetches terminal list 
        /// </summary>
        /// <param name="cntxt"></param>
        public static async Task<ResponseModelGetPlaces> GetPlacesAsync(PlacesContext cntxt)
        {
            // The enum's member name fills the path format, e.g. PlacesContext.routeTo gives
            // "routeTo".
            var resp = await GetJsonRespWithPath<ResponseModelGetPlaces>(string.Format(Constants.actionGetPlacesFormat, cntxt.ToString()));
            return resp;
        }
        /// <summary>
        /// Gets route chains from backend.
        /// </summary>
        /// <param name="depTerminal"></param>
        /// <param name="desTerminal"></param>
        public static async Task<ResponseModelGetRouteChains> GetRouteChainsAsync(DateTime dt, int depTerminal, int desTerminal)
        {
            string addr = BuildRouteChainAddrPath(dt, depTerminal, desTerminal);
            var resp = await GetJsonRespWithPath<ResponseModelGetRouteChains>(addr);
            return resp;
        }
        /// <summary>
        /// Builds a query with the date only, formatted yyyy-MM-dd so the time is dropped; for
        /// terminals 3 and 7 it ends in fromPlaceId=3&amp;toPlaceId=7.
        /// </summary>
        private static string BuildRouteChainAddrPath(DateTime dt, int depTerminal, int desTerminal)
        {
            return Constants.actionGetRouteChains + "?" +
                "fromDT=" + dt.ToString("yyyy-MM-dd") +
                "&fromPlaceId=" + depTerminal.ToString() +
                "&toPlaceId=" + desTerminal.ToString();
        }

        /// <summary>
        /// Gets package types that can be used to create new unit load.
        /// </summary>
        public static async Task<ResponseModelGetPackageTypes> GetPackageTypesAsync()
        {
            var resp = await GetJsonRespWithPath<ResponseModelGetPackageTypes>(Constants.actionGetPackageTypes);
            return resp;
        }

        /// <summary>
        /// Gets constant routes that are used to create new unit load.
        /// </summary>
        public static async Task<ResponseModelConstantRoutes> GetConstantRoutesAsync()
        {
            // Uses the same switch as NewUnitLoad, so turning on new-unit-load stubs also stubs
            // the route list.
            if (newUnitStubDataOn)
            {
                return TerminalManagerStub.GetConstantRoutesStub();
            }
            var resp = await GetJsonRespWithPath<ResponseModelConstantRoutes>(Constants.actionGetConstantRoutes);
            return resp;
        }

        public static async Task<ResponseModelGetSittings> GetSittingsAsync()
        {
            if (sittingsStubDataOn)
            {
                return TerminalManagerStub.GetSittingsStub();
            }
            // With no working terminal the id is null and string.Format inserts it as an empty
            // string.
            var resp = await GetJsonRespWithPath<ResponseModelGetSittings>(string.Format(Constants.actionGetSittings,PlacesMngr.Instance.WorkingTerminal?.Id));
            return resp;
        }

        /// <summary>
        /// Posts parcel properties to a path built from ident, omitting null fields; returns the
        /// status and the response message.
        /// </summary>
        public static async Task<(HttpStatusCode, HttpResponseMessage)> SendParcelProperties(RequestParcelProperties rpp, string ident)
        {
            try
            {
                // Stub path: Accepted with an empty message, no request.
                if (parcelPropertiesStubDataOn)
                {
                    return (HttpStatusCode.Accepted, new HttpResponseMessage());
                }

                // ident is formatted into the path before the base address is prefixed.
                string addr = string.Format(Constants.actionPostParcelProperties2, ident);
                var req = GenericJsonRequest<RequestParcelProperties>.GetUnWrappedRequest();
                addr = siteLinkForProd + addr;
                var resp = await req.MakePostRequest<JsonBase>(addr, rpp, new Newtonsoft.Json.JsonSerializerSettings()
                {
                    NullValueHandling = NullValueHandling.Ignore
                });
                return (resp.Item1, resp.Item2);

            }
            catch (DictionaryExp dex)
            {
                var title = "";
                var detail = "";
                var message = "";
                // TryGetValue leaves missing entries null, and concatenation treats null as empty,
                // so title "Bad" with detail "X" and no Message gives "BadX".
                Dictionary<string, string> dict = dex.Problem;
                dict.TryGetValue("title", out title);
                dict.TryGetValue("detail", out detail);
                dict.TryGetValue("Message", out message);
                Utils.Log(dex);
                StringContent strC = new StringContent(title + detail + message, System.Text.Encoding.UTF8, "application/json");
                // Ambiguous is returned as the marker for a backend problem caught here, with the
                // joined problem text as content.
                var httpResMes = new HttpResponseMessage(HttpStatusCode.Ambiguous);
                httpResMes.Content = strC;
                return (HttpStatusCode.Ambiguous, httpResMes);
            }
        }

        /// <summary>
        /// Remove stub: always OK with a null message; the request is not inspected.
        /// </summary>
        private static (HttpStatusCode?, HttpResponseMessage) GetStubRemoveResp(RequestModelRemoveUnitLoad requestModelRemoveUnitLoad)
        {
            return (HttpStatusCode.OK, null);
        }

        /// <summary>
        /// Chooses a canned reply in priority order: sitting, then constant route, then terminal,
        /// else the print-all reply; a request with both route and terminal ids gets the route
        /// stub.
        /// </summary>
        private static (HttpStatusCode, HttpResponseMessage, string, ResponseModelNewUnitLoad) GetStubResp(RequestNewUnitLoad rnu)
        {
            if (rnu.sittingId != null)
            {
                return NewUnitLoadSittingStubResp();
            }
            if (rnu.constantRouteId != null)
            {
                return NewUnitLoadRouteStubResp();
            }
            if (rnu.terminalPlaceId != null)
            {
                return NewUnitLoadTerminalStubResp();
            }
            return NewUnitLoadPrintAllStubResp();
        }

        /// <summary>
        /// Each stub builder returns OK, a message with status OK, the raw stub JSON and that JSON
        /// deserialized, matching the shape of a real post result.
        /// </summary>
        private static (HttpStatusCode, HttpResponseMessage, string, ResponseModelNewUnitLoad) NewUnitLoadSittingStubResp()
        {
            var m = new HttpResponseMessage();
            m.StatusCode = HttpStatusCode.OK;
            var j = TerminalManagerStub.GetNewUnitloadSittingStubResponse();
            var b = JsonConvert.DeserializeObject<ResponseModelNewUnitLoad>(j);

            return (HttpStatusCode.OK, m, j, b);

        }
        /// <summary>
        /// Same shape as the sitting stub, filled from the route stub JSON.
        /// </summary>
        private static (HttpStatusCode, HttpResponseMessage, string, ResponseModelNewUnitLoad) NewUnitLoadRouteStubResp()
        {
            var m = new HttpResponseMessage();
            m.StatusCode = HttpStatusCode.OK;
            var j = TerminalManagerStub.GetNewUnitloadRouteStubResponse();
            var b = JsonConvert.DeserializeObject<ResponseModelNewUnitLoad>(j);

            return (HttpStatusCode.OK, m, j, b);

        }
        /// <summary>
        /// Same shape as the sitting stub, filled from the terminal stub JSON.
        /// </summary>
        private static (HttpStatusCode, HttpResponseMessage, string, ResponseModelNewUnitLoad) NewUnitLoadTerminalStubResp()
        {
            var m = new HttpResponseMessage();
            m.StatusCode = HttpStatusCode.OK;
            var j = TerminalManagerStub.GetNewUnitloadTerminalStubResponse();
            var b = JsonConvert.DeserializeObject<ResponseModelNewUnitLoad>(j);

            return (HttpStatusCode.OK, m, j, b);

        }

        /// <summary>
        /// Fallback when no sitting, route or terminal id is set.
        /// </summary>
        private static (HttpStatusCode, HttpResponseMessage, string, ResponseModelNewUnitLoad) NewUnitLoadPrintAllStubResp()
        {
            var m = new HttpResponseMessage();
            m.StatusCode = HttpStatusCode.OK;
            var j = TerminalManagerStub.GetPrintAllStubResponse();
            var b = JsonConvert.DeserializeObject<ResponseModelNewUnitLoad>(j);

            return (HttpStatusCode.OK, m, j, b);

        }
        #endregion

        /// <summary>
        /// GetPlacesAsync sends member names verbatim in the request path, so renaming a member
        /// changes the address called.
        /// </summary>
        public enum PlacesContext
        {
            routeFrom,
            parcelStatus,
            routeTo,
            unitLoadDeliveryTerminal,
            parcelStatusForDriver
        }
    }
}
