using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Android.Provider;
using Android.Widget;
using static CalvaTo.BackendManager;
using CalvaTo;
using CalvaTo.DataModels;
using CalvaTo.DataModels.TerminalSpecific;
using CalvaTo.Fragments;
using CalvaTo.Managers;
using CalvaTo.utils;
using Newtonsoft.Json;
using static Xamarin.Google.MLKit.Vision.Barcode.Common.Barcode;
using Xamarin.Google.MLKit.Vision.Barcode.Common;
using Xamarin.Google.MLKit.Vision.Barcode;
using Android.Graphics;
using CalvaTo.Printing;
using static System.Net.Mime.MediaTypeNames;


namespace CalvaTo
{
    /// <summary>
    /// Interface to handle terminal specific functions like scanning and printing of parcel labels.
    /// All functionality that differs in using terminals and regular tablets, should be handled in implementing class.
    /// </summary>
    public interface ITerminalManager
    {
        /// <summary>
        /// Called once before the other members are used, so the implementation can set up whatever
        /// the device needs for scanning and printing.
        /// </summary>
        void Init();

        /// <summary>
        /// Prints all wagons/truck loads for given route chain of the day.
        /// </summary>
        void PrintUnitLoadForRoute(Activity activity, string unitLoadType, string route, JsonUnitload unitLoad);

        /// <summary>
        /// Used from Loading and Unloading planning to print all unit loads in given visit/terminal.
        /// </summary>
        void PrintUnitLoadForTerminal(Activity activity, JsonUnitload unitLoad, string unitLoadType, JsonPlace terminal);

        /// <summary>
        /// On Datawedge terminals we've got queue feature to make multiple unit load labels ready for print.
        /// </summary>
        List<UnitLoad> LatestCreatedUnitLoads();


        /// <summary>
        /// Variant of the unit load queue that holds BarCodeInfo entries instead of UnitLoad
        /// objects, kept alongside the original list.
        /// </summary>
        List<BarCodeInfo> LatestCreatedUnitLoadsV2();

        /// <summary>
        /// On Datawedge terminals we've got queue feature to make multiple unit load labels ready for print.
        /// </summary>
        void AddNewUnitLoad(UnitLoad pUnitLoad);

        /// <summary>
        /// Adds to the queue read by LatestCreatedUnitLoadsV2, not to the one read by
        /// LatestCreatedUnitLoads.
        /// </summary>
        void AddNewUnitLoadV2(BarCodeInfo pUnitLoad);

        /// <summary>
        /// Checks whether the given barcode is valid for the given barcode type.
        /// </summary>
        bool CheckBarCode(BarCodeType bcType, string barCode, out string errorMessage);

        /// <summary>
        /// Every async member reports success or failure through TerminalManagerResult rather than
        /// its own return type, so callers must inspect the result.
        /// </summary>
        Task<TerminalManagerResult> AttachNewUnitLoadToRouteChainAsync(string pCookie, string pPackageType);

        Task<TerminalManagerResult> AttachParcelAsync(string parcelBarCode, string unitLoadBarCode);

        Task<TerminalManagerResult> DetachParcelAsync(string barCode);

        /// <summary>
        /// Status and placeId apply to every package in the array.
        /// </summary>
        Task<TerminalManagerResult> PostParcelBarcodesAsync(Package[] packages, int status, int placeId);

        Task<TerminalManagerResult> GetPlacesAsync(PlacesContext cntx);

        /// <summary>
        /// Route chains are looked up by day and by the pair of departure and destination terminal
        /// ids.
        /// </summary>
        Task<TerminalManagerResult> GetRouteChainsAsync(DateTime dt, int depTerminal, int desTerminal);

        Task<TerminalManagerResult> GetPackageTypesAsync();

        Task<TerminalManagerResult> GetConstantRoutesAsync();

        Task<TerminalManagerResult> GetSittingsAsync();

        void PrintUnitLoadLabel(Activity activity, UnitLoad unitLoad);
        /// <summary>
        /// Prints from a queued BarCodeInfo entry, matching the V2 queue.
        /// </summary>
        void PrintUnitLoadLabelFrom(Activity activity, BarCodeInfo barCodeInfo);
        void PrintUnitLoads(Activity activity, List<TrmUnitLoadMngr.UnitLoadPrint> unitLoads);
    }

}
