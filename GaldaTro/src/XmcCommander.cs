using System;
using System.Diagnostics;
using System.Text;
using System.Threading;

using GaldaTro.Settings;

namespace GaldaTro
{
    using static AppComponents;

    /// <summary>
    /// this class is used for communication with one RENRIZA.
    /// it is using the USB_COMM class
    /// </summary>
    public class XmcCommander
    {
        /// <summary>
        /// Flash spans FLASH_START..FLASH_END inclusive: 0x3C000 bytes (240 KB). That is 15 sectors
        /// of XMC_FLASH_SECTOR_SIZE or 960 pages of XMC_FLASH_PAGE_SIZE.
        /// </summary>
        public const UInt32 FLASH_START = 0x0C004000u;  //address of the first Flash byte
        public const UInt32 FLASH_END = 0x0C03FFFFu;    //address of the last Flash byte
        public const UInt32 FLASH_PAGE_SIZE = 0x80u;    //maximum size of one Flash page
        /// <summary>
        /// Erase and Program check alignment against this 256-byte size, not against
        /// FLASH_PAGE_SIZE.
        /// </summary>
        public const UInt32 XMC_FLASH_PAGE_SIZE = 0x100u;    // - in XMC 256 Byte
        public const UInt32 XMC_FLASH_SECTOR_SIZE = 0x4000u; // - in XMC 16 KB
        /// <summary>
        /// Equal to FLASH_PAGE_SIZE - 1 (0x80 - 1).
        /// </summary>
        public const UInt32 FLASH_PAGE_MASK = 0x7Fu;    //see FLASH_PAGE_SIZE
        public const UInt32 FLASH_SECTOR_SIZE = 0x1000u;  //see FLASH_PAGE_SIZE
        /// <summary>
        /// Equal to FLASH_SECTOR_SIZE - 1 (0x1000 - 1).
        /// </summary>
        public const UInt32 FLASH_SECTOR_MASK = 0xFFFu; //see FLASH_PAGE_SIZE

        /// <summary>RENRIZA Test Stick PID</summary>
        public const ushort RenrizaTestStickPid = 0x0A06;
        /// <summary>RENRIZA Stick PID</summary>
        public const ushort RenrizaStickPid = 0x0A10;

        /// <summary>PEK PID</summary>
        public const ushort PekStickPid = 0x0A09;
        /// <summary>EVTELOR VID</summary>
        public const ushort EvtelorVid = 0x0640;

        /// <summary>
        /// state of a lin schedule
        /// </summary>
        public enum ScheduleState
        {
            /// <summary>schedule is not started yet</summary>
            not_started,
            /// <summary>schedule is executing</summary>
            executing,
            /// <summary>schedule is finished</summary>
            successful,
            /// <summary>failure state</summary>
            erroneus,
            /// <summary>time-out state</summary>
            timeout
        };

        /// <summary>
        /// schedule type
        /// </summary>
        public enum ScheduleType
        {
            /// <summary>LIN schedule</summary>
            LIN,
            /// <summary>FASTLIN schedule</summary>
            FASTLIN,
            /// <summary>UART schedule</summary>
            UART,
            /// <summary>none</summary>
            None
        };

        // maximal count of LIN frame specifications a XMC can collect and execute as a schedule
        private const int MaxLinFrames = 60;

        // maximal count of UART frame specifications a XMC can collect and execute as a schedule
        private const int MaxUartFrames = 128;

        /// <summary>maximal number of LIN-frames which can be sent with one request</summary>
        public const int MaxFrameDataCount = 7;
        /// <summary>maximal number of UART-frames which can be sent with the SendUartFrames() call</summary>
        public const int MaxUartFrameCount = 20;

        /// <summary>
        /// struct for the current memory settings
        /// </summary>
        public class MemoryInfo
        {
            /// <summary>
            /// Flash start address
            /// </summary>
            public UInt32 FlashStartAddress
            {
                get; set;
            }
            /// <summary>
            /// Flash end address
            /// </summary>
            public UInt32 FlashEndAddress
            {
                get; set;
            }
            /// <summary>
            /// Start address of the application program
            /// </summary>
            public UInt32 ApplicationStartAddress
            {
                get; set;
            }
            /// <summary>
            /// Flash address for the Flash CRC Value
            /// </summary>
            public UInt32 FlashCrcAddress
            {
                get; set;
            }
            /// <summary>
            /// Reference CRC value
            /// </summary>
            public UInt32 ReferenceCrc
            {
                get; set;
            }
            /// <summary>
            /// Last calculated internal CRC value
            /// </summary>
            public UInt32 InternalCrc
            {
                get; set;
            }
            /// <summary>
            /// constructor
            /// </summary>
            public MemoryInfo()
            {
                this.FlashStartAddress = FLASH_START;
                this.FlashEndAddress = FLASH_END;
                this.ApplicationStartAddress = FLASH_START;
                // The default is 28 bytes past the flash start: 0x0C004000 + 28 = 0x0C00401C. It
                // is derived from FlashStartAddress, so that property has to be set first.
                this.FlashCrcAddress = this.FlashStartAddress + 28;
                this.ReferenceCrc = 0x0;
                this.InternalCrc = 0x0;
            }
        };

        /// <summary>
        /// VID of the actually used device, 1st parameter for USB_COMM_Open
        /// The default value is EVTELOR_VID
        /// </summary>
        public ushort VID
        {
            get; set;
        }

        /// <summary>
        /// PID of the actually used device, 2nd parameter for USB_COMM_Open
        /// The default value is 0x81
        /// </summary>
        public ushort PID
        {
            get; set;
        }

        /// <summary>
        /// Set it to true for printing trace informations
        /// </summary>
        public bool EnableLog
        {
            get; set;
        }

        /// <summary>
        /// Time-out value for a USB request.
        /// The default value is 100ms.
        /// </summary>
        public int Timeout
        {
            get; set;
        }

        /// <summary>
        /// Provide internal error code for outside usage.
        /// The errors are only valid, if the function where they occur, are returning false.
        /// The error code is belonging to the last executed function call.
        /// Reading the error value will reset the error value.
        /// Error values:
        /// 0x00000000: no error
        /// 0x00000002: transmission error, no message received
        /// 0x00000003: transmission error, data cannot be transmitted
        /// 0x00000030: answer error
        /// 0x00000031 + (command &lt;&lt; 8): general command reception error or unknown command
        /// 0x00000040: command argument error (in case of mutex error you need to check your session)
        /// 0xFFFF0000: USB communication failure
        /// other values are provided by the usb_comm class
        /// </summary>
        public UInt32 LastError
        {
            get
            {
                // Reading clears the value, so read it once per failed call and keep the copy; a
                // second read returns 0.
                UInt32 v = _lastError;
                _lastError = 0;
                return v;
            }
        }

        /// <summary>
        /// USB_COMM-class instance
        /// </summary>
        internal UsbComm _uc;

        // internal parameters
        private bool _connected;
        private Mutex _mtx;
        private UInt32 _lastError;
        private int _linFrameCount;
        private int _uartFrameCount;

        /// <summary>
        /// Creates a new XMC commander object
        /// </summary>
        public XmcCommander()
        {
            this._connected = false;
            // This mutex is unnamed and owned by the constructing thread. Open replaces it, so it
            // only covers calls made before Open.
            this._mtx = new Mutex(true);
            this.VID = EvtelorVid;
            this.PID = 0x0081;
            this._lastError = 0;
            this.EnableLog = false;
            this.Timeout = 100;
            this._uc = new UsbComm
            {
                EnableLog = false
            };
            this._linFrameCount = 0;
            this._uartFrameCount = 0;
        }

        /// <summary>
        /// Test if the RENRIZA is connected. The lastError is not checked.
        /// PID shall be set properly before.
        /// </summary>
        /// <returns>true if ready</returns>
        public bool IsReady()
        {
            // Once Open has succeeded, the answer comes from the cached flag and the device is not
            // contacted. Otherwise the current VID and PID go to the USB layer for a probe.
            if (this._connected)
            {
                return true;
            }
            this._uc.VID = VID;
            this._uc.PID = PID;
            return (this._uc.IsReady());
        }

