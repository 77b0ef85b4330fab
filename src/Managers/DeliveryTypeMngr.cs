using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CalvaTo.Managers.ConfigMngr;

namespace CalvaTo.Managers
{
    /// <summary>
    /// The delivery methods and placements of the backend's configuration, offered as the options
    /// of the wizard's decision phases, and the exception types of the same configuration. The
    /// configuration is fetched once when first needed; the database keeps the methods and
    /// placements for when the backend can't be reached.
    /// </summary>
    public partial class DeliveryTypeMngr
    {
        public static DeliveryTypeMngr Instance { get; } = new DeliveryTypeMngr();

        public static DeliveryTypeMngr GetDeliveryTypeMngr()
        {
            return Instance;
        }

        private readonly object configLock = new object();
        private bool configFetched;
        private List<SubException> exceptionTypes;

        /// <summary>
        /// Fetches the configuration unless it was fetched already. The request runs off the
        /// calling thread, which waits for it.
        /// </summary>
        private void EnsureConfig()
        {
            lock (configLock)
            {
                if (configFetched)
                {
                    return;
                }
                try
                {
                    var result = Task.Run(() => new ConfigRequest().RequestConfig()).Result;
                    if (result.TryGetValue("success", out var obj) && obj is ConfigResponse config)
                    {
                        config.deliveryMethods ??= new List<Deliverymethod>();
                        config.deliveryPlacements ??= new List<Deliveryplacement>();
                        exceptionTypes = config.exceptionTypes ?? new List<SubException>();
                        var db = DatabaseManager.GetDatabaseManager();
                        db.Handler.Post(() => db.SaveConfigs(config));
                        deliveryTypes = config.deliveryMethods;
                        deliveryPlaceTypes = config.deliveryPlacements;
                        configFetched = true;
                    }
                    else
                    {
                        Utils.Log(NLog.Level.ERROR, "DeliveryTypeMngr: configuration not fetched");
                    }
                }
                catch (Exception ex)
                {
                    Utils.Log(ex);
                }
            }
        }

        private List<Deliverymethod> deliveryTypes;
        private List<Deliveryplacement> deliveryPlaceTypes;

        public List<Deliverymethod> GetDeliveryTypes()
        {
            EnsureConfig();
            return deliveryTypes ?? DatabaseManager.GetDatabaseManager().ConfigGetDelMeths() ?? new List<Deliverymethod>();
        }

        public List<Deliveryplacement> GetDeliveryPlaceTypes()
        {
            EnsureConfig();
            return deliveryPlaceTypes ?? DatabaseManager.GetDatabaseManager().ConfigGetDelPlacements() ?? new List<Deliveryplacement>();
        }

        public List<SubException> GetExceptionTypes()
        {
            EnsureConfig();
            return exceptionTypes ?? new List<SubException>();
        }
    }
}
