namespace CalvaTo
{
    /// <summary>
    /// A unit load as the backend lists it; one of deliveryPlace, constantRoute and
    /// deliveryTerminal tells where it goes. Property names are the JSON keys.
    /// </summary>
    public class UnitLoad
    {
        public string unitLoadIdent { get; set; }
        public JsonModels.PackageType packageType { get; set; }
        public BackendManager.Deliveryplace deliveryPlace { get; set; }
        public BackendManager.ConstantRoute constantRoute { get; set; }
        public BackendManager.DeliveryTerminal deliveryTerminal { get; set; }
    }
}
