using System.Configuration;

namespace SoundLevel.Properties
{
    /// <summary>
    /// The user's local settings: alarm limits, sample interval, alarm sound and language.
    /// </summary>
    internal sealed partial class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Readings below this are flagged, in dB (0–130).
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("40")]
        public int LowAlarm
        {
            get { return (int)this["LowAlarm"]; }
            set { this["LowAlarm"] = value; }
        }

        /// <summary>
        /// Readings above this are flagged, in dB (0–130).
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("90")]
        public int HighAlarm
        {
            get { return (int)this["HighAlarm"]; }
            set { this["HighAlarm"] = value; }
        }

        /// <summary>
        /// Seconds between live readings (1–99).
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public int Interval
        {
            get { return (int)this["Interval"]; }
            set { this["Interval"] = value; }
        }

        /// <summary>
        /// Whether a reading outside the alarm limits plays a sound.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool SoundOpen
        {
            get { return (bool)this["SoundOpen"]; }
            set { this["SoundOpen"] = value; }
        }

        /// <summary>
        /// The language code, such as en-us; empty until the first start picks one.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Language
        {
            get { return (string)this["Language"]; }
            set { this["Language"] = value; }
        }
    }
}
