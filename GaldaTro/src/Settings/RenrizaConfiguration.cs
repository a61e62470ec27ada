/*
 * Holds the settings for one programming target and its connection, and keeps them in step with
 * the target list and a saved configuration file. Choosing a target by name copies its sizes, word
 * width and protocol options out of AppComponents.XmlSettings.Targets. Is8Bit then picks the base
 * addresses that IsInRam and IsInNvm check against. WriteConfiguration and ReadConfiguration save
 * and restore connection, target and expert settings as XML, and reading ends by re-selecting the
 * loaded target on the shared AppComponents.RenrizaConfiguration instance. Reset durations are
 * kept in milliseconds and turned into loop counts by GetResetCounters.
 */
using System;
using System.Linq;
using System.Xml;

namespace GaldaTro.Settings
{
    public class RenrizaConfiguration
    {
        public enum OutputVoltageType
        {
            V33,
            V50
        }

        public const uint Tp100PageCount = 8;
        /// <summary>
        /// NvmStart and RamStart return the Arm pair when Is8Bit is false and the 51 pair when it
        /// is true.
        /// </summary>
        const uint NvmBaseArm = 0x11000000;
        const uint RamBaseArm = 0x18000000;
        const uint NvmBase51 = 0x00000000;
        const uint RamBase51 = 0x00000000;
        /// <summary>
        /// GetResetCounters multiplies millisecond durations by this, so 100 ms becomes 670000.
        /// </summary>
        public const ushort CountMs = 6700;    // Nummer of loop counter elements for 1ms !

        /// <summary>
        /// SetDefaultConfiguration leaves this alone, so it keeps 1 or a value read from a file
        /// until changed.
        /// </summary>
        private int _linDelay = 1;
        /// <summary>
        /// SetDefaultConfiguration overwrites this with 9600 in the constructor, so a new instance
        /// reports 9600, not 19200.
        /// </summary>
        private int _baudrate = 19200;
        private int _slowDown;
        private string _targetName = "";
        /// <summary>
        /// Saved as "3.3V" or "5V". The constructor and every ReadConfiguration reset it to V50
        /// before anything else.
        /// </summary>
        private OutputVoltageType _voltage = OutputVoltageType.V50;
        /// <summary>
        /// GetResetCounters takes both durations as milliseconds. Only ResetDuration2 is saved and
        /// read back; ResetDuration1 keeps 50 unless set in code.
        /// </summary>
        private uint _resetDuration1 = 50;      // counter value
        private uint _resetDuration2 = 100;     // counter value

        /// <summary>
        /// Extra PN-Function for VS-Pin
        /// </summary>
        public PnVsFunction VsFunction { get; set; }

        /// <summary>
        /// Delay between LIN-Frames
        /// </summary>
        public int LinDelay
        { get { return _linDelay; } set { _linDelay = value; } }

        /// <summary>
        /// Baudrate for additional slow down features
        /// </summary>
        public int SlowDown
        { get { return _slowDown; } set { _slowDown = value; } }

        /// <summary>
        /// The required verify mode of the project or target
        /// </summary>
        public TargetConfig.VerifyMode VerifyMode { get; set; }

        /// <summary>
        /// CRC type for Checksum checks
        /// </summary>
        public NvmContent.CrcType CrcType { get; set; }

        /// <summary>
        /// LIN Communication not supported for this Traget
        /// </summary>
        public bool LinNotSupported { get; set; }

        /// <summary>
        /// Network Address of this node
        /// </summary>
        public byte Nac { get; set; }

        /// <summary>
        /// Network Address of destination node
        /// </summary>
        public byte Nad { get; set; }

        /// <summary>
        /// Comunication interface (LIN or FastLIN) known if reset overlays
        /// </summary>
        public bool RenrizaInterfaceFast { get; set; }
        
        /// <summary>
        /// RENRIZA protocol implementation V1 or V2
        /// </summary>
        public RenrizaProtocol Protocol { get; set; }

        /// <summary>
        /// Protection bit configuration to be flashed into TP100 or TP150s
        /// </summary>
        public uint Protection { get; set; }

        /// <summary>
        /// Implementation specific password to erase the target
        /// </summary>
        public string Passphrase { get; set; }
        /// <summary>
        /// Milliseconds. XmlSettings.LoadConfiguration writes 200 here on the shared instance
        /// before reading the settings file, replacing the field's 50.
        /// </summary>
        public uint ResetDuration1
        { get { return _resetDuration1; } set { _resetDuration1 = value; } }

        /// <summary>
        /// Milliseconds. XmlSettings.LoadConfiguration sets 47 unless the settings file has
        /// Reset_duration_2. It is saved and read back as the ResetDuration attribute.
        /// </summary>
        public uint ResetDuration2
        { get { return _resetDuration2; } set { _resetDuration2 = value; } }

