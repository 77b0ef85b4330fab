namespace CalvaTo.JsonModels
{
    /// <summary>
    /// Asks for new unit loads: for the delivery place of a parcel, a terminal, a constant route or
    /// a sitting; with none of them, for every terminal and route at once.
    /// </summary>
    public class RequestNewUnitLoad : JsonBase
    {
        public string parcelIdent { get; set; }
        public string packageType { get; set; }
        public int? deliveryPlaceId { get; set; }
        public int? terminalPlaceId { get; set; }
        public int? constantRouteId { get; set; }
        public int? sittingId { get; set; }
        public int? terminalWorkPlaceId { get; set; }
    }
}
