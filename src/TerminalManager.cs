/*
 * Wraps backend calls and label printing for the terminal side behind ITerminalManager, held as
 * one lazily created instance. Each async method awaits one BackendManager call and folds its HTTP
 * status, plus the response model when there is one, into a TerminalManagerResult through Result.
 * The print methods pick a PrinterManager document type, bundle the data that type needs and hand
 * it to the UI thread. Two in-memory lists collect unit loads that callers add, and the getters
 * hand back those same lists.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Android.App;
using CalvaTo.DataModels;
using CalvaTo.Fragments;
using CalvaTo.JsonModels;
using CalvaTo.Managers;
using CalvaTo.NLog;

namespace CalvaTo
{
    /// <summary>
    /// Terminal specific functions; one instance for the app. The backend calls go through
    /// BackendManager, the labels through PrinterManager.
    /// </summary>
    public class TerminalManager : LoggerClass, ITerminalManager
    {
        /// <summary>
        /// Created by the first Instance call and returned by every later one.
        /// </summary>
        private static TerminalManager instance;
        /// <summary>
        /// Filled only through AddNewUnitLoad; LatestCreatedUnitLoads returns this list itself, so
        /// any change a caller makes to the returned list is seen here too.
        /// </summary>
        private readonly List<UnitLoad> latestUnitLoads = new List<UnitLoad>();
        /// <summary>
        /// The BarCodeInfo counterpart of latestUnitLoads, shared in the same way through
        /// LatestCreatedUnitLoadsV2.
        /// </summary>
        private readonly List<BarCodeInfo> latestUnitLoadsV2 = new List<BarCodeInfo>();

        public static ITerminalManager Instance()
        {
            if (instance == null)
            {
                instance = new TerminalManager();
            }
            return instance;
        }

        /// <summary>
        /// At log-in: the hardware scanner is looked for and the working terminal is chosen anew.
        /// </summary>
        public void Init()
        {
            Log(Level.TRACE, "TerminalManager - Init()");
            ScanningManager.InitHwScanner();
            PlacesMngr.Instance.OnLogin();
        }

        private static TerminalManagerResult Result(JsonBase model, HttpStatusCode status)
        {
            // Only 200 OK counts as success; every other status becomes Error with the enum name
            // as the message, e.g. NotFound gives "NotFound". The model is kept even on error, so
            // callers can still read it.
            return new TerminalManagerResult
            {
                ResultType = status == HttpStatusCode.OK ? TerminalManagerResult.ResultTypeEnum.Success : TerminalManagerResult.ResultTypeEnum.Error,
                Message = status.ToString(),
                BackendResponseDataModel = model
            };
        }

        public async Task<TerminalManagerResult> AttachNewUnitLoadToRouteChainAsync(string pCookie, string pPackageType)
        {
            var resp = await BackendManager.AttachNewUnitLoadToRouteChainAsync(pCookie, pPackageType);
            return Result(resp, resp.HttpError);
        }

        public async Task<TerminalManagerResult> AttachParcelAsync(string parcelBarCode, string unitLoadBarCode)
        {
            // This backend call yields only a status code, so the result carries no model.
            var status = await BackendManager.AttachParcelAsync(parcelBarCode, unitLoadBarCode);
            return Result(null, status);
        }

        public async Task<TerminalManagerResult> DetachParcelAsync(string barCode)
        {
            var resp = await BackendManager.DetachParcelAsync(barCode);
            return Result(resp, resp.HttpError);
        }

        public async Task<TerminalManagerResult> PostParcelBarcodesAsync(Package[] packages, int status, int placeId)
        {
            // As with AttachParcelAsync, only the status comes back, and the model is null.
            var code = await BackendManager.PostParcelStatusAsync(packages, status, placeId);
            return Result(null, code);
        }

        public async Task<TerminalManagerResult> GetPlacesAsync(BackendManager.PlacesContext cntx)
        {
            var resp = await BackendManager.GetPlacesAsync(cntx);
            return Result(resp, resp.HttpError);
        }

        public async Task<TerminalManagerResult> GetRouteChainsAsync(DateTime dt, int depTerminal, int desTerminal)
        {
            var resp = await BackendManager.GetRouteChainsAsync(dt, depTerminal, desTerminal);
            return Result(resp, resp.HttpError);
        }

        public async Task<TerminalManagerResult> GetPackageTypesAsync()
        {
            var resp = await BackendManager.GetPackageTypesAsync();
            return Result(resp, resp.HttpError);
        }

        public async Task<TerminalManagerResult> GetConstantRoutesAsync()
        {
            var resp = await BackendManager.GetConstantRoutesAsync();
            return Result(resp, resp.HttpError);
        }

        public async Task<TerminalManagerResult> GetSittingsAsync()
        {
            var resp = await BackendManager.GetSittingsAsync();
            return Result(resp, resp.HttpError);
        }

        /// <summary>
        /// Codes are not checked on this device.
        /// </summary>
        public bool CheckBarCode(BarCodeType bcType, string barCode, out string errorMessage)
        {
            // Every code passes: the method returns true, and errorMessage is an empty string.
            errorMessage = string.Empty;
            return true;
        }

        public List<UnitLoad> LatestCreatedUnitLoads()
        {
            return latestUnitLoads;
        }

        public List<BarCodeInfo> LatestCreatedUnitLoadsV2()
        {
            return latestUnitLoadsV2;
        }

        public void AddNewUnitLoad(UnitLoad pUnitLoad)
        {
            latestUnitLoads.Add(pUnitLoad);
        }

        public void AddNewUnitLoadV2(BarCodeInfo pUnitLoad)
        {
            latestUnitLoadsV2.Add(pUnitLoad);
        }

        /// <summary>
        /// Printing starts on the UI thread, as the print service wants.
        /// </summary>
        private static void Print(Activity activity, string jobName, PrinterManager.PrintDocumentType type, object data)
        {
            // The lambda captures all the arguments, so the data object must stay valid until the
            // UI thread runs it.
            activity.RunOnUiThread(() => PrinterManager.GetPrinterManager().DoPrint(activity, jobName, type, data));
        }

        public void PrintUnitLoadForRoute(Activity activity, string unitLoadType, string route, BackendManager.JsonUnitload unitLoad)
        {
            // The null-conditional keeps a null unitLoad from throwing here; the job name then
            // ends in the space alone. The tuple travels as object, so the compiler does not check
            // its order of type, route and unit load, which differs from the terminal printout's
            // order.
            Print(activity, "Kuljetusyksikkö " + unitLoad?.unitLoadIdent,
                PrinterManager.PrintDocumentType.RouteSpecificULPrintout, (unitLoadType, route, unitLoad));
        }

        public void PrintUnitLoadForTerminal(Activity activity, BackendManager.JsonUnitload unitLoad, string unitLoadType, JsonPlace terminal)
        {
            // Here the tuple starts with the unit load: unit load, type, terminal.
            Print(activity, "Kuljetusyksikkö " + unitLoad?.unitLoadIdent,
                PrinterManager.PrintDocumentType.TerminalSpecificULPrintout, (unitLoad, unitLoadType, terminal));
        }

        public void PrintUnitLoadLabel(Activity activity, UnitLoad unitLoad)
        {
            // Unlike the two methods above, unitLoad is dereferenced without a null check, so it
            // must not be null. A missing packageType leaves both Name and TypeCode null rather
            // than throwing.
            var data = new PrinterManager.PrintingDataUnitLoad
            {
                Barcode = unitLoad.unitLoadIdent,
                PackageType = new DataModels.TerminalSpecific.PackageType { Name = unitLoad.packageType?.name, TypeCode = unitLoad.packageType?.typeCode }
            };
            Print(activity, "Kuljetusyksikkö " + unitLoad.unitLoadIdent,
                PrinterManager.PrintDocumentType.TerminalUnitLoadPrintoutV1, data);
        }

        public void PrintUnitLoadLabelFrom(Activity activity, BarCodeInfo barCodeInfo)
        {
            // The BarCodeInfo itself is the print data, with no copying into a printing model.
            Print(activity, "Kuljetusyksikkö " + barCodeInfo.UnitLoadCode,
                PrinterManager.PrintDocumentType.DeliveryPlaceSpecificULPrintout, barCodeInfo);
        }

        public void PrintUnitLoads(Activity activity, List<TrmUnitLoadMngr.UnitLoadPrint> unitLoads)
        {
            // The whole list goes into one print job with a fixed name.
            Print(activity, "Kuljetusyksiköt",
                PrinterManager.PrintDocumentType.AllUnitLoadPrintout, unitLoads);
        }
    }
}
