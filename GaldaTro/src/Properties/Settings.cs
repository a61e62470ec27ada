using System.Configuration;

namespace GaldaTro.Properties
{
    /// <summary>
    /// Saved settings. All are user-scoped and written back with Save(), except ProdName.
    /// </summary>
    internal sealed partial class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized serializes property access across threads; every caller shares this one
        /// instance through Default.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public double WindowLeft
        {
            // The indexer returns object, so this cast unboxes and needs the stored value to be a
            // double.
            get { return (double)this["WindowLeft"]; }
            set { this["WindowLeft"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public double WindowTop
        {
            get { return (double)this["WindowTop"]; }
            set { this["WindowTop"] = value; }
        }

        /// <summary>
        /// Until the first Save, the window opens at 0,0 with a size of 900 by 700.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("900")]
        public double WindowWidth
        {
            get { return (double)this["WindowWidth"]; }
            set { this["WindowWidth"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("700")]
        public double WindowHeight
        {
            get { return (double)this["WindowHeight"]; }
            set { this["WindowHeight"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string WorkingDirectory
        {
            get { return (string)this["WorkingDirectory"]; }
            set { this["WorkingDirectory"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int ConnectionMode
        {
            get { return (int)this["ConnectionMode"]; }
            set { this["ConnectionMode"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int VsPin
        {
            get { return (int)this["VsPin"]; }
            set { this["VsPin"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("9600")]
        public int ConnectionBaud
        {
            get { return (int)this["ConnectionBaud"]; }
            set { this["ConnectionBaud"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ExpertMode
        {
            get { return (bool)this["ExpertMode"]; }
            set { this["ExpertMode"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("127")]
        public byte NAD
        {
            // The default "127" has to convert to a byte, so stored values stay within 0 to 255.
            get { return (byte)this["NAD"]; }
            set { this["NAD"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public uint Protection
        {
            get { return (uint)this["Protection"]; }
            set { this["Protection"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Passphrase
        {
            get { return (string)this["Passphrase"]; }
            set { this["Passphrase"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool Is985x
        {
            get { return (bool)this["Is985x"]; }
            set { this["Is985x"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string Derivative
        {
            get { return (string)this["Derivative"]; }
            set { this["Derivative"] = value; }
        }

        /// <summary>
        /// Application-scoped with no setter: Save() never writes it back, and it changes only in
        /// the application configuration.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("device")]
        public string ProdName
        {
            get { return (string)this["ProdName"]; }
        }
    }
}
