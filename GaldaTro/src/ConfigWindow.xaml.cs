/*
 * Dialog that edits the connection settings: target, protocol, baud rate, supply voltage, reset
 * time, Vs pin function and LIN delay. It starts from the shared configuration and the target and
 * protocol lists in the XML settings, and it keeps the protocol list, the baud list and the LIN
 * checkbox consistent as the user changes the target or protocol. The target flags (IsFast,
 * LinNotSupported, FixBaud115200, RenrizaProtocol) are shared state that every Load and Refresh
 * method reads. SetConfig writes some settings straight into the configuration and leaves
 * ConnectionMode and Baudrate in properties, which ShowAndApply copies after OK. Selection
 * handlers do nothing until WindowLoaded sets _initialized.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using GaldaTro.Settings;

namespace GaldaTro {
    /// <summary>
    /// Config window for setting the connection configuration like device type and connection parameters.
    /// </summary>
    public partial class ConfigWindow : Window {
        /// <summary>
        /// These strings are compared with Protocol.Typ from the settings. ModeFlinOnly is treated
        /// as matching a flin protocol entry wherever protocols are looked up.
        /// </summary>
        readonly String ModeLin = "nlin";
        readonly String ModeFlin = "flin";
        readonly String ModeFlinOnly = "flinOnly";
        readonly String ModeUart = "uart";
        BitmapImage bitMapReset = new BitmapImage();
        BitmapImage bitMapVs    = new BitmapImage();
        /// <summary>
        /// Stays false while the constructor fills the combos, so the SelectionChanged handlers
        /// fired by that filling return at once.
        /// </summary>
        Boolean _initialized = false;
        UInt32 savedNAD;
        /// <summary>
        /// Index of the target selected when the window loaded; SetConfig compares against it to
        /// decide whether to reset the NAD.
        /// </summary>
        int savedTarget;

        public ConfigWindow() {
            InitializeComponent();
            
            bitMapReset.BeginInit();
            bitMapReset.UriSource = new Uri(@"Windows/ResetOffTime.png", UriKind.Relative);
            bitMapReset.EndInit();
            ResetTimePicture.Source = bitMapReset;

            bitMapVs.BeginInit();
            bitMapVs.UriSource = new Uri(@"Windows/VsOffTime.png", UriKind.Relative);
            bitMapVs.EndInit();
            VsTimePicture.Source = bitMapVs;

            // Must be set before LoadBaudrates, which parses this text as the preferred rate.
            comboBaudrate.Text = AppComponents.RenrizaConfiguration.Baudrate.ToString();
            ConnectionMode     = AppComponents.RenrizaConfiguration.ConnectionMode;
            // Index 1 means V50 and 0 means anything else; SetConfig reverses the same mapping.
            comboVoltage.SelectedIndex = (AppComponents.CommonDataViewModel.VoltageType == RenrizaConfiguration.OutputVoltageType.V50) ? 1 : 0;
            // LoadTargets selects the entry with this name and copies its flags, which
            // LoadProtocols and LoadBaudrates then read, so these three calls must stay in this
            // order.
            TargetName = AppComponents.RenrizaConfiguration.TargetName;
            CheckLin.Visibility = Visibility.Collapsed;
            LoadTargets();
            LoadProtocols();
            LoadBaudrates();

            if (LinNotSupported) {
                // A target without LIN cannot run the two LIN-using modes, so they become
                // FastLINOnly both in the dialog and in the shared configuration.
                if (ConnectionMode == ConnectionMode.NormalLIN || ConnectionMode == ConnectionMode.FastLIN) {
                    ConnectionMode = ConnectionMode.FastLINOnly;
                    AppComponents.RenrizaConfiguration.ConnectionMode= ConnectionMode.FastLINOnly;
                }
                CheckLin.Visibility = Visibility.Collapsed;
            }

            ResetTimeText.Text = AppComponents.RenrizaConfiguration.ResetDuration2.ToString();
            // The stored LinDelay is an index into these six entries, so their order must not
            // change.
            LinDelay.Items.Add("2ms");
            LinDelay.Items.Add("6ms");
            LinDelay.Items.Add("11ms");
            LinDelay.Items.Add("17ms");
            LinDelay.Items.Add("75ms");
            LinDelay.Items.Add("90ms");
            LinDelay.SelectedIndex = AppComponents.RenrizaConfiguration.LinDelay;
        }

        /// <summary>
        /// Names are added in settings order, so a combo index equals an index into Targets;
        /// RefreshSettings depends on this. If no name matches, nothing is selected and the flags
        /// keep their previous values.
        /// </summary>
        private void LoadTargets() {
            comboTarget.Items.Clear();
            int index = 0;
            foreach (TargetConfig tc in AppComponents.XmlSettings.Targets) {
                comboTarget.Items.Add(tc.Name);
                if (TargetName != null && tc.Name == TargetName) {
                    comboTarget.SelectedIndex = index; 
                    IsFast         = tc.IsFast;
                    Is8Bit         = tc.Is8Bit;
                    LinNotSupported= tc.LinNotSupported;
                    FixBaud115200  = tc.FixBaud115200;
                    RenrizaProtocol    = tc.RenrizaProtocol;
                }
                index++;
            }
        }

        private void LoadBaudrates() {
            UInt32 defaultBaud;
            // The combo text must parse as an unsigned integer here, or Parse throws.
            defaultBaud = UInt32.Parse(comboBaudrate.Text);
            comboBaudrate.Items.Clear();
            int index = 0;
            int ix = 0;
            // The combo was just cleared, so any SelectBaud call that ConnectionType makes finds
            // no items and does nothing.
            String protocolTyp = ConnectionType();
            foreach (Protocol prot in AppComponents.XmlSettings.Protocols) {
                // Only the first protocol whose type matches is used, because of the break below.
                // A flinOnly mode uses the flin entry.
                if (prot.Typ == protocolTyp || (prot.Typ==ModeFlin && protocolTyp==ModeFlinOnly)) {
                    ix = 0;
                    foreach (Baudrate bd in prot.Bauds) {
                        UInt32 rate = UInt32.Parse(bd.val);
                        // Filters the rates. A fixed target keeps only 115200. A V1 protocol drops
                        // rates above 115200. Otherwise flin keeps 38400 and rates from 115200 up,
                        // and uart keeps rates from 115200 up. Example for flin on a non-V1
                        // target: 19200, 38400, 115200, 230400 becomes 38400, 115200, 230400.
                        if (!FixBaud115200 || rate == 115200) {
                            if (RenrizaProtocol == RenrizaProtocol.V1) {
                                if (rate > 115200) {
                                    continue;
                                }
                            } else if (prot.Typ == ModeFlin) {
                                if (rate != 38400 && rate < 115200) {
                                    continue;
                                }
                            } else if (prot.Typ == ModeUart) {
                                if (rate < 115200) {
                                    continue;
                                }
                            }
                            // ix counts only the rates added, so index matches the position in the
                            // combo; with preferred 115200 in the example above, index is 1. If
                            // the preferred rate is filtered out, index stays 0 and the first rate
                            // is selected.
                            if (defaultBaud == rate) {
                                index = ix;
                            }
                            comboBaudrate.Items.Add(rate);
                            ix++;
                        }
                    }
                    break;
                }
            }
            comboBaudrate.SelectedIndex = index;
        }

        /// <summary>
        /// Maps ConnectionMode to a protocol type string, with side effects. It turns UART into
        /// FastLINOnly when UART is not allowed, sets the LIN checkbox, and may select 115200.
        /// FastLINOnly on a target that is not fast returns plain flin. Any unlisted mode returns
        /// an empty string, which matches no protocol.
        /// </summary>
        private String ConnectionType() {
            String type = "";
            if (!AppComponents.RenrizaConfiguration.IsUartAllowed && ConnectionMode == ConnectionMode.UART) {
                ConnectionMode = ConnectionMode.FastLINOnly;
            }
            switch (ConnectionMode) {
                case ConnectionMode.NormalLIN:
                    type = ModeLin;
                    break;
                case ConnectionMode.FastLIN:
                    type = ModeFlin;
                    if (IsFast) {
                        if (LinNotSupported || AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V2) {
                            CheckLin.Visibility = Visibility.Collapsed;
                        } else {
                            CheckLin.Visibility = Visibility.Visible;
                        }
                        CheckLin.IsChecked = true;
                        SelectBaud(115200);
                    }
                    break;
                case ConnectionMode.FastLINOnly:
                    if (IsFast) {
                        type = ModeFlinOnly;
                        CheckLin.Visibility = Visibility.Collapsed;
                        CheckLin.IsChecked = false;
                        SelectBaud(115200);
                    } else {
                        type = ModeFlin;
                        CheckLin.Visibility = Visibility.Collapsed;
                    }
                    break;
                case ConnectionMode.UART:
                    type = ModeUart;
                    break;
                default:
                    break;
            }
            return type;
        }

        /// <summary>
        /// A fixed-rate target always asks for 115200. Nothing changes if the combo is empty,
        /// already shows the rate, or does not list it. Items are UInt32 values, so the foreach
        /// cast holds.
        /// </summary>
        private void SelectBaud(UInt32 baud) {
            if (FixBaud115200 && baud != 115200) {
                baud = 115200;
            }
            if (comboBaudrate.Items != null && comboBaudrate.Items.Count > 0) {
                if (UInt32.Parse(comboBaudrate.Text) != baud) {
                    foreach (UInt32 u in comboBaudrate.Items) {
                        if (u == baud) {
                            comboBaudrate.SelectedItem = u;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// UART is left out when it is not allowed, and NormalLIN is left out for targets without
        /// LIN. ix counts only listed entries, so index is the combo position of the entry matching
        /// the current type, or 0 if none matches.
        /// </summary>
        private void LoadProtocols() {
            comboProtocol.Items.Clear();
            int index = 0;
            int ix = 0;
            String protocolTyp = ConnectionType();
            // Throws away any visibility that ConnectionType set, so only the loop below decides
            // it.
            CheckLin.Visibility = Visibility.Collapsed;
            foreach (Protocol prot in AppComponents.XmlSettings.Protocols) {
                if (!(prot.Typ == ModeLin && LinNotSupported)){ 
                    if(!(prot.Typ == ModeUart && !AppComponents.RenrizaConfiguration.IsUartAllowed)) { 
                        comboProtocol.Items.Add(prot.Name);
                        if (prot.Typ == protocolTyp || (prot.Typ==ModeFlin && protocolTyp==ModeFlinOnly)) {
                            index = ix;
                            // The checkbox appears only for a fast target on a flin type with LIN
                            // supported and the configured protocol not V2. It is checked when the
                            // type is flin (LIN on) rather than flinOnly.
                            if (IsFast && protocolTyp.Contains(ModeFlin) && !LinNotSupported) {
                                if (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V2) {
                                    CheckLin.Visibility = Visibility.Collapsed;
                                } else {
                                    CheckLin.Visibility = Visibility.Visible;
                                }
                                CheckLin.IsChecked = protocolTyp == ModeFlin;
                            }
                        }
                        ix++;
                    }
                }
            }
            comboProtocol.SelectedIndex = index;
        }

        private void CancelConfig(object sender, RoutedEventArgs e) {
            Close();
        }

        /// <summary>
        /// Sets the LIN checkbox to match the current mode and target. Whenever the checkbox ends
        /// up unchecked, the baud list is rebuilt and 115200 is selected.
        /// </summary>
        private void CheckFastLin() {
            if (LinNotSupported) {
                CheckLin.Visibility = Visibility.Visible;
                CheckLin.IsChecked = false;
                LoadBaudrates();
                SelectBaud(115200);
            } else if (!IsFast || (ConnectionMode != ConnectionMode.FastLIN && ConnectionMode != ConnectionMode.FastLINOnly)) {
                CheckLin.Visibility = Visibility.Collapsed;
            } else {
                if (RenrizaProtocol == RenrizaProtocol.V2) {
                    CheckLin.Visibility = Visibility.Collapsed;
                    CheckLin.IsChecked  = false;
                } else {
                    CheckLin.Visibility = Visibility.Visible;
                    CheckLin.IsChecked = (ConnectionMode == ConnectionMode.FastLIN);
                }
                if (CheckLin.IsChecked == false) {
                    LoadBaudrates();
                    SelectBaud(115200);
                }
            }
        }

        private void SetConfig(object sender, RoutedEventArgs e) {
            // Only the chosen values are stored here; ShowAndApply writes ConnectionMode and
            // Baudrate into the configuration after the dialog returns true.
            Baudrate = Int32.Parse(comboBaudrate.Text);
            TargetName = comboTarget.Text;
            NvmSize = 0;
            RamSize = 0;
            // The target is found by name. NVM and RAM sizes stay 0 and the configured target name
            // is left unchanged if no target matches.
            foreach (TargetConfig tc in AppComponents.XmlSettings.Targets) {
                if (tc.Name == TargetName) {
                    NvmSize           = Utils.ConvertHex(tc.NVM);
                    RamSize           = Utils.ConvertHex(tc.RAM);
                    Is8Bit            = tc.Is8Bit;
                    IsFast            = tc.IsFast;
                    LinNotSupported   = tc.LinNotSupported;
                    RenrizaProtocol       = tc.RenrizaProtocol;
                    AppComponents.RenrizaConfiguration.TargetName = TargetName;
                    break;
                }
            }
            foreach (Protocol prot in AppComponents.XmlSettings.Protocols) {
                if (prot.Name == comboProtocol.Text) {
                    if (prot.Typ == ModeLin) {
                        ConnectionMode = ConnectionMode.NormalLIN;
                    } else if (prot.Typ == ModeFlin) {
                        // A fast target uses FastLINOnly when its protocol is V2, when LIN is
                        // unsupported, or when the checkbox is not ticked. A flin protocol on a
                        // target that is not fast stays FastLIN.
                        if (IsFast && (RenrizaProtocol == RenrizaProtocol.V2 || CheckLin.IsChecked != true || LinNotSupported)) {
                            ConnectionMode = ConnectionMode.FastLINOnly;
                        } else {
                            ConnectionMode = ConnectionMode.FastLIN;
                        }
                    } else if (prot.Typ == ModeUart) {
                        ConnectionMode = ConnectionMode.UART;
                    }
                    break;
                }
            }

            // Index 0 means V33; any other index means V50.
            AppComponents.CommonDataViewModel.VoltageType = (comboVoltage.SelectedIndex == 0) ? RenrizaConfiguration.OutputVoltageType.V33 : RenrizaConfiguration.OutputVoltageType.V50;

            UInt32 val;
            val = 0;
            // Text that is not an unsigned integer leaves the stored reset duration unchanged.
            if (UInt32.TryParse(ResetTimeText.Text, out val)) {
                AppComponents.RenrizaConfiguration.ResetDuration2 = val;
            }

            // Mirrors WindowLoaded: 1 is On, 2 is Reset, and every other index, including -1, is
            // Off.
            switch (comboPinVs.SelectedIndex) {
                case 1:
                    AppComponents.RenrizaConfiguration.VsFunction = PnVsFunction.On;
                    break;
                case 2:
                    AppComponents.RenrizaConfiguration.VsFunction = PnVsFunction.Reset;
                    break;
                default:
                    AppComponents.RenrizaConfiguration.VsFunction = PnVsFunction.Off;
                    break;
            }

            // Set before Close so that ShowDialog returns true to ShowAndApply.
            DialogResult = true;
            // Selecting a different target than the one selected at load sets the NAD to 255.
            if (comboTarget.SelectedIndex != savedTarget) {
                AppComponents.RenrizaConfiguration.Nad = 255;
            }
            // Without a selection (-1), the stored delay is kept.
            if (LinDelay.SelectedIndex >= 0) {
                AppComponents.RenrizaConfiguration.LinDelay = LinDelay.SelectedIndex;
            }

            Close();
        }

        private void RefreshBaudrates(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { 
            RefreshContent(); 
        }
        
        /// <summary>
        /// Handles a protocol change. It works out the new ConnectionMode, then updates the
        /// checkbox and the baud list in that order.
        /// </summary>
        private void RefreshContent() {
            if (_initialized == false) {
                return;
            }
            if (comboProtocol.SelectedIndex == -1) { 
                return; 
            }
            // The combo leaves some protocols out, so the entry is found by its name. Text still
            // holds the old name during SelectionChanged, so SelectedItem is used.
            String Typ = AppComponents.XmlSettings.Protocols.Find(p => p.Name == (String)comboProtocol.SelectedItem).Typ;
            // A target without LIN is forced to flinOnly for every type except uart.
            if (LinNotSupported && Typ!=ModeUart) {
                Typ = ModeFlinOnly;
            }
            if (Typ == ModeLin) {
                ConnectionMode = ConnectionMode.NormalLIN;
            } else if (Typ == ModeFlin) {
                // With a visible but unchecked checkbox, flin means FastLINOnly; a hidden checkbox
                // gives FastLIN.
                if (CheckLin.Visibility == Visibility.Visible && CheckLin.IsChecked != true) {
                    ConnectionMode = ConnectionMode.FastLINOnly;
                } else {
                    ConnectionMode = ConnectionMode.FastLIN;
                }
            } else if (Typ == ModeFlinOnly) {
                ConnectionMode = ConnectionMode.FastLINOnly;
            } else {
                ConnectionMode = ConnectionMode.UART;
            }
            CheckFastLin();
            LoadBaudrates();
        }

        private void RefreshProtocols(object sender, System.Windows.Controls.SelectionChangedEventArgs e) { 
           
            if (_initialized == false) {
                return;
            }
            if (comboTarget.SelectedIndex == -1) { 
                return; 
            }
            RefreshSettings();
        }

        /// <summary>
        /// Indexes Targets by the combo position, which relies on LoadTargets adding names in list
        /// order.
        /// </summary>
        private void RefreshSettings() {
            IsFast         = AppComponents.XmlSettings.Targets[comboTarget.SelectedIndex].IsFast;
            Is8Bit         = AppComponents.XmlSettings.Targets[comboTarget.SelectedIndex].Is8Bit;
            LinNotSupported= AppComponents.XmlSettings.Targets[comboTarget.SelectedIndex].LinNotSupported;
            FixBaud115200  = AppComponents.XmlSettings.Targets[comboTarget.SelectedIndex].FixBaud115200;
            RenrizaProtocol    = AppComponents.XmlSettings.Targets[comboTarget.SelectedIndex].RenrizaProtocol;
            LoadProtocols();
            if (LinNotSupported) {
                CheckLin.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// _initialized is set first so that the Vs selection below runs its handler and shows the
        /// matching picture.
        /// </summary>
        private void WindowLoaded(object sender, RoutedEventArgs e) {
            _initialized = true;
            switch (AppComponents.RenrizaConfiguration.VsFunction) {
                case PnVsFunction.On:
                    comboPinVs.SelectedIndex = 1;
                    break;
                case PnVsFunction.Reset:
                    comboPinVs.SelectedIndex = 2;
                    break;
                default:
                    comboPinVs.SelectedIndex = 0;
                    break;
            }
            savedNAD = AppComponents.RenrizaConfiguration.Nad;
            RefreshSettings();
            CheckFastLin();
            LoadBaudrates();
            // Recorded after the refresh, so it holds the target selected at load time.
            savedTarget = comboTarget.SelectedIndex;
            LinDelay.SelectedIndex = AppComponents.RenrizaConfiguration.LinDelay;
        }

        /// <summary>
        /// Handles the LIN checkbox. It selects 115200 when LIN is unavailable, the rate is fixed,
        /// or the box is unchecked; otherwise it caps NormalLIN at 19200, so 38400 becomes 19200.
        /// </summary>
        private void CheckFastBaud(object sender, RoutedEventArgs e) {
            if (LinNotSupported || FixBaud115200 || CheckLin.IsChecked == false) {
                SelectBaud(115200);
            } else {
                UInt32 baud = UInt32.Parse(comboBaudrate.Text);
                if (ConnectionMode == ConnectionMode.NormalLIN && baud > 19200) {
                    SelectBaud(19200);
                }
            }
        }

        /// <summary>
        /// Shows the dialog; on OK the connection settings go into the configuration, a loaded hex
        /// file is read again (its image depends on the target) and the change is announced.
        /// </summary>
        public static void ShowAndApply(Window owner) {
            ConfigWindow dlg = new ConfigWindow { Owner = owner };
            if (dlg.ShowDialog() == true) {
                // Only these two values are copied here; the others were written by SetConfig.
                AppComponents.RenrizaConfiguration.ConnectionMode = dlg.ConnectionMode;
                AppComponents.RenrizaConfiguration.Baudrate = dlg.Baudrate;
                // The hex file is reloaded only when one has a name.
                if (AppComponents.CommonDataViewModel.HexFile.Name != null)
                    AppComponents.CommonDataViewModel.LoadHexFile(AppComponents.CommonDataViewModel.HexFile.Name);
                AppComponents.ConfigurationChanged();
            }
        }

        /// <summary>
        /// Set while the dialog runs and read by ShowAndApply after OK.
        /// </summary>
        public ConnectionMode ConnectionMode { get; private set; }
        public int Baudrate { get; private set; }
        public String TargetName { get; private set; }
        public UInt32 NvmSize { get; private set; }
        public UInt32 RamSize { get; private set; }
        public Boolean Is8Bit { get; private set; }
        public Boolean IsFast { get; private set; }
        public Boolean LinNotSupported { get; private set; }
        public Boolean FixBaud115200 { get; private set; }
        public RenrizaProtocol RenrizaProtocol { get; set; }

        private void comboPinVs_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            if (_initialized == false) {
                return;
            }
            // Index 2 (Reset) shows the Vs timing picture, and every other index shows the reset
            // timing picture.
            if (comboPinVs.SelectedIndex == 2) {
                VsTimePicture.Visibility = Visibility.Visible;
                ResetTimePicture.Visibility = Visibility.Collapsed;
            } else {
                VsTimePicture.Visibility = Visibility.Collapsed;
                ResetTimePicture.Visibility = Visibility.Visible;
            }
        }
    }
}
