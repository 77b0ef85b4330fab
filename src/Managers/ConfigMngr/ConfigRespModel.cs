using System.Collections.Generic;

namespace CalvaTo.Managers.ConfigMngr
{
    /// <summary>
    /// The app's configuration from the backend: the delivery methods and placements offered at
    /// a delivery. DatabaseManager.SaveConfigs stores them.
    /// </summary>
    public class ConfigRespModel
    {
        public List<Deliverymethod> deliveryMethods { get; set; }
        public List<Deliveryplacement> deliveryPlacements { get; set; }
    }

    public class Deliverymethod
    {
        public string ident { get; set; }
        public string title { get; set; }
        public bool needPlacement { get; set; }
        public bool needSignature { get; set; }
    }

    public class Deliveryplacement
    {
        public string ident { get; set; }
        public string title { get; set; }
    }
}
