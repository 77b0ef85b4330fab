/*
 * Defines what a scanning fragment calls back on its host: delivering scanned barcodes, handling
 * unplanned or unknown packages, ending or resuming scanning, and exposing the route's visits with
 * their planned packages.
 */
using System;
using System.Collections.Generic;
using Android.App;
using CalvaTo.Fragments;

namespace CalvaTo.Managers
{
    /// <summary>
    /// Mobile Vision scanning fragment (UnitsScanFragment) expects these methods to be available from the parent activity (CameraScannActivity)
    /// -> all must implement this interface
    /// </summary>
    public interface IScannResultUser
    {
        /// <summary>
        /// Chooses whether a scanned package that was not planned for loading is dismissed with a
        /// notification or silently added.
        /// </summary>
        public enum UnplannedLoadPkgScheme { DismissWithNotification, SilentlyAdd }

        void EndScanning();

        IScannResultUser.UnplannedLoadPkgScheme GetUnplannedLoadScheme();
        public void AddUnplannedPackage(string barcode);
        

        Dictionary<JsonVisit, List<JsonPlannedPackage>> VisitsAndPackages { get; set; }

        void BarCodeScanned(string barCode);

        
        UnitsScanFragment.ScanMode ScanMode { set; get; }

        void MarkMobileVisionScanningAsFinishedFromCurrentThread();

        /// <summary>
        /// The nullable flag lets a caller leave the verify-only choice unset.
        /// </summary>
        void ResumeScanning(bool? justVerify = null);

        Activity GetActivity();

        void Refresh();
        List<JsonVisit> RouteVisits { get; }

        JsonVisit LoadVisit { get ; }
        JsonVisit UnloadVisit { get; }

        void ScannAgainActions();
        void InformUnknownPackageActions(String barcode);
        void OnRouteDifferentPlaceActions();
        void OnRouteOnPlaceActions(String barcode);
    }
}