        /// <summary>
        /// Communication baudrate
        /// </summary>
        public int Baudrate
        { get { return _baudrate; } set { _baudrate = value; } }
        
        /// <summary>
        /// The current connection mode (FastLIN, UART)
        /// </summary>
        public ConnectionMode ConnectionMode
        { get { return _connectionMode; } set { _connectionMode = value; } }

        /// <summary>
        /// SetDefaultConfiguration resets this to full, and the XML methods here neither write nor
        /// read it.
        /// </summary>
        public EraseMode EraseMode
        { get { return _eraseMode; } set { _eraseMode = value; } }

        /// <summary>
        /// Collect duration for reset timer
        /// </summary>
        /// <param name="duration"></param>
        /// <param name="duration2"></param>
        public void GetResetCounters(out uint duration, out uint duration2)
        {
            duration = _resetDuration1;
            duration2 = _resetDuration2;

            // Plain uint multiplication, so in the default unchecked context any duration above
            // 641039 ms wraps around instead of throwing.
            duration *= CountMs;  // resolution is in millisedonds
            duration2 *= CountMs;  // resolution is in millisedonds
        }

        /// <summary>
        /// EraseStart and EraseEnd start at 0 and are neither reset by SetDefaultConfiguration nor
        /// saved by WriteConfiguration.
        /// </summary>
        public uint EraseStart
        { get { return _eraseStart; } set { _eraseStart = value; } }

        public uint EraseEnd
        { get { return _eraseEnd; } set { _eraseEnd = value; } }

        /// <summary>
        /// Unique target ID
        /// </summary>
        public string TargetName
        { get { return _targetName; } set { if (!SelectTarget(value)) { SelectTarget(AppComponents.XmlSettings.Targets[0].Name); } } }

        /// <summary>
        /// Size of NVM in byte
        /// </summary>
        public uint NvmSize
        { get { return _nvmSize; } set { _nvmSize = value; } }

        /// <summary>
        /// NVM start address
        /// </summary>
        public uint NvmStart
        { get { if (!Is8Bit) { return NvmBaseArm; } else { return NvmBase51; } } }

        /// <summary>
        /// Size of RAM on target
        /// </summary>
        public uint RamSize
        { get { return _ramSize; } set { _ramSize = value; } }

        /// <summary>
        /// RAM start address
        /// </summary>
        public uint RamStart
        { get { if (!Is8Bit) { return RamBaseArm; } else { return RamBase51; } } }

        /// <summary>
        /// Indicates if full targer communication options are available
        /// </summary>
        public bool ExpertMode
        { get { return _expert; } set { _expert = value; } }

        /// <summary>
        /// Chooses between the two base-address pairs. SelectTarget clears it before lookup, and
        /// ReadConfiguration sets it from the matching target.
        /// </summary>
        public bool Is8Bit
        { get { return _is8Bit; } set { _is8Bit = value; } }

        /// <summary>
        /// Copied from the target entry; unlike Is8Bit, SelectTarget does not clear it when the
        /// name is not found.
        /// </summary>
        public bool IsFast
        { get { return _isFast; } set { _isFast = value; } }

        /// <summary>
        /// Set true only by the constructor, when the /UART argument's value reads "1". It lets
        /// ReadConfiguration keep a saved UART mode instead of turning it into NormalLIN.
        /// </summary>
        public bool IsUartAllowed;
        /// <summary>
        /// SelectTarget copies this. ReadConfiguration's own lookup leaves it to the SelectTarget
        /// run that setting AppComponents.RenrizaConfiguration.TargetName triggers.
        /// </summary>
        public bool Is985xType;

        #region private fields

        /// <summary>
        /// Backing fields without an initializer hold their type's zero value until
        /// SetDefaultConfiguration or a target selection sets them.
        /// </summary>
        private ConnectionMode _connectionMode;
        private uint _nvmSize;
        private uint _ramSize;
        private bool _expert;
        private EraseMode _eraseMode;
        private uint _eraseStart;
        private uint _eraseEnd;
        private bool _is8Bit;
        private bool _isFast;

        #endregion

        public RenrizaConfiguration()
        {
            // Nac and Nad are set only here; nothing below changes or saves them.
            Nac = 1;
            Nad = 0;
            IsUartAllowed = false;
            RenrizaInterfaceFast = false;

            if (App.CommandLineArgs.Contains("/UART")) 
            {
                if (App.CommandLineArgs["/UART"].ToString() == "1")
                { IsUartAllowed = true; }
            }

            // Runs last, so its defaults, such as baudrate 9600, win over the field initializers.
            SetDefaultConfiguration();
        }

