/*
 * Drives a bootloader through a UART schedule held by the commander Xc. Each operation that builds
 * a schedule first resets the shared UartFGen and queues its frames. In most operations each
 * publisher request is followed by its response frame, so requests sit at even indices and answers
 * at odd ones. The frames then go to Xc in a fixed order: InitUartSchedule with the frame count,
 * AddUartFrames with descriptors, SendUartFrames or SendUartLongFrame with frame data, and
 * StartUartSchedule, after which CurrentState becomes executing. WaitForSchedule and
 * GetScheduleState then poll Xc, pull the answers back into UartFGen through LoadUartAnswers and
 * derive LinAnswer, so answers must be read before the next operation resets the generator.
 */
using GaldaTro.FrameGenerator;
using System;
using System.Linq;
using System.Threading;
using System.Windows;

namespace GaldaTro.BootstrapLoader
{
    public class RenrizaUart : RenrizaNormalLin
    {
        /// <summary>
        /// Receives the raw answer of the last Upload100Tp, frame 1 of its schedule, which
        /// Read100Tp then reads. Read100Tp, Program100Tp and WriteRam clear it to null first.
        /// </summary>
        protected byte[] OutData;
        /// <summary>
        /// A single generator reused by every operation. It holds the frames to send and, after
        /// LoadUartAnswers, the answers received, so its contents belong to whichever operation
        /// last called Reset.
        /// </summary>
        protected UartFrameGenerator UartFGen = new UartFrameGenerator();
        /// <summary>
        /// Selects how GetScheduleState polls. With this UART value it asks Xc for the UART
        /// schedule state and loads the answers; only a LIN value passes the query to the base
        /// class. Nothing in this class reassigns it.
        /// </summary>
        protected XmcCommander.ScheduleType ActiveSchedule = XmcCommander.ScheduleType.UART;

        /// <summary>
        /// Passes the commander to the base class and marks the instance as the UART frame type; no
        /// schedule exists until an operation runs.
        /// </summary>
        public RenrizaUart(XmcCommander xc)
            : base(xc)
        {
            Type = FrameType.Uart;
        }