        /// <summary>
        /// Open the USB connection.
        /// </summary>
        /// <param name="ifNr"></param>
        /// <returns></returns>
        public bool Open(ushort ifNr)
        {
            if (_connected)
            {
                return (true);
            }
            // Every process that opens a mutex named "XmcCommander" shares this one, so commands
            // from different instances are serialized while one of them holds it. It replaces the
            // unnamed mutex created in the constructor, or the one of an earlier Open, whose handle
            // is disposed first.
            _mtx.Dispose();
            _mtx = new Mutex(false, "XmcCommander");

            // The wait is at most 100 ms. A busy mutex is reported as 0x40, the value LastError
            // documents as an argument error.
            if (!ReserveMutex(100))
            {
                if (EnableLog)
                {
                    CommonDataViewModel.AddApplicationMessage("XMC", "Open - NO MUTEX", MessageColorError);
                }
                _lastError = 0x40;
                return false;
            }

            try
            {
                _uc.EnableLog = EnableLog;
                // Timeout reaches the USB layer only here. The commands below set their own fixed
                // timeouts (100, 300 or 500 ms), and Erase derives one from the length.
                _uc.Timeout = Timeout;
                if (EnableLog)
                {
                    CommonDataViewModel.AddApplicationMessage("XMC", "Open", MessageColorComment);
                }
                _lastError = 0;
                _uc.VID = VID;
                _uc.PID = PID;
                if (!_uc.Open(0))
                {
                    _lastError = _uc.LastError;
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", ex.Message, MessageColorError);
                _lastError = 0xFFFF0000;
            }
            // The mutex is released here, before the check below, so it is not held once Open
            // returns.
            ReleaseMutex();

            // A second reserve/release pair follows. Its outcome changes neither _lastError nor
            // the result.
            if (ReserveMutex(100))
            {
                ReleaseMutex();
            }
            // Only an open without any error counts as connected, and from then on IsReady answers
            // true without contacting the device.
            _connected = _lastError == 0;
            if (EnableLog)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Open result " + _lastError.ToString("X"), MessageColorComment);
            }
            return (_connected);
        }

        /// <summary>
        /// Closes the USB connection.
        /// </summary>
        /// <returns></returns>
        public bool Close()
        {
            if (EnableLog)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Close", MessageColorComment);
            }

