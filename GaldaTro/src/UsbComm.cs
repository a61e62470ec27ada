/*
 * Wraps the native UsbComm.dll driver so the application can find, open and close a USB device by
 * VID, PID and interface number, and exchange fixed 64-byte frames with it. IsReady, Open and
 * Close take a per-instance mutex, waiting up to 100 ms for it, before they call into the DLL.
 * Write and Read call the DLL directly, without the mutex and without checking _connected. Open,
 * Close, Write and Read record the native result in _lastError, or UC_FATAL_ERROR when the call
 * throws, and LastError hands that value out once. When EnableLog is set, traffic and results go
 * to the application message list, and the static LogMode chooses how CreateLogText labels written
 * frames.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;

namespace GaldaTro
{
    public class UsbComm
    {
        // Generic return codes
        public const uint UC_SUCCESS = (0);
        public const uint UC_NODEVICE = (1);
        public const uint UC_RD_ERROR = (2);
        public const uint UC_WR_ERROR = (3);
        public const uint UC_OPEN_ERROR = (4);

        /// <summary>
        /// Read treats this code as "nothing yet" and keeps polling until Timeout elapses; any
        /// other code that is not success ends the poll at once.
        /// </summary>
        public const uint UC_EMPTY = (17); // hex 0x11
        public const uint UC_RD_PART = (18);

        public const uint UC_BUSY = (33); // hex 0x21

        public const uint UC_WRONG_ANSWER = (48);
        public const uint UC_NOT_ACK = (49);

        // Return codes concerning parameter
        public const uint UC_PARAMETER_ERROR = (64);

        /// <summary>
        /// Set by this class whenever a DLL call throws, for example when the DLL cannot be loaded,
        /// so callers can tell a managed failure from a driver result.
        /// </summary>
        public const uint UC_FATAL_ERROR = 0xFFFF0000;

        const int MAX_FRAME_DATA_LENGTH = 62;
        /// <summary>
        /// Exact frame size: Write rejects any other length, and Read always allocates a buffer of
        /// this many bytes.
        /// </summary>
        public const uint UC_MAX_LENGTH = 64;

        /// <summary>
        /// The native entry points receive bare byte arrays with no length argument; Read and Write
        /// always pass arrays of UC_MAX_LENGTH bytes.
        /// </summary>
        [DllImport("UsbComm.dll", CharSet = CharSet.Unicode, EntryPoint = "UC_Open")]
        public static extern uint UC_Open(ushort vid, ushort pid, ushort ifNumber);

        [DllImport("UsbComm.dll", CharSet = CharSet.Unicode, EntryPoint = "UC_Close")]
        public static extern uint UC_Close();

        [DllImport("UsbComm.dll", CharSet = CharSet.Unicode, EntryPoint = "UC_Read")]
        public static extern uint UC_Read(byte[] s);

        [DllImport("UsbComm.dll", CharSet = CharSet.Unicode, EntryPoint = "UC_Write")]
        public static extern uint UC_Write(byte[] s);

        /// <summary>
        /// Open calls this with 0 immediately before UC_Open.
        /// </summary>
        [DllImport("UsbComm.dll", CharSet = CharSet.Unicode, EntryPoint = "UC_Set")]
        public static extern void UC_Set(uint flag);

        /// <summary>
        /// IsReady uses only the low byte of this result.
        /// </summary>
        [DllImport("UsbComm.dll", CharSet = CharSet.Unicode, EntryPoint = "UC_Scan")]
        public static extern uint UC_Scan(ushort vid, ushort pid);

        // Definitions for variable/interface
        protected bool _connected;
        /// <summary>
        /// The mutex is unnamed and created unowned in the constructor. It therefore only
        /// serialises callers of this instance's IsReady, Open and Close, and does not coordinate
        /// with other instances or processes.
        /// </summary>
        protected System.Threading.Mutex _mtx;
        /// <summary>
        /// Holds the result of the most recent DLL call or local check, and is read and cleared
        /// through LastError.
        /// </summary>
        protected uint _lastError;

        /// <summary>
        /// Read polling window in milliseconds; the constructor replaces this initial 200 with 100.
        /// </summary>
        protected double _timeout = 200.0;
        /// <summary>
        /// Static, so one value is shared by every instance, and each new UsbComm resets it to
        /// Disabled.
        /// </summary>
        public static CommandoLogMode LogMode { set; get; }
        public ushort VID { set; get; }
        public ushort PID { set; get; }
        public bool EnableLog { set; get; }
        public int Timeout
        {
            get { return (int)_timeout; }
            set { _timeout = value; }
        }
        
        /// <summary>
        /// Selects the label table in CreateLogText; PekFirmware and Disabled have no table, so
        /// their frames are labelled "USB".
        /// </summary>
        public enum CommandoLogMode
        {
            Updater,
            TleFirmware,
            PekFirmware,
            Disabled
        }

        /// <summary>
        /// Starts disconnected, with a 100 ms read timeout and logging off. Because LogMode is
        /// static, constructing another instance also turns frame labelling off for instances
        /// already in use.
        /// </summary>
        public UsbComm()
        {
            _connected = false;
            _mtx = new System.Threading.Mutex(false);
            VID = XmcCommander.EvtelorVid;
            PID = (ushort)(0x081);
            _lastError = UC_SUCCESS;
            EnableLog = false;
            _timeout = 100.0;
            LogMode = CommandoLogMode.Disabled;
        }

        /// <summary>
        /// Returns true at once when already connected; otherwise it scans for VID/PID under the
        /// mutex. It returns false when the mutex is not free within 100 ms or when the DLL call
        /// throws, and a throw also shows a blocking message box.
        /// </summary>
        public bool IsReady()
        {
            bool ret = true;

            uint res = UC_SUCCESS;

            if (_connected)
                return ret;

            if (!_mtx.WaitOne(100))
            {
                return false;
            }

            try
            {
                // Solve the bug around re-connecting the device (remove previous communication).
                res = UC_Scan(VID, PID);
                // The mutex is released on the success path here and in the catch on the failure
                // path, so every route that acquired it frees it before returning.
                _mtx.ReleaseMutex();
            }
            catch (Exception ex)
            {
                AppComponents.CommonDataViewModel.AddApplicationMessage("USB", ex.Message, AppComponents.MessageColorError);
                _mtx.ReleaseMutex();
                MessageBox.Show("ERROR: cannot load the communication DLL \"UsbComm.dll\"!\n" + ex.Message + "\nPlease check your environment!");
                return false;
            }

            // Ready is reported when the low byte of the scan result is non-zero: 0x0102 masks to
            // 0x02 and gives true, while 0x0100 masks to 0 and gives false.
            ret = ((res & 0xff) != UC_SUCCESS);

            return ret;
        }

        /// <summary>
        /// Reports true without doing anything when already connected. Otherwise it opens interface
        /// ifNr of VID/PID and marks the instance connected only if UC_Open returns exactly
        /// UC_SUCCESS.
        /// </summary>
        public bool Open(ushort ifNr)
        {
            if (_connected)
                return true;

            if (EnableLog)
                AppComponents.CommonDataViewModel.AddApplicationMessage("USB", "Open", AppComponents.MessageColorComment);

            // If the mutex stays busy for 100 ms, the open fails without changing _lastError.
            if (!_mtx.WaitOne(100))
            {
                if (EnableLog)
                    AppComponents.CommonDataViewModel.AddApplicationMessage("USB", "Open - NO MUTEX", AppComponents.MessageColorError);
                return false;
            }

            try
            {
                UC_Set(0);

                _lastError = UC_Open(VID, PID, ifNr);
                _mtx.ReleaseMutex();
            }
            catch (Exception ex)
            {
                AppComponents.CommonDataViewModel.AddApplicationMessage("USB", ex.Message, AppComponents.MessageColorError);
                _mtx.ReleaseMutex();
                MessageBox.Show("ERROR: cannot load the communication DLL \"UsbComm.dll\"!\n" + ex.Message + "\nPlease check your environment!");
                // This makes _connected false below and lets callers see the managed failure
                // through LastError.
                _lastError = UC_FATAL_ERROR;
            }

            _connected = (_lastError == UC_SUCCESS);

            if (EnableLog)
                AppComponents.CommonDataViewModel.AddApplicationMessage("USB", "Open result " + _lastError.ToString("X"), AppComponents.MessageColorComment);

            return _connected;
        }

        /// <summary>
        /// Returns false only when connected and the mutex cannot be taken within 100 ms. In every
        /// other case it returns true even if UC_Close fails, so callers must check LastError for
        /// the native result.
        /// </summary>
        public bool Close()
        {

            if (EnableLog)
                AppComponents.CommonDataViewModel.AddApplicationMessage("USB", "Close", AppComponents.MessageColorComment);

            // Cleared first, so closing an instance that is not connected leaves LastError at
            // success.
            _lastError = UC_SUCCESS;

            if (_connected)
            {
                if (!_mtx.WaitOne(100))
                {
                    if (EnableLog)
                        AppComponents.CommonDataViewModel.AddApplicationMessage("USB", "Close - NO MUTEX", AppComponents.MessageColorError);
                    return false;
                }

                try
                {
                    _lastError = UC_Close();
                }
                catch (Exception ex)
                {
                    AppComponents.CommonDataViewModel.AddApplicationMessage("USB", ex.Message, AppComponents.MessageColorError);
                    _lastError = UC_FATAL_ERROR;
                }

                // Connection state is dropped whether UC_Close succeeded, failed or threw, so a
                // later Open calls UC_Open again instead of returning early.
                _connected = false;

                _mtx.ReleaseMutex();
            }

            if (EnableLog)
                AppComponents.CommonDataViewModel.AddApplicationMessage("USB", "Close result " + _lastError.ToString("X"), AppComponents.MessageColorComment);

            return true;
        }

        /// <summary>
        /// Builds a label for a written frame from its first bytes, using the table chosen by
        /// LogMode: byte 0 selects a command group and byte 1 the command within it. Combinations
        /// that match nothing keep the default "USB". The exceptions are TleFirmware group 1, which
        /// keeps the "SYS " prefix, and unmatched TleFirmware group 3 commands, which give " ..".
        /// Write only calls this with 64-byte frames, so both indexes exist.
        /// </summary>
        protected string CreateLogText(byte[] data)
        {
            string ret = "USB";

            switch (LogMode)
            {
                case CommandoLogMode.Updater:
                    switch (data[0])
                    {
                        case 1:
                            switch (data[1])
                            {
                                case UpdaterCommConst.UPD_SM_ERASE_SECTOR: ret = "Erase sector"; break;
                                case UpdaterCommConst.UPD_PRG_DATA_1: ret = "Program data 1"; break;
                                case UpdaterCommConst.UPD_PRG_CRC: ret = "Program CRC"; break;
                                case UpdaterCommConst.UPD_GET_VERSION: ret = "Get Version"; break;
                                case UpdaterCommConst.UPD_EXEC_FLASH: ret = "Exec flash"; break;
                                case UpdaterCommConst.UPD_EXEC_ICACHE: ret = "Exec iCache"; break;
                                case UpdaterCommConst.UPD_CLEAR_UPDATE: ret = "Clear update"; break;
                                case UpdaterCommConst.UPD_RESET: ret = "Reset"; break;
                                case UpdaterCommConst.UPD_ERASE_ENTIRE: ret = "Erase entire"; break;
                            }
                            break;
                        case 2:
                            switch (data[1])
                            {
                                case UpdaterCommConst.UPD_PRG_DATA_2: ret = "Program data 2"; break;
                                case UpdaterCommConst.UPD_PRG_DATA_3: ret = "Program data 3"; break;
                                case UpdaterCommConst.UPD_PRG_DATA_4: ret = "Program data 4"; break;
                                case UpdaterCommConst.UPD_PRG_DATA_5: ret = "Program data 5"; break;
                            }
                            break;
                        // Byte 1 is not examined here: in Updater mode, any frame starting with 3
                        // is labelled "Program page".
                        case 3:
                            ret = "Program page";
                            break;
                    }
                    break;

                case CommandoLogMode.TleFirmware:
                    switch (data[0])
                    {
                        case 1:
                            // The prefix stays even when byte 1 matches none of the cases, so the
                            // label is then just "SYS ".
                            ret = "SYS ";
                            switch (data[1])
                            {
                                case FirmwareCommConst.FW_SYS_SET_MODE: ret += "Set Mode"; break;
                                case FirmwareCommConst.FW_SYS_GET_VERSION: ret += "Get Version"; break;
                                case FirmwareCommConst.FW_SYS_START_UPDATER: ret += "Start updater"; break;
                            }
                            break;
                        case 3:
                            switch (data[1])
                            {
                                case FirmwareCommConst.FW_LIN_INIT_SCHEDULE: ret = "Lin Init Sch"; break;
                                case FirmwareCommConst.FW_LIN_CONFIG_MODE: ret = "Lin Conf Mode"; break;
                                case FirmwareCommConst.FW_LIN_SET_DATA: ret = "Lin Set Data"; break;
                                case FirmwareCommConst.FW_LIN_GET_DATA: ret = "Lin Get Data"; break;
                                case FirmwareCommConst.FW_LIN_START_SCHEDULE: ret = "Lin Start Sch"; break;
                                case FirmwareCommConst.FW_LIN_STOP_SCHEDULE: ret = "Lin Stop Sch"; break;
                                case FirmwareCommConst.FW_LIN_START_FRAME: ret = "Lin .."; break;
                                case FirmwareCommConst.FW_LIN_FRAME_FINISHED: ret = "Lin .."; break;
                                case FirmwareCommConst.FW_LIN_FRAME_ERROR: ret = "Lin .."; break;
                                case FirmwareCommConst.FW_UART_INIT_SCHEDULE: ret = "Uart Init Sch"; break;
                                case FirmwareCommConst.FW_UART_ADD_FRAME: ret = "Uart Add Frame"; break;
                                case FirmwareCommConst.FW_UART_SET_DATA: ret = "Uart Set Data"; break;
                                case FirmwareCommConst.FW_UART_GET_DATA: ret = "Uart Get Data"; break;
                                case FirmwareCommConst.FW_UART_START_SCHEDULE: ret = "Uart Start Sch"; break;
                                case FirmwareCommConst.FW_UART_STOP_SCHEDULE: ret = "Uart Stop Sch"; break;
                                case FirmwareCommConst.FW_UART_SET_LONGER: ret = "Uart Set Long"; break;
                                case FirmwareCommConst.FW_UART_GET_LONGER: ret = "Uart Get Long"; break;
                                case FirmwareCommConst.FW_UART_ERROR: ret = "Uart .."; break;
                                case FirmwareCommConst.FW_API_GET_SCHEDULE_STATE: ret = "Get Sch State"; break;
                                default: ret = " .."; break;
                            }
                            break;
                    }
                    break;
            }

            return ret;
        }

        /// <summary>
        /// Sends one frame without taking the mutex or checking _connected. A frame that is not
        /// exactly UC_MAX_LENGTH bytes records UC_WR_ERROR and logs its length without calling the
        /// DLL. A null array throws here, before the try.
        /// </summary>
        public bool Write(byte[] data)
        {
            if (data.Length != UC_MAX_LENGTH) {
                _lastError = UC_WR_ERROR;
                AppComponents.CommonDataViewModel.AddApplicationMessage("USB", "Write - wrong length " + data.Length.ToString(), AppComponents.MessageColorError);
                return false;
            }
            try
            {
                _lastError = UC_Write(data);

                if (_lastError == UC_SUCCESS && EnableLog)
                {
                    // Produces "Write - " followed by each byte as two hex digits. For example,
                    // bytes 01 0A give "Write -  01 0A", with two spaces after the dash because
                    // the seed ends with a space and each byte adds one.
                    string log = data.Aggregate("Write - ", (current, b) => current + " " + b.ToString("X2"));
                    string name = CreateLogText(data);
                    AppComponents.CommonDataViewModel.AddApplicationMessage(name, log, AppComponents.MessageColorComment);
                }
            }
            catch (Exception ex)
            {
                AppComponents.CommonDataViewModel.AddApplicationMessage("USB", "Write - " + ex.Message, AppComponents.MessageColorError);
                _lastError = UC_FATAL_ERROR;
            }

            return (_lastError == UC_SUCCESS);
        }

        
        /// <summary>
        /// Polls UC_Read into a fresh 64-byte buffer until a frame arrives, a code other than
        /// UC_EMPTY comes back, or Timeout milliseconds pass. The data argument is always assigned,
        /// so callers receive the buffer even on failure. The method returns true only on
        /// UC_SUCCESS.
        /// </summary>
        public bool Read(out byte[] data)
        {
            data = new byte[(int)UC_MAX_LENGTH];

            try
            {
                DateTime nw = DateTime.Now;
                double dif = 0.0;
                // Elapsed time is measured only after an empty poll, so at least one UC_Read is
                // made whenever Timeout is positive. With 100 ms, a device that answers after 30
                // ms is picked up on a later pass, while one that stays silent for the whole
                // window leaves UC_EMPTY as the error. With Timeout at zero or below, no read is
                // made and the result reflects the previous _lastError.
                while (dif < Timeout)
                {
                    _lastError = UC_Read(data);
                    if (_lastError == UC_SUCCESS) {
                        if (EnableLog)
                        {
                            string log = data.Aggregate("Read  - ", (current, b) => current + " " + b.ToString("X2"));
                            AppComponents.CommonDataViewModel.AddApplicationMessage("USB", log, AppComponents.MessageColorComment);
                        }
                        break;
                    }
                    if (_lastError != UC_EMPTY)
                        break;
                    dif = DateTime.Now.Subtract(nw).TotalMilliseconds;
                }
                
                // A timeout is logged here as error 0x11, which is UC_EMPTY.
                if (_lastError != UC_SUCCESS)
                {
                    AppComponents.CommonDataViewModel.AddApplicationMessage("USB", "Read  - error 0x" + _lastError.ToString("X"), AppComponents.MessageColorError);
                }
            }
            catch (Exception ex)
            {
                AppComponents.CommonDataViewModel.AddApplicationMessage("USB", "Read  - " + ex.Message, AppComponents.MessageColorError);
                _lastError = UC_FATAL_ERROR;
            }

            return (_lastError == UC_SUCCESS);
        }

        /// <summary>
        /// Read-and-clear: returns the stored code and resets it to UC_SUCCESS, so reading it again
        /// straight away gives 0, and callers must keep the value if they need it twice.
        /// </summary>
        public uint LastError
        {
            get
            {
                uint ret = _lastError;
                _lastError = UC_SUCCESS;
                return ret;
            }
        }
    }
}
