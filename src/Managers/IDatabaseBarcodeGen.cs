/*
 * Declares a contract for storing a generated barcode on a planned package and for assigning dummy
 * or per-package identity strings to routes.
 */
using CalvaTo;
using System;
using System.Collections.Generic;

using static CalvaTo.Managers.BarcodeGenerator;

namespace CalvaTo.Managers
{
    public interface IDatabaseBarcodeGen
    {
        void SetBarCodeToPkg(RealmPlannedPackage rpp, String barcode);
        /// <summary>
        /// Overloaded so that both stored and JSON route objects can receive dummies.
        /// </summary>
        void SetDummyPackageIdentitiesToRoutes(RealmRoute realmRoute, List<String> dummies);
        void SetDummyPackageIdentitiesToRoutes(JsonRoute jsonRoute, List<String> dummies);
        void SetPackageIdentitiesToRoute(JsonRoute jsonRoute, Dictionary<RealmPlannedPackage, String> packIdents);
    }
}
