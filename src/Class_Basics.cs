/*
 * Plain data holders for scan results, terminal and route information, and the outcome of
 * terminal-manager operations; they carry values and hold no logic.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using CalvaTo.JsonModels;
using CalvaTo.BackendConnection;
using CalvaTo.utils;
using CalvaTo.NLog;
using Android.App;
using Android.Content;
using AndroidX.AppCompat.App;


namespace CalvaTo
{
    public class ScanResult
    {
        public string Barcode{ get; set;}
        public string BarcodeType { get; set; }
    }

    public class TerminalInfo
    {
        public string name;
    }


    /// <summary>
    /// One leg of a route: a departure time, an integer Frame, and the departure and destination
    /// terminals.
    /// </summary>
    public class RouteElem
    {
        public DateTime DepartureTime { get; set; }
        public int Frame { get; set; }
        public TerminalInfo Departure { get; set; }
        public TerminalInfo Destination { get; set; }
    }

    public class RouteChainInfo
    {
        public int Id { get; set; }
        public List<RouteElem> RouteElems { get; set; }
    }

    /// <summary>
    /// Carries a success or error flag, a message and, optionally, the parsed backend model behind
    /// the outcome.
    /// </summary>
    public class TerminalManagerResult
    {
        public enum ResultTypeEnum
        {
            Success,
            Error
        }

        public ResultTypeEnum ResultType { get; set; }
        public string Message { get; set; }
        public JsonBase BackendResponseDataModel { get; set; }
    }
}