            // Without an open connection nothing is sent: _connected is cleared and true is
            // returned.
            if (this._connected)
            {
                if (!ReserveMutex(100))
                {
                    if (EnableLog)
                    {
                        CommonDataViewModel.AddApplicationMessage("XMC", "Close - NO MUTEX", MessageColorError);
                    }
                    _lastError = 0x40;
                    return false;
                }
                try
                {
                    byte[] data = new byte[64];

                    data[0] = 0x01;
                    data[1] = 0x04;
                    data[2] = 10;

                    _lastError = 0;
                    _uc.Timeout = 100;
                    if (_uc.Write(data))
                    {
                        if (_uc.Read(out data))
                        {
                            if (data[0] != 0x11 || data[1] != 'U')
                            {
                                _lastError = 0x30;
                            }
                        }
                        else
                        {
                            _lastError = 0x02;
                        }
                    }
                    else
                    {
                        _lastError = 0x02;
                    }
                    // If the USB close fails, its error replaces the error of the exchange above.
                    if (!_uc.Close())
                    {
                        _lastError = _uc.LastError;
                    }
                }
                catch (Exception ex)
                {
                    CommonDataViewModel.AddApplicationMessage("XMC", ex.Message, MessageColorError);
                    _lastError = 0xFFFF0000;
                }
                ReleaseMutex();
            }
            _connected = false;
            if (EnableLog)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Close result " + _lastError.ToString("X"), MessageColorComment);
            }
            // Every path past the mutex check returns true. Whether the closing exchange worked
            // shows only through LastError.
            return true;
        }

        /// <summary>
        /// ReserveMutex sets this flag and ReleaseMutex clears it. ReleaseMutex releases _mtx only
        /// while the flag is set.
        /// </summary>
        private bool mtxReserved;

        /// <summary>
        /// Return the firmware version as a string.
        /// </summary>
        /// <param name="v">the resulting string</param>
        /// <returns>true if returned</returns>
        public bool GetVersion(out string v)
        {
            v = "0.0.0.0";
            byte[] ver = GetVersionBytes();
            if (ver == null)
            {
                return false;
            }
            v = string.Format("{0}.{1}.{2}.{3}", ver[0], ver[1], ver[2], ver[3]);
            if (EnableLog)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Firmware version    - " + v, MessageColorError);
            }
            return (v != "0.0.0.0");
        }

        /// <summary>
        /// Return the firmware version as an UInt32.
        /// XMC commander should be open before to call it.
        /// </summary>
        /// <returns></returns>
        public UInt32 GetVersion()
        {
            byte[] ver = GetVersionBytes();
            // Bytes 1, 2, 3, 4 combine to 0x01020304, and a failed read gives 0.
            return BytesToUint32(ver, 0);
        }

        /// <summary>
        /// Gets the current firmware version
        /// </summary>
        public VersionEntry GetVersionInfo()
        {
            VersionEntry v = new VersionEntry();
            v.name = "XMC Firmware";
            v.v_major = 0;
            v.v_minor = 0;
            v.v_sub1 = 0;
            v.v_sub2 = 0;
            v.vtext = "(not yet connected)";
            v.id = "Firmware";
            // Without an open connection the placeholder entry is returned and the device is not
            // asked.
            if (!_connected)
            {
                return v;
            }
            if (!ReserveMutex(100))
            {
                if (EnableLog)
                {
                    CommonDataViewModel.AddApplicationMessage("XMC", "Get Version - NO MUTEX", MessageColorError);
                }
                // As in GetVersionBytes, a busy mutex is reported as 0xFFFF0000 rather than 0x40.
                _lastError = 0xFFFF0000;
                return v;
            }
            byte[] r = new byte[64];
            r[0] = 0x01;
            r[1] = FirmwareCommConst.FW_SYS_GET_VERSION;
            _lastError = 0;
            _uc.Timeout = 100;
            try
            {
                if (_uc.Write(r))
                {
                    if (_uc.Read(out r))
                    {
                        if (r[0] != 0x11 || r[1] != 'U')
                        {
                            _lastError = 0x30;
                        }
                    }
                    else
                    {
                        _lastError = 0x02;
                    }
                }
                else
                {
                    _lastError = 0x02;
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Get Version - " + ex.Message, MessageColorError);
                _lastError = 0xFFFF0000;
            }
            ReleaseMutex();

            if (_lastError == 0)
            {
                // Reply layout: byte 2 is major, byte 3 is minor, and bytes 4..5 are sub1 with the
                // high byte first (0x01, 0x2C gives 300).
                v.v_major = r[2];
                v.v_minor = r[3];
                v.v_sub1 = r[4] * 256 + r[5];
                v.v_sub2 = 0;
                StringBuilder dateText = new StringBuilder();
                // Bytes 6..63 hold the date text, up to 58 characters. A 0 byte ends it early;
                // otherwise it runs to the end of the 64-byte report.
                for (int i = 0; i < 58; i++)
                {
                    if (r[6 + i] == 0)
                    {
                        break;
                    }
                    dateText.Append((char)r[6 + i]);
                }
                // DateTime.TryParse uses the current culture. Text it cannot read, including an
                // empty text, yields DateTime.MinValue.
                if (!DateTime.TryParse(dateText.ToString(), out v.date))
                {
                    v.date = DateTime.MinValue;
                }
            }
            return v;
        }

        /// <summary>
        /// Return the current memory settings.
        /// </summary>
        /// <returns></returns>
        public MemoryInfo GetMemorySettings()
        {
            // The result starts from the MemoryInfo defaults, and any failure returns them
            // unchanged. Check LastError to tell defaults from values reported by the device.
            MemoryInfo mi = new MemoryInfo();

            if (!ReserveMutex(100))
            {
                if (EnableLog)
                {
                    CommonDataViewModel.AddApplicationMessage("XMC", "Get Memory Settings - NO MUTEX", MessageColorError);
                }
                _lastError = 0x40;
                return mi;
            }
            byte[] r = new byte[64];
            r[0] = 0x01;
            r[1] = 0x11;
            _lastError = 0;
            _uc.Timeout = 100;
            try
            {
                if (_uc.Write(r))
                {
                    if (_uc.Read(out r))
                    {
                        // Only byte 0 is checked here, not the 'U' in byte 1 that CheckAnswer
                        // requires for other replies.
                        if (r[0] != 0x11)
                        {
                            _lastError = 0x30;
                        }
                    }
                    else
                    {
                        _lastError = 0x02;
                    }
                }
                else
                {
                    _lastError = 0x02;
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Get Memory Settings - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            ReleaseMutex();

            if (_lastError == 0)
            {
                // Six values follow, each four bytes with the high byte first, in reply bytes
                // 1..24. The reply order is flash start, application start, flash end, CRC
                // address, reference CRC, internal CRC. This differs from the declaration order in
                // MemoryInfo.
                int pos = 1;
                mi.FlashStartAddress = BytesToUint32(r, pos);
                pos += 4;
                mi.ApplicationStartAddress = BytesToUint32(r, pos);
                pos += 4;
                mi.FlashEndAddress = BytesToUint32(r, pos);
                pos += 4;
                mi.FlashCrcAddress = BytesToUint32(r, pos);
                pos += 4;
                mi.ReferenceCrc = BytesToUint32(r, pos);
                pos += 4;
                mi.InternalCrc = BytesToUint32(r, pos);
            }
            return mi;
        }

        /// <summary>
        /// Omit to respond on the following command and jumps to the bootloader.
        /// </summary>
        /// <returns></returns>
        public bool StartBootloader()
        {
            if (!ReserveMutex(100))
            {
                if (EnableLog)
                {
                    CommonDataViewModel.AddApplicationMessage("XMC", "Start bootloader - NO MUTEX", MessageColorError);
                }
                _lastError = 0x40;
                return false;
            }
            byte[] r = new byte[64];
            r[0] = 0x01;
            r[1] = FirmwareCommConst.FW_SYS_START_UPDATER;
            _lastError = 0;
            _uc.Timeout = 100;
            try
            {
                if (_uc.Write(r))
                {
                    if (_uc.Read(out r))
                    {
                        // CheckAnswer's result is not needed here. On a rejected answer it sets
                        // _lastError to 0x30, which the return value below reflects.
                        CheckAnswer(r);
                    }
                    else
                    {
                        _lastError = 0x02;
                    }
                }
                else
                {
                    _lastError = 0x02;
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Start bootloader - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            ReleaseMutex();
            return (_lastError == 0);
        }

        /// <summary>
        /// This must be done after the application programmed in the XMC after a bad reset.
        /// </summary>
        /// <returns></returns>
        public bool ClearUpdateFlag()
        {
            if (!ReserveMutex(100))
            {
                if (EnableLog)
                {
                    CommonDataViewModel.AddApplicationMessage("XMC", "Clear the Update Flag - NO MUTEX", MessageColorError);
                }
                _lastError = 0x40;
                return false;
            }
            byte[] r = new byte[64];
            r[0] = 0x01;
            r[1] = UpdaterCommConst.UPD_CLEAR_UPDATE;
            _lastError = 0;
            _uc.Timeout = 100;
            try
            {
                if (_uc.Write(r))
                {
                    if (_uc.Read(out r))
                    {
                        CheckAnswer(r);
                    }
                    else
                    {
                        _lastError = 0x02;
                    }
                }
                else
                {
                    _lastError = 0x02;
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Clear the Update Flag - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            ReleaseMutex();
            return (_lastError == 0);
        }

        /// <summary>
        /// Executes a reset on the XMC.
        /// </summary>
        /// <returns></returns>
        public bool ExecuteReset()
        {
            if (!ReserveMutex(100))
            {
                if (EnableLog)
                {
                    CommonDataViewModel.AddApplicationMessage("XMC", "Execute Reset - NO MUTEX", MessageColorError);
                }
                _lastError = 0x40;
                return false;
            }
            byte[] r = new byte[64];
            r[0] = 0x01;
            r[1] = UpdaterCommConst.UPD_RESET;
            _lastError = 0;
            _uc.Timeout = 100;
            try
            {
                if (_uc.Write(r))
                {
                    if (_uc.Read(out r))
                    {
                        CheckAnswer(r);
                    }
                    else
                    {
                        _lastError = 0x02;
                    }
                }
                else
                {
                    _lastError = 0x02;
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Execute Reset - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            ReleaseMutex();
            return (_lastError == 0);
        }

        /// <summary>
        /// Erase the internal flash which is reachable by the XMC as start-address
        /// plus length.
        /// </summary>
        /// <param name="start">internal XMC start address</param>
        /// <param name="length">length of Flash to clear</param>
        /// <returns></returns>
        public bool Erase(UInt32 start, UInt32 length)
        {
            // The request is valid only if start is at least FLASH_START and start and length are
            // multiples of 256 (XMC_FLASH_PAGE_SIZE). Length must also be nonzero, and start +
            // length must not exceed FLASH_END + 1. For example, 0x0C004000 with length 0x4000
            // passes, while length 0x4080 fails the alignment check.
            if (start < FLASH_START ||
                (start & (XMC_FLASH_PAGE_SIZE - 1)) != 0 ||
                (length & (XMC_FLASH_PAGE_SIZE - 1)) != 0 ||
                start + length > FLASH_END + 1 ||
                length == 0)
            {
                // An argument error takes no mutex and sends nothing to the device, but the result
                // is still logged below.
                _lastError = 0x40;
            }
            else
            {
                if (!ReserveMutex(100))
                {
                    if (EnableLog)
                    {
                        CommonDataViewModel.AddApplicationMessage("XMC", "Erase - NO MUTEX", MessageColorError);
                    }
                    _lastError = 0x40;
                    return false;
                }

                byte[] data = new byte[64];
                data[0] = 0x01;
                data[1] = UpdaterCommConst.UPD_SM_ERASE_SECTOR;
                Uint32ToBytes(start, data, 2);
                Uint32ToBytes(length, data, 6);

                _lastError = 0;
                int tm = _uc.Timeout;
                // The allowed reply time grows with the page count: 200 ms plus 50 ms per 256-byte
                // page. One 16 KB sector (64 pages) gets 3400 ms, and the whole flash (960 pages)
                // gets 48200 ms.
                _uc.Timeout = 200 + (int)(length / XMC_FLASH_PAGE_SIZE) * 50;
                try
                {
                    if (_uc.Write(data))
                    {
                        if (_uc.Read(out data))
                        {
                            CheckAnswer(data);
                        }
                        else
                        {
                            _lastError = 0x02;
                        }
                    }
                    else
                    {
                        _lastError = 0x02;
                    }
                }
                catch (Exception ex)
                {
                    CommonDataViewModel.AddApplicationMessage("XMC", "Erase - " + ex.Message, MessageColorError);
                    SetFatalError();
                }
                // The caller's timeout is restored here even after an exception, because the catch
                // block does not leave the method.
                _uc.Timeout = tm;
                ReleaseMutex();
            }
            if (this.EnableLog)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Erase result " + this._lastError.ToString("X"), MessageColorComment);
            }
            return (_lastError == 0);
        }

        /// <summary>
        /// Programs the XMC internal Flash with the content of the block.
        /// Multiple of XMC_FLASH_PAGE_SIZE, e.g. 256 Byte.
        /// </summary>
        /// <param name="start">internal start address for writing</param>
        /// <param name="binary">data for the block programming</param>
        /// <returns></returns>
        public bool Program(UInt32 start, byte[] binary)
        {
            // binary must not be null, since its Length is read before any check.
            int len = binary.Length;

            // The range rules are the same as in Erase: start at or above FLASH_START, start and
            // length multiples of 256, a nonempty array, and the last byte not past FLASH_END. A
            // 300-byte array is rejected; it has to be padded to 512.
            if (start < FLASH_START ||
                (start & (XMC_FLASH_PAGE_SIZE - 1)) != 0 ||
                (len & (XMC_FLASH_PAGE_SIZE - 1)) != 0 ||
                start + len > FLASH_END + 1 ||
                len == 0)
            {
                _lastError = 0x40;
            }
            else
            {
                if (!ReserveMutex(100))
                {
                    if (EnableLog)
                    {
                        CommonDataViewModel.AddApplicationMessage("XMC", "Program - NO MUTEX", MessageColorError);
                    }
                    _lastError = 0x40;
                    return false;
                }
                int pageIndex;

                // Each 256-byte page goes out in three steps. ProgramBlock1 sends the address,
                // ProgramBlock2 sends four reports of 62 bytes (248), and ProgramBlock3 sends the
                // last 8 bytes: 248 + 8 = 256.
                for (pageIndex = 0; pageIndex < len; pageIndex += (int)XMC_FLASH_PAGE_SIZE)
                {
                    bool allZero = true;

                    // A page counts as all zero only if every one of its 256 bytes is 0x00; the
                    // first nonzero byte ends the scan.
                    for (int i = 0; i < (int)XMC_FLASH_PAGE_SIZE; i++)
                    {
                        if (binary[pageIndex + i] != 0x00)
                        {
                            allZero = false;
                            break;
                        }
                    }
                    if (allZero)    // skip this complete page, if all bytes in it are erased
                    {
                        continue;
                    }
                    // The first failing step ends the loop, and pages after it are not sent. The
                    // error that step left in _lastError becomes the result.
                    if (!ProgramBlock1(start + (uint)pageIndex))
                    {
                        break;
                    }
                    if (!ProgramBlock2(binary, pageIndex))
                    {
                        break;
                    }
                    if (!ProgramBlock3(binary, pageIndex))
                    {
                        break;
                    }
                }
                ReleaseMutex();
            }
            if (EnableLog)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Program result " + this._lastError.ToString("X"), MessageColorComment);
            }
            return (_lastError == 0);
        }

        /// <summary>
        /// Calculated the CRC sum of the programmed Flash by the XMC.
        /// </summary>
        /// <returns></returns>
        public bool ProgramCrc(UInt32 startAddress, UInt32 endAddress, out UInt32 crc)
        {
            crc = 0;

            // Only the bounds are checked. A startAddress above endAddress is sent unchanged.
            if (startAddress < FLASH_START || endAddress > FLASH_END)
            {
                _lastError = 0x40;
            }
            else
            {
                if (!ReserveMutex(100))
                {
                    if (EnableLog)
                    {
                        CommonDataViewModel.AddApplicationMessage("XMC", "Program CRC - NO MUTEX", MessageColorError);
                    }
                    _lastError = 0x40;
                    return false;
                }
                byte[] data = new byte[64];
                data[0] = 0x01;
                data[1] = UpdaterCommConst.UPD_PRG_CRC;
                Uint32ToBytes(startAddress, data, 2);
                Uint32ToBytes(endAddress, data, 6);
                _lastError = 0;
                int tm = _uc.Timeout;
                // The device gets 500 ms to answer, and the caller's timeout is restored
                // afterwards.
                _uc.Timeout = 500;
                try
                {
                    if (_uc.Write(data))
                    {
                        if (_uc.Read(out data))
                        {
                            // This reply is recognised by 0x03 in byte 0, not by the 0x11/'U'
                            // pair. Any other reply counts as error 0x02.
                            if (data[0] == 0x03)
                            {
                                crc = BytesToUint32(data, 1);
                                // reverse necessary, value provided in opposite order
                                crc = Utils.Reverse(crc);
                            }
                            else
                            {
                                _lastError = 0x02;
                            }
                        }
                        else
                        {
                            _lastError = 0x02;
                        }
                    }
                    else
                    {
                        _lastError = 0x02;
                    }
                }
                catch (Exception ex)
                {
                    CommonDataViewModel.AddApplicationMessage("XMC", "Program CRC - " + ex.Message, MessageColorError);
                    SetFatalError();
                }
                _uc.Timeout = tm;
                ReleaseMutex();
            }
            if (EnableLog)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Program CRC result " + this._lastError.ToString("X"), MessageColorComment);
            }
            return (_lastError == 0);
        }

        /// <summary>
        /// Configure the RENRIZA-LIN module.
        /// </summary>
        /// <param name="nad">node address of the RENRIZA</param>
        /// <param name="powerOff">0 = power off VBAT after RENRIZA has finished, 1 = keep alive, default is 0</param>
        /// <returns></returns>
        public bool Configure(byte nad, byte powerOff)
        {
            if (!ReserveMutex(100))
            {
                if (EnableLog)
                {
                    CommonDataViewModel.AddApplicationMessage("XMC", "Configure   - NO MUTEX", MessageColorError);
                }
                _lastError = 0x40;
                return false;
            }
            byte[] data = new byte[64];
            data[0] = 0x01;
            data[1] = FirmwareCommConst.FW_SYS_SET_MODE;
            // Request layout: byte 2 is the NAD and byte 3 the connection mode code. Bytes 4..7
            // hold the baud rate (byte order per Uint32ToBytes), byte 8 is 0x05, and byte 9 is
            // powerOff.
            data[2] = nad;                                // NAD
            Uint32ToBytes((UInt32)RenrizaConfiguration.Baudrate, data, 4);  // Baudrate
            data[9] = 0x01;
            // A connection mode not listed here leaves byte 3 at 0.
            switch (RenrizaConfiguration.ConnectionMode)
            {
                case ConnectionMode.NormalLIN:           // Standard LIN slave TP
                    data[3] = 0x01;
                    break;
                case ConnectionMode.FastLIN:
                    data[3] = 0x01;
                    // For FastLIN with protocol V1, the configured baud rate is replaced by 9600 when
                    // Is8Bit is set, and by 19200 otherwise.
                    if (RenrizaConfiguration.Protocol == RenrizaProtocol.V1)
                    {
                        if (RenrizaConfiguration.Is8Bit)
                        {
                            Uint32ToBytes(9600, data, 4); // Baudrate
                        }
                        else
                        {
                            Uint32ToBytes(19200, data, 4); // Baudrate
                        }
                    }
                    break;
                case ConnectionMode.FastLINOnly:
                    data[3] = 0x02;
                    break;
                case ConnectionMode.UART:               // UART
                    data[9] = 0x00;
                    data[3] = 0x03;
                    break;
            }
            data[8] = 0x05;
            data[9] = powerOff;          // 0 = power off VBAT after RENRIZA has finished

            _uc.Timeout = 100;
            try
            {
                if (SendData(data))
                {
                    ReleaseMutex();
                    return (true);
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Configure   - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            ReleaseMutex();
            return (false);
        }

        /// <summary>
        /// Sends the given pattern values to the RENRIZA, two requests per value.
        /// </summary>
        /// <param name="pattern">value for the delay of clock elements</param>
        /// <returns>always false</returns>
        public bool SetPattern(UInt32[] pattern)
        {
            if (pattern == null || pattern.Length == 8)
            {
                return (false);
            }
            if (!ReserveMutex(100))
            {
                if (EnableLog)
                {
                    CommonDataViewModel.AddApplicationMessage("XMC", "Set Delay Table - NO MUTEX", MessageColorError);
                }
                _lastError = 0x40;
                return false;
            }

            _uc.Timeout = 100;
            try
            {
                byte[] data = new byte[64];
                for (int i = 0; i < pattern.Length; i++)
                {
                    data[0] = 0x02;
                    data[1] = 0x40;
                    data[2] = 1;
                    // The low byte goes first, and only the lower 16 bits of each value are sent;
                    // 0x00011234 goes out as 34 12.
                    data[3] = (byte)pattern[i];
                    data[4] = (byte)(pattern[i] >> 8);
                    if (!SendData(data))
                    {
                        CommonDataViewModel.AddApplicationMessage("XMC", "cannot set pattern (1)");
                        break;
                    }
                    // SendData has copied the reply into data, so the header is written again
                    // before the second request.
                    data[0] = 0x02;
                    data[1] = 0x41;
                    if (!SendData(data))
                    {
                        CommonDataViewModel.AddApplicationMessage("XMC", "cannot set pattern (2)");
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Configure   - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            ReleaseMutex();
            return (false);
        }

        /// <summary>
        /// Set the delay table.
        /// </summary>
        /// <param name="table">values for delay</param>
        /// <returns>true if set</returns>
        public bool SetDelayTable(byte[] table)
        {
            if (table.Length != 8)
            {
                return (false);
            }
            byte[] data = new byte[64];
            data[0] = 0x01;
            data[1] = 0x03;
            // The table must be exactly eight bytes; it lands in bytes 2..9 of the request.
            table.CopyTo(data, 2);
            if (!ReserveMutex(100))
            {
                if (EnableLog)
                {
                    CommonDataViewModel.AddApplicationMessage("XMC", "Set Delay Table - NO MUTEX", MessageColorError);
                }
                _lastError = 0x40;
                return false;
            }
            _uc.Timeout = 100;
            try
            {
                if (SendData(data))
                {
                    ReleaseMutex();
                    return (true);
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Configure   - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            ReleaseMutex();
            return (false);
        }

        /// <summary>
        /// This command changes the configuration of the LIN module inside the RENRIZA
        /// </summary>
        /// <param name="mode">0 = 'channel shutdown' only allowed after startup; 1 = 'all channels enabled'</param>
        /// <returns>true if its configured</returns>
        public bool SetLinConfig(byte mode)
        {
            bool ok = true;
            if (!ReserveMutex(100))
            {
                if (EnableLog)
                {
                    CommonDataViewModel.AddApplicationMessage("XMC", "Set LIN config - NO MUTEX", MessageColorError);
                }
                _lastError = 0x40;
                return false;
            }
            _uc.Timeout = 100;
            try
            {
                byte[] data = new byte[64];
                data[0] = 0x03;
                data[1] = FirmwareCommConst.FW_LIN_CONFIG_MODE;
                data[2] = mode;
                if (!SendData(data))
                {
                    CommonDataViewModel.AddApplicationMessage("XMC", "cannot set LIN config");
                    ok = false;
                }
            }
            catch (Exception ex)
            {
                ok = false;
                CommonDataViewModel.AddApplicationMessage("XMC", "Configure L - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            ReleaseMutex();
            return (ok);
        }

        /// <summary>
        /// This command configures the UART driver inside the RENRIZA
        /// </summary>
        /// <param name="mode">UART mode</param>
        /// <returns>true if its configured</returns>
        public bool SetUartConfig(byte mode)
        {
            bool ok = true;
            if (!ReserveMutex(100))
            {
                if (EnableLog)
                {
                    CommonDataViewModel.AddApplicationMessage("XMC", "Set UART config - NO MUTEX", MessageColorError);
                }
                _lastError = 0x40;
                return false;
            }
            _uc.Timeout = 100;
            try
            {
                byte[] data = new byte[64];
                data[0] = 0x03;
                data[1] = 0x28;
                data[2] = mode;
                if (!SendData(data))
                {
                    CommonDataViewModel.AddApplicationMessage("XMC", "cannot set UART config");
                    ok = false;
                }
            }
            catch (Exception ex)
            {
                ok = false;
                CommonDataViewModel.AddApplicationMessage("XMC", "Configure U - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            ReleaseMutex();
            return (ok);
        }

        /// <summary>
        /// Gets the current condition of the schedule.
        /// </summary>
        /// <param name="type">type of schedule</param>
        /// <returns>the current state</returns>
        public ScheduleState GetScheduleState(ScheduleType type)
        {
            // The state stays erroneus only when the mutex or the USB transfer fails. A rejected
            // answer or an unknown code reads as executing, so callers polling for completion
            // treat it as still running.
            ScheduleState state = ScheduleState.erroneus;

            if (!ReserveMutex(200))
            {
                if (EnableLog)
                {
                    CommonDataViewModel.AddApplicationMessage("XMC", "Get Schedule State - NO MUTEX", MessageColorError);
                }
                _lastError = 0x40;
                return ScheduleState.erroneus;
            }
            byte[] data = new byte[64];
            data[0] = 0x03;
            data[1] = FirmwareCommConst.FW_API_GET_SCHEDULE_STATE;    // cmd_id
            switch (type)
            {
                // Only LIN selects 0x01; FASTLIN, UART and None all send 0x02.
                case ScheduleType.LIN:
                    data[2] = 0x01;
                    break;
                default:
                    data[2] = 0x02;
                    break;
            }
            _uc.Timeout = 100;
            try
            {
                if (_uc.Write(data))
                {
                    if (_uc.Read(out data))
                    {
                        if (CheckAnswer(data))
                        {
                            switch (data[2])
                            {
                                case 0x00:
                                    state = ScheduleState.not_started;
                                    break;
                                case 0x01:
                                    state = ScheduleState.executing;
                                    break;
                                case 0x02:
                                    state = ScheduleState.successful;
                                    break;
                                case 0xf7:
                                    state = ScheduleState.timeout;
                                    break;
                                default:
                                    Trace.WriteLine("Unknown scheduler state 0x" + data[2].ToString("X2"));
                                    state = ScheduleState.executing;
                                    break;
                            }
                        }
                        else
                        {
                            state = ScheduleState.executing;
                        }
                    }
                    else
                    {
                        _lastError = 0x02;
                    }
                }
                else
                {
                    // Here a failed write reports 0x03, while a failed read reports 0x02.
                    _lastError = 0x03;
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Get Schedule State - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            ReleaseMutex();
            return (state);
        }

        /// <summary>
        /// Destroy the independently schedule local table by setting its count value to 0.
        /// </summary>
        /// <param name="type">type of the schedule</param>
        public void DestroySchedule(ScheduleType type)
        {
            // Only the local counters are cleared, and no request is sent. FASTLIN and None change
            // nothing.
            switch (type)
            {
                case ScheduleType.LIN:
                    _linFrameCount = 0;
                    break;
                case ScheduleType.UART:
                    _uartFrameCount = 0;
                    break;
            }
        }

        /// <summary>
        /// Start Init Lin schedule.
        /// Frame specifications are stored internally. The March into schedule is done with the other calls.
        /// Every call deletes the last specifications!
        /// </summary>
        /// <param name="frameSpec"></param>
        /// <returns>true if done</returns>
        public bool InitLinSchedule(byte[] frameSpec)
        {
            // The counter is cleared first, so any failure below leaves no LIN table.
            // SendLinFrames, GetLinFrames and SingleLinFrame then reject their calls.
            _linFrameCount = 0;
            // Each frame specification takes one byte, up to 60 of them copied from byte 3. The
            // request therefore ends by byte 62 of 64.
            if (frameSpec.Length > MaxLinFrames)
            {
                if (EnableLog)
                {
                    CommonDataViewModel.AddApplicationMessage("XMC", "Init LIN    - too much frame specifications", MessageColorError);
                }
                _lastError = 0x40;
                return false;
            }

            if (!ReserveMutex(100))
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Init LIN    - NO MUTEX", MessageColorError);
                _lastError = 0x40;
                return false;
            }
            byte[] data = new byte[64];
            data[0] = 0x03;
            data[1] = FirmwareCommConst.FW_LIN_INIT_SCHEDULE;
            data[2] = (byte)frameSpec.Length;
            frameSpec.CopyTo(data, 3);
            _uc.Timeout = 300;
            try
            {
                if (SendData(data))
                {
                    _linFrameCount = frameSpec.Length;
                    ReleaseMutex();
                    return (true);
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Init LIN    - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            ReleaseMutex();
            return (false);
        }

        /// <summary>
        /// Send the given frame data to the RENRIZA-LIN module. In the array this command overwrites 
        /// the values in the table starting at 'start'.
        /// </summary>
        /// <param name="start">first LIN frame index which shall be overwritten with this data</param>
        /// <param name="frames">LIN frame data, multiple of 7 frame elements (7 Bytes per Frame Element!)</param>
        /// <returns>true if the frame data is sent</returns>
        public bool SendLinFrames(int start, byte[] frames)
        {
            // Each frame is seven bytes, up to MaxFrameDataCount (7) frames or 49 bytes, placed
            // from byte 4. The frames must lie inside the table set by InitLinSchedule. With 10
            // specifications, start 8 with 14 bytes (2 frames) passes, but 21 bytes (3 frames)
            // does not. A length not divisible by 7 is counted as whole frames only, yet all bytes
            // are copied.
            if (start >= _linFrameCount || frames.Length > 7 * MaxFrameDataCount || start + (frames.Length / 7) > _linFrameCount)
            {
                _lastError = 0x40;
                return false;
            }

            if (!ReserveMutex(100))
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Send LIN    - NO MUTEX", MessageColorError);
                _lastError = 0x40;
                return false;
            }
            byte[] data = new byte[64];
            data[0] = 0x03;
            data[1] = FirmwareCommConst.FW_LIN_SET_DATA;
            // Byte 2 is the frame count and byte 3 the start index; AddUartFrames uses the
            // opposite order.
            data[2] = (byte)(frames.Length / 7);
            data[3] = (byte)start;
            frames.CopyTo(data, 4);
            try
            {
                if (SendData(data))
                {
                    ReleaseMutex();
                    return (true);
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Send LIN    - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            ReleaseMutex();
            return (false);
        }

        /// <summary>
        /// Start the LIN schedule
        /// The complete set of frame specifications will be executed.
        /// End of execution can be checked with GetScheduleState().
        /// The application can ask for responses with GetLinFrames()
        /// Use StopLinSchedule for end the processing
        /// </summary>
        /// <param name="repCount">number of execution of the schedule, 0 for continuous operation</param>
        /// <returns>true if done</returns>
        public bool StartLinSchedule(int repCount)
        {
            // The count travels in one byte, hence the limit of 255.
            if (repCount > 255)
            {
                _lastError = 0x40;
                return false;
            }
            if (!ReserveMutex(100))
            {
                if (EnableLog)
                {
                    CommonDataViewModel.AddApplicationMessage("XMC", "Start LIN   - NO MUTEX", MessageColorError);
                }
                _lastError = 0x40;
                return false;
            }
            byte[] data = new byte[64];
            data[0] = 0x03;
            data[1] = FirmwareCommConst.FW_LIN_START_SCHEDULE;
            data[2] = (byte)repCount;
            try
            {
                if (SendData(data))
                {
                    ReleaseMutex();
                    return (true);
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Start LIN   - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            ReleaseMutex();
            return (false);
        }

        /// <summary>
        /// Stops a scheduled LIN sequence.
        /// </summary>
        /// <returns>true if it is stopped</returns>
        public bool StopLinSchedule()
        {
            byte[] data = new byte[64];
            data[0] = 0x03;
            data[1] = FirmwareCommConst.FW_LIN_STOP_SCHEDULE;
            try
            {
                if (SendData(data))
                {
                    return (true);
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Stop LIN    - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            return (false);
        }

        /// <summary>
        /// Gets the received LIN-slave Frame data as selected tag in an array. 
        /// The index array shall have up to 10 elements, will be checked internally.
        /// </summary>
        /// <param name="frameIx">frame index array element with 10 indexes, max</param>
        /// <param name="frames">resulting frame data array</param>
        /// <returns>true if data could be transferred</returns>
        public bool GetLinFrames(byte[] frameIx, out byte[] frames)
        {
            frames = null;
            // A LIN table from InitLinSchedule is required, with at most 10 indexes (bytes 3..12
            // of the request).
            if (_linFrameCount == 0 || frameIx.Length > 10)
            {
                _lastError = 0x40;
                return false;
            }
            byte[] data = new byte[64];
            data[0] = 0x03;
            data[1] = FirmwareCommConst.FW_LIN_GET_DATA;
            data[2] = (byte)frameIx.Length;
            frameIx.CopyTo(data, 3);
            try
            {
                if (_uc.Write(data))
                {
                    if (_uc.Read(out data) && CheckAnswer(data))
                    {
                        // A count of 0 in the reply means the slave did not answer, and the call
                        // then fails with 0x02.
                        if (data[2] == 0x00)
                        {
                            if (EnableLog)
                            {
                                CommonDataViewModel.AddApplicationMessage("Get LIN frames", "- missing slave answer", MessageColorError);
                            }
                        }
                        else
                        {
                            // Byte 2 of the reply is a frame count, and each frame is 7 bytes
                            // starting at byte 3. For example, 3 frames give 21 bytes from reply
                            // bytes 3..23.
                            frames = new byte[7 * data[2]];
                            for (int i = 0; i < frames.Length; i++)
                            {
                                frames[i] = data[3 + i];
                            }
                            _lastError = 0;
                            return true;
                        }
                    }
                    // This is reached after a failed read, a rejected answer or a count of 0. All
                    // three report 0x02, which replaces the 0x30 from CheckAnswer.
                    _lastError = 0x02;
                }
                else
                {
                    _lastError = 0x03;
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Get LIN     - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            return (false);
        }

        /// <summary>
        /// Executes only the given LIN-frame at index.
        /// </summary>
        /// <param name="index">specification index of LIN-frame which shall be sent once</param>
        /// <returns>true if it was executed</returns>
        public bool SingleLinFrame(int index)
        {
            // index is checked only against the size of the LIN table.
            if (index >= _linFrameCount)
            {
                _lastError = 0x40;
                return false;
            }

            if (!ReserveMutex(100))
            {
                if (EnableLog)
                {
                    CommonDataViewModel.AddApplicationMessage("XMC", "Exec LIN    - NO MUTEX", MessageColorError);
                }
                _lastError = 0x40;
                return false;
            }
            byte[] data = new byte[64];
            data[0] = 0x03;
            data[1] = FirmwareCommConst.FW_LIN_START_FRAME;
            data[2] = (byte)index;
            try
            {
                if (SendData(data))
                {
                    ReleaseMutex();
                    return (true);
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Exec LIN    - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            ReleaseMutex();
            return (false);
        }

        /// <summary>
        /// Start Init UART schedule. Could be omitted if the schedule is available.
        /// Frame specifications are stored internally. The March into schedule is done with the other calls.
        /// Every call deletes the last specifications!
        /// </summary>
        /// <param name="count">count of the UART frames in the next call of AddUartFrames</param>
        /// <returns>true if done</returns>
        public bool InitUartSchedule(int count)
        {
            // As in InitLinSchedule, the counter is cleared first, so after a failure
            // AddUartFrames and SendUartFrames reject every call.
            _uartFrameCount = 0;
            if (count > MaxUartFrames)
            {
                if (EnableLog)
                {
                    CommonDataViewModel.AddApplicationMessage("XMC", "Init UART   - too much frame specifications", MessageColorError);
                }
                _lastError = 0x40;
                return false;
            }

            if (!ReserveMutex(100))
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Init LIN    - NO MUTEX", MessageColorError);
                _lastError = 0x40;
                return false;
            }
            byte[] data = new byte[64];
            data[0] = 0x03;
            data[1] = FirmwareCommConst.FW_UART_INIT_SCHEDULE;
            // Only the count is sent here; the specifications follow with AddUartFrames. The limit
            // of 128 fits in the one byte.
            data[2] = (byte)count;
            _uc.Timeout = 100;
            try
            {
                if (SendData(data))
                {
                    _uartFrameCount = count;
                    ReleaseMutex();
                    return (true);
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Init UART   - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            ReleaseMutex();
            return (false);
        }

        /// <summary>
        /// Send the given frame data to the RENRIZA-LIN module. In the array this command inserts 
        /// the values in the table starting at 'start'.
        /// </summary>
        /// <param name="start">first UART frame index which shall be overwritten with this data</param>
        /// <param name="frames">UART frame data, multiple of 3 frame elements</param>
        /// <returns>true if the frame data is sent</returns>
        public bool AddUartFrames(int start, byte[] frames)
        {
            // Each frame is three bytes, and at most MaxLinFrames (60) bytes are allowed, i.e. 20
            // frames copied from byte 4 up to byte 63. With a table of 10, start 8 allows at most
            // 6 bytes (2 frames).
            if (start >= _uartFrameCount || frames.Length > MaxLinFrames || start + frames.Length / 3 > _uartFrameCount)
            {
                _lastError = 0x40;
                return false;
            }
            byte[] data = new byte[64];
            data[0] = 0x03;
            data[1] = FirmwareCommConst.FW_UART_ADD_FRAME;
            // The start index goes in byte 2 and the frame count in byte 3, the reverse of
            // SendLinFrames and SendUartFrames.
            data[2] = (byte)start;
            data[3] = (byte)(frames.Length / 3);
            frames.CopyTo(data, 4);
            try
            {
                if (SendData(data))
                {
                    return (true);
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Add UART    - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            return (false);
        }

        /// <summary>
        /// Releases the internal mutex.
        /// </summary>
        public void FinishUartSchedule()
        {
            // The mutex is released only when this instance holds it; otherwise this writes a
            // trace line.
            ReleaseMutex();
        }

        /// <summary>
        /// Sends a given set of UART frames
        /// </summary>
        /// <param name="start">first UART frame index which shall be overwritten with this data</param>
        /// <param name="count"></param>
        /// <param name="frames">UART frame data, multiple of 3 frame elements</param>
        /// <returns></returns>
        public bool SendUartFrames(int start, int count, byte[] frames)
        {
            // start + count must stay within the table set by InitUartSchedule.
            if (start >= _uartFrameCount || count > MaxUartFrameCount || start + count > _uartFrameCount)
            {
                _lastError = 0x40;
                return false;
            }
            byte[] data = new byte[64];
            data[0] = 0x03;
            data[1] = FirmwareCommConst.FW_UART_SET_DATA;
            data[2] = (byte)count;
            data[3] = (byte)start;
            frames.CopyTo(data, 4);
            try
            {
                if (SendData(data))
                {
                    return (true);
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Send UART   - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            return (false);
        }

        /// <summary>
        /// Return the content of an UART frame received before
        /// </summary>
        /// <param name="frameIx">index of response frame (0 .. size of specifications)</param>
        /// <param name="frames"> data bytes of the frame</param>
        /// <returns></returns>
        public bool GetUartFrames(byte[] frameIx, out byte[] frames)
        {
            frames = null;
            byte[] data = new byte[64];
            data[0] = 0x03;
            data[1] = FirmwareCommConst.FW_UART_GET_DATA;
            data[2] = (byte)frameIx.Length;
            frameIx.CopyTo(data, 3);
            try
            {
                if (_uc.Write(data))
                {
                    if (_uc.Read(out data) && CheckAnswer(data) && data[2] != 0)
                    {
                        // Unlike GetLinFrames, byte 2 of the reply is a byte count, not a frame
                        // count; 5 means reply bytes 3..7. A count of 0 is treated as a failure.
                        frames = new byte[data[2]];
                        for (int i = 0; i < data[2]; i++)
                        {
                            frames[i] = data[3 + i];
                        }
                        _lastError = 0;
                        return true;
                    }
                    _lastError = 0x02;
                }
                else
                {
                    _lastError = 0x03;
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Get UART    - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            return (false);
        }

        /// <summary>
        /// Start the UART schedule.
        /// </summary>
        /// <param name="repCount">number of execution of the schedule, 0 for continuous operation</param>
        /// <returns>true if done</returns>
        public bool StartUartSchedule(int repCount)
        {
            Trace.WriteLine("+StartUartSchedule");
            if (repCount > 255)
            {
                _lastError = 0x40;
                return false;
            }
            byte[] data = new byte[64];
            data[0] = 0x03;
            data[1] = FirmwareCommConst.FW_UART_START_SCHEDULE;
            data[2] = (byte)repCount;
            try
            {
                if (SendData(data))
                {
                    Trace.WriteLine("-StartUartSchedule");
                    return (true);
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Start UART  - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            return (false);
        }

        /// <summary>
        /// Stops a scheduled UART sequence.
        /// </summary>
        /// <returns>true if it is stopped</returns>
        public bool StopUartSchedule()
        {
            byte[] data = new byte[64];
            data[0] = 0x03;
            data[1] = FirmwareCommConst.FW_UART_STOP_SCHEDULE;
            try
            {
                if (SendData(data))
                {
                    return (true);
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Stop UART   - " + ex.Message, MessageColorError);
                SetFatalError();
            }
            return (false);
        }

        /// <summary>
        /// Sends the given UART frame(s) as a long frame.
        /// The index is used to select internal a specification
        /// from the schedule specifications.
        /// </summary>
        /// <param name="index">specification index</param>
        /// <param name="frameData">the frame's content</param>
        /// <returns>true if the frame is sent</returns>
        public bool SendUartLongFrame(int index, byte[] frameData)
        {
            byte[] data = new byte[64];
            bool retOk = false;
            int start = 0;
            try
            {
                // frameData is sent in chunks of up to 59 bytes (MaxLinFrames - 1) in bytes 5..63,
                // with the offset in byte 3 and the chunk length in byte 4. For example, 150 bytes
                // go out as 59, 59 and 32 at offsets 0, 59 and 118. An empty array sends nothing
                // and returns false.
                for (; start < frameData.Length;)
                {
                    int ctr = 0;

                    // SendData leaves the reply in data, so the header is rebuilt on every pass.
                    data[0] = 0x03;
                    data[1] = FirmwareCommConst.FW_UART_SET_LONGER;
                    data[2] = (byte)index;
                    data[3] = (byte)start;
                    for (ctr = 0; ctr < MaxLinFrames - 1; ctr++)
                    {
                        if (start + ctr >= frameData.Length)
                            break;
                        data[5 + ctr] = frameData[start + ctr];
                    }
                    data[4] = (byte)ctr;
                    retOk = SendData(data);
                    // Sending stops at the first rejected chunk; the chunks before it have already
                    // been sent.
                    if (!retOk)
                        break;
                    start += ctr;
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Send long UART - " + ex.Message, MessageColorError);
                SetFatalError();
                retOk = false;
            }
            return (retOk);
        }

        /// <summary>
        /// Gets all UART RX data received during UART main schedule.
        /// </summary>
        /// <param name="index">The index as defined as rx-buffer-ix in the UART specification of a specification</param>
        /// <param name="length">The length of the receive buffer, as far as was defined earlier</param>
        /// <param name="frameData">The receive buffer of the desired UART specification</param>
        /// <returns></returns>
        public bool GetUartLongFrame(int index, int length, out byte[] frameData)
        {
            frameData = null;
            byte[] data = new byte[64];
            int start = 0;
            bool retOk = false;

            try
            {
                // The buffer is read in up to three replies, each part taken from reply byte 2
                // onward: indexes 0..59, 60..119, then the rest from 120. A length of 150 takes
                // 60, 60 and 30 bytes. The 64-byte reply holds 62 bytes from byte 2, so the third
                // part ends at index 181.
                data[0] = 0x03;
                data[1] = FirmwareCommConst.FW_UART_GET_LONGER;
                data[2] = (byte)index;
                retOk = SendData(data);
                if (retOk)
                {
                    frameData = new byte[length];
                    while (start < MaxLinFrames)
                    {
                        frameData[start] = data[2 + start];
                        start++;
                        if (start >= frameData.Length)
                            break;
                    }
                    if (start < length)
                    {
                        // The follow-up requests use a different header from the first one: 0x27
                        // followed by part number 1, then 2.
                        data[0] = 0x27;
                        data[1] = 0x01;
                        data[2] = (byte)index;
                        retOk = SendData(data);
                        if (retOk)
                        {
                            while (start < 2 * MaxLinFrames)
                            {
                                frameData[start] = data[2 + start - MaxLinFrames];
                                start++;
                                if (start >= frameData.Length)
                                    break;
                            }
                        }
                    }
                }
                // retOk is tested first, so frameData is not read while it is still null.
                if (retOk && start < frameData.Length)
                {
                    data[0] = 0x27;
                    data[1] = 0x02;
                    data[2] = (byte)index;
                    retOk = SendData(data);
                    if (retOk)
                    {
                        while (start < length)
                        {
                            frameData[start] = data[2 + start - 2 * MaxLinFrames];
                            start++;
                            if (start >= frameData.Length)
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Get long UART  - " + ex.Message, MessageColorError);
                SetFatalError();
                retOk = false;
            }
            return retOk;
        }

        // -------------- internal functions --------------------
        private void SetFatalError()
        {
            // This is called for every exception inside a command. It does not release the mutex;
            // each caller does that afterwards.
            try
            {
                if (!_uc.Close())
                {
                    _lastError = _uc.LastError;
                }
            }
            catch (Exception)
            {
            }
            // With _connected false, IsReady probes the device again and Open performs a full
            // reopen.
            _connected = false;
            // Any close error set above is overwritten, so callers always see 0xFFFF0000.
            _lastError = 0xFFFF0000;
        }

        private bool SendData(byte[] data)
        {
            // common commands
            _lastError = 0x03;
            // _lastError starts at 0x03, so a failed write reports 0x03 and a failed read reports
            // 0x02. A rejected answer reports the 0x31-based code. Only an accepted answer clears
            // it.
            if (_uc.Write(data))
            {
                if (_uc.Read(out byte[] resp))
                {
                    // The reply overwrites the caller's buffer. After a successful call the caller
                    // reads the answer from the same array, and a caller that sends again must
                    // rewrite the header bytes first.
                    resp.CopyTo(data, 0);
                    if (CheckAnswer(resp))
                    {
                        _lastError = 0;
                        return true;
                    }
                    // CheckAnswer has just set 0x30, and that value is replaced here. Because data
                    // now holds the reply, the shifted byte is byte 1 of the reply, e.g. 0x12
                    // there gives 0x1231.
                    _lastError = (UInt32)(0x31 + (data[1] << 8));
                }
                else
                {
                    _lastError = 0x02;
                }
            }
            return false;
        }

        private byte[] GetVersionBytes()
        {
            byte[] v = new byte[4]; // return array

            if (!ReserveMutex(100))
            {
                if (EnableLog)
                {
                    CommonDataViewModel.AddApplicationMessage("XMC", "Get Version - NO MUTEX", MessageColorError);
                }
                // A busy mutex is reported as 0xFFFF0000 here, unlike the 0x40 used by most other
                // commands.
                _lastError = 0xFFFF0000;
                return v;
            }

            // version request
            byte[] r = new byte[64];
            r[0] = 0x01;
            r[1] = 0x10;
            _lastError = 0;
            _uc.Timeout = 100;
            try
            {
                if (_uc.Write(r))
                {
                    if (_uc.Read(out r))
                    {
                        if (r[0] != 0x11 || r[1] != 'U')
                        {
                            _lastError = 0x30;
                        }
                    }
                    else
                    {
                        _lastError = 0x02;
                    }
                }
                else
                {
                    _lastError = 0x02;
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "Get Version - " + ex.Message, MessageColorError);
                _lastError = 0xFFFF0000;
            }
            ReleaseMutex();

            // The version is bytes 2..5 of the reply. On failure the four bytes stay zero, and the
            // returned array is never null.
            if (_lastError == 0)
            {
                for (int pos = 0; pos < 4; pos++)
                {
                    v[pos] = r[2 + pos];
                }
            }
            return v;
        }

        private bool ProgramBlock1(UInt32 start)
        {
            byte[] data = new byte[64];

            // start of block programming
            data[0] = 0x01;
            data[1] = UpdaterCommConst.UPD_PRG_DATA_1;
            Uint32ToBytes(start, data, 2);

            _lastError = 0;
            _uc.Timeout = 100;
            try
            {
                if (_uc.Write(data))
                {
                    if (_uc.Read(out data))
                    {
                        CheckAnswer(data);
                    }
                    else
                    {
                        _lastError = 0x02;
                    }
                }
                else
                {
                    _lastError = 0x02;
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "ProgramBlock1 - " + ex.Message, MessageColorError);
                _lastError = 0xFFFF0000;
            }
            // Any nonzero error returns false. This includes the 0x30 set by CheckAnswer, whose
            // own return value is not used.
            if (_lastError != 0)
            {
                return false;
            }
            return (true);
        }

        private bool ProgramBlock2(byte[] binary, int index)
        {
            // Report number i + 1 (1..4) carries bytes index + i*62 through index + i*62 + 61.
            // Together the four reports cover offsets 0..247 of the page, and 62 payload bytes
            // plus the two header bytes fill the 64-byte report.
            for (int i = 0; i < 4; i++)
            {
                byte[] data = new byte[64];

                data[0] = 0x02;
                data[1] = (byte)(i + 1);
                for (int pos = 0; pos < 62; pos++)
                {
                    data[2 + pos] = binary[index + (i * 62) + pos];
                }

                _lastError = 0;
                _uc.Timeout = 100;
                try
                {
                    if (_uc.Write(data))
                    {
                        if (_uc.Read(out data))
                        {
                            CheckAnswer(data);
                        }
                        else
                        {
                            _lastError = 0x02;
                        }
                    }
                    else
                    {
                        _lastError = 0x02;
                    }
                }
                catch (Exception ex)
                {
                    CommonDataViewModel.AddApplicationMessage("XMC", "ProgramBlock2 - " + ex.Message, MessageColorError);
                    _lastError = 0xFFFF0000;
                }
                if (_lastError != 0)
                {
                    break;
                }
            }
            if (_lastError != 0)
            {
                return false;
            }
            return (true);
        }

        private bool ProgramBlock3(byte[] binary, int index)
        {
            byte[] data = new byte[64];

            data[0] = 0x03;
            data[1] = 1;
            // These are offsets 248..255 of the page, the part ProgramBlock2 does not send.
            for (int pos = 0; pos < 8; pos++)
            {
                data[2 + pos] = binary[index + (4 * 62) + pos];
            }

            _lastError = 0;
            _uc.Timeout = 500;
            try
            {
                if (_uc.Write(data))
                {
                    // The reply is read only after 100 ms. With the 500 ms read timeout set above,
                    // the device has roughly 600 ms to answer this step.
                    Thread.Sleep(100);
                    if (_uc.Read(out data)) // write flash
                    {
                        CheckAnswer(data);
                    }
                    else
                    {
                        _lastError = 0x02;
                    }
                }
                else
                {
                    _lastError = 0x02;
                }
            }
            catch (Exception ex)
            {
                CommonDataViewModel.AddApplicationMessage("XMC", "ProgramBlock3 - " + ex.Message, MessageColorError);
                _lastError = 0xFFFF0000;
            }
            if (_lastError != 0)
            {
                return false;
            }
            return (true);
        }

        /// <summary>
        /// mtxReserved is one flag per instance, not per thread. WaitOne returns false once ms
        /// milliseconds pass without the mutex.
        /// </summary>
        private bool ReserveMutex(int ms)
        {
            if (mtxReserved)
            {
                Trace.WriteLine("MUTEX reserved");
            }
            if (_mtx.WaitOne(ms))
            {
                mtxReserved = true;
                return true;
            }
            Trace.WriteLine("??? MUTEX ???");
            return false;
        }

        private void ReleaseMutex()
        {
            // Without a prior successful ReserveMutex this only writes a trace line. An unmatched
            // release therefore never reaches _mtx.ReleaseMutex, which throws when the calling
            // thread does not own the mutex.
            if (!mtxReserved)
            {
                Trace.WriteLine("MUTEX NOT reserved");
                return;
            }
            mtxReserved = false;
            _mtx.ReleaseMutex();
        }

        /// <summary>
        /// Converts a 4 byte array to uint32.
        /// </summary>
        /// <param name="ba"></param>
        /// <returns></returns>
        public UInt32 BytesToUint32(byte[] ba, int index)
        {
            // Always most significant byte first, whatever the PID, reading ba[index] to
            // ba[index+3]. 0C 00 40 00 gives 0x0C004000. A top byte of 0x80 or more makes the int
            // sum negative, and in an unchecked context the cast to uint restores the same bit
            // pattern.
            return (uint)((ba[index++] << 24) + (ba[index++] << 16) + (ba[index++] << 8) + ba[index]);
        }

        /// <summary>
        /// Converts a UInt32 to 4 byte array.
        /// </summary>
        /// <param name="v"></param>
        /// <param name="ba"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public void Uint32ToBytes(UInt32 v, byte[] ba, int index)
        {
            // Byte order follows PID. The default PID 0x0081 puts the most significant byte first,
            // and any other PID the least significant byte first. For 0x0C004000 that is 0C 00 40
            // 00 versus 00 40 00 0C. Every address, length and baud rate placed in a request
            // passes through here.
            if (PID == 0x0081)
            {
                ba[index++] = (byte)(v >> 24);
                ba[index++] = (byte)(v >> 16);
                ba[index++] = (byte)(v >> 8);
                ba[index] = (byte)(v);
            }
            else
            {
                ba[index++] = (byte)(v);
                ba[index++] = (byte)(v >> 8);
                ba[index++] = (byte)(v >> 16);
                ba[index] = (byte)(v >> 24);
            }
        }

        /// <summary>
        /// converts uint 16 value into byte array
        /// </summary>
        /// <param name="v">value as uint32</param>
        /// <param name="ba">byte array for value</param>
        /// <param name="index">start index within the array</param>
        public void Uint16ToBytes(UInt32 v, byte[] ba, int index)
        {
            // The order is the opposite of Uint32ToBytes: PID 0x0081 writes the low byte first,
            // and other PIDs the high byte first. For 0x1234 that is 34 12 versus 12 34. Only the
            // low 16 bits of v are used.
            if (PID == 0x0081)
            {
                ba[index++] = (byte)(v);
                ba[index] = (byte)(v >> 8);
            }
            else
            {
                ba[index++] = (byte)(v >> 8);
                ba[index] = (byte)(v);
            }
        }

        private bool CheckAnswer(byte[] data)
        {
            if (data[0] != 0x11 || data[1] != 'U')
            {
                _lastError = 0x30;
                return false;
            }
            return (true);
        }
    }
}