        /// <summary>
        /// Check if given RAM address is in RAM of target
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        public bool IsInRam(uint start, uint end)
        {
            // The end address is inclusive. With RamStart 0x18000000 and RamSize 0x2000, an end of
            // 0x18001FFF passes and 0x18002000 fails. A RamSize of 0, as left for an unknown
            // target, fails every range whose start is not above its end.
            if ((start >= RamStart) & (end < RamStart + RamSize))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Check if given NVM address is in NVM of target
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        public bool IsInNvm(uint start, uint end)
        {
            // Same rule for NVM; on an 8-bit target NvmStart is 0, so only end < NvmSize decides.
            if ((start >= NvmStart) & (end < NvmStart + NvmSize))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Select target from dropdown
        /// </summary>
        /// <param name="targetName"></param>
        /// <returns></returns>
        private Boolean SelectTarget(String targetName)
        {
            // The name, sizes and Is8Bit are cleared first, so an unknown name leaves "unknown"
            // with zero sizes. Protocol, Passphrase and the other copied properties keep their
            // earlier values.
            _targetName = "unknown";
            NvmSize = 0;
            RamSize = 0;
            Is8Bit = false;

            foreach (TargetConfig target in AppComponents.XmlSettings.Targets)
            {
                // Exact, case-sensitive match; the first entry with that name wins and ends the
                // search.
                if (target.Name == targetName)
                {
                    _targetName = targetName;
                    NvmSize = Utils.ConvertHex(target.NVM);
                    RamSize = Utils.ConvertHex(target.RAM);
                    Is8Bit = target.Is8Bit;
                    IsFast = target.IsFast;
                    Protocol = target.RenrizaProtocol;
                    Protection = target.Protection;
                    Passphrase = target.Passphrase;
                    VerifyMode = target.Verify;
                    CrcType = target.CrcType;
                    LinNotSupported = target.LinNotSupported;
                    Is985xType = target.Is985xType;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Set the configuration to its default values (defined in seetings file)
        /// </summary>
        private void SetDefaultConfiguration()
        {
            // Touches only the connection fields, Is8Bit, IsFast and erase mode. The target name,
            // sizes, expert flag, LIN delay and reset durations keep their values.
            _voltage = OutputVoltageType.V50;
            _is8Bit = false;
            _isFast = false;
            _connectionMode = ConnectionMode.NormalLIN;
            _baudrate = 9600;
            _slowDown = 0;
            _eraseMode = EraseMode.full;
        }

        /// <summary>
        /// Write configuration data to file
        /// </summary>
        /// <param name="fileName"></param>
        public void WriteConfiguration(String fileName)
        {
            // XmlWriter.Create replaces an existing file of that name.
            XmlWriter writer = XmlWriter.Create(fileName);
            writer.WriteStartDocument();

            // The element and attribute names written here are the ones ReadConfiguration matches,
            // so renaming one side means renaming the other.
            writer.WriteStartElement("RenrizaConfiguration");

            writer.WriteStartElement("Connection");
            // The enum name is written; ReadConfiguration recognises NormalLIN, FastLIN,
            // FastLINOnly and UART.
            writer.WriteAttributeString("Mode", _connectionMode.ToString());
            writer.WriteAttributeString("Baudrate", _baudrate.ToString());
            writer.WriteAttributeString("Voltage", (_voltage == OutputVoltageType.V33 ? "3.3V" : "5V"));
            // VS pin, reset duration and LIN delay are read from the shared
            // AppComponents.RenrizaConfiguration instance, not from this object. Reading back accepts
            // only "1" and "2" as On and Reset; any other number becomes Off.
            writer.WriteAttributeString("VS_Pin", ((int)AppComponents.RenrizaConfiguration.VsFunction).ToString());
            writer.WriteAttributeString("ResetDuration", ((int)AppComponents.RenrizaConfiguration.ResetDuration2).ToString());
            writer.WriteAttributeString("LinDelay", AppComponents.RenrizaConfiguration.LinDelay.ToString());
            writer.WriteEndElement();

            writer.WriteStartElement("Target");
            writer.WriteAttributeString("Name", _targetName);
            // X5 pads to at least five hex digits, so 0x8000 is written as "0x08000".
            writer.WriteAttributeString("NVMSize", "0x" + _nvmSize.ToString("X5"));
            writer.WriteAttributeString("RAMSize", "0x" + _ramSize.ToString("X5"));
            writer.WriteEndElement();

            writer.WriteStartElement("Configuration");
            // bool.ToString gives "True" or "False", and ReadConfiguration treats only "True" as
            // set.
            writer.WriteAttributeString("Expert", _expert.ToString());
            writer.WriteEndElement();

            writer.WriteEndElement();
            writer.WriteEndDocument();
            // Close flushes the finished document to the file.
            writer.Close();
        }

        /// <summary>
        /// Read configuration from a file
        /// </summary>
        /// <param name="fileName"></param>
        public void ReadConfiguration(String fileName)
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.IgnoreWhitespace = true;
            settings.IgnoreComments = true;
            using XmlReader reader = XmlReader.Create(fileName, settings);
            
            // Defaults are restored before parsing, so settings missing from the file fall back to
            // them rather than to previous values.
            SetDefaultConfiguration();
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    // Only elements that carry attributes are examined, because every value is
                    // stored as an attribute. Unknown element and attribute names are skipped.
                    if (reader.HasAttributes)
                    {
                        switch (reader.Name)
                        {
                            case "Connection":
                                while (reader.MoveToNextAttribute())
                                {
                                    switch (reader.Name)
                                    {
                                        case "Mode":
                                            switch (reader.Value)
                                            {
                                                case "NormalLIN":
                                                    _connectionMode = ConnectionMode.NormalLIN;
                                                    break;
                                                case "FastLIN":
                                                    _connectionMode = ConnectionMode.FastLIN;
                                                    break;
                                                case "FastLINOnly":
                                                    _connectionMode = ConnectionMode.FastLINOnly;
                                                    break;
                                                case "UART":
                                                    // A saved UART mode is kept only when the /UART
                                                    // argument allowed it; otherwise it becomes
                                                    // NormalLIN.
                                                    _connectionMode = (IsUartAllowed ? ConnectionMode.UART : ConnectionMode.NormalLIN);
                                                    break;
                                                default:
                                                    // Any other Mode text is tried as a number into
                                                    // _baudrate, and TryParse stores 0 there when it is
                                                    // not one.
                                                    Int32.TryParse(reader.Value, out _baudrate);
                                                    break;
                                            }
                                            break;
                                        case "Baudrate":
                                            // A non-numeric Baudrate leaves 0, not the default
                                            // 9600, because TryParse writes 0 on failure;
                                            // ResetDuration and LinDelay below behave the same.
                                            Int32.TryParse(reader.Value, out _baudrate);
                                            break;
                                        case "Voltage":
                                            if (reader.Value == "3.3V") 
                                            { _voltage = OutputVoltageType.V33; }
                                            else
                                            { _voltage = OutputVoltageType.V50; }
                                            break;
                                        case "VS_Pin":
                                            switch (reader.Value)
                                            {
                                                case "1":
                                                    // VS pin values go to the shared
                                                    // AppComponents.RenrizaConfiguration instance, the
                                                    // same place WriteConfiguration reads them from.
                                                    AppComponents.RenrizaConfiguration.VsFunction = PnVsFunction.On;
                                                    break;
                                                case "2":
                                                    AppComponents.RenrizaConfiguration.VsFunction = PnVsFunction.Reset;
                                                    break;
                                                default:
                                                    AppComponents.RenrizaConfiguration.VsFunction = PnVsFunction.Off;
                                                    break;
                                            }
                                            break;
                                        case "ResetDuration":
                                            // Unlike VS_Pin, this writes this object's own field,
                                            // while WriteConfiguration saves the shared instance's
                                            // value.
                                            UInt32.TryParse(reader.Value, out _resetDuration2);
                                            break;
                                        case "LinDelay":
                                            Int32.TryParse(reader.Value, out _linDelay);
                                            break;
                                    }
                                }
                                break;
                            case "Target":
                                while (reader.MoveToNextAttribute())
                                {
                                    switch (reader.Name)
                                    {
                                        case "Name":
                                            // Stored directly without SelectTarget, so the file's
                                            // own sizes stand until the lookup below.
                                            _targetName = reader.Value;
                                            break;
                                        case "NVMSize":
                                            _nvmSize = Utils.ConvertHex(reader.Value);
                                            break;
                                        case "RAMSize":
                                            _ramSize = Utils.ConvertHex(reader.Value);
                                            break;
                                    }
                                }
                                break;
                            case "Configuration":
                                while (reader.MoveToNextAttribute())
                                {
                                    if (reader.Name == "Expert")
                                    {
                                        _expert = (reader.Value == "True");
                                    }
                                }
                                break;
                        }
                    }
                }
            }

            // A name found in the target list overrides the file's sizes with the list's values
            // and copies the target flags. If it is not found, the file's name and sizes stay and
            // the other target properties are unchanged.
            foreach (TargetConfig target in AppComponents.XmlSettings.Targets)
            {
                if (target.Name == TargetName)
                {
                    NvmSize = Utils.ConvertHex(target.NVM);
                    RamSize = Utils.ConvertHex(target.RAM);
                    Is8Bit = target.Is8Bit;
                    IsFast = target.IsFast;
                    LinNotSupported = target.LinNotSupported;
                    Protocol = target.RenrizaProtocol;
                    // Setting TargetName on the shared instance runs its SelectTarget, which
                    // copies the remaining properties such as Passphrase and CrcType there.
                    AppComponents.RenrizaConfiguration.TargetName = TargetName;
                    return;
                }
            }
        }
    }
}
