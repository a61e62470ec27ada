/*
 * Drives a chip's bootloader over an XmcCommander link. Connect opens and configures the link and
 * then enters the bootloader. After that, Erase, Download, Write, Verify, ReadOut, the 100TP page
 * calls, Protection and Run each build a handler for the configured protocol (V1 or V2) and
 * connection mode, and issue that handler's commands on the same commander. These operations take
 * a process-wide Mutex through Reserve and Release, keep their outcome in _lastCommandSuccess,
 * LastErrorCode and LastErrorCode2, and call CheckError, which clears IsConnected after a fatal
 * USB error. Baud rate, NVM bounds, erase bounds and modes come from
 * AppComponents.RenrizaConfiguration, while data to write or compare comes from the hex file in
 * AppComponents.CommonDataViewModel.
 */
using System;
using System.Runtime;
using System.Threading;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using GaldaTro.FrameGenerator;
using GaldaTro.Settings;

namespace GaldaTro.BootstrapLoader
{
    /// <summary>
    /// One instance owns one commander and one mutex. Handler objects are created afresh for each
    /// operation and given the same commander, so between calls only the commander, the flags,
    /// FwVersion and the error codes carry over.
    /// </summary>
    public class RenrizaInterface
    {
        /// <summary>
        /// Unnamed and created unowned, so it only orders callers inside this process. Reserve
        /// waits on it and Release frees it.
        /// </summary>
        private Mutex _mutex;
        /// <summary>
        /// Backing value of Success. Most operations clear it on entry, so an early return reads as
        /// failure.
        /// </summary>
        private bool _lastCommandSuccess;
        /// <summary>
        /// The one link to the hardware. Connect and GetVersionInfo open it; Disconnect and a
        /// failed Connect close it.
        /// </summary>
        private XmcCommander _xc;
        /// <summary>
        /// NAD passed to Connect, stored once the link has opened.
        /// </summary>
        private byte _nad;

        /// <summary>
        /// True between a successful Reserve and the matching Release. Release checks it to decide
        /// whether the mutex must be freed.
        /// </summary>
        public bool IsExecuting { get; set; }
        public bool GuiMode { get; set; }
        public bool Verbose { get; set; }
        public bool Success { get { return _lastCommandSuccess; } }
        /// <summary>
        /// Holds LIN answer codes such as BasicFrame.LinAck. Many operations reset it to LinAck or
        /// LinTimeout on entry and then overwrite it with the handler's LinAnswer when a step
        /// fails.
        /// </summary>
        public ushort LastErrorCode { get; private set; }
        /// <summary>
        /// Signed second code. Some operations set it to -1 on entry and to 0 on success; otherwise
        /// it takes the handler's ErrorCode.
        /// </summary>
        public short LastErrorCode2 { get; private set; }
        /// <summary>
        /// Set by Connect and cleared by Disconnect, GetVersionInfo and CheckError. While it is
        /// set, IsReady returns true without asking the device.
        /// </summary>
        public bool IsConnected { get; set; }
        public VersionEntry FwVersion { get; set; }
        /// <summary>
        /// When not null at Connect time, it is handed to the commander with SetPattern before the
        /// bootloader is entered.
        /// </summary>
        public uint[] TestData { get; set; }

        #region methods general
        /// <summary>
        /// Starts unconnected, with a placeholder firmware entry whose text says it is not yet
        /// connected. It also sets UsbComm.LogMode, a static setting that applies to every user of
        /// UsbComm in the process, not only to this instance.
        /// </summary>
        public RenrizaInterface()
        {
            _mutex = new Mutex(false);
            FwVersion = new VersionEntry() {name = "XMC Firmware", v_major = 0, v_minor = 0, v_sub1 = 0, v_sub2 = 0, vtext = "(not yet connected)", id = "Firmware"};
            IsExecuting = false;
            TestData = null;
            GuiMode = true;
            Verbose = false;
            IsConnected = false;
            _xc = new XmcCommander();
            LastErrorCode = 0;
            UsbComm.LogMode = UsbComm.CommandoLogMode.TleFirmware;
        }
        /// <summary>
        /// Opens the link briefly with logging off, reads the firmware version into FwVersion and
        /// closes it again, so IsConnected ends false in both outcomes. If Open fails, FwVersion
        /// keeps its previous value.
        /// </summary>
        public void GetVersionInfo()
        {
            _xc.EnableLog = false;
            IsConnected = _xc.Open(1);
            if (IsConnected)
            {
                FwVersion = _xc.GetVersionInfo();
                _xc.Close();
                IsConnected = false;
            }
        }
        /// <summary>
        /// Returns true at once when already connected. Otherwise it opens the link, configures it
        /// with up to three tries, loads the answer timing table, the optional test pattern and the
        /// LIN/UART settings, then enters the bootloader. Any failure after Open closes the link
        /// and returns false. LastErrorCode is reset to LinAck first, so in this method only the
        /// bootloader entry can leave a different code.
        /// </summary>
        public bool Connect(byte nad, byte vsPin)
        {
            LastErrorCode = BasicFrame.LinAck;
            if (!IsConnected)
            {
                    _xc.PID = XmcCommander.RenrizaStickPid;
                _xc.EnableLog = Verbose;
                IsConnected = _xc.Open(1);
                if (IsConnected)
                {
                    _nad = nad;
                    bool configSuccess = false;
                    // The configured baud rate is saved because V2 in any mode but NormalLIN
                    // configures at 115200. It is restored right after Configure, so the delay
                    // table below is chosen by the configured rate, not by 115200.
                    int oldBaudrate = AppComponents.RenrizaConfiguration.Baudrate;
                    if (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V2)
                    {
                        if (AppComponents.RenrizaConfiguration.ConnectionMode != ConnectionMode.NormalLIN)
                            AppComponents.RenrizaConfiguration.Baudrate = 115200;
                    }
                    // Makes up to three Configure attempts with a 100 ms pause after each failure.
                    // The pause also follows the last try, so a complete failure costs about 300
                    // ms of sleep.
                    for (int retry = 0; retry < 3; retry++)
                    {
                        configSuccess = _xc.Configure(_nad, vsPin);
                        if (configSuccess) break;
                        Thread.Sleep(100);
                    }
                    AppComponents.RenrizaConfiguration.Baudrate = oldBaudrate;
                    if (configSuccess)
                    {
                        FwVersion = _xc.GetVersionInfo();
                        if (IsConnected)
                        {
                            //setup the timing of RENRIZA answers
                            byte[] delayTable;
                            // The table is chosen by the restored baud rate in three bands: below
                            // 19200, from 19200 to below 38400, and 38400 or more. Each band has
                            // one eight-entry table for V1 and another for V2.
                            if (AppComponents.RenrizaConfiguration.Baudrate < 19200)
                            {
                                delayTable = (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1) ?
                                    new byte[] { 0, 6, 12, 25, 40, 80, 180, 0xFF } :
                                    new byte[] { 0, 4, 8, 20, 30, 80, 180, 0xFF };
                            }
                            else if (AppComponents.RenrizaConfiguration.Baudrate < 38400)
                            {
                                delayTable = (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1) ?
                                    new byte[] { 0, 3, 5, 10, 25, 30, 120, 200 } :
                                    new byte[] { 0, 2, 4, 8, 20, 30, 100, 180 };

                            }
                            else
                            {
                                delayTable = (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1) ?
                                    new byte[] { 0, 1, 3, 5, 25, 30, 80, 150 } :
                                    new byte[] { 0, 1, 3, 5, 25, 30, 80, 120 };
                            }
                            //add some ms to the standard timing to compensate bad RENRIZA drivers
                            if (AppComponents.RenrizaConfiguration.SlowDown != 0)
                            {
                                // Entry 0 is left as it is; entry i gets i times SlowDown added
                                // and is capped at 0xFF. With SlowDown 20, entry 7 gains 140, so
                                // any entry 7 above 115 ends at 0xFF.
                                for (uint i = 1; i < delayTable.Length; i++)
                                {
                                    uint val = delayTable[i] + (uint)(i * AppComponents.RenrizaConfiguration.SlowDown);
                                    if (val > 0xFF)
                                        val = 0xFF;
                                    delayTable[i] = (byte)val;
                                }
                            }
                            // A failed SetDelayTable leaves IsConnected false. That skips the
                            // pattern, the LIN/UART setup and the bootloader entry, and leads to
                            // Close below.
                            IsConnected = _xc.SetDelayTable(delayTable);
                        }
                        //if the pattern for pattern download is defined then hand it to the TLE
                        if (IsConnected && TestData != null)
                        {
                            _xc.SetPattern(TestData);
                        }
                        if (IsConnected)
                        {
                            bool lastResult = true;
                            // V1 sets LIN config 2, then UART config 2 only if the first call
                            // succeeded. The && short-circuit enters the bootloader only when both
                            // succeeded.
                            if (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1)
                            {
                                //set the uart controller to the expected settings (08N1) for the LIN RENRIZA V1.x driver detection and then for auto detection of the RENRIZA driver
                                lastResult = _xc.SetLinConfig(2);
                                if (lastResult)
                                    lastResult = _xc.SetUartConfig(2);
                                IsConnected = lastResult && EnterBootLoader(nad);
                            }
                            else
                            {
                                // V2 sets LIN config 3, and a UART setting only after that
                                // succeeds. The bootloader entry below is skipped if either call
                                // failed.
                                lastResult = _xc.SetLinConfig(3);
                                if (lastResult)
                                {
                                        //UART 08S4 is preferred as set hardware at TLE6259, but with passphrase only with 08S3 it works
                                        byte uart;
                                        // The /INV switch selects the UART setting: the value "1"
                                        // gives 4 and any other value gives 7. Without the switch,
                                        // 7 is used.
                                        if (App.CommandLineArgs.Contains("/INV"))
                                            uart = App.CommandLineArgs["/INV"].ToString() == "1" ? (byte)4 : (byte)7;
                                        else
                                            uart = 7;
                                    if (AppComponents.RenrizaConfiguration.Passphrase.StartsWith("*"))
                                        lastResult = _xc.SetUartConfig(uart);
                                    else
                                        lastResult = _xc.SetUartConfig(uart);
                                }
                                //the start of RENRIZA V2 is LIN independent, use Universal V2 RENRIZA driver
                                IsConnected = lastResult && EnterBootLoader2(nad);
                            }
                        }
                        // Catches every failure after Open in this branch: the delay table, the
                        // LIN/UART settings or the bootloader entry. All of them end with the link
                        // closed.
                        if (!IsConnected)
                        {
                            _xc.Close();
                        }
                    }
                    else
                    {
                        // All three Configure attempts failed. The link is closed and the method
                        // returns false.
                        _xc.Close();
                        IsConnected = false;
                    }
                }
            }
            return IsConnected;
        }

        /// <summary>
        /// Sets the stick PID on the commander even when already connected. While connected it
        /// answers true without querying the device.
        /// </summary>
        public bool IsReady()
        {
            _xc.PID = XmcCommander.RenrizaStickPid;
            if (IsConnected) return true;
            return _xc.IsReady();
        }

