namespace GaldaTro
{
    /// <summary>
    /// Command bytes (data[1]) of the stick's updater, as XmcCommander sends them. UsbComm names
    /// them in the log.
    /// </summary>
    public static class UpdaterCommConst
    {
        // group 1 (data[0] = 0x01)
        public const byte UPD_SM_ERASE_SECTOR = 0x01;   // Erase
        public const byte UPD_PRG_DATA_1 = 0x02;        // ProgramBlock1
        public const byte UPD_PRG_CRC = 0x03;           // ProgramCrc
        public const byte UPD_GET_VERSION = 0x10;       // GetVersionBytes
        public const byte UPD_CLEAR_UPDATE = 0x22;      // ClearUpdateFlag
        public const byte UPD_RESET = 0x40;             // ExecuteReset
        // Not sent by this program; the values only keep the log cases apart.
        public const byte UPD_EXEC_FLASH = 0x05;
        public const byte UPD_EXEC_ICACHE = 0x06;
        public const byte UPD_ERASE_ENTIRE = 0x07;

        // group 2 (data[0] = 0x02), ProgramBlock2
        public const byte UPD_PRG_DATA_2 = 0x01;
        public const byte UPD_PRG_DATA_3 = 0x02;
        public const byte UPD_PRG_DATA_4 = 0x03;
        public const byte UPD_PRG_DATA_5 = 0x04;
    }

    /// <summary>
    /// Command bytes (data[1]) of the stick's firmware, as XmcCommander sends them. UsbComm names
    /// them in the log.
    /// </summary>
    public static class FirmwareCommConst
    {
        // group 1 (data[0] = 0x01)
        public const byte FW_SYS_SET_MODE = 0x02;       // Configure
        public const byte FW_SYS_GET_VERSION = 0x10;    // GetVersionInfo, GetVersionBytes
        public const byte FW_SYS_START_UPDATER = 0x99;  // StartBootloader

        // group 3 (data[0] = 0x03), schedule commands
        public const byte FW_LIN_INIT_SCHEDULE = 0x10;  // InitLinSchedule
        public const byte FW_LIN_CONFIG_MODE = 0x11;    // SetLinConfig
        public const byte FW_LIN_SET_DATA = 0x12;       // SendLinFrames
        public const byte FW_LIN_GET_DATA = 0x13;       // GetLinFrames
        public const byte FW_LIN_START_SCHEDULE = 0x14; // StartLinSchedule
        public const byte FW_LIN_STOP_SCHEDULE = 0x15;  // StopLinSchedule
        public const byte FW_LIN_START_FRAME = 0x16;    // SingleLinFrame
        public const byte FW_UART_INIT_SCHEDULE = 0x20; // InitUartSchedule
        public const byte FW_UART_ADD_FRAME = 0x21;     // AddUartFrames
        public const byte FW_UART_SET_DATA = 0x22;      // SendUartFrames
        public const byte FW_UART_GET_DATA = 0x23;      // GetUartFrames
        public const byte FW_UART_START_SCHEDULE = 0x24; // StartUartSchedule
        public const byte FW_UART_STOP_SCHEDULE = 0x25; // StopUartSchedule
        public const byte FW_UART_SET_LONGER = 0x26;    // SendUartLongFrame
        public const byte FW_UART_GET_LONGER = 0x27;    // GetUartLongFrame
        public const byte FW_API_GET_SCHEDULE_STATE = 0x30; // GetScheduleState
        // Not sent by this program; the values only keep the log cases apart.
        public const byte FW_LIN_FRAME_FINISHED = 0x17;
        public const byte FW_LIN_FRAME_ERROR = 0x18;
        public const byte FW_UART_ERROR = 0x29;
    }
}
