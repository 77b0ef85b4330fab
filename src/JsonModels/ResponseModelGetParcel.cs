using System.Collections.Generic;

namespace CalvaTo.JsonModels
{
    /// <summary>
    /// Reply to a parcel lookup; with a terminal given, wasStored tells whether the parcel has
    /// already been read in at that terminal. Property names are the JSON keys.
    /// </summary>
    public class ResponseModelGetParcel : JsonBase
    {
        public bool foundParcel { get; set; }
        public DeliveryPlace deliveryPlace { get; set; }
        public bool? createDeliveryPlaceSpecificUnitLoad { get; set; }
        public PackageType packageType { get; set; }
        public List<Expectedparcel> expectedParcels { get; set; }
        public List<UnitLoad> suitableUnitLoads { get; set; }
        public BackendManager.ConstantRoute constantRoute { get; set; }
        public string requestedDeliveryDT { get; set; }
        public bool wasStored { get; set; }
    }

    public class DeliveryPlace
    {
        public int id { get; set; }
        public string name { get; set; }
        public string streetaddress { get; set; }
        public string postCode { get; set; }
        public string branch { get; set; }
    }

    /// <summary>
    /// A parcel going to the same delivery place, with the unit load it is attached to, if any.
    /// </summary>
    public class Expectedparcel
    {
        public string parcelIdent { get; set; }
        public string unitLoadIdent { get; set; }
    }

    public class PackageType
    {
        public string typeCode { get; set; }
        public string name { get; set; }
    }

    public class AdditionalService
    {
        public string code { get; set; }
        public string name { get; set; }
    }
}