        /// <summary>
        /// A single erase command with its response; the Max300Ms delay applies when NvmSize is above
        /// 2048. Returns once the schedule is started, and completion is checked through
        /// WaitForSchedule or GetScheduleState.
        /// </summary>
        public override bool EraseFull()
        {
            UartFGen.Reset();
            // Frame 0 is the request. An NvmSize of 4096 selects the 300 ms delay, while exactly
            // 2048 still gets 200 ms because the test is strictly greater.
            UartFGen.AddFrame(
                 BasicFrame.FrameType.Publisher,
                 new byte[] { 0, 4, 0, 0, 0, 0, 0xc0 },
                 AppComponents.RenrizaConfiguration.NvmSize > 2048 ? BasicFrame.DelayTime.Max300Ms : BasicFrame.DelayTime.Max200Ms,
                 1,
                 false);
            // Frame 1 takes the device's answer, so the schedule holds exactly two frames, and the
            // fixed counts of 2 below must stay in step with it.
            UartFGen.AddResponseFrame(BasicFrame.DelayTime.Max200Ms, 1);
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.InitUartSchedule(2))
                return false;
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            {
                if (!Xc.AddUartFrames(0, UartFGen.GetFrameDescriptors(0, 2)))
                    return false;
            }
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.SendUartFrames(0, 2, UartFGen.GetFrameData(0, 2)))
                return false;
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.StartUartSchedule(1))
                return false;
            // Setting executing is what makes WaitForSchedule and GetScheduleState poll Xc; any
            // earlier return leaves CurrentState as it was.
            CurrentState = XmcCommander.ScheduleState.executing;
            return true;
        }

        /// <summary>
        /// Erases from start to end inclusive in three passes. First come 128-byte page requests
        /// until addr reaches a 0x1000 boundary or end, then 0x1000 block requests while a whole
        /// block fits, then page requests while a whole page fits. The templates differ only in
        /// their last byte: 0x00 for a page, 0x40 for a block. For start 0x0F80 and end 0x2FFF this
        /// gives one page at 0x0F80, blocks at 0x1000 and 0x2000 and no tail, which is six frames
        /// with answers.
        /// </summary>
        public override bool EraseRange(uint start, uint end)
        {
            UartFGen.Reset();
            uint addr = start;
            // This pass is skipped entirely when start is already 0x1000-aligned. The break stops
            // it once addr reaches end, even if no boundary was reached.
            while (0 != (addr % 0x1000))
            {
                byte[] arr = new byte[] { 0, 4, 0, 0, 0, 0, 0x00 };
                SetAddress(addr, arr);
                UartFGen.AddFrame(BasicFrame.FrameType.Publisher, arr, BasicFrame.DelayTime.Max10Ms, false);
                UartFGen.AddResponseFrame(BasicFrame.DelayTime.Max1Ms, 1);
                addr += 128;
                if (addr >= end)
                    break;
            }
            // A block is taken only if its last byte, addr + 0xFFF, is within end.
            while ((addr + 0x1000 - 1) <= end)
            {
                byte[] arr = new byte[] { 0, 4, 0, 0, 0, 0, 0x40 };
                SetAddress(addr, arr);
                UartFGen.AddFrame(BasicFrame.FrameType.Publisher, arr, BasicFrame.DelayTime.Max10Ms, false);
                UartFGen.AddResponseFrame(BasicFrame.DelayTime.Max1Ms, 1);
                addr += 0x1000;
            }
            // A tail shorter than a full page adds no request. For example, with addr 0x3000 and
            // end 0x303F nothing more is queued.
            while ((addr + 128 - 1) <= end)
            {
                byte[] arr = new byte[] { 0, 4, 0, 0, 0, 0, 0x00 };
                SetAddress(addr, arr);
                UartFGen.AddFrame(BasicFrame.FrameType.Publisher, arr, BasicFrame.DelayTime.Max10Ms, false);
                UartFGen.AddResponseFrame(BasicFrame.DelayTime.Max1Ms, 1);
                addr += 128;
            }
            if (!Xc.InitUartSchedule(UartFGen.FrameCount))
                return false;
            // Descriptors go to Xc in batches of 20 frames: 46 frames take calls at 0, 20 and 40
            // with 20, 20 and 6 descriptors.
            for (int i = 0; i < UartFGen.FrameCount; i += 20)
            {
                int frameDescriptorsToSend = Math.Min(UartFGen.FrameCount - i, 20);
                byte[] descriptors = UartFGen.GetFrameDescriptors(i, frameDescriptorsToSend);
                AppComponents.CommonDataViewModel.WaitForNextCommand();
                if (!Xc.AddUartFrames(i, descriptors))
                    return false;
            }
            // Frame data goes in batches of seven: 46 frames are sent as six batches of 7 and one
            // of 4, starting at 0, 7, ..., 42. A batch may separate a request from its answer
            // frame.
            for (int i = 0; i < UartFGen.FrameCount; i += 7)
            {
                int frameToSend = Math.Min(UartFGen.FrameCount - i, 7);
                byte[] frames = UartFGen.GetFrameData(i, frameToSend);
                AppComponents.CommonDataViewModel.WaitForNextCommand();
                if (!Xc.SendUartFrames(i, frameToSend, frames))
                    return false;
            }
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.StartUartSchedule(1))
                return false;
            CurrentState = XmcCommander.ScheduleState.executing;
            return true;
        }

        /// <summary>
        /// Erases one page with the same two-frame schedule as EraseFull, using the page template
        /// (last byte 0x00) at start and a 50 ms allowance for the answer. Completion is checked
        /// later through WaitForSchedule.
        /// </summary>
        public override bool ErasePage(uint start)
        {
            UartFGen.Reset();
            byte[] arr = new byte[] { 0, 4, 0, 0, 0, 0, 0x00 };
            SetAddress(start, arr);
            UartFGen.AddFrame(BasicFrame.FrameType.Publisher, arr, BasicFrame.DelayTime.Max10Ms, 1, false);
            UartFGen.AddResponseFrame(BasicFrame.DelayTime.Max50Ms, 1);
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.InitUartSchedule(2))
                return false;
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.AddUartFrames(0, UartFGen.GetFrameDescriptors(0, 2)))
                return false;
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.SendUartFrames(0, 2, UartFGen.GetFrameData(0, 2)))
                return false;
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.StartUartSchedule(1))
                return false;
            CurrentState = XmcCommander.ScheduleState.executing;
            return true;
        }

        /// <summary>
        /// Requests the CRC of consecutive 128-byte blocks starting at addr, one request per entry
        /// of crcs, and returns the device's values in nvmCrcs in the same order. It returns true
        /// once the schedule succeeds and does no comparison; comparing nvmCrcs with crcs is left
        /// to the caller.
        /// </summary>
        public override bool Verify(uint addr, uint[] crcs, out uint[] nvmCrcs)
        {
            nvmCrcs = null;
            UartFGen.Reset();
            foreach (uint crc in crcs)
            {
                byte[] arr = new byte[] { 0, 10, 0, 0, 0, 0, 0x10 };
                // Bytes 2 and 3 carry the 128-byte block number, addr >> 7, high byte first. For
                // addr 0x8100 the block number is 0x102, so the bytes are 0x01 and 0x02.
                arr[2] = (byte)((addr >> 15) & 0xff);
                arr[3] = (byte)((addr >> 7) & 0xff);
                // Only the low 16 bits of each CRC are sent, high byte first.
                arr[4] = (byte)(crc >> 8);
                arr[5] = (byte)crc;
                UartFGen.AddFrame(BasicFrame.FrameType.Publisher, arr, BasicFrame.DelayTime.Max10Ms, 5, false);
                UartFGen.AddResponseFrame(BasicFrame.DelayTime.NoDelay, 5, false);
                // Each entry covers the next 128-byte block.
                addr += 0x80;
            }
            int frameCount = UartFGen.FrameCount;
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.InitUartSchedule(frameCount))
                return false;
            // Six frames per step keep each request with its answer, since six is even, and the
            // descriptors and data of one slice are sent back to back. 14 frames go as 6, 6 and 2.
            for (int i = 0; i < frameCount;)
            {
                int k = frameCount - i;
                if (k > 6)
                    k = 6;
                AppComponents.CommonDataViewModel.WaitForNextCommand();
                if (!Xc.AddUartFrames(i, UartFGen.GetFrameDescriptors(i, k)))
                    return false;
                if (!Xc.SendUartFrames(i, k, UartFGen.GetFrameData(i, k)))
                    return false;
                i += k;
            }
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.StartUartSchedule(1))
                return false;

            CurrentState = XmcCommander.ScheduleState.executing;
            // Unlike the erase calls, this blocks until the schedule ends. The 1000 ms is scaled
            // by RecalcTimeout, so 24 frames at 115200 baud allow 4000 ms.
            if (!WaitForSchedule(1000))
                return false;

            nvmCrcs = new uint[crcs.Length];
            for (int i = 0; i < crcs.Length; i++)
            {
                // The answer for entry i is frame 2i+1. A five-byte answer carries the CRC in
                // bytes 2 and 3, high byte first; any other length yields uint.MaxValue for that
                // entry.
                byte[] arr = UartFGen.GetFrameData(2 * i + 1, 1);
                nvmCrcs[i] = ((arr.Length == 5) ? (uint)((arr[2] * 0x100) + arr[3]) : uint.MaxValue);
            }
            return true;
        }

        /// <summary>
        /// Sends a single request carrying only the low 16 bits of expectedCrc and no address
        /// bytes, with up to 300 ms for the request, and blocks until the schedule ends.
        /// </summary>
        public override bool Verify(uint expectedCrc, out uint nvmCrc)
        {
            nvmCrc = uint.MaxValue;
            UartFGen.Reset();
            byte[] arr = new byte[] { 0, 10, 0, 0, 0, 0, 0x18 };
            arr[4] = (byte)(expectedCrc >> 8);
            arr[5] = (byte)expectedCrc;
            UartFGen.AddFrame(BasicFrame.FrameType.Publisher, arr, BasicFrame.DelayTime.Max300Ms, 5, false);
            UartFGen.AddResponseFrame(BasicFrame.DelayTime.NoDelay, 5, false);
            int frameCount = UartFGen.FrameCount;
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.InitUartSchedule(frameCount))
                return false;
            // With two frames this loop runs once, with k = 2.
            for (int i = 0; i < frameCount;)
            {
                int k = frameCount - i;
                AppComponents.CommonDataViewModel.WaitForNextCommand();
                if (6 < k)
                    k = 6;
                if (!Xc.AddUartFrames(i, UartFGen.GetFrameDescriptors(i, k)))
                    return false;
                if (!Xc.SendUartFrames(i, k, UartFGen.GetFrameData(i, k)))
                    return false;
                i += k;
            }
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.StartUartSchedule(1))
                return false;
            CurrentState = XmcCommander.ScheduleState.executing;
            if (!WaitForSchedule(1000))
                return false;
            // nvmCrc comes from bytes 2 and 3 when the answer has five bytes, otherwise it is
            // uint.MaxValue. The return value depends only on byte 1 of the answer being zero, so
            // a true result does not depend on nvmCrc.
            byte[] res = UartFGen.GetFrameData(1, 1);
            nvmCrc = (res.Length == 5) ? (uint)((res[2] << 8) + res[3]) : uint.MaxValue;
            return (0 == res[1]);
        }

        /// <summary>
        /// Reads length bytes in chunks of at most 1024, each chunk being a blocking UploadNvm
        /// schedule with one request per 128-byte page. 3000 bytes take chunks of 1024, 1024 and
        /// 952, and the last chunk uses eight pages.
        /// </summary>
        public override bool ReadNvm(uint start, uint length, out byte[] data, bool silent)
        {
            data = new byte[length];
            uint idx = 0;
            // Converts start to an offset from NvmStart and clears its low seven bits, so reading
            // begins at the start of its 128-byte page. An offset of 0x1A5 becomes 0x180, and
            // data[0] then holds the byte at 0x180.
            uint addr = (start - AppComponents.RenrizaConfiguration.NvmStart) & 0xffffff80;
            while (idx < length)
            {
                // Integer percentage of bytes read so far: 1024 of 4096 gives 25.
                if (!silent)
                    AppComponents.SetProgressValue(Convert.ToInt32(100 * idx / length));
                uint len = Math.Min(length - idx, 1024);
                if (!UploadNvm(addr, len))
                    return false;
                // The wait before polling grows with the chunk: 1024 bytes wait 164 ms, 200 bytes
                // wait 112 ms.
                Thread.Sleep(100 + ((int)len >> 4));
                if (!WaitForSchedule(1000))
                    return false;
                // Every page read is copied, len / 128 rounded up, and their answers sit at the odd
                // frame indices. The last page of a short chunk is copied only up to length.
                for (int i = 0; i < (len + 127) / 128; i++)
                {
                    byte[] b = UartFGen.GetFrameData(1 + (2 * i), 1);
                    // Byte 0 of each page answer is a status that must equal LinAck; bytes 1 to
                    // 128 are page data. LinAnswer keeps the status of the last page checked.
                    LinAnswer = b[0];
                    if (BasicFrame.LinAck != b[0])
                        return false;
                    for (int j = 0; (j < 128) && (idx < length); j++)
                        data[idx++] = b[1 + j];
                }
                // Advances by the chunk length; pages stay aligned because every full chunk is
                // exactly 1024 bytes.
                addr += len;
            }
            if (!silent)
                AppComponents.SetProgressValue(100);
            return true;
        }

        /// <summary>
        /// Reads one 128-byte page. start goes to UploadNvm unchanged, so it must already be in the
        /// NvmStart-relative form that ReadNvm computes. The answer layout matches ReadNvm, with
        /// the status in byte 0 and data in bytes 1 to 128, and data stays null on any failure.
        /// </summary>
        public bool ReadNvmPage(uint start, out byte[] data)
        {
            data = null;
            if (!UploadNvm(start, 128))
                return false;
            if (!WaitForSchedule(100))
                return false;
            byte[] b = UartFGen.GetFrameData(1, 1);
            LinAnswer = b[0];
            if (BasicFrame.LinAck != b[0])
                return false;
            data = new byte[128];
            for (int i = 0; i < 128; i++)
                data[i] = b[1 + i];
            return true;
        }

        public override bool ProgramNvm(uint start, byte[] data, bool eot, bool setAddress)
        {
            // Data made only of 0xFF returns true without starting a schedule, and CurrentState is
            // left as it was. Empty data passes this test too.
            if (data.All(b => 255 == b))
                return true;
            return DownloadNvm(start, data, eot, setAddress);
        }

        public override bool ProgramPage(byte[] data)
        {
            return DownloadNvmPage(data);
        }

        /// <summary>
        /// Rewrites the last 128-byte page of NVM. It reads the page, erases it, puts nac, ~nac,
        /// nad and ~nad into its last four bytes and programs it back, waiting after both the erase
        /// and the program. A byte and its complement cannot both be 0xFF, so the page never takes
        /// ProgramNvm's all-0xFF shortcut; nac 0x12, for example, stores 0x12 and 0xED.
        /// </summary>
        public override bool ProgramNacNad(byte nac, byte nad)
        {
            if (!ReadNvm(AppComponents.RenrizaConfiguration.NvmStart + AppComponents.RenrizaConfiguration.NvmSize - 128,
                128, out byte[] sector, true))
                return false;
            if (!EraseRange(AppComponents.RenrizaConfiguration.NvmStart + AppComponents.RenrizaConfiguration.NvmSize - 128,
                AppComponents.RenrizaConfiguration.NvmStart + AppComponents.RenrizaConfiguration.NvmSize - 1))
                return false;
            if (!WaitForSchedule(500))
                return false;
            sector[124] = nac;
            sector[125] = (byte)~nac;
            sector[126] = nad;
            sector[127] = (byte)~nad;
            if (!ProgramNvm(AppComponents.RenrizaConfiguration.NvmStart + AppComponents.RenrizaConfiguration.NvmSize - 128,
                sector, false, true))
                return false;
            return WaitForSchedule(500);
        }

        /// <summary>
        /// Reads one of pages 1 to 8 through the blocking Upload100Tp. The first byte of the answer
        /// is a status; it is copied to LinAnswer and must equal LinAck. data receives the
        /// remaining bytes, 128 of them when the answer has 129.
        /// </summary>
        public override bool Read100Tp(byte page, out byte[] data)
        {
            data = null;
            OutData = null;
            if ((page < 1) || (page > 8))
                return false;
            OutData = new byte[128];
            for (int i = 0; i < OutData.Length; i++)
                OutData[i] = 0xcc;
            if (!Upload100Tp(page))
                return false;
            if (BasicFrame.LinAck != (LinAnswer = OutData[0]))
                return false;
            data = new byte[OutData.Length - 1];
            for (int i = 1; i < OutData.Length; i++)
                data[i - 1] = OutData[i];
            return true;
        }

        /// <summary>
        /// Writes a page in the range 1 to 8 through Download100Tp and blocks until that schedule
        /// ends. The 1000 ms is scaled by that schedule's frame count.
        /// </summary>
        public override bool Program100Tp(byte page, byte[] data)
        {
            OutData = null;
            if ((page < 1) || (page > 8))
                return false;
            if (!Download100Tp(page, data))
                return false;
            if (!WaitForSchedule(1000))
                return false;
            return true;
        }

        /// <summary>
        /// Uses the same frames as NVM programming and always includes an address frame. Unlike
        /// ProgramNvm, it also sends data made only of 0xFF.
        /// </summary>
        public override bool WriteRam(uint start, byte[] data, bool eot)
        {
            OutData = null;
            return DownloadNvm(start, data, eot, true);
        }

        /// <summary>
        /// Sends a single request whose second byte is 3 when inNvm is true and 1 otherwise, and
        /// returns once the schedule has started.
        /// </summary>
        public override bool Run(bool inNvm)
        {
            UartFGen.Reset();
            UartFGen.AddFrame(BasicFrame.FrameType.Publisher,
                new byte[] { 0, (byte)(inNvm ? 3 : 1), 0, 0, 0, 0, 0 },
                BasicFrame.DelayTime.Max10Ms, 1, false);
            UartFGen.AddResponseFrame(BasicFrame.DelayTime.Max10Ms, 1);
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.InitUartSchedule(2))
                return false;
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.AddUartFrames(0, UartFGen.GetFrameDescriptors(0, UartFGen.FrameCount)))
                return false;
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.SendUartFrames(0, UartFGen.FrameCount, UartFGen.GetFrameData(0, UartFGen.FrameCount)))
                return false;
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.StartUartSchedule(1))
                return false;
            CurrentState = XmcCommander.ScheduleState.executing;
            return true;
        }

        /// <summary>
        /// Sends a single request with pw in byte 2, allowing 200 ms for both the request and the
        /// answer, and returns once the schedule has started.
        /// </summary>
        public override bool ProtectionSet(byte pw)
        {
            UartFGen.Reset();
            UartFGen.AddFrame(BasicFrame.FrameType.Publisher,
                new byte[] { 0, 6, pw, 0, 0, 0, 0 },
                BasicFrame.DelayTime.Max200Ms, 1, false);
            UartFGen.AddResponseFrame(BasicFrame.DelayTime.Max200Ms, 1);
            if (!Xc.InitUartSchedule(UartFGen.FrameCount))
                return false;
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.AddUartFrames(0, UartFGen.GetFrameDescriptors(0, UartFGen.FrameCount)))
                return false;
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.SendUartFrames(0, UartFGen.FrameCount, UartFGen.GetFrameData(0, UartFGen.FrameCount)))
                return false;
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.StartUartSchedule(1))
                return false;
            CurrentState = XmcCommander.ScheduleState.executing;
            return true;
        }

        /// <summary>
        /// Packs bits of pw into bytes 2 to 6. Byte 2 takes bits 0-7, byte 3 bits 8-13, byte 4 bits
        /// 16-23 and byte 5 bits 24-31. Byte 6 takes bits 32-33 in its positions 3-4, bits 36-37 in
        /// positions 1-2 and bit 38 in position 0. Bits 14-15, 34-35 and everything from 39 up are
        /// not sent.
        /// </summary>
        public override bool ProtectionSet(ulong pw)
        {
            UartFGen.Reset();
            UartFGen.AddFrame(BasicFrame.FrameType.Publisher,
                new byte[] { 0, 0x89,
                             (byte)pw,
                             (byte)((pw >> 8) & 0x3f),
                             (byte)(pw >> 16),
                             (byte)(pw >> 24),
                             (byte)(((pw >> 29) & 0x18)
                                  + ((pw >> 35) & 0x06)
                                  + ((pw >> 38) & 0x01))
                },
                BasicFrame.DelayTime.Max200Ms, 1, false);
            UartFGen.AddResponseFrame(BasicFrame.DelayTime.Max200Ms, 1);
            if (!Xc.InitUartSchedule(UartFGen.FrameCount))
                return false;
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.AddUartFrames(0, UartFGen.GetFrameDescriptors(0, UartFGen.FrameCount)))
                return false;
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.SendUartFrames(0, UartFGen.FrameCount, UartFGen.GetFrameData(0, UartFGen.FrameCount)))
                return false;
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.StartUartSchedule(1))
                return false;
            CurrentState = XmcCommander.ScheduleState.executing;
            return true;
        }

        /// <summary>
        /// Builds a reset-and-connect schedule: two Reset frames carrying the configured reset
        /// counters, then a connect step whose form depends on Passphrase. It blocks until the
        /// schedule ends.
        /// </summary>
        public override bool EnterBootLoader()
        {
            UartFGen.Reset();
            AppComponents.RenrizaConfiguration.GetResetCounters(out uint count1, out uint count2);
            // Each counter is sent little-endian in bytes 0 to 3, so 0x00012345 goes as 45 23 01
            // 00.
            UartFGen.AddFrame(BasicFrame.FrameType.Reset,
                new byte[] { (byte)count1, (byte)(count1 >> 8), (byte)(count1 >> 16), (byte)(count1 >> 24), 0, 0, 0 },
                BasicFrame.DelayTime.Max50Ms, false);
            UartFGen.AddFrame(BasicFrame.FrameType.Reset,
                new byte[] { (byte)count2, (byte)(count2 >> 8), (byte)(count2 >> 16), (byte)(count2 >> 24), 0, 0, 0 },
                GetLinDelay(), false);
            // With Passphrase "1" the connect step is one request carrying NadForConnect, with a
            // five-byte answer. Otherwise a RepeatControl frame, a one-byte publisher-only frame
            // and a one-byte answer are queued. In both cases the answer is the last frame.
            if ("1" == AppComponents.RenrizaConfiguration.Passphrase)
            {
                UartFGen.AddFrame(BasicFrame.FrameType.Publisher,
                    new byte[] { 0, 10, NadForConnect, 66, 83, 76, 0 },
                    BasicFrame.DelayTime.Max1Ms, 5, false);
                UartFGen.AddResponseFrame(BasicFrame.DelayTime.NoDelay, 5, true);
            }
            else
            {
                UartFGen.AddFrame(BasicFrame.FrameType.RepeatControl,
                    new byte[] { 10, 4, 0, 0xff },
                    BasicFrame.DelayTime.NoDelay, 0, false);
                UartFGen.AddFrame(BasicFrame.FrameType.PublisherOnly,
                    new byte[] { 0x80 },
                    BasicFrame.DelayTime.Max1Ms, 1, false);
                UartFGen.AddResponseFrame(BasicFrame.DelayTime.Max1Ms, 1, true);
            }
            if (!Xc.InitUartSchedule(UartFGen.FrameCount))
                return false;
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.AddUartFrames(0, UartFGen.GetFrameDescriptors(0, UartFGen.FrameCount)))
                return false;
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.SendUartFrames(0, UartFGen.FrameCount, UartFGen.GetFrameData(0, UartFGen.FrameCount)))
                return false;
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.StartUartSchedule(1))
                return false;
            CurrentState = XmcCommander.ScheduleState.executing;
            // Waits out both reset phases before polling; durations of 100 and 200 give a 350 ms
            // sleep.
            Thread.Sleep(50 + (int)AppComponents.RenrizaConfiguration.ResetDuration1 + (int)AppComponents.RenrizaConfiguration.ResetDuration2);
            bool res = WaitForSchedule(400);
            // When the connect fails and LinNotSupported is set, the answer in the last frame is
            // reported. A leading zero byte gives the "cannot get chip ID" message; otherwise its
            // first five bytes are shown in hex.
            if (!res && AppComponents.RenrizaConfiguration.LinNotSupported)
            {
                byte[] msg = UartFGen.GetFrameData(UartFGen.FrameCount - 1, 1);
                AppComponents.CommonDataViewModel.AddApplicationMessage("RENRIZA", (0 == msg[0])
                    ? "cannot get chip ID"
                    : String.Format("get chip ID delivers {0:X2} {1:X2} {2:X2} {3:X2} {4:X2}", msg[0], msg[1], msg[2], msg[3], msg[4]),
                    AppComponents.MessageColorError);
            }
            return res;
        }

        /// <summary>
        /// Sends one request of length + 1 bytes as a long frame, with first byte 0x02 and the rest
        /// zero, followed by a one-byte answer, and blocks for up to 100 ms, scaled. A length of
        /// 128 gives the same 129-byte content that DownloadNvm sends when eot is set.
        /// </summary>
        public override bool SendEOT(uint length)
        {
            UartFGen.Reset();
            byte[] data = new byte[1 + length];
            for (int i = 0; i < length; i++)
                data[i] = 0x00;
            data[0] = 0x02;
            UartFGen.AddFrame(BasicFrame.FrameType.Publisher, data, BasicFrame.DelayTime.Max10Ms,
                1, false);
            UartFGen.AddResponseFrame(BasicFrame.DelayTime.Max10Ms, 1);
            if (!Xc.InitUartSchedule(UartFGen.FrameCount))
                return false;
            if (!Xc.AddUartFrames(0, UartFGen.GetFrameDescriptors(0, UartFGen.FrameCount)))
                return false;
            if (!Xc.SendUartLongFrame(0, UartFGen.GetFrameData(0, 1)))
                return false;
            if (!Xc.StartUartSchedule(1))
                return false;
            CurrentState = XmcCommander.ScheduleState.executing;
            return WaitForSchedule(100);
        }

        /// <summary>
        /// Queries Xc only while executing; any other state is returned from the cache, so a
        /// finished schedule's result stays until the next operation sets executing again. On the
        /// UART path, leaving executing triggers LoadUartAnswers, and a failure to load the answers
        /// makes the state erroneus even after a successful run.
        /// </summary>
        public override XmcCommander.ScheduleState GetScheduleState()
        {
            if (CurrentState == XmcCommander.ScheduleState.executing)
            {
                AppComponents.CommonDataViewModel.WaitForNextCommand();
                if (XmcCommander.ScheduleType.LIN == ActiveSchedule)
                    CurrentState = base.GetScheduleState();
                else
                {
                    CurrentState = Xc.GetScheduleState(ActiveSchedule);
                    if ((CurrentState != XmcCommander.ScheduleState.executing) &&
                            !LoadUartAnswers())
                        CurrentState = XmcCommander.ScheduleState.erroneus;
                }
            }

            return CurrentState;
        }

        /// <summary>
        /// Fetches subscriber answers in groups of consecutive subscribers whose lengths add up to
        /// less than 60 bytes, with one GetUartFrames call per group. A subscriber of 60 bytes or
        /// more cannot join a group, so the count is zero and it is fetched alone with
        /// GetUartLongFrame. Lengths 1, 1, 129 and 1 give a group of two, a long read, then a group
        /// of one.
        /// </summary>
        private bool LoadUartAnswers()
        {
            byte[] subscribers = UartFGen.GetSubscribers();
            int startByte = 0;
            while (startByte < subscribers.Length)
            {
                int frameLength = 0;
                int anz = 0;
                for (anz = 0;
                    (startByte + anz < subscribers.Length) &&
                     (frameLength + UartFGen.GetFrameLength(subscribers[startByte + anz])) < 60;
                    anz++)
                    frameLength += UartFGen.GetFrameLength(subscribers[startByte + anz]);

                byte[] answer;
                if (0 == anz)
                {
                    frameLength = UartFGen.GetFrameLength(subscribers[startByte]);
                    anz = 1;
                    AppComponents.CommonDataViewModel.WaitForNextCommand();
                    if (!Xc.GetUartLongFrame(subscribers[startByte], frameLength, out answer))
                    {
                        // Only a failed long read sets LinAnswer to 0xcc; a failed group read
                        // leaves LinAnswer untouched.
                        LinAnswer = 0xcc;
                        return false;
                    }
                    UartFGen.LoadFrameAnswer(subscribers[startByte], answer);
                }
                else
                {
                    byte[] subsc = new byte[anz];
                    for (int i = 0; i < anz; i++)
                        subsc[i] = subscribers[startByte + i];
                    AppComponents.CommonDataViewModel.WaitForNextCommand();
                    if (!Xc.GetUartFrames(subsc, out answer))
                        return false;
                    // A group's answer must cover at least the summed lengths. It is then handed
                    // over whole, together with the group's first subscriber.
                    if ((null == answer) || (answer.Length < frameLength))
                        return false;
                    UartFGen.LoadGetFrameAnswer(subscribers[startByte], answer);
                }
                startByte += anz;
            }
            return true;
        }

        /// <summary>
        /// Polls only while executing; in any other state it just reports whether the cached state
        /// is successful. The timeout is first scaled by RecalcTimeout.
        /// </summary>
        public override bool WaitForSchedule(uint timeout)
        {
            if (CurrentState == XmcCommander.ScheduleState.executing)
            {
                timeout = RecalcTimeout(timeout);
                Thread.Sleep(10);
                DateTime starttime = DateTime.Now;
                // manage update of short frame in debug mode
                if (AppComponents.CommonDataViewModel.DebugMode) 
                {
                    // The timeout is not used here: there are at most two polls, 100 ms apart.
                    for (int i = 0; i < 2; i++)
                    {
                        CurrentState = GetScheduleState();
                        if (CurrentState != XmcCommander.ScheduleState.executing)
                            break;
                        Thread.Sleep(100);
                    }
                }
                else
                {
                    // Polls back to back for the first 100 ms, then every 100 ms until the scaled
                    // timeout runs out.
                    while ((CurrentState == XmcCommander.ScheduleState.executing) &&
                            (DateTime.Now.Subtract(starttime).TotalMilliseconds < timeout))
                    {
                        GetScheduleState();
                        if (CurrentState != XmcCommander.ScheduleState.executing)
                            break;
                        if (DateTime.Now.Subtract(starttime).TotalMilliseconds > 100)
                            Thread.Sleep(100);
                    }
                }
                // A schedule still running when the timeout expires is stopped and counted as
                // erroneus.
                if (CurrentState == XmcCommander.ScheduleState.executing)
                {
                    Xc.StopUartSchedule();
                    CurrentState = XmcCommander.ScheduleState.erroneus;
                }
                else if (CurrentState == XmcCommander.ScheduleState.successful)
                {
                    // A completed run still fails unless CheckSubscribers over the loaded answers
                    // yields LinAck, and that value stays in LinAnswer for callers.
                    LinAnswer = UartFGen.CheckSubscribers();
                    if (BasicFrame.LinAck != LinAnswer)
                    {
                        CurrentState = XmcCommander.ScheduleState.erroneus;
                    }
                }
            }
            return (CurrentState == XmcCommander.ScheduleState.successful);
        }

        /// <summary>
        /// Builds frame pairs in this order. An optional end-of-transfer pair comes first, with a
        /// 129-byte request of 2 followed by zeros. Next comes an optional address pair: seven
        /// bytes, with 0x82 in byte 4 when Is8Bit is set and in byte 6 otherwise. Then each
        /// 128-byte chunk of data gets a pair whose request is 1 followed by the chunk, so 300
        /// bytes make requests of 129, 129 and 45 bytes. The method returns once the schedule
        /// starts.
        /// </summary>
        protected bool DownloadNvm(uint start, byte[] data, bool eot, bool setAddress)
        {
            UartFGen.Reset();
            byte[] arr;
            if (eot)
            {
                arr = new byte[129];
                for (int i = 0; i < arr.Length; i++)
                    arr[i] = 0;
                arr[0] = 2;
                UartFGen.AddFrame(BasicFrame.FrameType.Publisher, arr, BasicFrame.DelayTime.NoDelay,
                    1, false);
                UartFGen.AddResponseFrame(BasicFrame.DelayTime.Max1Ms, 1);
            }
            int index = 0;
            if (setAddress)
            {
                arr = new byte[] { 0, 2, 0, 0, 0, 0, 0 };
                SetAddress(start, arr);
                if (AppComponents.RenrizaConfiguration.Is8Bit)
                    arr[4] = 0x82;
                else
                    arr[6] = 0x82;
                UartFGen.AddFrame(BasicFrame.FrameType.Publisher, arr, BasicFrame.DelayTime.NoDelay,
                    1, false);
                UartFGen.AddResponseFrame(BasicFrame.DelayTime.Max1Ms, 1);
            }
            // Empty data adds no data frames.
            while (index < data.Length)
            {
                int anz = Math.Min(data.Length - index, 128);
                arr = new byte[anz + 1];
                for (int i = 0; i < anz; i++)
                    arr[1 + i] = data[index + i];
                arr[0] = 1;
                UartFGen.AddFrame(BasicFrame.FrameType.Publisher, arr, BasicFrame.DelayTime.Max10Ms,
                    1, false);
                UartFGen.AddResponseFrame(BasicFrame.DelayTime.NoDelay, 1);
                index += 128;
            }
            if (!Xc.InitUartSchedule(UartFGen.FrameCount))
                return false;
            // Descriptors go in batches of 20, as in EraseRange.
            for (int i = 0; i < UartFGen.FrameCount; i += 20)
            {
                int frameDescriptorsToSend = Math.Min(UartFGen.FrameCount - i, 20);
                if (!Xc.AddUartFrames(i, UartFGen.GetFrameDescriptors(i, frameDescriptorsToSend)))
                    return false;
            }

            // Only request frames carry data. start_frame steps by 2 past each answer frame, and
            // the two address frames go in a single call.
            int start_frame = 0;
            if (eot)
            {
                if (!Xc.SendUartLongFrame(start_frame, UartFGen.GetFrameData(start_frame, 1)))
                    return false;
                start_frame += 2;
            }
            if (setAddress)
            {
                AppComponents.CommonDataViewModel.WaitForNextCommand();
                if (!Xc.SendUartFrames(start_frame, 2, UartFGen.GetFrameData(start_frame, 2)))
                    return false;
                start_frame += 2;
            }
            while (start_frame < UartFGen.FrameCount)
            {
                AppComponents.CommonDataViewModel.WaitForNextCommand();
                if (!Xc.SendUartLongFrame(start_frame, UartFGen.GetFrameData(start_frame, 1)))
                {
                    // If the long-frame upload fails, an error whose low byte is 0x31 puts its
                    // second byte into LinAnswer, so 0x1231 gives 0x12. Any other error is
                    // recorded as LinTimeout.
                    uint cmdErr = Xc.LastError;
                    if (0x31 == (cmdErr  & 0xff))
                        LinAnswer = (byte)(cmdErr >> 8);
                    else
                        LinAnswer = BasicFrame.LinTimeout;
                    return false;
                }

                start_frame += 2;
            }
            if (!Xc.StartUartSchedule(1))
                return false;

            CurrentState = XmcCommander.ScheduleState.executing;
            return true;
        }

        /// <summary>
        /// Programs exactly one 128-byte page as a single 129-byte request, 1 followed by the page,
        /// with a one-byte answer. Any other length returns false at once, and a failed upload maps
        /// Xc.LastError to LinAnswer as DownloadNvm does.
        /// </summary>
        protected bool DownloadNvmPage(byte[] data)
        {
            if (128 != data.Length)
                return false;
            UartFGen.Reset();
            byte[] arr = new byte[data.Length + 1];
            for (int i = 0; i < data.Length; i++)
                arr[1 + i] = data[i];
            arr[0] = 1;
            UartFGen.AddFrame(BasicFrame.FrameType.Publisher, arr, BasicFrame.DelayTime.Max30Ms,
                1, false);
            UartFGen.AddResponseFrame(BasicFrame.DelayTime.Max10Ms, 1);
            if (!Xc.InitUartSchedule(UartFGen.FrameCount))
                return false;
            if (!Xc.AddUartFrames(0, UartFGen.GetFrameDescriptors(0, UartFGen.FrameCount)))
                return false;
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.SendUartLongFrame(0, UartFGen.GetFrameData(0, 1)))
            {
                uint cmdErr = Xc.LastError;
                if (0x31 == (cmdErr & 0xff))
                    LinAnswer = (byte)(cmdErr >> 8);
                else
                    LinAnswer = BasicFrame.LinTimeout;
                return false;
            }

            if (!Xc.StartUartSchedule(1))
                return false;

            CurrentState = XmcCommander.ScheduleState.executing;
            return true;
        }

        /// <summary>
        /// Queues one read request per 128-byte page from addr, ceil(length / 128) requests in all,
        /// so 1024 gives eight and 200 gives two. Each answer is 129 bytes.
        /// </summary>
        protected bool UploadNvm(uint addr, uint length)
        {
            UartFGen.Reset();
            for (uint i = 0; i < length; i += 128)
            {
                uint curr_addr = addr + i;
                byte[] arr;
                // With Is8Bit the address goes as its high and low byte. Otherwise bytes 2 and 3
                // hold addr >> 7, the 128-byte block number, as in Verify.
                if (AppComponents.RenrizaConfiguration.Is8Bit)
                    arr = new byte[] { 0, 0x0a, (byte)(curr_addr >> 8), (byte)curr_addr, 0, 0, 0xc0 };
                else
                    arr = new byte[] { 0, 0x0a, (byte)(curr_addr >> 15), (byte)(curr_addr >> 7), 0, 0, 0xc0 };
                UartFGen.AddFrame(BasicFrame.FrameType.Publisher, arr, BasicFrame.DelayTime.Max10Ms,
                    129, false);
                UartFGen.AddResponseFrame(BasicFrame.DelayTime.Max1Ms, 129);
            }
            if (!Xc.InitUartSchedule(UartFGen.FrameCount))
                return false;
            if (!Xc.AddUartFrames(0, UartFGen.GetFrameDescriptors(0, UartFGen.FrameCount)))
                return false;
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            // Only the requests at even indices carry data; the answer frames are filled by the
            // device.
            for (int k = 0; k < UartFGen.FrameCount; k += 2)
            {
                if (!Xc.SendUartFrames(k, 1, UartFGen.GetFrameData(k, 1)))
                    return false;
            }
            if (!Xc.StartUartSchedule(1))
                return false;
            CurrentState = XmcCommander.ScheduleState.executing;
            return true;
        }

        /// <summary>
        /// Writes up to 256 bytes as five frames. Frame 0 is a seven-byte header with the
        /// RamStart-relative address and the length, in byte 4 when Is8Bit is set and byte 5
        /// otherwise. Then come a one-byte subscriber and a data request of 1 plus at most the
        /// first 254 bytes. A seven-byte trailer follows: 0x02, the count of bytes beyond 254 and
        /// their values. A final one-byte subscriber ends the schedule. 256 bytes give a trailer of
        /// 02 02 data[254] data[255]; 100 bytes give a 101-byte data request and a trailer of 02 00
        /// 00 00.
        /// </summary>
        protected bool DownloadRam(uint start, byte[] data)
        {
            if (data.Length > 256)
                return false;
            UartFGen.Reset();
            byte[] arr = new byte[7];
            SetAddress(start - AppComponents.RenrizaConfiguration.RamStart, arr);
            if (AppComponents.RenrizaConfiguration.Is8Bit)
                arr[4] = (byte)data.Length;
            else
                arr[5] = (byte)data.Length;
            UartFGen.AddFrame(BasicFrame.FrameType.Publisher, arr, BasicFrame.DelayTime.Max10Ms, false);
            UartFGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[] { 0xcc }, BasicFrame.DelayTime.Max10Ms, false);

            int restOfBytes = (data.Length > 254) ? data.Length - 254 : 0;
            byte[] temp;
            temp = new byte[data.Length - restOfBytes + 1];

            if (0 == restOfBytes)
                Buffer.BlockCopy(data, 0, temp, 1, data.Length);
            else
                for (int i = 0; i < 254; i++)
                    temp[1 + i] = data[i];
            temp[0] = 1;
            UartFGen.AddFrame(BasicFrame.FrameType.Publisher, temp, BasicFrame.DelayTime.Max10Ms, false);

            arr = new byte[] { 0x02,
                               (byte)restOfBytes,
                               (byte)((restOfBytes < 1) ? 0 : data[254]),
                               (byte)((restOfBytes < 2) ? 0 : data[255]),
                               0, 0, 0 };
            UartFGen.AddFrame(BasicFrame.FrameType.Publisher, arr, BasicFrame.DelayTime.Max30Ms, false);
            UartFGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[] { 0xcc }, BasicFrame.DelayTime.Max10Ms, false);
            if (!Xc.InitUartSchedule(UartFGen.FrameCount))
                return false;
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.AddUartFrames(0, UartFGen.GetFrameDescriptors(0, UartFGen.FrameCount)))
                return false;
            // Frames 0-1 and 3-4 go as short frames, and the data frame 2 goes as a long one.
            if (!Xc.SendUartFrames(0, 2, UartFGen.GetFrameData(0, 2)))
                return false;
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            UartFGen.GetFrameData(2, 1);
            if (!Xc.SendUartLongFrame(2, UartFGen.GetFrameData(2, 1)))
                return false;
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.SendUartFrames(3, 2, UartFGen.GetFrameData(3, 2)))
                return false;
            if (!Xc.StartUartSchedule(1))
                return false;
            CurrentState = XmcCommander.ScheduleState.executing;
            return true;
        }

        /// <summary>
        /// Fetches the answers of frames 1 and 3 straight from Xc, without consulting UartFGen, and
        /// succeeds only if bytes 0 and 1 of the combined answer both equal LinAck.
        /// </summary>
        public override bool IsDownloadSuccess()
        {
            byte[] data;
            byte[] ids = new byte[] { 1, 3};
            bool res = Xc.GetUartFrames(ids, out data);
            if (res)
                res = IsAck(data[0]) && IsAck(data[1]);
            return res;
        }

        private bool IsAck(byte b)
        {
            return (b == BasicFrame.LinAck);
        }

        /// <summary>
        /// Reads a page with one request whose byte 5 is 16 + page (page 3 gives 19) and a 129-byte
        /// subscriber. It blocks for up to 1000 ms, scaled, and leaves the subscriber's answer in
        /// OutData.
        /// </summary>
        protected bool Upload100Tp(byte page)
        {
            UartFGen.Reset();
            byte[] arr = new byte[] { 0, 10, 0, 0, 0, (byte)(16 + page), 0xf0 };
            UartFGen.AddFrame(BasicFrame.FrameType.Publisher, arr, BasicFrame.DelayTime.Max10Ms,
                129, false);
            UartFGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[129], BasicFrame.DelayTime.Max10Ms,
                false);
            if (!Xc.InitUartSchedule(UartFGen.FrameCount))
                return false;
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.AddUartFrames(0, UartFGen.GetFrameDescriptors(0, UartFGen.FrameCount)))
                return false;
            if (!Xc.SendUartFrames(0, 1, UartFGen.GetFrameData(0, 1)))
                return false;
            if (!Xc.StartUartSchedule(1))
                return false;
            CurrentState = XmcCommander.ScheduleState.executing;
            if (!WaitForSchedule(1000))
                return false;
            OutData = UartFGen.GetFrameData(1, 1);
            return true;
        }

        /// <summary>
        /// Scales the timeout by the number of frames beyond six and by how much slower than 115200
        /// baud the link runs. The scaled timeout is truncated to whole milliseconds: 24 frames at
        /// 57600 baud give 4 × 2 = 8, so 1000 ms becomes 8000 ms, 9 frames at 115200 give 1.5 and
        /// 1500 ms, and 2 frames at 230400 give 0.5 and 500 ms.
        /// </summary>
        protected override uint RecalcTimeout(uint timeout)
        {
            double ratio = Math.Max(1, UartFGen.FrameCount / 6.0);
            ratio *= 115200.0 / AppComponents.RenrizaConfiguration.Baudrate;
            timeout = (uint)(timeout * ratio);
            return timeout;
        }

        /// <summary>
        /// Serialises data as a count byte followed by index and value pairs, so three bytes become
        /// 03 00 d0 01 d1 02 d2. The index and the count are cast to a byte.
        /// </summary>
        protected bool Download100Tp(byte page, byte[] data)
        {
            UartFGen.Reset();
            int progress = 0;
            byte[] arr, temp;
            int restFrames = 0;
            temp = new byte[1 + 2 * data.Length];
            temp[0] = (byte)data.Length;
            for (int i = 0; i < data.Length; i++)
            {
                temp[1 + 2*i] = (byte)i;
                temp[2 + 2 * i] = data[i];
            }

            // The header request for the page, with 16 + page in byte 5, comes before the payload
            // frames.
            arr = new byte[] { 0, 0, 4, 0, 0x82, (byte)(16 + page), 0xf0 };
            UartFGen.AddFrame(BasicFrame.FrameType.Publisher, arr, BasicFrame.DelayTime.Max10Ms,
                1, false);
            UartFGen.AddResponseFrame(BasicFrame.DelayTime.Max1Ms, 1);
            // While more than 127 serialised bytes remain, a 129-byte request of 1 plus the next
            // 128 bytes is queued, so the remainder always fits the final frame.
            while ((temp.Length - progress) > 127)
            {
                restFrames += 1;
                arr = new byte[1 + 128];
                for (int i = 1; i < arr.Length; i++)
                    arr[i] = temp[progress + i - 1];
                arr[0] = 1;
                UartFGen.AddFrame(BasicFrame.FrameType.Publisher, arr, BasicFrame.DelayTime.Max10Ms,
                    1, false);
                UartFGen.AddResponseFrame(BasicFrame.DelayTime.Max1Ms, 1);
                progress += 128;
            }
            // The final request is 2, the remaining count, then the remaining bytes, padded with
            // zeros to 129 bytes in all. 100 data bytes serialise to 201: one full chunk, then a
            // final frame with a count of 73.
            arr = new byte[1 + 128];
            for (int i = 2; i < arr.Length; i++)
                arr[i] = (((progress + i - 2) < temp.Length)
                    ? temp[progress + i - 2]
                    : (byte)0);
            arr[0] = 2;
            arr[1] = (byte)(temp.Length - progress);
            UartFGen.AddFrame(BasicFrame.FrameType.Publisher, arr, BasicFrame.DelayTime.Max10Ms,
                1, false);
            UartFGen.AddResponseFrame(BasicFrame.DelayTime.Max1Ms, 1);
            if (!Xc.InitUartSchedule(UartFGen.FrameCount))
                return false;
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            int index = 0;
            if (!Xc.AddUartFrames(index, UartFGen.GetFrameDescriptors(index, UartFGen.FrameCount)))
                return false;
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.SendUartFrames(index, 2, UartFGen.GetFrameData(index, 2)))
                return false;
            index += 2;
            // Each full chunk sends its request as a long frame and its answer frame as a short
            // one. 100 data bytes make six frames: the header pair at 0-1, the chunk pair at 2-3
            // and the final pair at 4-5.
            while (restFrames > 0)
            {
                AppComponents.CommonDataViewModel.WaitForNextCommand();
                if (!Xc.SendUartLongFrame(index, UartFGen.GetFrameData(index, 1)))
                    return false;
                index += 1;
                AppComponents.CommonDataViewModel.WaitForNextCommand();
                if (!Xc.SendUartFrames(index, 1, UartFGen.GetFrameData(index, 1)))
                    return false;
                index += 1;
                restFrames -= 1;
            }
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.SendUartLongFrame(index, UartFGen.GetFrameData(index, 1)))
                return false;
            index += 1;
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.SendUartFrames(index, 1, UartFGen.GetFrameData(index, 1)))
                return false;
            if (!Xc.StartUartSchedule(1))
                return false;
            CurrentState = XmcCommander.ScheduleState.executing;
            return true;
        }
    }
}
