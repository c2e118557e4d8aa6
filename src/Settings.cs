using System.Configuration;
using GeocodeAddin.Model;

namespace GeocodeAddin
{
    /// <summary>
    /// User settings that outlive a session: the point symbol and the case of the output text.
    /// It lives in the root namespace because GeocodeAddInUtility reads it without importing
    /// GeocodeAddin.Properties.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings _default = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return _default; }
        }

        /// <summary>
        /// MapBasic symbol clause given to the points the geocoding creates.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("Symbol (35, 16711680, 12)")]
        public string DT_SYMBOL
        {
            get { return (string)this["DT_SYMBOL"]; }
            set { this["DT_SYMBOL"] = value; }
        }

        /// <summary>
        /// Case of the text the service returns; mixed case unless the user chose otherwise.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("Mixed")]
        public Cases DT_OUTPUT_DATA_CASE
        {
            get { return (Cases)this["DT_OUTPUT_DATA_CASE"]; }
            set { this["DT_OUTPUT_DATA_CASE"] = value; }
        }
    }
}