        /// <summary>
        /// disconnects the software and TLE from the chip
        /// </summary>
        /// <returns></returns>
        public bool Disconnect()
        {
            // Resets LastErrorCode so a stale error does not outlive the session. The return value
            // is whatever Close reports.
            LastErrorCode = BasicFrame.LinAck;
            IsConnected = false;
            return _xc.Close();
        }
        /// <summary>
        /// activate the bootloader in single threaded environment
        /// at first (outside this function) busy must be confirmed, 
        /// then enter the bootloader
        /// at last (outside this function) busy flag must be freed
        /// </summary>
        /// <returns>true on success</returns>
        private bool EnterBootLoader(byte nad)
        {
            // Each mode builds its own V1 handler on the shared commander and gives it the NAD. A
            // protection answer still counts as success and only adds an info message.
            // LastErrorCode changes only on failure, so on success it keeps the LinAck set by
            // Connect. Without a configuration no handler runs and false is returned.
            _lastCommandSuccess = false;
            string errorText = "";
            AppComponents.SetProgressValue(0);

            if (AppComponents.RenrizaConfiguration != null)
            {
                AppComponents.CommonDataViewModel.AddApplicationMessage("RENRIZA", "starting bootloader...", AppComponents.MessageColorInfo);

                ConnectionMode mode = AppComponents.RenrizaConfiguration.ConnectionMode;
                switch (mode)
                {
                    case ConnectionMode.NormalLIN:
                        RenrizaNormalLin normalRenriza = new RenrizaNormalLin(_xc);
                        normalRenriza.SetNadForConnect(nad);
                        if (normalRenriza.EnterBootLoader())
                        {
                            _lastCommandSuccess = true;
                            if (normalRenriza.LinAnswer == BasicFrame.LinProtectionError)
                                AppComponents.CommonDataViewModel.AddApplicationMessage("RENRIZA", "connected but protection is set", AppComponents.MessageColorInfo);
                        }
                        else
                        {
                            // errorText is not filled in this mode, so a NormalLIN failure message
                            // ends right after "cannot connect:".
                            LastErrorCode = normalRenriza.LinAnswer;
                        }
                        break;
                    // V1 has one fast handler: FastLIN and FastLINOnly both use RenrizaFastLin.
                    case ConnectionMode.FastLIN:
                    case ConnectionMode.FastLINOnly:
                        RenrizaFastLin fastRenriza = new RenrizaFastLin(_xc);
                        fastRenriza.SetNadForConnect(nad);
                        if (fastRenriza.EnterBootLoader())
                        {
                            _lastCommandSuccess = true;
                            if (fastRenriza.LinAnswer == BasicFrame.LinProtectionError)
                                AppComponents.CommonDataViewModel.AddApplicationMessage("RENRIZA", "connected but protection is set", AppComponents.MessageColorInfo);
                        }
                        else
                        {
                            errorText = fastRenriza.GetErrorText();
                            LastErrorCode = fastRenriza.LinAnswer;
                        }
                        break;
                    case ConnectionMode.UART:
                        RenrizaUart uartRenriza = new RenrizaUart(_xc);
                        uartRenriza.SetNadForConnect(nad);
                        if (uartRenriza.EnterBootLoader())
                        {
                            _lastCommandSuccess = true;
                        }
                        else
                        {
                            errorText = uartRenriza.GetErrorText();
                            LastErrorCode = uartRenriza.LinAnswer;
                        }
                        break;
                }
            }
            // The error message depends on LastErrorCode, not on _lastCommandSuccess.
            if (LastErrorCode != BasicFrame.LinAck)
                AppComponents.CommonDataViewModel.AddApplicationMessage("RENRIZA", "cannot connect: " + errorText, AppComponents.MessageColorError);
            // May clear IsConnected when the commander reports a fatal USB error during entry.
            CheckError();

            return _lastCommandSuccess;
        }
        /// <summary>
        /// activate the bootloader in single threaded environment
        /// at first (outside this function) busy must be confirmed, 
        /// then enter the bootloader
        /// at last (outside this function) busy flag must be freed
        /// </summary>
        /// <returns>true on success</returns>
        private bool EnterBootLoader2(byte nad)
        {
            // LastErrorCode2 starts at -1. It takes the handler's ErrorCode on failure and is set
            // to 0 further down only when entry succeeded.
            _lastCommandSuccess = false;
            LastErrorCode2 = -1;
            string errorText = "";
            AppComponents.SetProgressValue(0);

            if (AppComponents.RenrizaConfiguration != null)
            {
                AppComponents.CommonDataViewModel.AddApplicationMessage("RENRIZA", "starting bootloader...", AppComponents.MessageColorInfo);

                ConnectionMode mode = AppComponents.RenrizaConfiguration.ConnectionMode;
                switch (mode)
                {
                    case ConnectionMode.NormalLIN:
                        RenrizaNormalLin2 normalRenriza = new RenrizaNormalLin2(_xc);
                        normalRenriza.SetNadForConnect(nad);
                        if (normalRenriza.EnterBootLoader())
                        {
                            _lastCommandSuccess = true;
                            // NormalLIN checks for LinProtectionError2 here, while FastLIN below
                            // checks for LinProtectionError. FastLINOnly and UART show no
                            // protection message.
                            if (normalRenriza.LinAnswer == BasicFrame.LinProtectionError2)
                                AppComponents.CommonDataViewModel.AddApplicationMessage("RENRIZA", "connected but protection is set", AppComponents.MessageColorInfo);
                        }
                        else
                        {
                            errorText = normalRenriza.GetErrorText();
                            LastErrorCode = normalRenriza.LinAnswer;
                            LastErrorCode2 = normalRenriza.ErrorCode;
                        }
                        break;
                    case ConnectionMode.FastLIN:
                        RenrizaFastLin2 fastRenriza = new RenrizaFastLin2(_xc);
                        fastRenriza.SetNadForConnect(nad);
                        if (fastRenriza.EnterBootLoader())
                        {
                            _lastCommandSuccess = true;
                            if (fastRenriza.LinAnswer == BasicFrame.LinProtectionError)
                                AppComponents.CommonDataViewModel.AddApplicationMessage("RENRIZA", "connected but protection is set", AppComponents.MessageColorInfo);
                        }
                        else
                        {
                            errorText = fastRenriza.GetErrorText();
                            LastErrorCode = fastRenriza.LinAnswer;
                            LastErrorCode2 = fastRenriza.ErrorCode;
                        }
                        break;
                    case ConnectionMode.FastLINOnly:
                        // FastLINOnly uses the same RenrizaFastLin2 handler as FastLIN and differs
                        // only in skipping the protection check.
                        RenrizaFastLin2 fastLin = new RenrizaFastLin2(_xc);
                        fastLin.SetNadForConnect(nad);
                        if (fastLin.EnterBootLoader())
                        {
                            _lastCommandSuccess = true;
                        }
                        else
                        {
                            errorText = fastLin.GetErrorText();
                            LastErrorCode = fastLin.LinAnswer;
                            LastErrorCode2 = fastLin.ErrorCode;
                        }
                        break;
                    case ConnectionMode.UART:
                        // The V2 UART handler is the only one here that is not given the NAD.
                        RenrizaUart2 uartRenriza = new RenrizaUart2(_xc);
                        if (uartRenriza.EnterBootLoader())
                        {
                            _lastCommandSuccess = true;
                        }
                        else
                        {
                            errorText = uartRenriza.GetErrorText();
                            LastErrorCode = uartRenriza.LinAnswer;
                            LastErrorCode2 = uartRenriza.ErrorCode;
                        }
                        break;
                }
            }
            if (LastErrorCode != BasicFrame.LinAck)
                AppComponents.CommonDataViewModel.AddApplicationMessage("RENRIZA", "cannot connect: " + errorText, AppComponents.MessageColorError);
            // Success reads _lastCommandSuccess, so a successful entry resets the second code from
            // -1 to 0.
            if (Success) LastErrorCode2 = 0;
            CheckError();

            return _lastCommandSuccess;
        }
        /// <summary>
        /// erase the flash memory
        /// </summary>
        public void Erase()
        {
            // LastErrorCode starts as LinGenericError. Each erase routine below resets it on entry
            // and may set it again from the handler, so the final value comes from the routine
            // that ran.
            LastErrorCode = BasicFrame.LinGenericError;
            AppComponents.SetProgressValue(0);
            _lastCommandSuccess = false;

            //single threading lock, program exit after deployment even if mutex not released:
            //renriza file is fed by another call of this function
            while (!Reserve()) ;

            //erase area defined by app config
            if (AppComponents.CommonDataViewModel.ExpertMode && AppComponents.RenrizaConfiguration.EraseMode == EraseMode.range)
            {
                // Expert mode with EraseMode.range erases exactly EraseStart to EraseEnd from the
                // configuration, through EraseRange, which splits the work at 4 KB sector
                // boundaries.
                LogMessage("RENRIZA erase", string.Format("range 0x{0:X8}-0x{1:X8}", AppComponents.RenrizaConfiguration.EraseStart, AppComponents.RenrizaConfiguration.EraseEnd), AppComponents.MessageColorInfo);
                _lastCommandSuccess = EraseRange(AppComponents.RenrizaConfiguration.EraseStart, AppComponents.RenrizaConfiguration.EraseEnd);
            }
            //erase used range defined by hex file
            else if (AppComponents.CommonDataViewModel.ExpertMode && AppComponents.RenrizaConfiguration.EraseMode == EraseMode.used)
            {
                LogMessage("RENRIZA erase", string.Format("used pages 0x{0:X8}-0x{1:X8}", AppComponents.RenrizaConfiguration.EraseStart, AppComponents.RenrizaConfiguration.EraseEnd), AppComponents.MessageColorInfo);
                // EraseUsed replaces EraseStart and EraseEnd in the configuration with the
                // page-aligned bounds of the hex file before erasing.
                _lastCommandSuccess = EraseUsed();
            }
            //erase full chip
            else
            {
                // Reached when expert mode is off, or when EraseMode is neither range nor used.
                // From here EraseFull therefore erases the full chip in both cases.
                LogMessage("RENRIZA erase", "full chip", AppComponents.MessageColorInfo);
                _lastCommandSuccess = EraseFull();
            }
            // On failure LastErrorCode2 keeps the handler code stored by the erase routine.
            if (_lastCommandSuccess) LastErrorCode2 = 0;
            CheckError();
            Release();
        }
        /// <summary>
        /// program one NAC-NAD scheme in PFLASH
        /// </summary>
        /// <param name="nac"></param>
        /// <param name="nad"></param>
        /// <returns>true on success</returns>
        public bool ProgramNacNad(byte nac, byte nad, bool fast)
        {
            // Returns false without touching the error codes when not connected. V2 goes to
            // ProgramNacNad2, which uses the fast flag.
            if(!IsConnected)
                return false;
            //Generic V2 RENRIZA driver
            if (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V2)
            {
                return ProgramNacNad2(nac, nad, fast);
            }

            RenrizaNormalLin renriza;
            // V1 has no FastLINOnly case here, so that mode and UART both use the RenrizaUart handler.
            // The fast flag only takes effect for V2.
            switch (AppComponents.RenrizaConfiguration.ConnectionMode)
            {
                case ConnectionMode.NormalLIN:
                    renriza = new RenrizaNormalLin(_xc);
                    break;
                case ConnectionMode.FastLIN:
                    renriza = new RenrizaFastLin(_xc);
                    break;
                case ConnectionMode.UART:
                default:
                    renriza = new RenrizaUart(_xc);
                    break;
            }
            // The V1 handler call does not take the fast flag. On failure the handler's error text
            // is shown to the user.
            if (!renriza.ProgramNacNad(nac, nad))
            {
                AppComponents.CommonDataViewModel.AddApplicationMessage("RENRIZA", "cannot write NAC / NAD, " + renriza.GetErrorText(), AppComponents.MessageColorError);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Has no connection check of its own; Download calls it straight after a V2 download.
        /// NormalLIN and FastLIN get their V2 handlers, and every other mode, FastLINOnly included,
        /// gets RenrizaUart2.
        /// </summary>
        public bool ProgramNacNad2(byte nac, byte nad, bool fast)
        {
            RenrizaNormalLin2 renriza;
            switch (AppComponents.RenrizaConfiguration.ConnectionMode)
            {
                case ConnectionMode.NormalLIN:
                    renriza = new RenrizaNormalLin2(_xc);
                    break;
                case ConnectionMode.FastLIN:
                    renriza = new RenrizaFastLin2(_xc);
                    break;
                default:
                    renriza = new RenrizaUart2(_xc);
                    break;
            }
            bool success = renriza.ProgramNacNad(nac, nad, fast);
            // Copied whether or not the call succeeded, so a success also refreshes the second
            // code.
            LastErrorCode2 = renriza.ErrorCode;
            if (!success)
            {
                AppComponents.CommonDataViewModel.AddApplicationMessage("RENRIZA", "cannot write NAC / NAD, " + renriza.GetErrorText(), AppComponents.MessageColorError);
                return false;
            }
            return true;
        }

        /// <summary>
        /// read the NAC / NAD scheme from configuration
        /// </summary>
        /// <param name="nac"></param>
        /// <param name="nad"></param>
        /// <param name="fastLIN">true if normal LIN protocol with fast LIN baudrate</param>
        /// <returns>true on success</returns>
        public bool ReadNacNad(out byte nac, out byte nad,out bool fastLIN)
        {
            //if no NAC / NAD communication is available, just read it from configuration
            nac = AppComponents.RenrizaConfiguration.Nac;
            // The configuration values are the default result. The V1 NormalLIN early return
            // therefore reports them with fastLIN false.
            nad = AppComponents.RenrizaConfiguration.Nad;
            fastLIN = false;

            RenrizaNormalLin renriza;
            // V1 FastLIN reads through RenrizaFastLin and all other V1 modes through RenrizaUart.
            // V2 maps NormalLIN and FastLIN to their V2 handlers and everything else to
            // RenrizaUart2.
            if (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1)
            {                
                switch (AppComponents.RenrizaConfiguration.ConnectionMode)
                {
                    case ConnectionMode.NormalLIN:
                        //no way to read NAC / NAD without knowing the NAD if circuit is in normal LIN mode
                        return true;
                    case ConnectionMode.FastLIN:
                        renriza = new RenrizaFastLin(_xc);
                        break;
                    case ConnectionMode.UART:
                    default:
                        renriza = new RenrizaUart(_xc);
                        break;
                }
            }
            else
            {
                switch (AppComponents.RenrizaConfiguration.ConnectionMode)
                {
                    case ConnectionMode.NormalLIN:
                        renriza = new RenrizaNormalLin2(_xc);
                        break;
                    case ConnectionMode.FastLIN:
                        renriza = new RenrizaFastLin2(_xc);
                        break;
                    default:
                        renriza = new RenrizaUart2(_xc);
                        break;
                }
            }
            // NAC is read before NAD. A failure in either returns false with the handler's error
            // text, and the out values are then whatever GetNac or GetNad assigned.
            if (!renriza.GetNac(out nac, out fastLIN))
            {
                AppComponents.CommonDataViewModel.AddApplicationMessage("RENRIZA", "cannot read NAC, " + renriza.GetErrorText(), AppComponents.MessageColorError);
                return false;
            }
            // For example, a NAC of 0x3C read in fast mode is logged as "0x3C, fast LIN".
            LogMessage("RENRIZA get NAC", string.Format("0x{0:X2}, " + (fastLIN ?"fast LIN" : "LIN"), nac), AppComponents.MessageColorInfo);
            if (!renriza.GetNad(out nad))
            {
                AppComponents.CommonDataViewModel.AddApplicationMessage("RENRIZA", "cannot read NAD, " + renriza.GetErrorText(), AppComponents.MessageColorError);
                return false;
            }
            LogMessage("RENRIZA get NAD", string.Format("0x{0:X2}", nad), AppComponents.MessageColorInfo);
            return true;
        }

        /// <summary>
        /// program one flash page with verification
        /// used as service function
        /// needs the actual segment address
        /// if address is in RAM it will be written in
        /// blocks of 128 bytes
        /// </summary>
        /// <param name="start">start address of flash page</param>
        public void Write(uint start, uint end, byte[] data)
        {
            // Writes start to end in 128-byte steps under the mutex and passes data to the handler
            // at every step. Each step is sent to NVM or RAM and must finish its schedule before
            // the next one.
            LastErrorCode = BasicFrame.LinAck;
            AppComponents.SetProgressValue(0);
            _lastCommandSuccess = false;

            // The default of 500 ms applies to the fast LIN and UART modes.
            uint timeout = 500;
            bool writeFirst = true;
            //single threading lock, program exit after deployment even if mutex not released:
            //renriza file is fed by another call of this function
            while (!Reserve()) ;

            RenrizaNormalLin renriza = null;
            switch (AppComponents.RenrizaConfiguration.ConnectionMode)
            {
                case ConnectionMode.NormalLIN:
                    renriza = (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1) ? new RenrizaNormalLin(_xc) : new RenrizaNormalLin2(_xc);
                    // NormalLIN allows 3000 ms per step at 9600 baud and 1500 ms at any other
                    // rate.
                    timeout = (uint)((AppComponents.RenrizaConfiguration.Baudrate == 9600) ? 3000 : 1500);
                    break;
                case ConnectionMode.FastLIN:
                case ConnectionMode.FastLINOnly:
                    renriza = (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1) ? new RenrizaFastLin(_xc) : new RenrizaFastLin2(_xc);
                    break;
                case ConnectionMode.UART:
                default:
                    renriza = (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1) ? new RenrizaUart(_xc) : new RenrizaUart2(_xc);
                    break;
            }
            // Unsigned difference. When end is not above start the loop never runs, so the divisor
            // below is never zero inside it.
            uint totalCount = end - start;
            while (start < end)
            {
                AppComponents.SetProgressValue((int)(100 * (start - AppComponents.CommonDataViewModel.HexFile.LowestAddress) / totalCount));
                // IsInNvm is asked about the span from the current step up to end, so each step
                // chooses between NVM programming and RAM writing.
                if (AppComponents.RenrizaConfiguration.IsInNvm(start, end))
                {
                    // The third argument is false on the first step only and true on later ones;
                    // the fourth is always true here.
                    if (!renriza.ProgramNvm(start, data, !writeFirst, true))
                    {
                        // A handler failure releases the mutex and returns at once. On this path
                        // LastErrorCode2 is not copied and CheckError is not called.
                        LogMessage("Download", "NVM programming error at 0x" + start.ToString("X"), AppComponents.MessageColorError);
                        Release();
                        return;
                    }
                }
                else
                {
                    if (!renriza.WriteRam(start, data, !writeFirst))
                    {
                        LogMessage("Download", "RAM write error at 0x" + start.ToString("X"), AppComponents.MessageColorError);
                        Release();
                        return;
                    }
                }
                // A schedule timeout ends the loop with _lastCommandSuccess false. After the last
                // block has been confirmed, it holds true.
                _lastCommandSuccess = renriza.WaitForSchedule(timeout);
                if (!_lastCommandSuccess) 
                    break;
                writeFirst = false;
                start += 128;
            }
            LastErrorCode2 = renriza.ErrorCode;
            CheckError();
            Release();
        }
        /// <summary>
        /// DOWNLOAD command to send and program program data
        /// set address and program data via .net commander
        /// </summary>
        public void Download()
        {
            // Checks the hex file, then programs it under the mutex: DownloadLin for NormalLIN,
            // DownloadUart for every other mode. For V2 it then writes the hex file's NAC and NAD.
            LastErrorCode = BasicFrame.LinAck;
            AppComponents.SetProgressValue(0);
            _lastCommandSuccess = false;

            LogMessage("RENRIZA download", "hex file", AppComponents.MessageColorInfo);
            if (AppComponents.CommonDataViewModel.HexFile == null)
            {
                LogMessage("RENRIZA download", "no hex file loaded", AppComponents.MessageColorError);
                return;
            }
            // Outside expert mode both ends of the hex file must lie in NvmStart up to NvmStart +
            // NvmSize, end excluded. Example: NvmStart 0x10000 with NvmSize 0x8000 accepts 0x10000
            // to 0x17FFF, and a HighestAddress of 0x18000 is refused.
            if(!AppComponents.CommonDataViewModel.ExpertMode)
            {
                if(AppComponents.CommonDataViewModel.HexFile.LowestAddress < AppComponents.RenrizaConfiguration.NvmStart ||
                    AppComponents.CommonDataViewModel.HexFile.HighestAddress < AppComponents.RenrizaConfiguration.NvmStart ||
                    AppComponents.CommonDataViewModel.HexFile.LowestAddress >= AppComponents.RenrizaConfiguration.NvmStart + AppComponents.RenrizaConfiguration.NvmSize ||
                    AppComponents.CommonDataViewModel.HexFile.HighestAddress >= AppComponents.RenrizaConfiguration.NvmStart + AppComponents.RenrizaConfiguration.NvmSize)
                {
                    LogMessage("RENRIZA download", "hex file is not located in NVM", AppComponents.MessageColorError);
                    return;
                }
            }
            if (AppComponents.RenrizaConfiguration == null)
            {
                LogMessage("RENRIZA download", "invalid configuration", AppComponents.MessageColorError);
                return;
            }

            //single threading lock, program exit after deployment even if mutex not released:
            //renriza file is fed by another call of this function
            while (!Reserve()) ;
            // The choice depends only on whether the mode is NormalLIN; FastLIN, FastLINOnly and
            // UART all go to DownloadUart.
            _lastCommandSuccess = AppComponents.RenrizaConfiguration.ConnectionMode == ConnectionMode.NormalLIN ? DownloadLin() : DownloadUart();
            if(_lastCommandSuccess && AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V2)
            {
                // fast is true in every mode but NormalLIN.
                bool fast = AppComponents.RenrizaConfiguration.ConnectionMode != ConnectionMode.NormalLIN;
                byte nac = AppComponents.CommonDataViewModel.HexFile.Nac;
                byte nad = AppComponents.CommonDataViewModel.HexFile.Nad;
                _lastCommandSuccess = ProgramNacNad2(nac, nad, fast);
            }
            CheckError();
            Release();
        }
        /// <summary>
        /// write the 100 TP PFLASH sector via UART
        /// </summary>
        /// <param name="page">TP100 page number in range 0 to 15</param>
        /// <param name="data">128 bytes from settings, 50 added by TLE, 21 left and filled with 0xFF</param>
        public void WriteTp100Page(byte page, byte[] data)
        {
            // Does not take the mutex itself; WriteTp100PageV1 and WriteTp100PageV2 each take it
            // and release it.
            LastErrorCode = BasicFrame.LinAck;
            AppComponents.SetProgressValue(0);
            _lastCommandSuccess = false;

            LogMessage("RENRIZA write 100TP", "page " + page, AppComponents.MessageColorInfo);
            // Only the V1 NormalLIN combination is refused here, before anything is sent; V2
            // allows NormalLIN.
            if (AppComponents.RenrizaConfiguration.ConnectionMode == ConnectionMode.NormalLIN && AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1)
            {
                LogMessage("RENRIZA write 100TP", "100TP is not available in LIN mode!", AppComponents.MessageColorError);
                return;
            }
            // Arrays of 127 bytes or more keep only their first 127 bytes. A 128-byte array loses
            // its last byte, a 127-byte array is copied unchanged, and shorter arrays pass as they
            // are.
            if (data.Length >= 127)
            {
                LogMessage("RENRIZA Write 100TP", "reduce data size to 127 bytes", AppComponents.MessageColorInfo);
                byte[] reducedData = new byte[127];
                Array.Copy(data, reducedData, reducedData.Length);
                data = reducedData;
            }
            if (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1)
            {
                WriteTp100PageV1(page, data);
            }
            else
            {
                WriteTp100PageV2(page, data);
            }
            // Reports the outcome that the V1 or V2 routine left in _lastCommandSuccess.
            if (_lastCommandSuccess)
                LogMessage("RENRIZA write 100TP", "page " + page + " success", AppComponents.MessageColorInfo);
            else
                LogMessage("RENRIZA write 100TP", "is finished erroneous", AppComponents.MessageColorError);
        }
        /// <summary>
        /// write the 100 TP PFLASH sector via UART
        /// </summary>
        /// <param name="page">TP100 page number</param>
        /// <param name="data">128 bytes from settings, 50 added by TLE, 21 left and filled with 0xFF</param>
        private void WriteTp100PageV1(byte page, byte[] data)
        {
            //single threading lock, program exit after deployment even if mutex not released:
            //renriza file is fed by another call of this function
            while (!Reserve()) ;

            // Only called for V1, so the conditional yields a RenrizaUart here.
            RenrizaUart renriza = (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1) ? new RenrizaUart(_xc) : null;
            // Program100Tp starts the write. Only when it is accepted are the two answer frames
            // collected below.
            _lastCommandSuccess = renriza.Program100Tp(page, data);
            if (_lastCommandSuccess)
            {
                //wait for RENRIZA response
                byte[] rx;
                byte[] lin = { 0x01, 0x05 };    //header id and EOT id
                // Collects the answers for the ids in lin into rx. rx[0] is checked as the header
                // answer and rx[1] as the EOT answer, each against LinAck, and a mismatch is
                // logged with the received byte in hex.
                _lastCommandSuccess = _xc.GetUartFrames(lin, out rx);
                //check if communication was success
                if (_lastCommandSuccess && rx != null)
                {
                    if (rx[0] == BasicFrame.LinAck)
                    {
                        //success!
                        if (rx[1] == BasicFrame.LinAck)
                        {
                            _lastCommandSuccess = true;
                        }
                        else
                            LogMessage("Schedule", "LIN EOT answer " + rx[1].ToString("X2"), AppComponents.MessageColorError);
                    }
                    else
                        LogMessage("Schedule", "LIN header answer " + rx[0].ToString("X2"), AppComponents.MessageColorError); 
                }
                else
                    LogMessage("Schedule", "is finished erroneous", AppComponents.MessageColorError);
            }
            else
            {
                LogMessage("Schedule", "is not started", AppComponents.MessageColorError);
                // LastErrorCode takes the handler's answer only when Program100Tp fails. On the
                // frame path it keeps the LinAck set by WriteTp100Page.
                LastErrorCode = renriza.LinAnswer;
            }
            LastErrorCode2 = renriza.ErrorCode;
            CheckError();
            Release();
        }
        private void WriteTp100PageV2(byte page, byte[] data)
        {
            //single threading lock, program exit after deployment even if mutex not released:
            //renriza file is fed by another call of this function
            while (!Reserve()) ;

            // FastLIN and FastLINOnly share RenrizaFastLin2; UART and any other mode use
            // RenrizaUart2.
            RenrizaNormalLin2 renriza;
            switch (AppComponents.RenrizaConfiguration.ConnectionMode)
            {
                case ConnectionMode.NormalLIN:
                    renriza = new RenrizaNormalLin2(_xc);
                    break;
                case ConnectionMode.FastLIN:
                case ConnectionMode.FastLINOnly:
                    renriza = new RenrizaFastLin2(_xc);
                    break;
                case ConnectionMode.UART:
                default:
                    renriza = new RenrizaUart2(_xc);
                    break;
            }

            _lastCommandSuccess = renriza.Program100Tp(page, data);
            // Both codes come from the handler whatever the result.
            LastErrorCode = renriza.LinAnswer;
            LastErrorCode2 = renriza.ErrorCode;

            CheckError();
            Release();
        }
        /// <summary>
        /// verify the chip against the NVM of hex file
        /// </summary>
        public void Verify()
        {
            // Compares the chip with the hex file in one of three ways chosen by VerifyMode: CRCs
            // over runs of up to eight used 128-byte pages, one CRC over the whole device, or, as
            // the default, a byte-by-byte readback. The run time goes to the trace output.
            _lastCommandSuccess = false;
            LastErrorCode = BasicFrame.LinAck;
            AppComponents.SetProgressValue(0);
            DateTime t0 = DateTime.Now;
            //single threading lock, program exit after deployment even if mutex not released:
            //renriza file is fed by another call of this function
            while (!Reserve()) ;

            RenrizaNormalLin renriza = null;
            if (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1)
            {
                switch (AppComponents.RenrizaConfiguration.ConnectionMode)
                {
                    case ConnectionMode.NormalLIN:
                        // V1 NormalLIN can verify by CRC but not by readback. The readback case
                        // releases the mutex and returns with _lastCommandSuccess still false.
                        if (AppComponents.RenrizaConfiguration.VerifyMode != TargetConfig.VerifyMode.Readback)
                            renriza = new RenrizaNormalLin(_xc);
                        else
                        {
                            LogMessage("Verify", "not available in LIN mode!", AppComponents.MessageColorError);
                            Release();
                            return;
                        }
                        break;
                    case ConnectionMode.FastLIN:
                    case ConnectionMode.FastLINOnly:
                        renriza = new RenrizaFastLin(_xc);
                        break;
                    case ConnectionMode.UART:
                    default:
                        renriza = new RenrizaUart(_xc);
                        break;
                }
            }
            else
            {
                switch (AppComponents.RenrizaConfiguration.ConnectionMode)
                {
                    case ConnectionMode.NormalLIN:
                        renriza = new RenrizaNormalLin2(_xc);
                        break;
                    case ConnectionMode.FastLIN:
                    case ConnectionMode.FastLINOnly:
                        renriza = new RenrizaFastLin2(_xc);
                        break;
                    case ConnectionMode.UART:
                    default:
                        renriza = new RenrizaUart2(_xc);
                        break;
                }
            }
            LogMessage("RENRIZA verify", "flash content", AppComponents.MessageColorInfo);
            //reset the error counter if CRC verification is needed
            int totalErrorCount = 0;
            // Verification starts as a success, and each mode below clears it on a mismatch or a
            // failed read.
            _lastCommandSuccess = true;
            LastErrorCode = BasicFrame.LinAck;
            switch (AppComponents.RenrizaConfiguration.VerifyMode)
            {
                case TargetConfig.VerifyMode.PageCrc:
                    // The scan starts at the page that holds LowestAddress, aligned down to a
                    // 128-byte boundary.
                    uint addr = AppComponents.CommonDataViewModel.HexFile.LowestAddress & 0xFFFFFF80;
                    uint state = 0;
                    uint blockStart = 0;
                    uint pageCount = 0;
                    uint blockCount = 0;
                    while (addr < AppComponents.CommonDataViewModel.HexFile.HighestAddress)
                    {
                        // State 0 looks for a used page, state 1 extends the run until an unused
                        // page or eight pages, and state 2 verifies the run. Example: used pages
                        // at 0x1000, 0x1080 and 0x1100 with 0x1180 unused give blockStart 0x1000
                        // and pageCount 3; state 2 is reached on the pass that reads 0x1180.
                        switch (state)
                        {
                            case 0:
                                if (AppComponents.CommonDataViewModel.HexFile.GetPageState(addr) == NvmContent.NvmState.Used)
                                {
                                    blockStart = addr;
                                    pageCount = 1;
                                    state++;
                                }
                                break;
                            case 1:
                                if(AppComponents.CommonDataViewModel.HexFile.GetPageState(addr) == NvmContent.NvmState.Used)
                                {
                                    pageCount++;
                                    // Eight pages, 1024 bytes, is the longest run sent in one
                                    // Verify call. The page after such a run starts a new run from
                                    // state 0.
                                    if (pageCount == 8)
                                        state++;
                                }
                                else
                                    state++;
                                break;
                        }
                        addr += 128;
                        // A run still open when addr moves past HighestAddress is closed here so
                        // its pages are checked as well.
                        if (addr > AppComponents.CommonDataViewModel.HexFile.HighestAddress && state == 1)
                            state = 2;
                        if (state == 2)
                        {
                            // Counts verified pages so a progress message is logged only after
                            // more than 60 pages have gone by since the last one.
                            blockCount += pageCount;
                            uint[] expectedChecksum = new uint[pageCount];
                            uint verifyAddress = blockStart;
                            for (uint page = 0; page < pageCount; page++)
                            {
                                // One expected CRC per page, computed from the hex file with the
                                // configured CrcType.
                                expectedChecksum[page] = AppComponents.CommonDataViewModel.HexFile.GetPageCrc(verifyAddress, AppComponents.RenrizaConfiguration.CrcType);
                                verifyAddress += 128;
                            }
                            if (blockCount > 60)
                            {
                                LogMessage("Verify", "verifying at 0x" + blockStart.ToString("X8"), AppComponents.MessageColorInfo);
                                blockCount = 0;
                            }
                            AppComponents.SetProgressValue((int)((blockStart - AppComponents.CommonDataViewModel.HexFile.LowestAddress) * 100 / (AppComponents.CommonDataViewModel.HexFile.HighestAddress - AppComponents.CommonDataViewModel.HexFile.LowestAddress)));

                            bool crcFail = false;
                            uint[] actualCheckSum;
                            // The handler returns one CRC per page. The first page whose CRC
                            // differs stops the whole verification, and 0xFFFFFFFF is reported as
                            // a CRC the device could not calculate.
                            if (renriza.Verify(blockStart, expectedChecksum, out actualCheckSum))
                            {
                                for (int pageIndex = 0; pageIndex < pageCount; pageIndex++)
                                {
                                    if (actualCheckSum[pageIndex] != expectedChecksum[pageIndex])
                                    {
                                        crcFail = true;
                                        _lastCommandSuccess = false;
                                        LastErrorCode = BasicFrame.LinVerifyError;
                                        if (actualCheckSum[pageIndex] == 0xFFFFFFFF)
                                            LogMessage("Verify", "verify error at 0x" + (blockStart + pageIndex * 128L).ToString("X8") + ", cannot calculate flash CRC!", AppComponents.MessageColorError);
                                        else
                                            LogMessage("Verify", "verify error at 0x" + (blockStart + pageIndex * 128L).ToString("X8") + " flash CRC 0x" + actualCheckSum[pageIndex].ToString("X4") + " expected CRC is " + expectedChecksum[pageIndex].ToString("X4"), AppComponents.MessageColorError);
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // A rejected Verify call ends the CRC scan at once.
                                _lastCommandSuccess = false;
                                LastErrorCode = BasicFrame.LinVerifyError;
                                LogMessage("Verify", "cannot calculate flash CRC at 0x" + blockStart.ToString("X8"), AppComponents.MessageColorError);
                                break;
                            }
                            if (crcFail)
                                break;
                            // Resets the run so the next pass looks for a new used page.
                            state = 0;
                            pageCount = 0;
                        }
                    }
                    break;
                case TargetConfig.VerifyMode.DeviceCrc:
                    // One CRC over the whole hex file is checked by the handler. On success
                    // LastErrorCode becomes 0 rather than LinAck. A mismatch is logged with the
                    // info colour, unless the device returned 0xFFFFFFFF.
                    uint expectedCRC = AppComponents.CommonDataViewModel.HexFile.GetDeviceCrc(AppComponents.RenrizaConfiguration.CrcType);
                    uint actualCRC = 0;
                    if (renriza.Verify(expectedCRC, out actualCRC))
                    {
                        _lastCommandSuccess = true;
                        LastErrorCode = 0;
                    }
                    else
                    {
                        _lastCommandSuccess = false;
                        LastErrorCode = BasicFrame.LinVerifyError;
                        if (actualCRC == 0xFFFFFFFF)
                            LogMessage("Verify", "cannot calculate flash CRC", AppComponents.MessageColorError);
                        else
                            LogMessage("Verify", "expected CRC is 0x" + expectedCRC.ToString("X4") + " but flash CRC is 0x" + actualCRC.ToString("X4"), AppComponents.MessageColorInfo);
                    }
                    break;
                default:
                    // Readback walks from LowestAddress to HighestAddress. A progress message
                    // appears at the start and at each 4 KB boundary.
                    for (addr = AppComponents.CommonDataViewModel.HexFile.LowestAddress; addr < AppComponents.CommonDataViewModel.HexFile.HighestAddress; )
                    {
                        if (addr == AppComponents.CommonDataViewModel.HexFile.LowestAddress || (addr & 0xFFF) == 0)
                            LogMessage("Verify", "verifying at 0x" + addr.ToString("X8"), AppComponents.MessageColorInfo);
                        AppComponents.SetProgressValue((int)((addr - AppComponents.CommonDataViewModel.HexFile.LowestAddress) * 100 / (AppComponents.CommonDataViewModel.HexFile.HighestAddress - AppComponents.CommonDataViewModel.HexFile.LowestAddress)));
                        // Unused pages are skipped by jumping to the next 128-byte boundary, so an
                        // unaligned addr lands on the start of the following page.
                        if (AppComponents.CommonDataViewModel.HexFile.GetPageState(addr) != NvmContent.NvmState.Used)
                        {
                            addr = (addr + 128) & 0xFFFFFF80;
                            continue;
                        }
                        //use longer transfers when possible
                        uint readEnd = (addr + 128) & 0xFFFFFF80;
                        for (uint nextPage = 1; nextPage < 8; nextPage++)
                        {
                            if (AppComponents.CommonDataViewModel.HexFile.GetPageState(readEnd) != NvmContent.NvmState.Used || readEnd > AppComponents.CommonDataViewModel.HexFile.HighestAddress)
                                break;
                            readEnd += 128;
                        }
                        // Clamps so the last read ends with HighestAddress itself, which is
                        // included.
                        if (readEnd > AppComponents.CommonDataViewModel.HexFile.HighestAddress)
                            readEnd = AppComponents.CommonDataViewModel.HexFile.HighestAddress + 1;
                        uint count = readEnd - addr;
                        byte[] expected = AppComponents.CommonDataViewModel.HexFile.GetData(addr, count);
                        byte[] flash;
                        // A failed read stops the verification, with the handler's answer in
                        // LastErrorCode.
                        if (!renriza.ReadNvm(addr, count, out flash, true))
                        {
                            LogMessage("Verify", "NVM read error", AppComponents.MessageColorError);
                            _lastCommandSuccess = false;
                            LastErrorCode = renriza.LinAnswer;
                            break;
                        }
                        for (int index = 0; index < count; index++)
                        {
                            if (expected[index] != flash[index])
                            {
                                _lastCommandSuccess = false;
                                LastErrorCode = BasicFrame.LinVerifyError;
                                LogMessage("Verify", "verify error at 0x" + (addr + index).ToString("X8") + " hex file 0x" + expected[index].ToString("x2") + "!= NVM 0x" + flash[index].ToString("X2"), AppComponents.MessageColorError);
                                // totalErrorCount is tested before it is incremented, so one read
                                // can log up to 18 mismatches before the inner loop breaks. The
                                // check below then stops after any read that brings the total
                                // above 16. Example: a read with 20 differing bytes logs 18 and
                                // ends the verification.
                                if (totalErrorCount++ > 16)
                                    break;
                            }
                        }
                        if (totalErrorCount > 16)
                            break;
                        addr += count;
                    }
                    break;
            }
            // Taken from the handler in every mode, success included.
            LastErrorCode2 = renriza.ErrorCode;
            CheckError();
            Release();
            TimeSpan diff = DateTime.Now - t0;
            Trace.WriteLine("Verify duration: " + diff.TotalSeconds.ToString("N3") + "s");
        }
        /// <summary>
        /// set the interface protection
        /// this function is called after XMC connected NAD is known by XMC software within its configuration
        /// </summary>
        /// <param name="password">protection password</param>
        public void Protection(byte password)
        {
            // V1 only. Under V2 it sets LinGenericError and returns without taking the mutex.
            // NormalLIN sends the byte through ProtectionLin and other modes through
            // ProtectionUart; overload resolution on a byte picks the V1 handlers.
            _lastCommandSuccess = false;
            if (AppComponents.RenrizaConfiguration.Protocol != RenrizaProtocol.V1)
            {
                LastErrorCode = BasicFrame.LinGenericError;
                return;
            }
            LastErrorCode = BasicFrame.LinAck;
            AppComponents.SetProgressValue(0);
            //single threading lock, program exit after deployment even if mutex not released:
            //renriza file is fed by another call of this function
            while (!Reserve()) ;
            LogMessage("RENRIZA protection", "send password 0x" + password.ToString("X2"), AppComponents.MessageColorInfo);
            //check interface type = lin normal
            if (AppComponents.RenrizaConfiguration != null)
            {
                if (AppComponents.RenrizaConfiguration.ConnectionMode == ConnectionMode.NormalLIN)
                {
                    _lastCommandSuccess = ProtectionLin(password);
                }
                else
                {
                    _lastCommandSuccess = ProtectionUart(password);
                }
            }
            CheckError();
            Release();
        }
        public void Protection(UInt64 password)
        {
            // V2 counterpart of the byte overload. The ulong argument selects the ProtectionLin
            // and ProtectionUart overloads that use RenrizaNormalLin2 and RenrizaUart2.
            _lastCommandSuccess = false;
            if (AppComponents.RenrizaConfiguration.Protocol != RenrizaProtocol.V2)
            {
                LastErrorCode = BasicFrame.LinGenericError;
                return;
            }
            LastErrorCode = BasicFrame.LinAck;
            AppComponents.SetProgressValue(0);
            //single threading lock, program exit after deployment even if mutex not released:
            //renriza file is fed by another call of this function
            while (!Reserve()) ;
            // X10 prints at least ten hex digits, padded with zeros, and a larger password prints
            // in full.
            LogMessage("RENRIZA protection", "send password 0x" + password.ToString("X10"), AppComponents.MessageColorInfo);
            //check interface type = lin normal
            if (AppComponents.RenrizaConfiguration != null)
            {
                if (AppComponents.RenrizaConfiguration.ConnectionMode == ConnectionMode.NormalLIN)
                {
                    _lastCommandSuccess = ProtectionLin(password);
                }
                else
                {
                    _lastCommandSuccess = ProtectionUart(password);
                }
            }
            CheckError();
            Release();
        }
        /// <summary>
        /// start the application from NVM or RAM
        /// </summary>
        /// <param name="inNvm"></param>
        public void Run(bool inNvm)
        {
            // Progress goes to 10 before the mutex wait and to 20 after it, and to 100 only on
            // success. NormalLIN starts through RunLin, and every other mode, fast LIN included,
            // through RunUart.
            AppComponents.SetProgressValue(0);
            _lastCommandSuccess = false;

            AppComponents.SetProgressValue(10);
            //single threading lock, program exit after deployment even if mutex not released:
            //renriza file is fed by another call of this function
            while (!Reserve()) ;

            LogMessage("RENRIZA run", "application in " + (inNvm ? "NVM": "RAM"), AppComponents.MessageColorInfo);
            AppComponents.SetProgressValue(20);
            if (AppComponents.RenrizaConfiguration != null)
            {
                //check interface type = lin normal
                if (AppComponents.RenrizaConfiguration.ConnectionMode == ConnectionMode.NormalLIN)
                {
                    //start lin command RUN ( in RAM or in NVM )
                    _lastCommandSuccess = RunLin(inNvm);
                }
                else
                {
                    _lastCommandSuccess = RunUart(inNvm);
                }
            }
            if(_lastCommandSuccess)
                AppComponents.SetProgressValue(100);
            CheckError();
            Release();
        }
        public void ReadOut(uint start, uint end, out byte[] data)
        {
            // Reads end - start + 1 bytes, end included, into data. data is null on any failure.
            // LastErrorCode starts as LinTimeout and becomes LinAck only on success.
            data = null;
            _lastCommandSuccess = false;
            LastErrorCode = BasicFrame.LinTimeout;
            // start must be 128-byte aligned and the whole range inside NVM, or a message box
            // reports it and nothing is reserved or sent. Example: 0x1040 is refused because
            // 0x1040 & 0x7F is 0x40.
            if (!AppComponents.RenrizaConfiguration.IsInNvm(start, end) || (start & 0x7F) != 0)
            {
                MessageBox.Show("Invalid range defined! The start and end addresses must be inside of the NVM area.", "Range error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            while (!Reserve()) ;

            RenrizaNormalLin renriza = null;
            // V1 always reads through the RenrizaUart handler, whatever the connection mode.
            if (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1)
            {
                renriza = new RenrizaUart(_xc);
            }
            else
            {
                switch (AppComponents.RenrizaConfiguration.ConnectionMode)
                {
                    case ConnectionMode.NormalLIN:
                        renriza = new RenrizaNormalLin2(_xc);
                        break;
                    case ConnectionMode.FastLIN:
                    case ConnectionMode.FastLINOnly:
                        renriza = new RenrizaFastLin2(_xc);
                        break;
                    case ConnectionMode.UART:
                    default:
                        renriza = new RenrizaUart2(_xc);
                        break;
                }
            }
            uint count;
            // Example: start 0x1000 with end 0x13FF gives a count of 1024.
            count = end - start + 1;
            if (renriza.ReadNvm(start, count, out data, true))
            {
                _lastCommandSuccess = true;
                LastErrorCode = BasicFrame.LinAck;
            }
            else
            {
                LogMessage("RENRIZA read out", "finished with error", AppComponents.MessageColorError);
                data = null;
                LastErrorCode = renriza.LinAnswer;
            }
            LastErrorCode2 = renriza.ErrorCode;
            CheckError();
            Release();
        }
        public void ReadOut(String fileName, uint start, uint end)
        {
            // Reads the range in chunks through the other ReadOut, each chunk taking and releasing
            // the mutex on its own, then saves the collected bytes as a new hex file.
            LogMessage("RENRIZA read out", "file " + fileName, AppComponents.MessageColorInfo);
            DateTime t0 = DateTime.Now;
            LastErrorCode = BasicFrame.LinTimeout;
            byte[] data = new byte[end - start + 1];
            int index = 0;
            uint address = start;
            while (index < data.Length)
            {
                AppComponents.SetProgressValue((int)(100 * (address - start) / (end - start)));
                byte[] buffer;
                // For an aligned address a chunk is 1024 bytes, and the last one is cut at end.
                // Example: 0x1000 to 0x14FF is read as 0x1000-0x13FF and then 0x1400-0x14FF.
                uint readEnd = Math.Min((address + 1024) & 0xFFFFFF80, end + 1);
                ReadOut(address, readEnd - 1, out buffer);
                // A null buffer means the chunk was refused or failed to read. The method returns
                // without a file, leaving the false result set by that call.
                if (buffer == null)
                    return;
                //present current address
                if (index == 0 || ((address & 0xFFF) == 0))
                    LogMessage("Read Out", string.Format("reading at 0x{0:X8}", start + index), AppComponents.MessageColorInfo);

                // buffer.Length advances both the index into data and the device address, so the
                // two stay in step.
                Array.Copy(buffer, 0, data, index, buffer.Length);
                index = index + buffer.Length;
                address = address + (uint)buffer.Length;
            }

            // The file is built to the full range length, filled with the data, and counts as a
            // success only if Save succeeds.
            HexFile newHexFile = new HexFile();
            newHexFile.Name = fileName;
            newHexFile.CreateFile(start, end-start+1);
            newHexFile.SetData(start, data);
            if (newHexFile.Save(start, data))
            {
                _lastCommandSuccess = true;
                LogMessage("RENRIZA read out", "file " + fileName + " written.", AppComponents.MessageColorInfo);
            }
            else
            {
                _lastCommandSuccess = false;
                LogMessage("RENRIZA read out", "ERROR: " + newHexFile.LastErrorText, AppComponents.MessageColorError);
            }
            TimeSpan diff = DateTime.Now - t0;
            Trace.WriteLine("Read out duration: " + diff.TotalSeconds.ToString("N3") + "s");
        }

        public void ReadTp100Page(byte page, out byte[] data)
        {
            // LastErrorCode2 starts at -1 and afterwards carries the handler's code.
            data = null;
            _lastCommandSuccess = false;
            LastErrorCode = BasicFrame.LinAck;
            LastErrorCode2 = -1;


            LogMessage("RENRIZA read 100TP", "page " + page, AppComponents.MessageColorInfo);

            //single threading lock, program exit after deployment even if mutex not released:
            //renriza file is fed by another call of this function
            while (!Reserve()) ;
            // V1 NormalLIN is refused after the mutex has been taken, so the mutex is released
            // before returning.
            if(AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1 && AppComponents.RenrizaConfiguration.ConnectionMode == ConnectionMode.NormalLIN)
            {
                LogMessage("Upload", "100TP is not available in LIN mode!", AppComponents.MessageColorError);
                LastErrorCode = BasicFrame.LinGenericError;
                Release();
                return;
            }
            RenrizaNormalLin renriza = null;
            // V1 always reads through RenrizaUart, whatever the connection mode.
            if (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1)
            {
                renriza = new RenrizaUart(_xc);
            }
            else
            {
                switch (AppComponents.RenrizaConfiguration.ConnectionMode)
                {
                    case ConnectionMode.NormalLIN:
                        renriza = new RenrizaNormalLin2(_xc);
                        break;
                    case ConnectionMode.FastLIN:
                    case ConnectionMode.FastLINOnly:
                        renriza = new RenrizaFastLin2(_xc);
                        break;
                    case ConnectionMode.UART:
                    default:
                        renriza = new RenrizaUart2(_xc);
                        break;
                }
            }

            _lastCommandSuccess = renriza.Read100Tp(page, out data);
            if(_lastCommandSuccess)
                LogMessage("RENRIZA read 100TP", "page " + page + " success", AppComponents.MessageColorInfo);
            else
                LogMessage("RENRIZA read 100TP", "is finished erroneous", AppComponents.MessageColorError);
            LastErrorCode2 = renriza.ErrorCode;
            CheckError();
            Release();
        }
#endregion

        #region helper methods

        /// <summary>
        /// In GUI mode the message goes to the application list with its colour. Otherwise it is
        /// printed only when Verbose is set, with the header left-aligned in a 16-character column
        /// and the colour dropped. With both off nothing is recorded.
        /// </summary>
        private void LogMessage(string header, string text, Color color)
        {
            if (GuiMode)
                AppComponents.CommonDataViewModel.AddApplicationMessage(header, text, color);
            else if (Verbose)
                Console.WriteLine(string.Format("{0,-16}{1}", header, text));
        }

        protected bool RunLin(bool inNvm)
        {
            LastErrorCode = 0x00;

            // V1 uses RenrizaNormalLin and V2 uses RenrizaNormalLin2. The start is confirmed by a 200 ms
            // schedule wait. LastErrorCode becomes 0x55 on success or the handler's answer on
            // failure.
            RenrizaNormalLin renriza = (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1) ? new RenrizaNormalLin(_xc) : new RenrizaNormalLin2(_xc);
            // The schedule is awaited only after Run has been accepted.
            _lastCommandSuccess = renriza.Run(inNvm);
            if (_lastCommandSuccess)
            {
                _lastCommandSuccess = renriza.WaitForSchedule(200);
            }
            LastErrorCode = _lastCommandSuccess ? BasicFrame.LinAck : renriza.LinAnswer;
            LastErrorCode2 = renriza.ErrorCode;
            return _lastCommandSuccess;
        }
        protected bool RunUart(bool inNvm)
        {
            LastErrorCode = 0x00;

            // V2 uses RenrizaUart2 and V1 uses RenrizaUart. The wait and the error codes follow the same
            // rules as in RunLin.
            RenrizaNormalLin renriza = (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V2) ? new RenrizaUart2(_xc) : new RenrizaUart(_xc);
            // Run sends every mode but NormalLIN here, so the fast LIN modes also start through a
            // UART handler.
            _lastCommandSuccess = renriza.Run(inNvm);
            if (_lastCommandSuccess)
            {
                _lastCommandSuccess = renriza.WaitForSchedule(200);
            }
            LastErrorCode = _lastCommandSuccess ? BasicFrame.LinAck : renriza.LinAnswer;
            LastErrorCode2 = renriza.ErrorCode;
            return _lastCommandSuccess;
        }
        /// <summary>
        /// activate the interface protection in single threaded environment
        /// at first (outside this function) busy must be confirmed, 
        /// then send protection password
        /// at last (outside this function) busy flag must be freed
        /// </summary>
        /// <returns>true on success</returns>
        protected bool ProtectionLin(UInt64 password)
        {
            // LastErrorCode stays 0 here whatever the result; only LastErrorCode2 takes the
            // handler's code. The 300 ms schedule wait runs only after ProtectionSet is accepted.
            LastErrorCode = 0x00;
            AppComponents.SetProgressValue(0);
            _lastCommandSuccess = false;

            RenrizaNormalLin2 renriza = new RenrizaNormalLin2(_xc);
            if (renriza.ProtectionSet(password))
            {
                _lastCommandSuccess = renriza.WaitForSchedule(300);
            }
            LastErrorCode2 = renriza.ErrorCode;
            return _lastCommandSuccess;
        }
        protected bool ProtectionLin(byte password)
        {
            // V1 LIN path of the byte overload. It follows the same rules as the ulong version,
            // using RenrizaNormalLin.
            LastErrorCode = 0x00;
            AppComponents.SetProgressValue(0);
            _lastCommandSuccess = false;

            RenrizaNormalLin renriza = new RenrizaNormalLin(_xc);
            if (renriza.ProtectionSet(password))
            {
                _lastCommandSuccess = renriza.WaitForSchedule(300);
            }
            LastErrorCode2 = renriza.ErrorCode;
            return _lastCommandSuccess;
        }

        /// <summary>
        /// activate the interface protection in single threaded environment
        /// at first (outside this function) busy must be confirmed, 
        /// then send protection password
        /// at last (outside this function) busy flag must be freed
        /// </summary>
        /// <returns>true on success</returns>
        protected bool ProtectionUart(byte password)
        {
            // The UART path waits up to 400 ms, 100 ms longer than the LIN path. LastErrorCode
            // likewise stays 0.
            LastErrorCode = 0x00;
            AppComponents.SetProgressValue(0);
            _lastCommandSuccess = false;

            RenrizaUart renriza = new RenrizaUart(_xc);
            if (renriza.ProtectionSet(password))
            {
                _lastCommandSuccess = renriza.WaitForSchedule(400);
            }
            LastErrorCode2 = renriza.ErrorCode;
            return _lastCommandSuccess;
        }

        /// <summary>
        /// activate the interface protection in single threaded environment
        /// at first (outside this function) busy must be confirmed, 
        /// then send protection password
        /// at last (outside this function) busy flag must be freed
        /// </summary>
        /// <returns>true on success</returns>
        protected bool ProtectionUart(UInt64 password)
        {
            // V2 UART path for the ulong password. It follows the same 400 ms wait and error-code
            // rules as the byte version.
            LastErrorCode = 0x00;
            AppComponents.SetProgressValue(0);
            _lastCommandSuccess = false;

            RenrizaUart2 renriza = new RenrizaUart2(_xc);
            if (renriza.ProtectionSet(password))
            {
                _lastCommandSuccess = renriza.WaitForSchedule(400);
            }
            LastErrorCode2 = renriza.ErrorCode;
            return _lastCommandSuccess;
        }


        /// <summary>
        /// DOWNLOAD command to send and program program data
        /// set address and program data via .net commander
        /// consider alignment of address at 128 byte border
        /// consider special case that first flash byte is the first byte of a 128 byte border,
        /// to work without a prevailing setting of address counter
        /// </summary>
        /// <returns>true on success</returns>
        protected bool DownloadLin()
        {
            // Download calls it only in NormalLIN mode. Pages are sent one at a time, and each is
            // sent, awaited and checked with IsDownloadSuccess before the next. NormalLIN allows
            // 1500 ms per page at 19200 baud and 3000 ms at other rates.
            RenrizaNormalLin renriza = null;
            uint timeout = 500;
            switch (AppComponents.RenrizaConfiguration.ConnectionMode)
            {
                case ConnectionMode.NormalLIN:
                    renriza = (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1) ? new RenrizaNormalLin(_xc) : new RenrizaNormalLin2(_xc);
                    timeout = (uint)((AppComponents.RenrizaConfiguration.Baudrate == 19200) ? 1500 : 3000);
                    break;
                case ConnectionMode.FastLIN:
                case ConnectionMode.FastLINOnly:
                    renriza = (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1) ? new RenrizaFastLin(_xc) : new RenrizaFastLin2(_xc);
                    break;
                case ConnectionMode.UART:
                default:
                    renriza = (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1) ? new RenrizaUart(_xc) : new RenrizaUart2(_xc);
                    break;
            }
            bool lastResult = false;
            uint currentAddress = AppComponents.CommonDataViewModel.HexFile.LowestAddress & 0xFFFFFF80;
            // currentAddress is the first byte of the page holding LowestAddress, and endAddress is
            // the last byte of the page holding HighestAddress. Example: 0x1010-0x1234 is sent as
            // five pages, 0x1000 to 0x1200.
            uint endAddress = AppComponents.CommonDataViewModel.HexFile.HighestAddress | 0x7F;
            uint totalCount = endAddress - currentAddress;
            DateTime t0 = DateTime.Now;
            while (currentAddress < endAddress)
            {
                AppComponents.SetProgressValue((int)(100 * (currentAddress - AppComponents.CommonDataViewModel.HexFile.LowestAddress) / totalCount));
                // A page counts as NVM when it starts at or above NvmStart and its last byte is
                // below NvmStart + NvmSize. A page that straddles either edge goes to WriteRam.
                bool isInNvm = currentAddress >= AppComponents.RenrizaConfiguration.NvmStart && !(currentAddress + 128 > AppComponents.RenrizaConfiguration.NvmStart + AppComponents.RenrizaConfiguration.NvmSize);
                byte[] data = AppComponents.CommonDataViewModel.HexFile.GetData(currentAddress, 128);
                if (isInNvm)
                {
                    // NVM pages whose 128 bytes are all 0xFF are skipped without a command; RAM
                    // pages are always sent. If every page is skipped, lastResult stays false and
                    // the method returns false.
                    if (data.Where(b => b != 0xFF).Any() == false)
                    {
                        currentAddress += 128;
                        continue;
                    }
                }
                //present current address
                LogMessage("Download", "programming at 0x" + currentAddress.ToString("X"), AppComponents.MessageColorInfo);

                if (isInNvm)
                {
                    // Both flags are false here, unlike the block download in DownloadUart.
                    lastResult = renriza.ProgramNvm(currentAddress, data, false, false);
                    LastErrorCode2 = renriza.ErrorCode;
                    if (!lastResult)
                    {
                        LogMessage("Download", "NVM programming error at 0x" + currentAddress.ToString("X"), AppComponents.MessageColorError);
                        LastErrorCode = renriza.LinAnswer;
                        return false;
                    }
                }
                else
                {
                    lastResult = renriza.WriteRam(currentAddress, data, false);
                    LastErrorCode2 = renriza.ErrorCode;
                    if (!lastResult)
                    {
                        LogMessage("Download", "RAM write error at 0x" + currentAddress.ToString("X"), AppComponents.MessageColorError);
                        LastErrorCode = renriza.LinAnswer;
                        return false;
                    }
                }

                lastResult = renriza.WaitForSchedule(timeout);
                LastErrorCode2 = renriza.ErrorCode;
                if (lastResult)
                {
                    // IsDownloadSuccess is asked only after the schedule finished, and
                    // LastErrorCode then takes the handler's answer.
                    lastResult = renriza.IsDownloadSuccess();
                    LastErrorCode = renriza.LinAnswer;
                }
                else
                    LogMessage("ERROR", "download fail, " + renriza.GetErrorText(), AppComponents.MessageColorError);

                if (!lastResult)
                    break;
                currentAddress += 128;
            }
            if(lastResult)
                AppComponents.SetProgressValue(100);
            TimeSpan diff = DateTime.Now - t0;
            Trace.WriteLine("Download time " + (diff.TotalMilliseconds/1000.0).ToString("N2") + "s");
            return lastResult;
        }
        /// <summary>
        /// DOWNLOAD command to send and program program data
        /// set address and program data via .net commander
        /// consider alignment of address at 128 byte border
        /// consider special case that first flash byte is the first byte of a 128 byte border,
        /// to work without a prevailing setting of address counter
        /// </summary>
        /// <returns>true on success</returns>
        protected bool DownloadUart()
        {
            // Download calls it for every mode but NormalLIN, for which its own switch returns
            // false. Runs of used pages go as one block of up to 28 pages (3584 bytes) under V1 or
            // 14 pages (1792 bytes) under V2. V1 ends with SendEOT.
            RenrizaNormalLin renriza = null;
            switch (AppComponents.RenrizaConfiguration.ConnectionMode)
            {
                case ConnectionMode.NormalLIN:
                    return false;
                case ConnectionMode.FastLIN:
                case ConnectionMode.FastLINOnly:
                    renriza = (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1) ? new RenrizaFastLin(_xc) : new RenrizaFastLin2(_xc);
                    break;
                case ConnectionMode.UART:
                default:
                    renriza = (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1) ? new RenrizaUart(_xc) : new RenrizaUart2(_xc);
                    break;
            }
            bool lastResult = false;
            uint currentAddress = AppComponents.CommonDataViewModel.HexFile.LowestAddress & 0xFFFFFF80;
            uint startAddress = currentAddress;
            uint endAddress = AppComponents.CommonDataViewModel.HexFile.HighestAddress | 0x7F;
            uint totalCount = endAddress - currentAddress;
            // End address of the previous block. It starts at 0xFFFFFFFF so the first block never
            // counts as a continuation.
            uint lastEraseAddress = 0xFFFFFFFF;
            bool writeFirst = true;
            DateTime t0 = DateTime.Now;
            while (currentAddress < endAddress)
            {
                AppComponents.SetProgressValue((int)(100 * (currentAddress - startAddress) / totalCount));
                // Checked for the first page of a block only; the whole block then goes to
                // ProgramNvm or WriteRam by that result.
                bool isInNvm = AppComponents.RenrizaConfiguration.IsInNvm(currentAddress, currentAddress + 128 - 1);
                if (AppComponents.CommonDataViewModel.HexFile.GetPageState(currentAddress) != NvmContent.NvmState.Used)
                {
                    currentAddress += 128;
                }
                else
                {
                    int maxPageCount = (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1) ? 28 : 14;
                    int pageCount = 0;
                    // The current page is used, so pageCount is at least 1, and the run stops at
                    // the first unused page or at the cap.
                    for (pageCount = 0; pageCount < maxPageCount; pageCount++)
                    {
                        if (AppComponents.CommonDataViewModel.HexFile.GetPageState((uint)(currentAddress + pageCount * 128)) != NvmContent.NvmState.Used)
                            break;
                    }
                    byte[] data = AppComponents.CommonDataViewModel.HexFile.GetData(currentAddress, (uint)pageCount * 128);
                    //present current address
                    LogMessage("Download", "programming at 0x" + currentAddress.ToString("X"), AppComponents.MessageColorInfo);

                    if (isInNvm)
                    {
                        // First block: init false and erase true. A block that starts where the
                        // previous one ended, as when a run exceeds the cap: both false. A block
                        // after a gap: both true. Example V1: a 30-page run at 0x1000 goes as 28
                        // pages, then 2 pages at 0x1E00 with both flags false.
                        bool init = !writeFirst && !(currentAddress == lastEraseAddress);
                        bool erase = writeFirst || !(currentAddress == lastEraseAddress);
                        lastResult = renriza.ProgramNvm(currentAddress, data, init, erase);
                        LastErrorCode2 = renriza.ErrorCode;
                        LastErrorCode = renriza.LinAnswer;
                        if (!lastResult)
                        {
                            LogMessage("Download", "NVM programming error at 0x" + currentAddress.ToString("X"), AppComponents.MessageColorError);
                            return false;
                        }
                    }
                    else
                    {
                        lastResult = renriza.WriteRam(currentAddress, data, false);
                        LastErrorCode = renriza.LinAnswer;
                        LastErrorCode2 = renriza.ErrorCode;
                        if (!lastResult)
                        {
                            LogMessage("Download", "RAM write error at 0x" + currentAddress.ToString("X"), AppComponents.MessageColorError);
                            return false;
                        }
                    }
                    // Recorded after RAM blocks as well as NVM blocks.
                    lastEraseAddress = currentAddress + (uint)data.Length;
                    // Sleeps 50 ms plus 12 ms per page, then allows 400 ms plus 10 ms per page for
                    // the schedule. For 28 pages that is 386 ms and 680 ms.
                    Thread.Sleep(50 + pageCount * 12);

                    lastResult = renriza.WaitForSchedule((uint)(400 + pageCount * 10));
                    LastErrorCode = renriza.LinAnswer;
                    LastErrorCode2 = renriza.ErrorCode;
                    if (lastResult)
                        lastResult = renriza.IsDownloadSuccess();
                    else
                        LogMessage("ERROR", "download fail, LIN timeout detected", AppComponents.MessageColorError);

                    if (!lastResult)
                        break;
                    currentAddress += (uint)data.Length;
                    writeFirst = false;
                }
            }
            // For V1 a failed EOT turns success into failure. If no used page was found,
            // lastResult is already false.
            if(AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1)
                lastResult &= renriza.SendEOT(128);

            if (lastResult)
                AppComponents.SetProgressValue(100);
            TimeSpan diff = DateTime.Now - t0;
            Trace.WriteLine("Download time " + (diff.TotalMilliseconds / 1000.0).ToString("N2") + "s");
            return lastResult;
        }

        /// <summary>
        /// start erasing the flash memory
        /// auto detect normal or fast LIN and 8 or 9 bit UART RENRIZA
        /// </summary>
        protected bool EraseFull()
        {
            // Builds the handler, then in expert mode follows EraseMode: the full chip, one
            // handler EraseRange over the page-aligned hex file bounds with a 1000 ms wait, or the
            // configured range. Outside expert mode it erases the full chip. The last command is
            // then awaited and its codes stored.
            RenrizaNormalLin renriza = null;
            bool lastResult = false;
            uint sectorTimeout = 500;
            LastErrorCode = 0x00;
            AppComponents.SetProgressValue(0);
            switch (AppComponents.RenrizaConfiguration.ConnectionMode)
            {
                case ConnectionMode.NormalLIN:
                    renriza = (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1) ? new RenrizaNormalLin(_xc) : new RenrizaNormalLin2(_xc);
                    break;
                case ConnectionMode.FastLIN:
                case ConnectionMode.FastLINOnly:
                    renriza = (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1) ? new RenrizaFastLin(_xc) : new RenrizaFastLin2(_xc);
                    break;
                case ConnectionMode.UART:
                default:
                    renriza = (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1) ?  new RenrizaUart(_xc) : new RenrizaUart2(_xc);
                    break;
            }
            if (AppComponents.CommonDataViewModel.ExpertMode)
            {
                switch (AppComponents.RenrizaConfiguration.EraseMode)
                {
                    case EraseMode.full:
                        LogMessage("RENRIZA erase", "full chip", AppComponents.MessageColorInfo);
                        lastResult = renriza.EraseFull();
                        break;

                    case EraseMode.used:
                        sectorTimeout = 1000;
                        LogMessage("RENRIZA erase", "used sectors", AppComponents.MessageColorInfo);
                        if (AppComponents.CommonDataViewModel.HexFile == null)
                        {
                            LogMessage("RENRIZA erase", "no hex file loaded", AppComponents.MessageColorError);
                            return false;
                        }
                        // Sends one handler EraseRange, unlike EraseUsed, which splits the work.
                        // LowestAddress is aligned down and HighestAddress up to whole pages.
                        lastResult = renriza.EraseRange(AppComponents.CommonDataViewModel.HexFile.LowestAddress & 0xFFFFFF80, AppComponents.CommonDataViewModel.HexFile.HighestAddress | 0x7F);
                        break;
                    case EraseMode.range:
                        // the first call shall only erase the rest of the first 4 KB sector, and not beginning of the next if end is in the next too
                        if (0x1000 - (AppComponents.RenrizaConfiguration.EraseStart & 0xFFF) >= 0x800)
                        {
                            // Runs when at least 2 KB lie between EraseStart and its 4 KB
                            // boundary. Example: EraseStart 0x10200 leaves 0xE00, so
                            // 0x10200-0x10FFF is erased and awaited first; EraseStart 0x10A00
                            // leaves 0x600 and skips this step. The full-range command below still
                            // starts at EraseStart.
                            uint tempEnd = (AppComponents.RenrizaConfiguration.EraseStart & 0xFFFFF000) + 0x1000 - 1;
                            LogMessage("RENRIZA erase", string.Format("range 0x{0:X8}-0x{1:X8}", AppComponents.RenrizaConfiguration.EraseStart, tempEnd), AppComponents.MessageColorInfo);
                            lastResult = renriza.EraseRange(AppComponents.RenrizaConfiguration.EraseStart, tempEnd);
                            if (lastResult)
                            {
                                lastResult = renriza.WaitForSchedule(sectorTimeout);
                            }
                            LastErrorCode = renriza.LinAnswer;
                        }

                        LogMessage("RENRIZA erase", string.Format("range 0x{0:X8}-0x{1:X8}", AppComponents.RenrizaConfiguration.EraseStart, AppComponents.RenrizaConfiguration.EraseEnd), AppComponents.MessageColorInfo);
                        lastResult = renriza.EraseRange(AppComponents.RenrizaConfiguration.EraseStart, AppComponents.RenrizaConfiguration.EraseEnd);
                        break;
                }
            }
            else
            {
                LogMessage("RENRIZA erase", "full chip", AppComponents.MessageColorInfo);
                lastResult = renriza.EraseFull();
            }
            // The final wait covers whichever command was sent last, and a rejected command skips
            // it.
            LastErrorCode2 = renriza.ErrorCode;
            if (lastResult)
                lastResult = renriza.WaitForSchedule(sectorTimeout);
            LastErrorCode2 = renriza.ErrorCode;
            LastErrorCode = renriza.LinAnswer;
            if (!lastResult)
                LogMessage("ERROR", "erase fail, " + renriza.GetErrorText(), AppComponents.MessageColorError);
            else
                AppComponents.SetProgressValue(100);

            return lastResult;
        }


        /// <summary>
        /// start erasing a flash sector
        /// auto detect normal or fast LIN and 8 or 9 bit UART RENRIZA
        /// </summary>
        /// <param name="renriza"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        protected bool EraseBlock(RenrizaNormalLin renriza, uint start, uint end, uint timeout)
        {
            LogMessage("    erase", string.Format("range 0x{0:X8}-0x{1:X8}", start, end), AppComponents.MessageColorInfo);
            bool lastResult = false;
            // Only the two UART branches copy ErrorCode into LastErrorCode2. A handler whose Type
            // is not Normal and that is neither RenrizaUart nor RenrizaUart2 gets no command, and the method
            // returns false.
            if (renriza.Type == RenrizaNormalLin.FrameType.Normal)
            {
                // Handlers of the Normal frame type send EraseRange and wait up to timeout.
                // LastErrorCode2 is not set on this path.
                lastResult = renriza.EraseRange(start, end);
                if (lastResult)
                {
                    lastResult = renriza.WaitForSchedule(timeout);
                }
                LastErrorCode = renriza.LinAnswer;
            }
            else if(renriza is RenrizaUart)
            {
                RenrizaUart uartRenriza = renriza as RenrizaUart;
                lastResult = uartRenriza.EraseRange(start, end);
                if (lastResult)
                {
                    lastResult = uartRenriza.WaitForSchedule(timeout);
                }
                LastErrorCode = uartRenriza.LinAnswer;
                LastErrorCode2 = renriza.ErrorCode;
            }
            else if (renriza is RenrizaUart2)
            {
                RenrizaUart2 uartV2Renriza = renriza as RenrizaUart2;
                lastResult = uartV2Renriza.EraseRange(start, end);
                if (lastResult)
                {
                    lastResult = uartV2Renriza.WaitForSchedule(timeout);
                }
                LastErrorCode = uartV2Renriza.LinAnswer;
                LastErrorCode2 = renriza.ErrorCode;
            }
            return lastResult;
        }

        /// <summary>
        /// start erasing a memory range in chunks of 4kB
        /// auto detect normal or fast LIN and 8 or 9 bit UART RENRIZA
        /// </summary>
        /// <param name="rangeStart">start of address range</param>
        /// <param name="rangeEnd">end of address range</param>
        protected bool EraseRange(uint rangeStart, uint rangeEnd)
        {
            // Splits rangeStart to rangeEnd into at most three EraseBlock calls: the rest of the
            // first 4 KB sector, the whole sectors in between, and the tail. The first failure
            // returns false.
            RenrizaNormalLin renriza = null;
            bool lastResult = false;
            uint sectorTimeout = 500;
            LastErrorCode = 0x00;
            AppComponents.SetProgressValue(0);
            switch (AppComponents.RenrizaConfiguration.ConnectionMode)
            {
                case ConnectionMode.NormalLIN:
                    renriza = (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1) ? new RenrizaNormalLin(_xc) : new RenrizaNormalLin2(_xc);
                    break;
                case ConnectionMode.FastLIN:
                case ConnectionMode.FastLINOnly:
                    renriza = (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1) ? new RenrizaFastLin(_xc) : new RenrizaFastLin2(_xc);
                    break;
                case ConnectionMode.UART:
                default:
                    renriza = (AppComponents.RenrizaConfiguration.Protocol == RenrizaProtocol.V1) ? new RenrizaUart(_xc) : new RenrizaUart2(_xc);
                    break;
            }

            //in erase range we can erase any range
            uint blockStart = rangeStart;
            uint blockEnd = rangeEnd;
            // The first value is the last byte of the 4 KB sector that holds the start, the second
            // the first byte of the sector that holds the end. Example: 0x10200-0x13FFF gives
            // 0x10FFF and 0x13000, so the calls cover 0x10200-0x10FFF, 0x11000-0x12FFF and
            // 0x13000-0x13FFF.
            uint sect4kStartAfterStart = blockStart | 0xFFF;
            uint sect4kEndBeforeEnd = blockEnd & 0xFFFFF000;
            if ((blockStart < sect4kEndBeforeEnd) && ((rangeStart & 0xFFF) != 0))
            {
                lastResult = EraseBlock(renriza, blockStart, sect4kStartAfterStart, sectorTimeout);
                blockStart = sect4kStartAfterStart + 1;
                // Progress is measured against EraseStart and EraseEnd in the configuration, which
                // EraseUsed sets before it calls here.
                AppComponents.SetProgressValue((int)(100 * (blockStart - AppComponents.RenrizaConfiguration.EraseStart) / (AppComponents.RenrizaConfiguration.EraseEnd - AppComponents.RenrizaConfiguration.EraseStart)));
                if (!lastResult)
                {
                    LogMessage("ERROR", "erase fail, " + renriza.GetErrorText(), AppComponents.MessageColorError);
                    return false;
                }
            }
            //erase 4kB sectors if existent
            if (blockStart < sect4kEndBeforeEnd && blockStart < blockEnd && ((sect4kEndBeforeEnd - blockStart) > 4096))
            {
                // Needs more than one whole sector between blockStart and the end sector. With
                // exactly one, as in 0x10200-0x12FFF, the tail call erases 0x11000-0x12FFF in one
                // go.
                lastResult = EraseBlock(renriza, blockStart, sect4kEndBeforeEnd - 1, sectorTimeout);
                blockStart = sect4kEndBeforeEnd;
                AppComponents.SetProgressValue((int)(100 * (blockStart - AppComponents.RenrizaConfiguration.EraseStart) / (AppComponents.RenrizaConfiguration.EraseEnd - AppComponents.RenrizaConfiguration.EraseStart)));
                if (!lastResult)
                {
                    LogMessage("ERROR", "erase fail, " + renriza.GetErrorText(), AppComponents.MessageColorError);
                    return false;
                }
            }            //erase 4kB boundary and rest after boundary, if not yet erased
            // A range whose start is not below its end sends nothing here, and if no earlier block
            // ran either, the result is false.
            if (blockStart < blockEnd)
            {
                  lastResult = EraseBlock(renriza, blockStart, blockEnd, sectorTimeout);
                if (!lastResult)
                {
                    LogMessage("ERROR", "erase fail, " + renriza.GetErrorText(), AppComponents.MessageColorError);
                }
                else
                    AppComponents.SetProgressValue(100);
            }

            return lastResult;
        }

        /// <summary>
        /// start erasing only that chips range which is used by loaded hexfile
        /// exclude any necessary gap to make use of flashs' atomic erase method
        /// </summary>
        protected bool EraseUsed()
        {
            // Needs a loaded hex file and returns false without erasing if none is loaded.
            LastErrorCode = 0x00;

            if (!AppComponents.CommonDataViewModel.HexFile.IsLoaded)
            {
                LogMessage("ERROR", "erase used area failed, no hex file loaded", AppComponents.MessageColorError);
                return false;
            }

            //align the used range to 128 byte flash page boundary
            AppComponents.RenrizaConfiguration.EraseStart = AppComponents.CommonDataViewModel.HexFile.LowestAddress & 0xFFFFFF80;
            // EraseStart and EraseEnd in the configuration are overwritten with the aligned bounds
            // and stay changed after the call; EraseRange uses them for progress.
            AppComponents.RenrizaConfiguration.EraseEnd = AppComponents.CommonDataViewModel.HexFile.HighestAddress | 0x7F;

            uint startAddress = AppComponents.RenrizaConfiguration.EraseStart;
            uint endAddress = AppComponents.RenrizaConfiguration.EraseEnd;
            uint address = startAddress;
            // Each run of consecutive used pages is erased on its own, and unused pages between
            // runs are left untouched. With no used pages nothing is erased and true is returned.
            while (address < endAddress)
            {
                uint blockStart = address;
                if (AppComponents.CommonDataViewModel.HexFile.GetPageState(blockStart) != NvmContent.NvmState.Used)
                {
                    address += 128;
                    continue;
                }
                uint blockEnd = blockStart+128;
                for (; blockEnd < endAddress; blockEnd += 128)
                {
                    if (AppComponents.CommonDataViewModel.HexFile.GetPageState(blockEnd) != NvmContent.NvmState.Used)
                        break;
                }
                //found range with used page at its start, erase it in chunks
                while(blockStart < blockEnd)
                {
                    // Chunks end on 4 KB boundaries and span at most 48 KB (0xC000). Example: a
                    // run 0x10080-0x1DFFF is erased as 0x10080-0x1BFFF and then 0x1C000-0x1DFFF.
                    uint rangeEnd = Math.Min((blockStart + 0xC000) & 0xFFFFF000, blockEnd) - 1;
                    if (EraseRange(blockStart, rangeEnd) == false)
                        return false;

                    blockStart = rangeEnd+1;
                }
                address = blockEnd;
            }
            return true;
        }
        /// <summary>
        /// Waits up to 100 ms for the mutex, and callers loop on it, so they block until it is
        /// free. A Mutex belongs to the thread that acquired it and must be released by that same
        /// thread, so an operation's Reserve and Release have to run on one thread.
        /// </summary>
        private bool Reserve()
        {
            if (_mutex.WaitOne(100, true))
            {
                IsExecuting = true;
                Trace.WriteLine("+++ mutex +++");
                return true;
            }
            return false;
        }

        private void Release()
        {
            // Frees the mutex only when IsExecuting is set, so a Release without a matching
            // Reserve does nothing.
            if (IsExecuting)
            {
                _mutex.ReleaseMutex();
                IsExecuting = false;
                Trace.WriteLine("--- mutex ---");
            }
        }
        private void CheckError()
        {
            // Only a commander error equal to UC_FATAL_ERROR changes state. IsConnected drops to
            // false, but the link itself is not closed here.
            if(_xc.LastError == UsbComm.UC_FATAL_ERROR)
            {
                IsConnected = false;
            }
        }
#endregion        
    }
}
