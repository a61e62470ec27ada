/*
 * Drives a device bootloader over UART through an XmcCommander, covering erase, read, program, CRC
 * check, OTP pages, NAD and NAC settings, protection and bootloader entry. Most operations reset
 * the shared UartFrameGenerator and queue request frames and their response frames in it. They
 * then push the schedule to the commander in a fixed order: InitUartSchedule with the frame count,
 * AddUartFrames with descriptors, SendUartFrames or SendUartLongFrame with payloads, and
 * StartUartSchedule, after which CurrentState becomes executing. WaitForSchedule polls
 * GetScheduleState, which pulls subscriber answers back into the generator through LoadUartAnswers
 * once the schedule stops. Callers then read replies by frame index and turn them into ErrorCode;
 * because the generator, CurrentState and ErrorCode are shared, starting a new operation discards
 * the previous one's frames and answers.
 */
namespace GaldaTro.BootstrapLoader
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using static AppComponents;
    using GaldaTro.FrameGenerator;

    /// <summary>
    /// UART variant of the bootloader interface: it overrides the operations of RenrizaNormalLin2
    /// and builds UART schedules in place of LIN ones, while keeping the base class's commander,
    /// state and LIN answer handling.
    /// </summary>
    public class RenrizaUart2 : RenrizaNormalLin2
    {
        /// <summary>
        /// Buffer that Read100Tp hands to its caller and Upload100Tp fills; because the caller's
        /// out array and this field are the same object, filling the field after the assignment
        /// fills the caller's array.
        /// </summary>
        protected byte[] OutData;
        /// <summary>
        /// Holds the frames of the operation in progress and, after LoadUartAnswers, the device
        /// replies for them; each operation calls Reset first, which discards the frames and
        /// answers of the one before.
        /// </summary>
        protected UartFrameGenerator UartFGen = new UartFrameGenerator();
        /// <summary>
        /// Device error codes are read from acknowledge replies as two bytes, high byte first, into
        /// a short; zero means success.
        /// </summary>
        protected const short ErrorSucceed = 0;
        /// <summary>
        /// Used when a reply has neither a data header nor an acknowledge header, and as a preset
        /// so that early returns report failure.
        /// </summary>
        protected const short ErrorDefault = -1;

        /// <summary>
        /// While this is LIN, GetScheduleState defers to the base class and LoadUartAnswers is not
        /// called.
        /// </summary>
        protected XmcCommander.ScheduleType ActiveSchedule = XmcCommander.ScheduleType.UART;

        #region Constructor
        /// <summary>
        /// Marks the instance as a UART frame type and starts with a success error code, so
        /// IsDownloadSuccess is true before any operation runs.
        /// </summary>
        public RenrizaUart2(XmcCommander xc)
            : base(xc)
        {
            Type = FrameType.Uart;
            ErrorCode = ErrorSucceed;
        }
        #endregion

        #region ILinInterface
        /// <summary>
        /// mass erase of the whole flash
        /// </summary>
        /// <returns>success of operation</returns>
        public override bool EraseFull()
        {
            this.UartFGen.Reset();
            // One erase request: the leading 5 counts the bytes after it, the three address bytes
            // are zero, and the last byte is 0x02, unlike the 0x00 and 0x01 that EraseRange uses
            // for its two erase sizes.
            this.UartFGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 5, CmdNvmErase, 0x00, 0x00, 0x00, 0x02 }, BasicFrame.DelayTime.Max200Ms, 4, false);
            // Index 1 receives the four-byte reply to the request at index 0.
            this.UartFGen.AddResponseFrame(BasicFrame.DelayTime.NoDelay, 4);

            CommonDataViewModel.WaitForNextCommand();
            // Two schedule slots, one for the request and one for its response frame.
            if (!this.Xc.InitUartSchedule(2)) {
                return false;
            }

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.AddUartFrames(0, this.UartFGen.GetFrameDescriptors(0, 2))) {
                return false;
            }

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.SendUartFrames(0, 2, this.UartFGen.GetFrameData(0, 2))) {
                return false;
            }

            CommonDataViewModel.WaitForNextCommand();
            // Each schedule is started with the same argument 1 throughout this class.
            if (!this.Xc.StartUartSchedule(1)) {
                return false;
            }

            // Returns without waiting; the caller has to call WaitForSchedule to learn whether the
            // device acknowledged the erase.
            CurrentState = XmcCommander.ScheduleState.executing;
            return true;
        }

        /// <summary>
        /// erase the specified interval
        /// </summary>
        /// <param name="start">startaddress</param>
        /// <param name="end">endaddress, exclusive</param>
        /// <returns>success of operation</returns>
        public override bool EraseRange(uint start, uint end)
        {
            uint addr;

            this.UartFGen.Reset();
            addr = start;
            // First phase: 128-byte erases until addr reaches a 4096-byte boundary (low 12 bits
            // zero). Example: a start 0x0F00 above NvmStart queues erases at 0x0F00 and 0x0F80,
            // leaving addr at 0x1000.
            while ((addr & 0xFFF) != 0) {
                // The address goes out relative to NvmStart as 24 bits, high byte first; the last
                // byte 0x00 selects the 128-byte erase, which gets the shorter Max10Ms delay.
                uint relativeAddress = addr - RenrizaConfiguration.NvmStart;
                this.UartFGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 5, CmdNvmErase, (byte)(relativeAddress >> 16), (byte)(relativeAddress >> 8), (byte)relativeAddress, 0x00 }, BasicFrame.DelayTime.Max10Ms, 4, false);
                this.UartFGen.AddResponseFrame(BasicFrame.DelayTime.NoDelay, 4);

                addr += 128;
                // Stops early when the range ends before the next 4096-byte boundary, so the later
                // loops see addr at or past end.
                if (addr >= end) {
                    break;
                }
            }

            // Second phase: whole 4096-byte blocks while the block's last byte is not past end.
            // Example: addr 0x1000 and end 0x3000 erase 0x1000 and 0x2000, then 0x3FFF exceeds
            // 0x3000 and the loop ends with addr 0x3000.
            while (addr + 4096 - 1 <= end) {
                uint relativeAddress = addr - RenrizaConfiguration.NvmStart;
                // The last byte 0x01 selects the 4096-byte erase, which gets the longer Max200Ms
                // delay.
                this.UartFGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 5, CmdNvmErase, (byte)(relativeAddress >> 16), (byte)(relativeAddress >> 8), (byte)relativeAddress, 0x01 }, BasicFrame.DelayTime.Max200Ms, 4, false);
                this.UartFGen.AddResponseFrame(BasicFrame.DelayTime.NoDelay, 4);

                addr += 4096;
            }

            // Third phase: 128-byte erases for the tail that is too short for a whole block, with
            // the same end test as the block loop.
            while (addr + 128 - 1 <= end) {
                uint relativeAddress = addr - RenrizaConfiguration.NvmStart;
                this.UartFGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 5, CmdNvmErase, (byte)(relativeAddress >> 16), (byte)(relativeAddress >> 8), (byte)relativeAddress, 0x00 }, BasicFrame.DelayTime.Max10Ms, 4, false);
                this.UartFGen.AddResponseFrame(BasicFrame.DelayTime.NoDelay, 4);

                addr += 128;
            }

            // The schedule is sized to every queued frame, two per erase request.
            if (!this.Xc.InitUartSchedule(this.UartFGen.FrameCount)) {
                return false;
            }

            // Descriptors go to the commander in batches of at most 20 frames; 45 frames are sent
            // as 20, 20 and 5.
            for (int i = 0; i < this.UartFGen.FrameCount; i += 20) {
                int count = Math.Min(this.UartFGen.FrameCount - i, 20);
                byte[] desc = this.UartFGen.GetFrameDescriptors(i, count);

                CommonDataViewModel.WaitForNextCommand();
                if (!this.Xc.AddUartFrames(i, desc)) {
                    return false;
                }
            }

            // Payloads go in batches of at most 7 frames, each batch after WaitForNextCommand; 45
            // frames take six batches of 7 and one of 3.
            for (int i = 0; i < this.UartFGen.FrameCount; i += 7) {
                int count = Math.Min(this.UartFGen.FrameCount - i, 7);
                byte[] data = this.UartFGen.GetFrameData(i, count);

                CommonDataViewModel.WaitForNextCommand();
                if (!this.Xc.SendUartFrames(i, count, data)) {
                    return false;
                }
            }

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.StartUartSchedule(1)) {
                return false;
            }

            // As in EraseFull, completion is left to the caller's WaitForSchedule.
            this.CurrentState = XmcCommander.ScheduleState.executing;
            return true;
        }

        /// <summary>
        /// calculate the CRC sums of the specified intervals
        /// </summary>
        /// <param name="addr">start address</param>
        /// <param name="crcs">array of CRC values (current)</param>
        /// <param name="nvmCrcs">array of CRC values (calculated)</param>
        /// <returns>success of operation</returns>
        public override bool Verify(uint addr, uint[] crcs, out uint[] nvmCrcs)
        {
            // nvmCrcs stays null on every failure path and is only built after the schedule
            // finishes.
            nvmCrcs = null;
            this.UartFGen.Reset();

            // One request template is reused for every CRC; the Clone when each frame is added
            // gives that frame its own array, because the next pass overwrites these bytes.
            byte[] data = new byte[] { 5, 0x8A, 0x00, 0x00, 0x00, 0x00 };
            foreach (var crc in crcs) {
                // Bytes 2 and 3 hold the address in 128-byte units as 16 bits: addr 0x4080 gives
                // 0x4080 >> 7 = 0x81, so byte 3 is 0x81 and byte 2 is 0x00.
                data[2] = (byte)((addr >> 15) & 0xFF);
                data[3] = (byte)((addr >> 7) & 0xFF);
                // Only the low 16 bits of each CRC are sent, high byte first.
                data[4] = (byte)(crc >> 8);
                data[5] = (byte)(crc);
                this.UartFGen.AddFrame(BasicFrame.FrameType.Publisher, (byte[])data.Clone(), BasicFrame.DelayTime.Max10Ms, 4, false);
                this.UartFGen.AddResponseFrame(BasicFrame.DelayTime.Max10Ms, 4);
                // Each CRC covers the next 128 bytes, so entry i belongs to addr + 128 * i.
                addr += 128;
            }
            // Two frames per CRC: the request at 2i and its reply at 2i+1.
            int frames = this.UartFGen.FrameCount;

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.InitUartSchedule(frames)) {
                return false;
            }

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.AddUartFrames(0, this.UartFGen.GetFrameDescriptors(0, frames))) {
                return false;
            }

            // Payloads are sent in batches of 7 frames, while the descriptors above went in a
            // single call.
            for (int i = 0; i < frames; i += 7) {
                int count = Math.Min(frames - i, 7);

                CommonDataViewModel.WaitForNextCommand();
                if (!this.Xc.SendUartFrames(i, count, this.UartFGen.GetFrameData(i, count))) {
                    return false;
                }
            }

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.StartUartSchedule(1)) {
                return false;
            }

            this.CurrentState = XmcCommander.ScheduleState.executing;
            // The 1000 ms timeout is doubled below 115200 baud by RecalcTimeout.
            if (!WaitForSchedule(1000)) {
                return false;
            }
            
            // The device returns no CRC value, only an acknowledgement. A reply of 3, 0x81, 0, 0
            // copies the expected CRC into nvmCrcs[i], and anything else stores uint.MaxValue, so
            // callers detect a mismatch by comparing the two arrays.
            nvmCrcs = new uint[crcs.Length];
            for (int i = 0; i < crcs.Length; i++) {
                // The reply to CRC i sits at odd index 2i+1, after its request frame.
                byte[] read = this.UartFGen.GetFrameData(2*i+1, 1);
                if ((read[0] == 3) && (read[1] == AckResponse) && (read[2] == 0x00) && (read[3] == 0x00)) {
                    nvmCrcs[i] = crcs[i];
                } else {
                    nvmCrcs[i] = uint.MaxValue;
                }
            }

            return true;
        }

        /// <summary>
        /// calculate the CRC sums of the specified intervals
        /// </summary>
        /// <param name="expectedCrc">expected CRC value</param>
        /// <param name="nvmCrc">CRC value confirmed by the device</param>
        /// <returns>success of operation</returns>
        public override bool Verify(uint expectedCrc, out uint nvmCrc)
        {
            // Starts as uint.MaxValue, so without an acknowledge the value stays different from
            // expectedCrc and the method returns false.
            nvmCrc = uint.MaxValue;
            this.UartFGen.Reset();

            // A single request with no address, carrying the low 16 bits of the expected CRC, high
            // byte first.
            byte[] data = new byte[] { 5, 0x8C, 0x00, 0x00, 0x00, 0x00 };
            data[4] = (byte)(expectedCrc >> 8);
            data[5] = (byte)(expectedCrc);
            this.UartFGen.AddFrame(BasicFrame.FrameType.Publisher, data, BasicFrame.DelayTime.Max10Ms, 4, false);
            this.UartFGen.AddResponseFrame(BasicFrame.DelayTime.Max10Ms, 4);
            int frames = this.UartFGen.FrameCount;

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.InitUartSchedule(frames)) {
                return false;
            }

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.AddUartFrames(0, this.UartFGen.GetFrameDescriptors(0, frames))) {
                return false;
            }

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.SendUartFrames(0, frames, this.UartFGen.GetFrameData(0, frames))) {
                return false;
            }

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.StartUartSchedule(1)) {
                return false;
            }

            this.CurrentState = XmcCommander.ScheduleState.executing;
            if (!WaitForSchedule(1000)) {
                return false;
            }

            // The only reply frame is at index 1.
            byte[] read = this.UartFGen.GetFrameData(1, 1);
            if ((read[0] == 3) && (read[1] == AckResponse) && (read[2] == 0x00) && (read[3] == 0x00)) {
                nvmCrc = expectedCrc;
            }
            return nvmCrc == expectedCrc;
        }

        /// <summary>
        /// read data from the specified interval
        /// </summary>
        /// <param name="start">start address</param>
        /// <param name="length">number of bytes to read</param>
        /// <param name="data">the read data</param>
        /// <param name="silent">if true prevent progress updates</param>
        /// <returns>success of operation</returns>
        public override bool ReadNvm(uint start, uint length, out byte[] data, bool silent)
        {
            // The buffer is allocated at full length up front, so on a failed read the caller
            // receives it with the unread part left zero.
            data = new byte[length];

            const int MaxWaitTime = 200;
            const int ReferenceBaudrate = 230400;
            uint dataIndex = 0;
            // Subtraction binds tighter than &, so the address is made relative to NvmStart and
            // then rounded down to a 128-byte boundary: NvmStart + 0x1234 becomes 0x1200.
            uint addr = start - RenrizaConfiguration.NvmStart & 0xFFFFFF80;
            // Integer scaling of the wait to the baud rate: 200 ms at 230400, 400 ms at 115200,
            // 1200 ms at 38400, and 0 above 230400.
            int waitTime = MaxWaitTime * (ReferenceBaudrate / RenrizaConfiguration.Baudrate);

            ErrorCode = ErrorSucceed;
            // An error reply ends the read; its code is kept and decides the result.
            while ((dataIndex < length) && (ErrorCode == ErrorSucceed)) {
                if (!silent) {
                    // Progress is the share of bytes copied so far, before this chunk is read.
                    AppComponents.SetProgressValue.Invoke((int)((dataIndex * 100) / length));
                }

                // At most 1024 bytes per schedule, which is eight 128-byte requests with their
                // replies.
                uint readSize = Math.Min(length - dataIndex, 1024);
                // UploadNvm builds and starts the schedule for this chunk, and the sleep and
                // WaitForSchedule below collect its answers.
                if (!UploadNvm(addr, readSize)) {
                    return false;
                }

                Thread.Sleep(waitTime);
                if (!WaitForSchedule(1000)) {
                    return false;
                }

                // Number of 128-byte requests, rounded up: readSize 300 gives (300 + 127) / 128 =
                // 3.
                uint frameCount = (readSize + 128 - 1) / 128;

                for (int i = 0; i < frameCount; i++) {
                    // The reply to request i sits at index 1 + 2i.
                    byte[] response = this.UartFGen.GetFrameData(1 + 2 * i, 1);
                    // A data reply starts with 0x81 0x80 at byte 0 or byte 1, and the 128 data
                    // bytes follow the two markers.
                    byte offset = CalcOffset(response, 0x81, 0x80);
                    if (offset < 2) {
                        // Copies one request's data and stops at length, so a last partial request
                        // fills only what was asked for.
                        for (int j = 0; (j < 128) && (dataIndex < length); j++) {
                            data[dataIndex++] = response[2 + j + offset];
                        }
                    } else {
                        // Not a data reply: look for an acknowledge header instead and take its
                        // two following bytes as the error code.
                        offset = CalcOffset(response, 0x03, AckResponse);
                        if (offset < 2) {
                            // The code is high byte first, so bytes 0x01 0x02 give 258.
                            ErrorCode = (short)(response[2 + offset] * 256 + response[3 + offset]);
                        } else {
                            ErrorCode = ErrorDefault;
                        }

                        // Leaves this chunk, and the outer loop stops on the error code.
                        break;
                    }
                }

                // readSize is 1024 on every pass but the last, so addr stays 128-byte aligned for
                // the next chunk.
                addr += readSize;
            }

            // Reached only on the normal exit; the early returns above skip the LIN answer update
            // and the final progress value.
            SetLinAnswer();
            if (!silent) {
                AppComponents.SetProgressValue.Invoke(100);
            }
            return ErrorCode == ErrorSucceed;
        }

        /// <summary>
        /// read a whole page
        /// </summary>
        /// <param name="start">start address</param>
        /// <param name="data">the read data (must be double word aligned)</param>
        /// <returns>success of operation</returns>
        public bool ReadNvmPage(uint start, out byte[] data)
        {
            // Preset to failure so every early return reports an error through ErrorCode.
            ErrorCode = ErrorDefault;
            data = null;
            // start goes to UploadNvm unchanged, whereas ReadNvm first subtracts NvmStart, so the
            // two methods take addresses in different forms.
            if (!UploadNvm(start, 128)) {
                return false;
            }

            // No sleep before polling here, unlike ReadNvm, and the 100 ms timeout is doubled only
            // below 115200 baud.
            if (!WaitForSchedule(100)) {
                return false;
            }

            byte[] response = this.UartFGen.GetFrameData(1, 1);
            byte offset = CalcOffset(response, 0x81, 0x80);
            if (offset < 2) {
                // data stays null unless a data reply is found.
                data = new byte[128];
                for (int j = 0; j < 128; j++) {
                    data[j] = response[2 + j + offset];
                }

                ErrorCode = ErrorSucceed;
            } else {
                offset = CalcOffset(response, 0x03, AckResponse);
                if (offset < 2) {
                    ErrorCode = (short)(response[2 + offset] * 256 + response[3 + offset]);
                } else {
                    ErrorCode = ErrorDefault;
                }
            }

            SetLinAnswer();
            return ErrorCode == ErrorSucceed;
        }

        /// <summary>
        /// program the specified interval
        /// </summary>
        /// <param name="start">start address</param>
        /// <param name="data">data to program</param>
        /// <param name="eot">generate additional EOT frame to DUT</param>
        /// <param name="setAddress">set the address before programming</param>
        /// <returns>success of operation</returns>
        public override bool ProgramNvm(uint start, byte[] data, bool eot, bool setAddress)
        {
            // Nothing is sent for a chunk that is all 0xFF, the erased state of flash, and success
            // is reported without starting a schedule, so CurrentState is left as it was; an empty
            // array also counts as all 0xFF and returns true.
            if (data.All(b => (b == 0xFF))) {
                return true;
            }

            return DownloadNvm(start, data, eot, setAddress);
        }

        /// <summary>
        /// Not available over this interface: it returns false without sending anything.
        /// </summary>
        public override bool ProgramNacNad(byte nac, byte nad)
        {
            return false;
        }

        /// <summary>
        /// read a page of OTP
        /// </summary>
        /// <param name="page">1 - 8</param>
        /// <param name="data">returns the 126 bytes of the page</param>
        /// <returns>success of operation</returns>
        public override bool Read100Tp(byte page, out byte[] data)
        {
            data = null;
            OutData = null;
            // Pages are numbered 1 to 8 here; Upload100Tp turns them into 0 to 7.
            if ((page < 1) || (page > 8)) {
                return false;
            }

            // The 126-byte page is pre-filled with 0xCC, so bytes not written by a reply keep that
            // value.
            OutData = new byte[126];
            data = OutData;
            for (int i = 0; i < OutData.Length; i++) {
                OutData[i] = 0xCC;
            }

            return Upload100Tp(page);
        }

        /// <summary>
        /// program a page of OTP
        /// </summary>
        /// <param name="page">1 - 8</param>
        /// <param name="data">126 bytes of data</param>
        /// <returns>success of operation</returns>
        public override bool Program100Tp(byte page, byte[] data)
        {
            OutData = null;
            // This check lets 127 bytes through, but Download100Tp accepts at most 126, so 127
            // still fails there.
            if ((page < 1) || (page > 8) || (data.Length >= 128)) {
                return false;
            }

            return Download100Tp(page, data);
        }

        /// <summary>
        /// download a chunk of code to the RAM
        /// </summary>
        /// <param name="start">start address</param>
        /// <param name="data">data to be downloaded</param>
        /// <param name="eot">generate additional EOT frame to DUT</param>
        /// <returns>success of operation</returns>
        public override bool WriteRam(uint start, byte[] data, bool eot)
        {
            // Clearing OutData leaves no OTP buffer from an earlier Read100Tp attached to this
            // operation.
            OutData = null;
            // Goes through the same 128-byte chunks as flash, with the RAM write command.
            return DownloadNvm(start, data, eot, true, CmdRamWrite);
        }

        public override bool Run(bool inNvm)
        {
            // Only a request frame is queued, with no response frame; the leading 4 counts the
            // command byte and the three offset bytes, high byte first.
            this.UartFGen.Reset();
            if (inNvm) {
                this.UartFGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 0x04, CmdNvmExec, (byte)(NvmOffset >> 16), (byte)(NvmOffset >> 8), (byte)NvmOffset }, BasicFrame.DelayTime.Max10Ms, 1, false);
            } else {
                this.UartFGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 0x04, CmdRamExec, (byte)(RamOffset >> 16), (byte)(RamOffset >> 8), (byte)RamOffset }, BasicFrame.DelayTime.Max10Ms, 1, false);
            }

            CommonDataViewModel.WaitForNextCommand();
            // The schedule is created with two slots, while descriptors and payload below use the
            // actual FrameCount.
            if (!this.Xc.InitUartSchedule(2)) {
                return false;
            }

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.AddUartFrames(0, this.UartFGen.GetFrameDescriptors(0, this.UartFGen.FrameCount))) {
                return false;
            }

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.SendUartFrames(0, this.UartFGen.FrameCount, this.UartFGen.GetFrameData(0, this.UartFGen.FrameCount))) {
                return false;
            }

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.StartUartSchedule(1)) {
                return false;
            }

            // Returns once the schedule is started; the caller decides whether to wait for it.
            CurrentState = XmcCommander.ScheduleState.executing;
            return true;
        }

        public override bool ProtectionSet(byte pw)
        {
            this.UartFGen.Reset();
            // A seven-byte request carrying pw in its third byte, with a one-byte reply at index
            // 1, both with Max200Ms delays.
            this.UartFGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 0x00, 0x06, pw, 0x00, 0x00, 0x00, 0x00 }, BasicFrame.DelayTime.Max200Ms, 1, false);
            this.UartFGen.AddResponseFrame(BasicFrame.DelayTime.Max200Ms, 1);

            if (!this.Xc.InitUartSchedule(this.UartFGen.FrameCount)) {
                return false;
            }

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.AddUartFrames(0, this.UartFGen.GetFrameDescriptors(0, this.UartFGen.FrameCount))) {
                return false;
            }

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.SendUartFrames(0, this.UartFGen.FrameCount, this.UartFGen.GetFrameData(0, this.UartFGen.FrameCount))) {
                return false;
            }

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.StartUartSchedule(1)) {
                return false;
            }

            CurrentState = XmcCommander.ScheduleState.executing;
            return true;
        }

        public override bool ProtectionSet(ulong pw)
        {
            this.UartFGen.Reset();
            // On the 985x type, bit 38 of pw chooses between the protection command and the
            // prepare-reflash command; other types always use the protection command.
            if (AppComponents.RenrizaConfiguration.Is985xType) {
                if (((pw >> 38) & 0x01) == 1) {
                    // Bits 31..0 go out high byte first, and the last byte holds bits 33 and 34 in
                    // its bits 1 and 2 and bit 38 in bit 0. Example: pw 0x40_1234_5678 sends 0x12
                    // 0x34 0x56 0x78 and then 0x01.
                    this.UartFGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 0x06, CmdNvmProt, (byte)((pw >> 24) & 0xFF), (byte)((pw >> 16) & 0xFF), (byte)((pw >> 8) & 0xFF), (byte)(pw & 0xFF), (byte)(((pw >> 32) & 0x06) | ((pw >> 38) & 0x01)) }, BasicFrame.DelayTime.Max200Ms, 4, false);
                } else {
                    // This branch masks the top address byte to six bits and leaves bit 38 out of
                    // the last byte.
                    this.UartFGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 0x06, CmdPrepareReflash, (byte)((pw >> 24) & 0x3F), (byte)((pw >> 16) & 0xFF), (byte)((pw >> 8) & 0xFF), (byte)(pw & 0xFF), (byte)(((pw >> 32) & 0x06)) }, BasicFrame.DelayTime.Max200Ms, 4, false);
                }
            } else {
                this.UartFGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 0x06, CmdNvmProt, (byte)((pw >> 24) & 0xFF), (byte)((pw >> 16) & 0xFF), (byte)((pw >> 8) & 0xFF), (byte)(pw & 0xFF), (byte)(((pw >> 32) & 0x06) | ((pw >> 38) & 0x01)) }, BasicFrame.DelayTime.Max200Ms, 4, false);
            }

            // The four-byte reply lands at index 1, whichever request was queued.
            this.UartFGen.AddResponseFrame(BasicFrame.DelayTime.NoDelay, 4);

            if (!this.Xc.InitUartSchedule(this.UartFGen.FrameCount)) {
                return false;
            }

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.AddUartFrames(0, this.UartFGen.GetFrameDescriptors(0, this.UartFGen.FrameCount))) {
                return false;
            }

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.SendUartFrames(0, this.UartFGen.FrameCount, this.UartFGen.GetFrameData(0, this.UartFGen.FrameCount))) {
                return false;
            }

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.StartUartSchedule(1)) {
                return false;
            }

            CurrentState = XmcCommander.ScheduleState.executing;
            return true;
        }

        public override bool EnterBootLoader()
        {
            // Two counters from the configuration fill the reset frames; the second one decides
            // whether a second reset frame is sent.
            RenrizaConfiguration.GetResetCounters(out uint cnrConnect, out uint cnrReconnect);

            this.UartFGen.Reset();

            Trace.WriteLine("UART v2 enter bootloader");
            // Stays -1 unless the UART wakeup frames are queued, and the wakeup check after the
            // schedule runs only when it was set.
            int pos = -1;

            // reset
            this.UartFGen.AddFrame(BasicFrame.FrameType.Reset, new byte[] { 
                (byte)cnrConnect, (byte)(cnrConnect >> 8), (byte)(cnrConnect >> 16), (byte)(cnrConnect >> 24), 0, 0, 0 }, cnrReconnect == 0 ? BasicFrame.DelayTime.NoDelay : BasicFrame.DelayTime.Max50Ms, false);
            // With a nonzero second counter the first reset frame gets a Max50Ms delay instead of
            // none, and a second reset frame follows with the LIN delay. Counters go out low byte
            // first, padded with three zeros.
            if (cnrReconnect != 0) {
                this.UartFGen.AddFrame(BasicFrame.FrameType.Reset, new byte[] { 
                    (byte)cnrReconnect, (byte)(cnrReconnect >> 8), (byte)(cnrReconnect >> 16), (byte)(cnrReconnect >> 24),
                    0, 0, 0 }, GetLinDelay(), false);
            }

            // wakeup (if uart)
            if (AppComponents.RenrizaConfiguration.ConnectionMode == Settings.ConnectionMode.UART) {
                // UART mode: a repeat-control frame, then a one-byte 0x80 frame with a one-byte
                // reply; pos records the index of the 0x80 frame, whose data is checked after the
                // schedule.
                this.UartFGen.AddFrame(BasicFrame.FrameType.RepeatControl, new byte[] { 0x0A, 0x04, 0x00, 0xFF }, BasicFrame.DelayTime.NoDelay, 0, false);
                pos = this.UartFGen.FrameCount;
                this.UartFGen.AddFrame(BasicFrame.FrameType.PublisherOnly, new byte[] { 0x80 }, BasicFrame.DelayTime.Max1Ms, 1, false);
                this.UartFGen.AddResponseFrame(BasicFrame.DelayTime.Max1Ms, 1, false);
            } else {
                // Other modes send the passphrase in frames of seven characters, padding the last
                // frame with zeros: a 10-character passphrase gives one frame of 7 and one of 3
                // plus four zeros.
                for (int i = 0; i < AppComponents.RenrizaConfiguration.Passphrase.Length; i += 7) {
                    string substr = AppComponents.RenrizaConfiguration.Passphrase.Substring(i, Math.Min(7, AppComponents.RenrizaConfiguration.Passphrase.Length - i));
                    byte[] data = new byte[7];
                    for (int j = 0; j < 7; j++) {
                        // A '*' at the start of a seven-character chunk is replaced by
                        // NadForConnect; anywhere else it is sent as the character itself.
                        if ((j == 0) && substr[j] == '*') {
                            data[j] = this.NadForConnect;
                        } else {
                            // Each character is cast to a byte, so only its low 8 bits are sent.
                            data[j] = (byte)(j >= substr.Length ? 0 : substr[j]);
                        }
                    }
                    this.UartFGen.AddFrame(BasicFrame.FrameType.Publisher, data, BasicFrame.DelayTime.NoDelay, 0, false);
                }
            }

            // NAD
            byte[] request = new byte[] { 0x01, CmdNadGet };
            // The NAD request comes last; its four-byte reply frame is pre-filled with 0xCC so an
            // unanswered frame stays all 0xCC.
            this.UartFGen.AddFrame(BasicFrame.FrameType.Publisher, request, BasicFrame.DelayTime.Max1Ms, 4, false);
            int nadIndex = this.UartFGen.FrameCount;
            this.UartFGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[] { 0xCC, 0xCC, 0xCC, 0xCC }, BasicFrame.DelayTime.Max10Ms);

            if (!this.Xc.InitUartSchedule(this.UartFGen.FrameCount)) {
                return false;
            }

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.AddUartFrames(0, this.UartFGen.GetFrameDescriptors(0, this.UartFGen.FrameCount))) {
                return false;
            }

            CommonDataViewModel.WaitForNextCommand();
            // Payloads go in batches of at most 7 frames; the inline expression gives the same
            // count as Math.Min.
            for (int i = 0; i < this.UartFGen.FrameCount; i += 7) {
                int count = (this.UartFGen.FrameCount - i) <= 7 ? (this.UartFGen.FrameCount - i) : 7;
                if (!this.Xc.SendUartFrames(i, count, this.UartFGen.GetFrameData(i, count))) {
                    return false;
                }
            }

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.StartUartSchedule(1)) {
                return false;
            }

            CurrentState = XmcCommander.ScheduleState.executing;
            // Waits 50 ms plus both configured reset durations before polling, so polling starts
            // only after the resets have had time to run.
            Thread.Sleep(50 + (int)AppComponents.RenrizaConfiguration.ResetDuration1 + (int)AppComponents.RenrizaConfiguration.ResetDuration2);
            CommonDataViewModel.AddApplicationMessage("CONNECT", "connect and get RENRIZA option data");
            // The 400 ms timeout is doubled below 115200 baud.
            bool success = WaitForSchedule(400);
            if (success) {
                bool detected;
                byte[] response;

                // check wakeup
                if (pos != -1) {
                    response = this.UartFGen.GetFrameData(pos, 1);
                    // A reply counts as present when any byte differs from the 0xCC fill.
                    detected = response.Where(b => b != 0xCC).Any();
                    Trace.WriteLine("OK get " + response[0].ToString("X2"));
                    if (!detected || response.Length < 1) {
                        CommonDataViewModel.AddApplicationMessage("ERROR", "missing answer for connect");
                        return false;
                    }
                }

                // check NAD
                response = this.UartFGen.GetFrameData(nadIndex, 1);
                detected = response.Where(b => b != 0xCC).Any();
                Trace.WriteLine("NAD get " + response[0].ToString("X2") + " " + response[1].ToString("X2") + " " + response[2].ToString("X2") + " " + response[3].ToString("X2"));
                // The NAD reply must have four bytes and at least one byte that is not 0xCC; the
                // NAD value itself is only traced, not stored.
                if (!detected || response.Length < 4) {
                    CommonDataViewModel.AddApplicationMessage("ERROR", "connected, but invalid NAD answer");
                    return false;
                }
            }

            // Without a successful schedule the answer checks are skipped and false is returned.
            return success;
        }

        // do send additional byte for download
        public override bool SendEOT(uint length)
        {
            // Sends nothing and reports failure on every call.
            return false;
        }

        public override XmcCommander.ScheduleState GetScheduleState()
        {
            // Polls the commander only while a schedule is running; otherwise the stored state is
            // returned unchanged.
            if (CurrentState == XmcCommander.ScheduleState.executing) {
                CommonDataViewModel.WaitForNextCommand();
                // While the active schedule is LIN, the base class polls it and no UART answers
                // are loaded.
                if (ActiveSchedule == XmcCommander.ScheduleType.LIN) {
                    CurrentState = base.GetScheduleState();
                } else {
                    CurrentState = Xc.GetScheduleState(ActiveSchedule);
                    if (CurrentState != XmcCommander.ScheduleState.executing) {
                        // Once the UART schedule stops, successful or not, the replies are fetched
                        // into the generator; if that fetch fails the state becomes erroneus.
                        if (!LoadUartAnswers()) {
                            CurrentState = XmcCommander.ScheduleState.erroneus;
                        }
                    }
                }
            }

            return CurrentState;
        }

        private bool LoadUartAnswers()
        {
            // The indices of the frames that expect replies, in schedule order.
            byte[] subscribers = this.UartFGen.GetSubscribers();

            int n = 0;
            while (n < subscribers.Length) {
                int framelen = 0;
                int framecount = 0;

                // find 60 byte bunches
                framecount = 0;
                // Groups consecutive reply frames while their total length stays under 60 bytes.
                // Example: fourteen 4-byte replies sum to 56; a fifteenth would make 60, so the
                // group holds 14 frames.
                while (framelen + this.UartFGen.GetFrameLength(subscribers[n + framecount]) < 60) {
                    framelen += this.UartFGen.GetFrameLength(subscribers[n + framecount]);
                    framecount++;
                    // Stops the group at the end of the list.
                    if (n + framecount >= subscribers.Length) {
                        break;
                    }
                }

                byte[] answer;
                // A reply of 60 bytes or more, such as a 130-byte read reply, cannot start a group
                // and is fetched alone with a long-frame request.
                if (framecount == 0) {
                    // not a single 60 byte bunch, get the frame with a single long command
                    framelen = this.UartFGen.GetFrameLength(subscribers[n]);
                    framecount = 1;
                    CommonDataViewModel.WaitForNextCommand();
                    if (!this.Xc.GetUartLongFrame(subscribers[n], framelen, out answer)) {
                        // Only this failure path sets the LIN answer to 0xCC; a failed group fetch
                        // returns false without touching it.
                        this.LinAnswer = 0xCC;
                        return false;
                    }

                    this.UartFGen.LoadFrameAnswer(subscribers[n], answer);
                } else {
                    byte[] frames = new byte[framecount];
                    for (int i = 0; i < framecount; i++) {
                        frames[i] = subscribers[n + i];
                    }

                    CommonDataViewModel.WaitForNextCommand();
                    if (!this.Xc.GetUartFrames(frames, out answer)) {
                        return false;
                    }

                    // The combined answer has to cover the summed lengths of the group.
                    if ((answer == null) || (answer.Length < framelen)) {
                        return false;
                    }

                    // The whole group answer is handed over with the index of its first frame.
                    this.UartFGen.LoadGetFrameAnswer(subscribers[n], answer);
                }

                // Moves past the frames just loaded, one for a long frame or the group size
                // otherwise.
                n += framecount;
            }

            return true;
        }

        public override bool WaitForSchedule(uint timeout)
        {
            // When no schedule is running, the method only updates the LIN answer and reports
            // whether the stored state is successful.
            if (CurrentState == XmcCommander.ScheduleState.executing) {
                // Below 115200 baud the timeout is doubled.
                timeout = RecalcTimeout(timeout);
                Thread.Sleep(10);
                DateTime start = DateTime.Now;
                // Debug mode ignores the timeout: it polls at most twice, 100 ms apart.
                if (CommonDataViewModel.DebugMode) {
                    for (int i = 0; i < 2; i++) {
                        CurrentState = GetScheduleState();
                        if (CurrentState != XmcCommander.ScheduleState.executing) {
                            break;
                        }

                        Thread.Sleep(100);
                    }
                } else {
                    // Polls until the timeout; the 100 ms pause between polls starts only after
                    // the first 100 ms, so the early polls run back to back.
                    while (DateTime.Now.Subtract(start).TotalMilliseconds < timeout) {
                        GetScheduleState();
                        if (CurrentState != XmcCommander.ScheduleState.executing) {
                            break;
                        }

                        if (DateTime.Now.Subtract(start).TotalMilliseconds > 100) {
                            Thread.Sleep(100);
                        }
                    }
                }

                // Still running after the timeout: the schedule is stopped and the operation
                // counts as erroneus.
                if (CurrentState == XmcCommander.ScheduleState.executing) {
                    Xc.StopUartSchedule();
                    CurrentState = XmcCommander.ScheduleState.erroneus;
                } else if (CurrentState ==  XmcCommander.ScheduleState.successful) {
                    // On success, CheckSubscribers2 judges the loaded replies and its result
                    // becomes ErrorCode; a negative result turns the state erroneus, while zero or
                    // a positive value keeps it successful.
                    ErrorCode = this.UartFGen.CheckSubscribers2();
                    if (ErrorCode < ErrorSucceed) {
                        CurrentState = XmcCommander.ScheduleState.erroneus;
                    }
                }
            }

            SetLinAnswer();
            return CurrentState == XmcCommander.ScheduleState.successful;
        }

        public override bool GetNad(out byte Nad)
        {
            Nad = 0;

            this.UartFGen.Reset();

            LinAnswer = 0x00;
            // Preset to failure; only a data reply sets success.
            ErrorCode = ErrorDefault;
            // Four bytes as in SetNad's read-back, so a 0x81 error reply fits with its code.
            this.UartFGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 0x01, CmdNadGet }, BasicFrame.DelayTime.Max1Ms, 4, false);
            // Four bytes, as in SetNad's read-back, so an acknowledge reply fits together with its
            // two-byte code.
            this.UartFGen.AddResponseFrame(BasicFrame.DelayTime.Max1Ms, 4, false);

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.InitUartSchedule(this.UartFGen.FrameCount)) {
                return false;
            }

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.AddUartFrames(0, this.UartFGen.GetFrameDescriptors(0, this.UartFGen.FrameCount))) {
                return false;
            }

            // Payload for the request and its reply frame in one call, without a
            // WaitForNextCommand before it, unlike the steps around it.
            if (!this.Xc.SendUartFrames(0, this.UartFGen.FrameCount, this.UartFGen.GetFrameData(0, this.UartFGen.FrameCount))) {
                return false;
            }

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.StartUartSchedule(1)) {
                return false;
            }

            this.CurrentState = XmcCommander.ScheduleState.executing;
            if (!WaitForSchedule(200)) {
                return false;
            }

            byte[] response = this.UartFGen.GetFrameData(1, 1);
            // Byte 1 decides the reply kind: 0x80 carries the NAD in byte 2, an acknowledge
            // carries an error code in bytes 2 and 3, and anything else counts as a failure.
            if (response[1] == 0x80) {
                Nad = response[2];
                ErrorCode = ErrorSucceed;
            } else if (response[1] == AckResponse) {
                ErrorCode = (short)(response[2] * 256 + response[3]);
            } else {
                ErrorCode = ErrorDefault;
            }

            SetLinAnswer();
            return ErrorCode == ErrorSucceed;
        }

        public override bool SetNad(byte Nad)
        {
            this.UartFGen.Reset();

            LinAnswer = 0x00;
            // Set and read-back run in one schedule of four frames: set request 0, its reply 1,
            // get request 2, its reply 3.
            this.UartFGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 0x02, CmdNadSet, Nad }, BasicFrame.DelayTime.Max10Ms, 4, false);
            this.UartFGen.AddResponseFrame(BasicFrame.DelayTime.Max1Ms, 4);
            this.UartFGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 0x01, CmdNadGet }, BasicFrame.DelayTime.Max1Ms, 4, false);
            this.UartFGen.AddResponseFrame(BasicFrame.DelayTime.Max1Ms, 4, false);

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.InitUartSchedule(this.UartFGen.FrameCount)) {
                return false;
            }

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.AddUartFrames(0, this.UartFGen.GetFrameDescriptors(0, this.UartFGen.FrameCount))) {
                return false;
            }

            if (!this.Xc.SendUartFrames(0, this.UartFGen.FrameCount, this.UartFGen.GetFrameData(0, this.UartFGen.FrameCount))) {
                return false;
            }

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.StartUartSchedule(1)) {
                return false;
            }

            this.CurrentState = XmcCommander.ScheduleState.executing;
            if (!WaitForSchedule(200)) {
                return false;
            }

            byte[] response = this.UartFGen.GetFrameData(1, 1);
            // The set step counts only if index 1 holds an acknowledge with code zero.
            if (response[1] == AckResponse) {
                ErrorCode = (short)(response[2] * 256 + response[3]);
            } else {
                ErrorCode = ErrorDefault;
            }

            if (ErrorCode == ErrorSucceed) {
                // The read-back at index 3 must carry exactly the NAD just written, or the call
                // fails with the default error.
                response = this.UartFGen.GetFrameData(3, 1);
                if (response[1] == 0x80) {
                    if (response[2] != Nad) {
                        ErrorCode = ErrorDefault;
                    }
                } else if (response[1] == AckResponse) {
                    ErrorCode = (short)(response[2] * 256 + response[3]);
                } else {
                    ErrorCode = ErrorDefault;
                }
            }

            SetLinAnswer();
            return ErrorCode == ErrorSucceed;
        }

        public override bool SetNac(byte Nac, bool fast)
        {
            this.UartFGen.Reset();

            LinAnswer = 0x00;
            // The request carries the fast flag as 1 or 0, then the NAC, followed by an option
            // read-back in the same schedule.
            this.UartFGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 0x03, CmdOptionSet, (byte)(fast ? 1 : 0), Nac }, BasicFrame.DelayTime.Max50Ms, 4, false);
            this.UartFGen.AddResponseFrame(BasicFrame.DelayTime.Max20Ms, 4);
            this.UartFGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 0x01, CmdOptionGet }, BasicFrame.DelayTime.Max1Ms, 4, false);
            this.UartFGen.AddResponseFrame(BasicFrame.DelayTime.Max1Ms, 4, false);

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.InitUartSchedule(this.UartFGen.FrameCount)) {
                return false;
            }

            if (!this.Xc.AddUartFrames(0, this.UartFGen.GetFrameDescriptors(0, this.UartFGen.FrameCount))) {
                return false;
            }

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.SendUartFrames(0, this.UartFGen.FrameCount, this.UartFGen.GetFrameData(0, this.UartFGen.FrameCount))) {
                return false;
            }

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.StartUartSchedule(1)) {
                return false;
            }

            this.CurrentState = XmcCommander.ScheduleState.executing;
            // An extra 100 ms pause before polling, on top of WaitForSchedule's own delays.
            Thread.Sleep(100);
            if (!WaitForSchedule(200)) {
                return false;
            }

            byte[] response = this.UartFGen.GetFrameData(1, 1);
            if (response[1] == AckResponse) {
                ErrorCode = (short)(response[2] * 256 + response[3]);
            } else {
                ErrorCode = ErrorDefault;
            }

            if (ErrorCode == ErrorSucceed) {
                response = this.UartFGen.GetFrameData(3, 1);
                if (response[1] == 0x80) {
                    // The read-back holds the NAC in byte 3 and the fast flag in bit 0 of byte 2.
                    byte realNac = response[3];
                    // A passphrase that starts with '*' counts as fast whatever the reply bit
                    // says.
                    bool realFast = AppComponents.RenrizaConfiguration.Passphrase.StartsWith("*") || ((response[2] & 0x01) == 0x01);
                    if ((realNac == Nac) && (realFast == fast)) {
                        ErrorCode = ErrorSucceed;
                    } else {
                        // On mismatch, the NAC read back is stored in RenrizaConfiguration.Nac and the
                        // fast setting read back in RenrizaInterfaceFast, and the call fails.
                        AppComponents.RenrizaConfiguration.Nac = realNac;
                        AppComponents.RenrizaConfiguration.RenrizaInterfaceFast = realFast;
                        ErrorCode = ErrorDefault;
                    }
                } else if (response[1] == AckResponse) {
                    ErrorCode = (short)(response[2] * 256 + response[3]);
                } else {
                    ErrorCode = ErrorDefault;
                }
            }

            SetLinAnswer();
            return ErrorCode == ErrorSucceed;
        }

        public override bool GetNac(out byte Nac, out bool fast)
        {
            // Defaults returned on failure: NAC 0xFF and not fast.
            Nac = 0xFF;
            fast = false;
            // Starts at success, so a data reply, which does not set ErrorCode itself, keeps the
            // success left by WaitForSchedule.
            ErrorCode = ErrorSucceed;
            LinAnswer = BasicFrame.LinAck;

            this.UartFGen.Reset();

            LinAnswer = 0x00;
            this.UartFGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 0x01, CmdOptionGet }, BasicFrame.DelayTime.Max1Ms, 4, false);
            this.UartFGen.AddResponseFrame(BasicFrame.DelayTime.Max1Ms, 4, false);

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.InitUartSchedule(this.UartFGen.FrameCount)) {
                return false;
            }

            if (!this.Xc.AddUartFrames(0, this.UartFGen.GetFrameDescriptors(0, this.UartFGen.FrameCount))) {
                return false;
            }

            CommonDataViewModel.WaitForNextCommand();
            // The payload is taken as frames 0 and 1, the request and its reply frame.
            if (!this.Xc.SendUartFrames(0, this.UartFGen.FrameCount, this.UartFGen.GetFrameData(0, 2))) {
                return false;
            }

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.StartUartSchedule(1)) {
                return false;
            }

            this.CurrentState = XmcCommander.ScheduleState.executing;
            if (!WaitForSchedule(200)) {
                return false;
            }

            byte[] response = this.UartFGen.GetFrameData(1, 1);
            // Same layout as SetNac's read-back: NAC in byte 3, fast flag in bit 0 of byte 2.
            if (response[1] == 0x80) {
                Nac = response[3];
                fast = (response[2] & 0x01) == 0x01;
            } else if (response[1] == AckResponse) {
                ErrorCode = (short)(response[2] * 256 + response[3]);
            } else {
                ErrorCode = ErrorDefault;
            }

            SetLinAnswer();
            return ErrorCode == ErrorSucceed;
        }
        #endregion

        #region private methods
        /// <summary>
        /// download a chunk of code to the NVM
        /// </summary>
        /// <param name="start">start address</param>
        /// <param name="data">data to be downloaded</param>
        /// <param name="eot">generate additional EOT frame to DUT</param>
        /// <param name="setAddress">set the address before programming</param>
        /// <param name="mode">CmdNvmWrite, or CmdRamWrite for RAM</param>
        /// <returns>success of operation</returns>
        protected bool DownloadNvm(uint start, byte[] data, bool eot, bool setAddress, byte mode = CmdNvmWrite)
        {
            // Each chunk carries at most 128 bytes; 300 bytes are sent as 128, 128 and 44.
            const int MaxSingleWriteSize = 128;

            this.UartFGen.Reset();

            int writeIndex = 0;
            while (writeIndex < data.Length) {
                int pageSize = Math.Min(data.Length - writeIndex, MaxSingleWriteSize);
                // The chunk address goes out relative to NvmStart (RamStart for RAM) as 24 bits.
                // The last header byte is the chunk size.
                var offset = (uint)(start + writeIndex - (mode == CmdRamWrite ? AppComponents.RenrizaConfiguration.RamStart : AppComponents.RenrizaConfiguration.NvmStart));
                // A header frame without a reply: command, 24-bit offset, a zero byte and the
                // chunk size.
                this.UartFGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 
                    0x06, mode, (byte)(offset >> 16), (byte)(offset >> 8), (byte)offset, 0x00, (byte)pageSize }, BasicFrame.DelayTime.NoDelay, false);

                // The payload frame starts with a length byte of 1 + pageSize and the 0x80 marker,
                // which read replies also use in front of their data.
                var send = new byte[pageSize + 2];
                send[0] = (byte)(1 + pageSize);
                send[1] = 0x80;
                for (int i = 0; i < pageSize; i++) {
                    send[2 + i] = data[writeIndex + i];
                }

                // Only the payload frame gets a reply, so each chunk takes three frames: header,
                // payload, reply.
                this.UartFGen.AddFrame(BasicFrame.FrameType.Publisher, send, BasicFrame.DelayTime.Max10Ms, 4, false);
                this.UartFGen.AddResponseFrame(BasicFrame.DelayTime.Max1Ms, 4);
                writeIndex += pageSize;
            }

            if (!this.Xc.InitUartSchedule(this.UartFGen.FrameCount)) {
                return false;
            }

            // Descriptors are sent in batches of at most 20 frames.
            for (int i = 0; i < this.UartFGen.FrameCount; i += 20) {
                int count = Math.Min(this.UartFGen.FrameCount - i, 20);
                if (!this.Xc.AddUartFrames(i, this.UartFGen.GetFrameDescriptors(i, count))) {
                    return false;
                }
            }

            // Each pass handles one three-frame chunk: the header through SendUartFrames, the
            // payload through SendUartLongFrame, and the reply frame through SendUartFrames; the
            // two ++i inside plus the loop step advance i by three.
            for (int i = 0; i < this.UartFGen.FrameCount; i++) {
                CommonDataViewModel.WaitForNextCommand();
                if (!this.Xc.SendUartFrames(i, 1, this.UartFGen.GetFrameData(i, 1))) {
                    return false;
                }

                ++i;

                CommonDataViewModel.WaitForNextCommand();
                if (!this.Xc.SendUartLongFrame(i, this.UartFGen.GetFrameData(i, 1))) {
                    uint lastError = this.Xc.LastError;
                    // When the low byte of the commander error is 0x31, the next byte is taken as
                    // the LIN answer; any other error is recorded as a LIN timeout.
                    if ((lastError & 0xFF) == 0x31) {
                        this.LinAnswer = (byte)(lastError >> 8);
                    } else {
                        this.LinAnswer = BasicFrame.LinTimeout;
                    }

                    return false;
                }

                ++i;

                CommonDataViewModel.WaitForNextCommand();
                if (!this.Xc.SendUartFrames(i, 1, this.UartFGen.GetFrameData(i, 1))) {
                    return false;
                }
            }

            // Returns once the schedule is started; WaitForSchedule reports the device
            // acknowledges.
            if (!this.Xc.StartUartSchedule(1)) {
                return false;
            }

            CurrentState = XmcCommander.ScheduleState.executing;
            return true;
        }

        protected bool UploadNvm(uint addr, uint length)
        {
            const int MaxBytesForRead = 128;

            this.UartFGen.Reset();

            uint readIndex = 0;
            BasicFrame.DelayTime delay = BasicFrame.DelayTime.Max50Ms;
            BasicFrame.DelayTime responseDelay = BasicFrame.DelayTime.NoDelay;
            byte responseLength;

            // The request delay depends on the baud rate; a rate not listed keeps Max50Ms.
            switch (AppComponents.RenrizaConfiguration.Baudrate) {
                case 38400:
                    delay = BasicFrame.DelayTime.Max200Ms;
                    break;
                case 115200:
                    delay = BasicFrame.DelayTime.Max50Ms;
                    break;
                case 230400:
                    delay = BasicFrame.DelayTime.Max20Ms;
                    break;
            }

            // Reply size is 0x83 (131 bytes) at 38400 baud and 0x82 (130) otherwise, which leaves
            // room for the 0x81 0x80 header and 128 data bytes; callers accept the header at byte
            // 0 or 1.
            responseLength = (byte)(AppComponents.RenrizaConfiguration.Baudrate == 38400 ? 0x83 : 0x82);
            for (; readIndex < length; readIndex += MaxBytesForRead) {
                uint readAddr = addr + readIndex;
                // Each request asks for 0x80 = 128 bytes at a 24-bit address used as given; a
                // length of 300 queues requests at offsets 0, 128 and 256.
                byte[] request = new byte[] { 0x06, CmdNvmRead, (byte)(readAddr >> 16), (byte)(readAddr >> 8), (byte)readAddr, 0x00, 0x80 };
                this.UartFGen.AddFrame(BasicFrame.FrameType.Publisher, request, delay, responseLength, false);
                this.UartFGen.AddResponseFrame(responseDelay, responseLength, false);
            }

            if (!this.Xc.InitUartSchedule(this.UartFGen.FrameCount)) {
                return false;
            }

            // Descriptors are sent in batches of at most 16 frames.
            for (int i = 0; i < this.UartFGen.FrameCount; i += 16) {
                int count = Math.Min(this.UartFGen.FrameCount - i, 16);

                if (!this.Xc.AddUartFrames(i, this.UartFGen.GetFrameDescriptors(i, count))) {
                    return false;
                }
            }

            CommonDataViewModel.WaitForNextCommand();
            // Only the request frames at even indices get payload data; the reply frames between
            // them are left without one.
            for (int i = 0; i < this.UartFGen.FrameCount; i += 2) {
                if (!this.Xc.SendUartFrames(i, 1, this.UartFGen.GetFrameData(i, 1))) {
                    return false;
                }
            }

            if (!this.Xc.StartUartSchedule(1)) {
                return false;
            }

            CurrentState = XmcCommander.ScheduleState.executing;
            return true;
        }

        /// <summary>
        /// download a chunk of code to the RAM
        /// </summary>
        /// <param name="start">start address</param>
        /// <param name="data">data to be downloaded</param>
        /// <returns>success of operation</returns>
        protected bool DownloadRam(uint start, byte[] data)
        {
            // Handles at most 256 bytes, split into a first chunk of up to 128 and a second chunk
            // for the rest.
            if (data.Length > 256) {
                return false;
            }

            this.UartFGen.Reset();

            // Example: 200 bytes give a first chunk of 128 and a second of 72 at start + 128.
            byte size = data.Length > 128 ? (byte)128 : (byte)data.Length;
            // The address goes out as the low 24 bits of start, with no RamStart subtraction,
            // unlike DownloadNvm.
            this.UartFGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 
                0x06, CmdRamWrite, (byte)(start >> 16), (byte)(start >> 8), (byte)start, 0x00, size }, BasicFrame.DelayTime.NoDelay, false);

            byte[] send = new byte[size + 2];
            for (int i = 0; i < size; i++) {
                send[2 + i] = data[i];
            }

            send[0] = (byte)(1 + size);
            send[1] = 0x80;

            this.UartFGen.AddFrame(BasicFrame.FrameType.Publisher, send, BasicFrame.DelayTime.Max10Ms, 4, false);
            this.UartFGen.AddResponseFrame(BasicFrame.DelayTime.Max10Ms, 4);

            // part 2
            if (size < data.Length) {
                start += size;
                size = (byte)(data.Length - size);
                this.UartFGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 
                    0x06, CmdRamWrite, (byte)(start >> 16), (byte)(start >> 8), (byte)start, 0x00, size }, BasicFrame.DelayTime.NoDelay, false);

                send = new byte[size + 2];
                // Copies data.Length - 128 bytes from offset 128, which equals size in this
                // branch.
                for (int i = 0; i < data.Length - 128; i++) {
                    send[2 + i] = data[128 + i];
                }

                send[0] = (byte)(1 + size);
                send[1] = 0x80;

                this.UartFGen.AddFrame(BasicFrame.FrameType.Publisher, send, BasicFrame.DelayTime.Max10Ms, 4, false);
                this.UartFGen.AddResponseFrame(BasicFrame.DelayTime.Max10Ms, 4);
            }

            if (!this.Xc.InitUartSchedule(this.UartFGen.FrameCount)) {
                return false;
            }

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.AddUartFrames(0, this.UartFGen.GetFrameDescriptors(0, this.UartFGen.FrameCount))) {
                return false;
            }

            // The first header is frame 0 and its payload frame 1, sent as a long frame; frame 2
            // is the first reply.
            if (!this.Xc.SendUartFrames(0, 1, this.UartFGen.GetFrameData(0, 1))) {
                return false;
            }

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.SendUartLongFrame(1, this.UartFGen.GetFrameData(1, 1))) {
                return false;
            }

            // part 2
            if (data.Length > 128) {
                CommonDataViewModel.WaitForNextCommand();
                // The second chunk's header and payload are frames 3 and 4 and are sent in one
                // call.
                if (!this.Xc.SendUartFrames(3, 2, this.UartFGen.GetFrameData(3, 2))) {
                    return false;
                }
            }

            if (!this.Xc.StartUartSchedule(1)) {
                return false;
            }

            CurrentState = XmcCommander.ScheduleState.executing;
            return true;
        }

        /// <summary>
        /// Reports the ErrorCode left by whichever operation ran last.
        /// </summary>
        public override bool IsDownloadSuccess()
        {
            return ErrorCode == ErrorSucceed;
        }

        protected bool Upload100Tp(byte page)
        {
            page--; // page adress starts with 0; therefore decrement page now
            // Preset to failure and published, so every early return reports an error.
            ErrorCode = ErrorDefault;
            SetLinAnswer();
            // page is a byte, so page 0 becomes 255 after the decrement and is rejected here.
            if (page > 7) {
                return false;
            }

            this.UartFGen.Reset();

            // Asks for 0x7E = 126 bytes and declares a 0x81 = 129-byte reply, matching the
            // 129-byte subscriber frame queued next.
            this.UartFGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 
                0x06, Cmd100TpRead, page, 0x00, 0x00, 0x00, 0x7E }, BasicFrame.DelayTime.NoDelay, 0x81, false);
            this.UartFGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[129], BasicFrame.DelayTime.Max10Ms);

            if (!this.Xc.InitUartSchedule(this.UartFGen.FrameCount)) {
                return false;
            }

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.AddUartFrames(0, this.UartFGen.GetFrameDescriptors(0, this.UartFGen.FrameCount))) {
                return false;
            }

            // Only the request needs payload data; the subscriber frame waits for the reply.
            if (!this.Xc.SendUartFrames(0, 1, this.UartFGen.GetFrameData(0, 1))) {
                return false;
            }

            if (!this.Xc.StartUartSchedule(1)) {
                return false;
            }

            this.CurrentState = XmcCommander.ScheduleState.executing;
            if (!WaitForSchedule(100)) {
                return false;
            }

            byte[] response = this.UartFGen.GetFrameData(1, 1);
            // A data reply starts with 0x7F 0x80, where 0x7F is 1 + 126, the length byte of the
            // page.
            byte offset = CalcOffset(response, 0x7F, 0x80);
            if (offset < 2) {
                // Copies OutData.Length bytes, so the page lands in the array Read100Tp handed
                // out; ErrorCode keeps the value that WaitForSchedule took from CheckSubscribers2.
                for (int i = 0; i < OutData.Length; i++) {
                    OutData[i] = response[2 + i + offset];
                }
            } else if (offset == 2) {
                offset = CalcOffset(response, 0x03, AckResponse);
                if (offset < 2) {
                    ErrorCode = (short)(response[2 + offset] * 256 + response[3 + offset]);
                } else {
                    ErrorCode = ErrorDefault;
                }
            }

            SetLinAnswer();
            return ErrorCode == ErrorSucceed;
        }

        protected byte CalcOffset(byte[] data, byte marker0, byte marker1)
        {
            // Returns 0 when the markers are at bytes 0 and 1, 1 when they are at bytes 1 and 2,
            // and 2 when neither matches; callers treat 2 as not found.
            if ((data[0] == marker0) && (data[1] == marker1)) {
                return 0;
            }

            if ((data[1] == marker0) && (data[2] == marker1)) {
                return 1;
            }

            return 2;
        }

        protected override uint RecalcTimeout(uint timeout)
        {
            // Slower links get twice the time: at 38400 baud a 1000 ms timeout becomes 2000 ms.
            if (AppComponents.RenrizaConfiguration.Baudrate < 115200) {
                return timeout * 2;
            }

            return timeout;
        }

        protected bool Download100Tp(byte page, byte[] data)
        {
            page--; // page address starts with 0; therefore decrement page now
            ErrorCode = ErrorDefault;
            SetLinAnswer();
            // Accepts at most 126 bytes, and page 0 wraps to 255 after the decrement and is
            // rejected.
            if (((data.Length > 126) || (page > 7))) {
                return false;
            }

            this.UartFGen.Reset();
            // Header frame with the page and the data length, without a reply frame.
            this.UartFGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 0x06, Cmd100TpWrite, page, 0x00, 0x00, 0x00, (byte)data.Length }, BasicFrame.DelayTime.NoDelay, false);
            var command = new byte[data.Length + 2];
            for (int i = 0; i < data.Length; i++) {
                command[2 + i] = data[i];
            }

            // The payload frame has the same layout as in DownloadNvm: a length byte of 1 + data
            // length, then 0x80, then the data.
            command[0] = (byte)(data.Length + 1);
            command[1] = 0x80;

            this.UartFGen.AddFrame(BasicFrame.FrameType.Publisher, command, BasicFrame.DelayTime.Max10Ms, 4, false);
            this.UartFGen.AddResponseFrame(BasicFrame.DelayTime.Max1Ms, 4);

            if (!this.Xc.InitUartSchedule(this.UartFGen.FrameCount)) {
                return false;
            }

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.AddUartFrames(0, this.UartFGen.GetFrameDescriptors(0, this.UartFGen.FrameCount))) {
                return false;
            }

            CommonDataViewModel.WaitForNextCommand();
            // Frames go in order: header at 0, payload at 1 as a long frame, and the reply frame
            // at 2.
            if (!this.Xc.SendUartFrames(0, 1, this.UartFGen.GetFrameData(0, 1))) {
                return false;
            }

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.SendUartLongFrame(1, this.UartFGen.GetFrameData(1, 1))) {
                return false;
            }

            CommonDataViewModel.WaitForNextCommand();
            if (!this.Xc.SendUartFrames(2, 1, this.UartFGen.GetFrameData(2, 1))) {
                return false;
            }

            // If the schedule does not start, ErrorCode keeps its failure preset and the method
            // returns false.
            if (this.Xc.StartUartSchedule(1)) {
                this.CurrentState = XmcCommander.ScheduleState.executing;
                if (!WaitForSchedule(100)) {
                    return false;
                }

                // The acknowledge for the write is read from index 2.
                byte[] response = this.UartFGen.GetFrameData(2, 1);
                byte offset = CalcOffset(response, 0x03, AckResponse);
                if (offset < 2) {
                    ErrorCode = (short)(response[2 + offset] * 256 + response[3 + offset]);
                } else {
                    ErrorCode = ErrorDefault;
                }
            }

            SetLinAnswer();
            return ErrorCode == ErrorSucceed;
        }
        #endregion
    }
}
