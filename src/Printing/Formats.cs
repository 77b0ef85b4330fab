using System;
using CalvaTo.Fragments;
using static CalvaTo.Managers.TrmUnitLoadMngr;

namespace CalvaTo.DataModels.TrmUnitLoadPrint
{
    /// <summary>
    /// Turns what is printed into the print form of its label: a unit load made for a parcel's
    /// delivery place (BarCodeInfo), for a route (type, route name, unit load) or for a terminal
    /// (unit load, type, terminal).
    /// </summary>
    public static class Formats
    {
        public static UnitLoadDeliveryPlacePrint Data2DelivPrint(object data)
        {
            var bci = (BarCodeInfo)data;
            return new UnitLoadDeliveryPlacePrint
            {
                UnitLoadCode = bci.UnitLoadCode,
                PrintingDateTime = DateTime.Now,
                PkgTypeName = bci.PackageType?.Name,
                DeliveryName = bci.PlaceOfDeliveryName,
                StreetAddress = bci.StreetAddress,
                PostalCode = bci.ZIP_Code,
                Branch = bci.Post
            };
        }

        public static UnitLoadRoutePrint Data2RoutePrint(object data)
        {
            var (unitLoadType, route, unitLoad) = ((string, string, BackendManager.JsonUnitload))data;
            return new UnitLoadRoutePrint
            {
                UnitLoadCode = unitLoad?.unitLoadIdent,
                PrintingDateTime = DateTime.Now,
                PkgTypeName = unitLoadType,
                ConstantRouteName = route,
                DeliveryRouteTerminal = unitLoad?.deliveryRouteTerminalName == null ? null
                    : new JsonPlace { Id = (int)(unitLoad.deliveryRouteTerminalId ?? 0), Name = unitLoad.deliveryRouteTerminalName }
            };
        }

        public static UnitLoadTerminalPrint Data2TerminalPrint(object data)
        {
            var (unitLoad, unitLoadType, terminal) = ((BackendManager.JsonUnitload, string, JsonPlace))data;
            return new UnitLoadTerminalPrint
            {
                UnitLoadCode = unitLoad?.unitLoadIdent,
                PrintingDateTime = DateTime.Now,
                PkgTypeName = unitLoadType,
                Terminal = terminal
            };
        }
    }
}
