/*
 * Exposes two per-user string settings, a server and a history value, through one shared
 * synchronized instance. Both default to empty strings and are read and written by key through the
 * ApplicationSettingsBase indexer.
 */
namespace RDSSessionManager.Properties
{
    internal sealed class Settings : System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that access from several threads is serialized.
        /// </summary>
        private static Settings defaultInstance = (Settings)System.Configuration.ApplicationSettingsBase.Synchronized(new Settings());

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string RDPManager_server
        {
            get
            {
                // The key must match the property name, because the indexer looks the setting up
                // by that name.
                return (string)this["RDPManager_server"];
            }
            set
            {
                // A value set here lasts only for the process unless Save is called on the
                // instance.
                this["RDPManager_server"] = value;
            }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("")]
        public string RDPManager_history
        {
            get
            {
                return (string)this["RDPManager_history"];
            }
            set
            {
                this["RDPManager_history"] = value;
            }
        }
    }
}
