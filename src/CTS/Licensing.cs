using System.Configuration;

namespace CTS
{
    public enum StoreType
    {
        SuperStoreSlave,
        SuperStore,
        HQ
    }

    public static class Licensing
    {
        /// <summary>
        /// The store type of this install, from the appSetting InstallType: "SS" a super store,
        /// "HQ" headquarters, anything else a super store slave.
        /// </summary>
        public static StoreType StoreType
        {
            get
            {
                switch (ConfigurationManager.AppSettings["InstallType"])
                {
                    case "SS":
                        return StoreType.SuperStore;
                    case "HQ":
                        return StoreType.HQ;
                    default:
                        return StoreType.SuperStoreSlave;
                }
            }
        }
    }
}
