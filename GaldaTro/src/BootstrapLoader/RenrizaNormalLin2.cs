/*
 * Runs a device bootloader protocol over LIN through an XmcCommander. Each operation clears the
 * frame generator FGen and queues 7-byte publisher frames (commands, data, pass phrase) plus
 * subscriber frames that hold the answers. It then loads the frame descriptors with
 * InitLinSchedule, uploads frame data with SendLinFrames in chunks of up to seven frames, starts
 * the schedule and marks CurrentState as executing. WaitForSchedule then polls GetScheduleState,
 * which on success pulls the subscriber answers back into FGen for the caller to parse. FGen,
 * CurrentState, ErrorCode and LinAnswer are shared by every operation, so calls must run one after
 * another.
 */
using GaldaTro.FrameGenerator;
using System;
using System.Linq;

namespace GaldaTro.BootstrapLoader
{
    /// <summary>
    /// Overrides the loader operations with LIN schedules. Answers are parsed as a length byte,
    /// then a type byte (0x80 for a data reply, AckResponse for a status), then payload.
    /// </summary>
    public class RenrizaNormalLin2 : RenrizaNormalLin
    {
        /// <summary>
        /// Command codes go in the second byte of a publisher frame, after the length byte. The
        /// write commands used here (RAM, NVM and 100TP) are followed by DataFrame and CmdEot
        /// frames that carry the payload.
        /// </summary>
        protected const byte CmdRamWrite = 0x02;
        protected const byte CmdRamExec = 0x83;
        protected const byte CmdRamRead = 0x84;
        protected const byte CmdNvmWrite = 0x05;
        protected const byte CmdNvmExec = 0x86;
        protected const byte CmdNvmRead = 0x87;
        protected const byte CmdNvmErase = 0x88;
        protected const byte CmdNvmProt = 0x89;
        protected const byte Cmd100TpWrite = 0x0D;
        protected const byte Cmd100TpRead = 0x8E;
        protected const byte CmdOptionSet = 0x8F;
        protected const byte CmdOptionGet = 0x90;
        protected const byte CmdNadSet = 0x91;
        protected const byte CmdNadGet = 0x92;
        protected const byte CmdSetBaud = 0x93;
        protected const byte CmdPrepareReflash = 0x98;
        /// <summary>
        /// Type byte of a frame carrying payload bytes. The page readers accept it, or CmdEot, in
        /// every answer frame and reject any other type.
        /// </summary>
        protected const byte DataFrame = 0x00;
        /// <summary>
        /// Marks the last data frame of a transfer. In answers it is also the type of a data reply,
        /// such as the NAD or option bytes, compared as 0x80 in several methods.
        /// </summary>
        protected const byte CmdEot = 0x80;
        /// <summary>
        /// Type byte of a status answer. Bytes 2 and 3 then hold a 16-bit code, high byte first,
        /// where 0 means success.
        /// </summary>
        protected const byte AckResponse = 0x81;

        public RenrizaNormalLin2(XmcCommander xc) : base(xc)
        {
        }

        /// <summary>
        /// Starts a full NVM erase and returns without waiting. The caller polls WaitForSchedule or
        /// GetScheduleState for the answer in frame 1.
        /// </summary>
        public override bool EraseFull()
        {
            FGen.Reset();
            // Cleared so that GetScheduleState can record LinTimeout if this schedule fails.
            LinAnswer = 0;
            // The sixth byte selects the erase kind: 2 here with offset 0, while EraseRange sends
            // 0 for a 128-byte page and 1 for a 4096-byte block. An NVM larger than 4096 bytes
            // gets the Max10Ms delay instead of Max1Ms.
            FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 5, CmdNvmErase, 0, 0, 0, 2, 0 },
                AppComponents.RenrizaConfiguration.NvmSize > 4096 ? BasicFrame.DelayTime.Max10Ms : BasicFrame.DelayTime.Max1Ms, false);
            FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7], BasicFrame.DelayTime.Max10Ms, true);
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.InitLinSchedule(FGen.GetFrameDescriptors()))
                return false;

            AppComponents.CommonDataViewModel.WaitForNextCommand();
            // Both queued frames, the request and its answer slot, go up in one upload.
            if (!Xc.SendLinFrames(0, FGen.GetFrameData(0, 2)))
                return false;

            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.StartLinSchedule(1))
                return false;

            CurrentState = XmcCommander.ScheduleState.executing;
            return true;
        }

        /// <summary>
        /// Queues erase commands for start to end inclusive, given as absolute addresses, and
        /// returns once the schedule runs. The range is split into 128-byte pages up to the next
        /// 4096 boundary, then whole 4096-byte blocks, then trailing pages that fit completely.
        /// Example: start 0x0F00 and end 0x2FFF erase pages 0x0F00 and 0x0F80, then blocks 0x1000
        /// and 0x2000, which makes eight frames.
        /// </summary>
        public override bool EraseRange(uint start, uint end)
        {
            int pos;

            FGen.Reset();
            LinAnswer = 0;
            // Alignment is tested on the absolute address, but each frame carries start minus
            // NvmStart as a 24-bit offset, high byte first. The first page is erased whole even
            // when end falls inside it.
            while ((start % 4096) != 0)
            {
                uint start0 = start - AppComponents.RenrizaConfiguration.NvmStart;
                FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 5, CmdNvmErase, (byte)(start0 >> 16), (byte)(start0 >> 8), (byte)start0, 0, 0 }, BasicFrame.DelayTime.Max20Ms, false);
                FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7], BasicFrame.DelayTime.Max10Ms, true);
                start += 128;
                // Stops when the range runs out before a 4096 boundary. For start 0x0F00 and end
                // 0x0F7F only page 0x0F00 is erased, and both later loops add nothing.
                if (start >= end)
                    break;
            }
            // A block is erased only while its last byte, start + 4095, still lies within end.
            while (start + 4096 - 1 <= end)
            {
                uint start0 = start - AppComponents.RenrizaConfiguration.NvmStart;
                // Blocks get the longer Max50Ms delay, compared with Max20Ms for single pages.
                FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 5, CmdNvmErase, (byte)(start0 >> 16), (byte)(start0 >> 8), (byte)start0, 1, 0 }, BasicFrame.DelayTime.Max50Ms, false);
                FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7], BasicFrame.DelayTime.Max10Ms, true);
                start += 4096;
            }
            // Pages are erased only while a whole page fits, so a tail shorter than 128 bytes
            // stays unerased.
            while (start + 128 - 1 <= end)
            {
                uint start0 = start - AppComponents.RenrizaConfiguration.NvmStart;
                FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 5, CmdNvmErase, (byte)(start0 >> 16), (byte)(start0 >> 8), (byte)start0, 0, 0 }, BasicFrame.DelayTime.Max20Ms, false);
                FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7], BasicFrame.DelayTime.Max10Ms, true);
                start += 128;
            }
            if (!Xc.InitLinSchedule(FGen.GetFrameDescriptors()))
                return false;

            // Frame data is uploaded seven frames at a time at increasing positions. Twenty frames
            // go up as 7, 7 and 6.
            pos = 0;
            while (pos < FGen.FrameCount)
            {
                int length = FGen.FrameCount - pos;
                if (length > 7)
                    length = 7;
                if (!Xc.SendLinFrames(pos, FGen.GetFrameData(pos, length)))
                    return false;
                pos += length;
            }
            if (!Xc.StartLinSchedule(1))
                return false;
            CurrentState = XmcCommander.ScheduleState.executing;
            return true;
        }

        /// <summary>
        /// Checks consecutive 128-byte pages from addr, with one request and one answer slot per
        /// CRC, and waits for the schedule. Requests sit at even indices and answers at odd ones,
        /// so CRC n is judged by frame 2n+1. nvmCrcs echoes crcs[n] where the device acknowledged
        /// with code 0 and holds 0xffffffff elsewhere. The method returns true whenever the
        /// schedule completes, leaving the comparison to the caller.
        /// </summary>
        public override bool Verify(uint addr, uint[] crcs, out uint[] nvmCrcs)
        {
            byte[] NvmRequest = new byte[7] { 0x05, 0x8A, 0x00, 0x00, 0x00, 0x00, 0x00 };

            nvmCrcs = null;
            FGen.Reset();
            foreach (uint crc in crcs)
            {
                // Bytes 2 and 3 carry the page number addr >> 7 as 16 bits, high byte first. For
                // example, addr 0x8080 is page 0x101, giving bytes 0x01 and 0x01. addr is used as
                // given, without subtracting NvmStart, and only the low 16 bits of each CRC are
                // sent.
                NvmRequest[2] = (byte)((addr >> 15) & 0xff);
                NvmRequest[3] = (byte)((addr >> 7) & 0xff);
                NvmRequest[4] = (byte)(crc >> 8);
                NvmRequest[5] = (byte)crc;
                // Clone gives each queued frame its own array, since NvmRequest is overwritten on
                // the next pass.
                FGen.AddFrame(BasicFrame.FrameType.Publisher, (byte[])NvmRequest.Clone(), BasicFrame.DelayTime.Max10Ms, false);
                FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7], BasicFrame.DelayTime.Max10Ms, true);
                addr += 128;
            }
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.InitLinSchedule(FGen.GetFrameDescriptors()))
                return false;

            AppComponents.CommonDataViewModel.WaitForNextCommand();
            int pos = 0;
            while (pos < FGen.FrameCount)
            {
                int length = FGen.FrameCount - pos;
                if (length > 7)
                    length = 7;
                if (!Xc.SendLinFrames(pos, FGen.GetFrameData(pos, length)))
                    return false;
                pos += length;
            }

            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.StartLinSchedule(1))
                return false;

            CurrentState = XmcCommander.ScheduleState.executing;
            // A successful wait has already pulled the answers into FGen, and the loop below reads
            // them.
            if (!WaitForSchedule(1000))
                return false;

            nvmCrcs = new uint[crcs.Length];
            for (int n = 0; n < crcs.Length; n++)
            {
                var data = FGen.GetFrameData(2 * n + 1, 1);
                // A page passes only on a status answer whose code is 0.
                if ((data[0] == 3) && (data[1] == AckResponse) && (data[2] == 0) && (data[3] == 00))
                    nvmCrcs[n] = crcs[n];
                else
                    nvmCrcs[n] = 0xffffffff;
            }
            return true;
        }

        /// <summary>
        /// Sends the 0x8C request with the low 16 bits of expectedCrc and waits for its single
        /// answer, using a timeout of 1000 adjusted by RecalcTimeout. nvmCrc becomes expectedCrc
        /// only on an acknowledged code 0. Otherwise it stays 0xffffffff and the method returns
        /// false, as it also does when any schedule step fails.
        /// </summary>
        public override bool Verify(uint expectedCrc, out uint nvmCrc)
        {
            byte[] NvmRequest = new byte[7] { 0x05, 0x8C, 0x00, 0x00, 0x00, 0x00, 0x00 };

            nvmCrc = 0xffffffff;
            NvmRequest[4] = (byte)(expectedCrc >> 8);
            NvmRequest[5] = (byte)(expectedCrc);

            FGen.Reset();
            FGen.AddFrame(BasicFrame.FrameType.Publisher, NvmRequest, BasicFrame.DelayTime.Max30Ms, false);
            FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7], BasicFrame.DelayTime.NoDelay, true);

            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.InitLinSchedule(FGen.GetFrameDescriptors()))
                return false;
            
            AppComponents.CommonDataViewModel.WaitForNextCommand();
            // With two frames this loop makes a single upload.
            int n = 0;
            while (n < FGen.FrameCount)
            {
                int length = FGen.FrameCount - n;
                if (length > 7)
                    length = 7;
                if (!Xc.SendLinFrames(n, FGen.GetFrameData(n, length)))
                    return false;
                n += length;
            }

            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.StartLinSchedule(1))
                return false;

            CurrentState = XmcCommander.ScheduleState.executing;
            if (!WaitForSchedule(1000))
                return false;
            var data = FGen.GetFrameData(1, 1);
            if ((data[0] == 3) && (data[1] == AckResponse) && (data[2] == 0) && (data[3] == 00))
                nvmCrc = expectedCrc;
            return nvmCrc == expectedCrc;
        }

        /// <summary>
        /// Reads length bytes one 128-byte page at a time. UploadNvmPage starts the read,
        /// WaitForSchedule collects 26 answer frames, and their payloads are copied into data. The
        /// first page read is the one containing start, so data[0] is the byte at that page
        /// boundary. Example: start at NvmStart + 0x1A5 begins the read at offset 0x180. A length
        /// of 0 returns an empty array at once, and a failed step returns false with data partly
        /// filled.
        /// </summary>
        public override bool ReadNvm(uint start, uint length, out byte[] data, bool silent)
        {
            byte[] buf;
            uint dlen = 0, offset;

            data = new byte[(int)length];
            dlen = 0;
            offset = ((start - AppComponents.RenrizaConfiguration.NvmStart) & ~127u);
            while (dlen < length)
            {
                uint expected, pageEnd;

                if (!silent)
                    AppComponents.SetProgressValue((int)(dlen * 100 / length));

                // The last page may be partial: a length of 300 is read as 128, 128 and 44 bytes.
                expected = Math.Min(length - dlen, 128);
                pageEnd = dlen + expected;
                if (!UploadNvmPage(offset))
                    return false;
                System.Threading.Thread.Sleep(10);
                if (!WaitForSchedule(20))
                    return false;
                int n;
                // Answer frames sit at indices 1 to 26. Each holds buf[0] - 1 payload bytes
                // starting at buf[2], so 26 frames of five bytes cover a 128-byte page.
                for (n = 0; n <= 25; n++)
                {
                    buf = FGen.GetFrameData(1 + n, 1);
                    if ((buf == null) || (buf[1] != DataFrame && buf[1] != CmdEot))
                        return false; // Si ce n'est pas une frame de données ou de fin on sort */
                    for (int i = 0; i < (buf[0] - 1); i++)
                    {
                        data[dlen++] = buf[2 + i];
                        if (dlen == pageEnd) break;	/* On a récupéré tout ce qu'il faut, on continue avec la suite */
                    }
                    // Leaves the frame loop as soon as this page's share is copied, ignoring the
                    // remaining answer frames.
                    if (dlen == pageEnd) break;
                }
                // Advances to the next page; only the final, possibly short, page adds less than
                // 128.
                offset += expected;
            }
            if (!silent)
                AppComponents.SetProgressValue(100);
            return true;
        }

        /// <summary>
        /// Writes one 128-byte NVM page through Download. Mode 4 is not CmdRamWrite, so Download
        /// sends CmdNvmWrite with an offset from NvmStart, and setAddress is passed as Download's
        /// eot argument. An empty array also returns true with no bus traffic, since All is true
        /// when there are no elements.
        /// </summary>
        public override bool ProgramNvm(uint start, byte[] data, bool eot, bool setAddress)
        {
            if (data.All(b => b == 0xff))   // do not download page containing only 0xff
                return true;
            return Download(start, data, 4, setAddress);
        }

        /// <summary>
        /// Reads one 126-byte 100TP page. page is 1-based for the caller and sent minus one, so
        /// page 1 goes out as 0 and page 0 wraps to 255. The request's last byte, 0x7e, is 126, the
        /// size of data. Answer frames 1 to 26 are copied as in ReadNvm until 126 bytes are
        /// collected, and a non-data answer returns false with data partly filled.
        /// </summary>
        public override bool Read100Tp(byte page, out byte[] data)
        {
            data = new byte[126];
            page--;
            Array.Clear(data, 0, data.Length);

            FGen.Reset();
            FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 6, Cmd100TpRead, page, 0, 0, 0, 0x7e }, BasicFrame.DelayTime.Max30Ms, false);
            // These 25 slots plus the one below make 26 answer frames, which at five bytes each is
            // enough for 126 bytes.
            for (int n = 0; n < 25; n++)
            {
                FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7], BasicFrame.DelayTime.Max10Ms, false);
            }
            FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7], BasicFrame.DelayTime.Max10Ms, false);
            if (!Xc.InitLinSchedule(FGen.GetFrameDescriptors()))
                return false;

            int pos = 0;
            while (pos < FGen.FrameCount)
            {
                int length = FGen.FrameCount - pos;
                if (length > 7)
                    length = 7;
                if (!Xc.SendLinFrames(pos, FGen.GetFrameData(pos, length)))
                    return false;
                pos += length;
            }
            if (!Xc.StartLinSchedule(1))
                return false;

            CurrentState = XmcCommander.ScheduleState.executing;
            if (!WaitForSchedule(20))
                return false;

            int offset = 0;
            for (int n = 0; n <= 25; n++)
            {
                var frame = FGen.GetFrameData(1 + n, 1);
                if (frame == null || (frame[1] != DataFrame && frame[1] != CmdEot))
                    return false;
                for (int i = 0; i < frame[0] - 1; i++)
                {
                    data[offset++] = frame[2 + i];
                    if (offset >= 126)
                        break;
                }
                if (offset == 126)
                    break;
            }
            return true;
        }

        /// <summary>
        /// Writes 126 bytes to a 100TP page, which is 1-based as in Read100Tp. The schedule is a
        /// header carrying 0x7e (126), then 25 data frames covering data[0] to data[124], an end
        /// frame carrying data[125], and one answer slot. data must hold at least 126 bytes, or
        /// Array.Copy throws. The 28 frames go up in four chunks of seven, and the result is
        /// WaitForSchedule's check of the answer.
        /// </summary>
        public override bool Program100Tp(byte page, byte[] data)
        {
            FGen.Reset();
            page--;
            FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 6, Cmd100TpWrite, page, 0, 0, 0, 0x7e }, BasicFrame.DelayTime.Max10Ms, false);
            for (int n = 0; n < 25; n++)
            {
                var frame = new byte[7];
                // Frame n carries data[5n] to data[5n+4] in bytes 2 to 6; frame 24 carries bytes
                // 120 to 124.
                Array.Copy(data, 5 * n, frame, 2, 5);
                frame[0] = 6;
                frame[1] = DataFrame;
                FGen.AddFrame(BasicFrame.FrameType.Publisher, frame, BasicFrame.DelayTime.Max1Ms, false);
            }
            var frame1 = new byte[7];
            Array.Copy(data, 125, frame1, 2, 1);
            frame1[0] = 6;
            frame1[1] = CmdEot;
            FGen.AddFrame(BasicFrame.FrameType.Publisher, frame1, BasicFrame.DelayTime.Max10Ms, false);
            FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7], BasicFrame.DelayTime.Max10Ms, true);

            if (!Xc.InitLinSchedule(FGen.GetFrameDescriptors()))
                return false;

            int pos = 0;
            while (pos < FGen.FrameCount)
            {
                int length = Math.Min(FGen.FrameCount - pos, 7);
                if (!Xc.SendLinFrames(pos, FGen.GetFrameData(pos, length)))
                    return false;
                pos += length;
            }
            if (!Xc.StartLinSchedule(1))
                return false;

            CurrentState = XmcCommander.ScheduleState.executing;
            return WaitForSchedule(50);
        }

        public override bool ProgramNacNad(byte nac, byte nad)
        {
            return ProgramNacNad(nac, nad, false);
        }

        /// <summary>
        /// Sets the NAD first, then the NAC and fast flag, stopping at the first failure. Each step
        /// reads its value back, so ErrorCode and LinAnswer describe the step that ended the call.
        /// </summary>
        public virtual bool ProgramNacNad(byte nac, byte nad, bool fast)
        {
            if (!SetNad(nad))
                return false;

            if (!SetNac(nac, fast))
                return false;

            return true;
        }

        /// <summary>
        /// Writes one page-aligned 128-byte block to RAM at an offset from RamStart. Like NVM
        /// writes, it returns once the schedule starts, without waiting for the answer.
        /// </summary>
        public override bool WriteRam(uint start, byte[] data, bool eot)
        {
            return Download(start, data, CmdRamWrite, false);
        }

        public override bool Run(bool inNvm)
        {
            FGen.Reset();
            LinAnswer = 0;
            // CmdNvmExec starts at NvmOffset and CmdRamExec at RamOffset, as 24 bits, high byte
            // first, as in RenrizaUart2.Run. No subscriber follows, so nothing is checked afterwards.
            uint offset = inNvm ? NvmOffset : RamOffset;
            FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 4, inNvm ? CmdNvmExec : CmdRamExec, (byte)(offset >> 16), (byte)(offset >> 8),
                (byte)offset, 0, 0 }, BasicFrame.DelayTime.Max10Ms, false);

            if (!Xc.InitLinSchedule(FGen.GetFrameDescriptors()))
                return false;

            if (!Xc.SendLinFrames(0, FGen.GetFrameData(0, 1)))
                return false;

            if (!Xc.StartLinSchedule(1))
                return false;

            CurrentState = XmcCommander.ScheduleState.executing;
            return true;
        }
        
        /// <summary>
        /// Only the ulong overload is supported here; this one logs an error and always returns
        /// false.
        /// </summary>
        public override bool ProtectionSet(byte pw)
        {
            AppComponents.CommonDataViewModel.AddApplicationMessage("ERROR", "simple protection not supported");
            return false;
        }

        /// <summary>
        /// Sends a protection password. Bytes 2 to 5 are bits 31 to 0 of pw, high byte first. The
        /// last byte packs bits 33 and 34 into its bits 1 and 2, and bit 38 into bit 0; for pw
        /// 0x4612345678 that byte is 0x06 | 1 = 0x07. Other high bits are dropped. The method
        /// returns after starting, so the caller must wait for the answer.
        /// </summary>
        public override bool ProtectionSet(ulong pw)
        {
            FGen.Reset();
            FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 6, CmdNvmProt, (byte)((pw >> 24) & 0xff), (byte)((pw >> 16) & 0xff),
                (byte)((pw >> 8) & 0xff), (byte)(pw & 0xff), (byte)(((pw >> 32) & 0x06) | ((pw >> 38) & 1))}, BasicFrame.DelayTime.Max10Ms, false);
            FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7], BasicFrame.DelayTime.Max1Ms, true);

            if (!Xc.InitLinSchedule(FGen.GetFrameDescriptors()))
                return false;

            if (!Xc.SendLinFrames(0, FGen.GetFrameData(0, FGen.FrameCount)))
                return false;

            if (!Xc.StartLinSchedule(1))
                return false;

            CurrentState = XmcCommander.ScheduleState.executing;
            return true;
        }

        /// <summary>
        /// Resets the device and sends the pass phrase and an option query in one schedule, using
        /// the query's answer as the connection check. A data reply of length 3 counts as
        /// connected. Any other answer, or a failed wait, returns false, with LinTimeout stored
        /// unless a code was already recorded.
        /// </summary>
        public override bool EnterBootLoader()
        {
            uint reset1, reset2;
            int statusIndex;
            bool status;

            AppComponents.CommonDataViewModel.AddApplicationMessage("LIN", "try to connect...");
            System.Threading.Thread.Sleep(50);    // Wait for a few milliseconds

            // Reset counters go out little-endian, low byte first, unlike the high-byte-first
            // command offsets.
            AppComponents.RenrizaConfiguration.GetResetCounters(out reset1, out reset2);
            FGen.Reset();
            LinAnswer = 0;

            byte[] passPhrase = new byte[14];
            Array.Clear(passPhrase, 0, passPhrase.Length);
            // Copies at most 14 characters, keeping the low 8 bits of each. A shorter phrase is
            // zero-padded, so 9 characters fill bytes 0 to 8 and leave bytes 9 to 13 at 0.
            for (int n = 0; n < (passPhrase.Length < AppComponents.RenrizaConfiguration.Passphrase.Length ? passPhrase.Length
                    : AppComponents.RenrizaConfiguration.Passphrase.Length); n++)
                passPhrase[n] = (byte)AppComponents.RenrizaConfiguration.Passphrase[n];

            FGen.AddFrame(BasicFrame.FrameType.Reset, new byte[] { (byte)(reset1), (byte)(reset1 >> 8), (byte)(reset1 >> 16), (byte)(reset1 >> 24), 0, 0, 0 }, BasicFrame.DelayTime.Max50Ms, false);
            // The second reset frame is queued only when its counter is non-zero, and it uses
            // GetLinDelay() as its delay.
            if (reset2 != 0)
                FGen.AddFrame(BasicFrame.FrameType.Reset, new byte[] { (byte)(reset2), (byte)(reset2 >> 8), (byte)(reset2 >> 16), (byte)(reset2 >> 24), 0, 0, 0 }, GetLinDelay(), false);

            // The pass phrase travels as two raw 7-byte frames, without the length and command
            // bytes that other requests carry.
            FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { passPhrase[0], passPhrase[1], passPhrase[2], passPhrase[3], passPhrase[4], passPhrase[5], passPhrase[6] }, BasicFrame.DelayTime.NoDelay, false);
            FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { passPhrase[7], passPhrase[8], passPhrase[9], passPhrase[10], passPhrase[11], passPhrase[12], passPhrase[13] }, BasicFrame.DelayTime.Max1Ms, false);

            FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 1, CmdOptionGet, 0, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max10Ms, false);
            // FrameCount taken before adding is the index the answer slot will get.
            statusIndex = FGen.FrameCount;
            FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7], BasicFrame.DelayTime.Max30Ms, false);

            if (!Xc.InitLinSchedule(FGen.GetFrameDescriptors()))
                return false;

            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.SendLinFrames(0, FGen.GetFrameData(0, FGen.FrameCount)))
                return false;

            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.StartLinSchedule(1))
                return false;

            CurrentState = XmcCommander.ScheduleState.executing;
            // Waits the two configured reset durations plus 50 ms before polling starts.
            System.Threading.Thread.Sleep(50 + (int)AppComponents.RenrizaConfiguration.ResetDuration1 
                                             + (int)AppComponents.RenrizaConfiguration.ResetDuration2);   // Wait for a few milliseconds
            status = WaitForSchedule(500);
            if (status == true)
            {
                byte[] answer = FGen.GetFrameData(statusIndex, 1);
                if (answer == null || answer[0] != 3 || answer[1] != 0x80)
                {
                    // A status answer with code 0xfff8 still counts as connected, but it is
                    // flagged as LinProtectionError2.
                    if (answer[0] == 3 && answer[1] == AckResponse && answer[2] == 0xff && answer[3] == 0xf8)
                        LinAnswer = BasicFrame.LinProtectionError2;
                    else
                        status = false;
                }
            }
            if (!status && LinAnswer == 0)
                LinAnswer = BasicFrame.LinTimeout;   // TIMEOUT
            return status;
        }

        /// <summary>
        /// Queries the commander only while a schedule is executing; otherwise the stored state is
        /// returned unchanged. On success it fetches the answers of every subscriber frame listed
        /// by FGen.GetSubscribers, seven indexes per GetLinFrames call, and loads them into FGen at
        /// the same position in that list. An erroneus state with no stored answer code records
        /// LinTimeout.
        /// </summary>
        public override XmcCommander.ScheduleState GetScheduleState()
        {
            if (CurrentState == XmcCommander.ScheduleState.executing)
            {
                AppComponents.CommonDataViewModel.WaitForNextCommand();
                CurrentState = Xc.GetScheduleState(XmcCommander.ScheduleType.LIN);
                switch (CurrentState)
                {
                    case XmcCommander.ScheduleState.successful:
                        int pos = 0;
                        byte[] indexes = FGen.GetSubscribers();
                        while (pos < indexes.Length)
                        {
                            int frameCount = Math.Min(indexes.Length - pos, 7);
                            byte[] frames;
                            byte[] index = new byte[frameCount];

                            for (int n = 0; n < frameCount; n++)
                            {
                                index[n] = indexes[pos + n];
                            }

                            AppComponents.CommonDataViewModel.WaitForNextCommand();
                            if (Xc.GetLinFrames(index, out frames))
                            {
                                FGen.LoadGetFrameAnswer(pos, frames);
                            }
                            else
                            {
                                CurrentState = XmcCommander.ScheduleState.erroneus;
                                // Leaves the fetch loop and marks the schedule as failed; the
                                // remaining answers are not loaded.
                                break;
                            }
                            pos += frameCount;
                        }
                        break;
                    case XmcCommander.ScheduleState.erroneus:
                        if (LinAnswer == 0)
                            LinAnswer = BasicFrame.LinTimeout;   // TIMEOUT
                        break;
                }
            }
            return CurrentState;
        }

        /// <summary>
        /// Polls until the schedule leaves executing or the time runs out, then turns the outcome
        /// into ErrorCode and LinAnswer. It returns true only for success. It always sleeps 200 ms
        /// first and adjusts timeout through RecalcTimeout before counting. In DebugMode the
        /// timeout is ignored and the state is checked at most twice, 100 ms apart.
        /// </summary>
        public override bool WaitForSchedule(uint timeout)
        {
            System.Threading.Thread.Sleep(200);    // Wait 200 ms before checking LIN schedule state
            DateTime now = DateTime.Now;
            XmcCommander.ScheduleState state = CurrentState;
            timeout = RecalcTimeout(timeout);

            if (AppComponents.CommonDataViewModel.DebugMode)
            {
                for (int n = 0; n < 2; n++)
                {
                    state = GetScheduleState();
                    if (state != XmcCommander.ScheduleState.executing)
                        break;
                    System.Threading.Thread.Sleep(100);
                }
            }
            else
            {
                // For the first 100 ms polls run back to back; after that they run every 100 ms.
                while (DateTime.Now.Subtract(now).TotalMilliseconds < timeout)
                {
                    state = GetScheduleState();
                    if (state != XmcCommander.ScheduleState.executing)
                        break;
                    if (DateTime.Now.Subtract(now).TotalMilliseconds > 100)
                        System.Threading.Thread.Sleep(100);
                }
            }
            // A schedule still running at the deadline is stopped and counted as failed; this path
            // sets no answer code.
            if (CurrentState == XmcCommander.ScheduleState.executing)
            {
                Xc.StopLinSchedule();
                CurrentState = XmcCommander.ScheduleState.erroneus;
            }
            else if (CurrentState == XmcCommander.ScheduleState.successful)
            {
                // A negative result from CheckSubscribers2 fails the wait, and SetLinAnswer stores
                // it as a positive LinAnswer. A non-negative result records LinAck.
                ErrorCode = FGen.CheckSubscribers2();
                if (ErrorCode < 0)
                {
                    CurrentState = XmcCommander.ScheduleState.erroneus;
                    SetLinAnswer();
                }
                else
                {
                    LinAnswer = BasicFrame.LinAck;
                }
            }
            return CurrentState == XmcCommander.ScheduleState.successful;
        }

        /// <summary>
        /// Reads the device NAD. In UART connection mode it returns false at once with Nad 0 and
        /// sends nothing. A data reply gives the NAD from byte 2. A status reply gives its 16-bit
        /// code cast to short, so 0xfff8 becomes -8 and SetLinAnswer stores 8 unless that equals
        /// LinAck. Any other answer gives -1.
        /// </summary>
        public override bool GetNad(out byte Nad)
        {
            Nad = 0;
            if (AppComponents.RenrizaConfiguration.ConnectionMode == Settings.ConnectionMode.UART)
                return false;
            FGen.Reset();
            LinAnswer = 0;
            // Preset to -1, so a return before the answer is parsed leaves ErrorCode at -1.
            ErrorCode = -1;
            FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 6, CmdNadGet, 0, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max20Ms, false);
            FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7], BasicFrame.DelayTime.Max10Ms, false);

            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.InitLinSchedule(FGen.GetFrameDescriptors()))
                return false;

            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.SendLinFrames(0, FGen.GetFrameData(0, 2)))
                return false;

            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.StartLinSchedule(1))
                return false;

            CurrentState = XmcCommander.ScheduleState.executing;
            if (!WaitForSchedule(200))
                return false;
            byte[] answer = FGen.GetFrameData(1, 1);
            if (answer[1] == 0x80)
            {
                Nad = answer[2];
                ErrorCode = 0;
            }
            else if (answer[1] == AckResponse)
            {
                ErrorCode = (short)(answer[2] * 256 + answer[3]);
            }
            else
            {
                ErrorCode = -1;
            }
            SetLinAnswer();

            return ErrorCode == 0;
        }

        /// <summary>
        /// Sets the NAD and reads it back in one schedule. Frame 1 must be a status answer with
        /// code 0, and frame 3 must be a data reply whose byte 2 equals Nad. A status answer at
        /// frame 3 gives its own code instead.
        /// </summary>
        public override bool SetNad(byte Nad)
        {
            FGen.Reset();
            LinAnswer = 0;
            FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 2, CmdNadSet, Nad, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max30Ms, false);
            FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7], BasicFrame.DelayTime.Max20Ms, false);
            FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 1, CmdNadGet, 0, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max30Ms, false);
            FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7], BasicFrame.DelayTime.Max10Ms, false);

            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.InitLinSchedule(FGen.GetFrameDescriptors()))
                return false;

            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.SendLinFrames(0, FGen.GetFrameData(0, 3)))
                return false;

            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.StartLinSchedule(1))
                return false;

            CurrentState = XmcCommander.ScheduleState.executing;
            if (!WaitForSchedule(200))
                return false;
            byte[] answer = FGen.GetFrameData(1, 1);
            if (answer[1] == 0x81)
            {
                ErrorCode = (short)(answer[2] * 256 + answer[3]);
            }
            else
            {
                ErrorCode = -1;
            }
            if (ErrorCode == 0)
            {
                answer = FGen.GetFrameData(3, 1);
                if (answer[1] == 0x80)
                {
                    if (Nad == answer[2])
                    {
                        ErrorCode = 0;
                    }
                    else    // RENRIZA NAD != expected NAD
                    {
                        // Stores the NAD the device actually reports and fails the call.
                        AppComponents.RenrizaConfiguration.Nad = answer[2];
                        ErrorCode = -1;
                    }
                }
                else if (answer[1] == AckResponse)
                {
                    ErrorCode = (short)(answer[2] * 256 + answer[3]);
                }
                else
                {
                    ErrorCode = -1;
                }
            }
            SetLinAnswer();

            return ErrorCode == 0;
        }

        /// <summary>
        /// Writes the NAC with the fast flag (1 or 0 in byte 2) and reads the options back, checked
        /// as in SetNad. In the option reply, byte 3 is the NAC and bit 0 of byte 2 is the fast
        /// flag. If either differs from the request, both reported values are copied into
        /// RenrizaConfiguration and the call fails with -1.
        /// </summary>
        public override bool SetNac(byte Nac, bool fast)
        {
            FGen.Reset();
            LinAnswer = 0;
            FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 3, CmdOptionSet, (byte)(fast ? 1 : 0), Nac, 0, 0, 0 }, BasicFrame.DelayTime.Max30Ms, false);
            FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7], BasicFrame.DelayTime.Max20Ms, false);
            FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 1, CmdOptionGet, 0, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max30Ms, false);
            FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7], BasicFrame.DelayTime.Max10Ms, false);

            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.InitLinSchedule(FGen.GetFrameDescriptors()))
                return false;

            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.SendLinFrames(0, FGen.GetFrameData(0, 3)))
                return false;

            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.StartLinSchedule(1))
                return false;

            CurrentState = XmcCommander.ScheduleState.executing;
            if (!WaitForSchedule(200))
                return false;
            byte[] answer = FGen.GetFrameData(1, 1);
            if (answer[1] == AckResponse)
            {
                ErrorCode = (short)(answer[2] * 256 + answer[3]);
            }
            else
            {
                ErrorCode = -1;
            }
            if (ErrorCode == 0)
            {
                answer = FGen.GetFrameData(3, 1);
                if (answer[1] == 0x80)
                {
                    byte nac = answer[3];
                    bool nad_fast = (answer[2] & 0x01) == 1;
                    if (nac == Nac && nad_fast == fast)
                    {
                        ErrorCode = 0;
                    }
                    else    // RENRIZA NAD != expected NAD
                    {
                        AppComponents.RenrizaConfiguration.Nac = nac;
                        AppComponents.RenrizaConfiguration.RenrizaInterfaceFast = nad_fast;
                        ErrorCode = -1;
                    }
                }
                else if (answer[1] == AckResponse)
                {
                    ErrorCode = (short)(answer[2] * 256 + answer[3]);
                }
                else
                {
                    ErrorCode = -1;
                }
            }
            SetLinAnswer();

            return ErrorCode == 0;
        }

        /// <summary>
        /// Reads the NAC and fast flag; if a step fails they stay at 0xff and false. ErrorCode
        /// starts at 0, so a data reply succeeds without setting it, while a status reply gives its
        /// code and any other answer gives -1.
        /// </summary>
        public override bool GetNac(out byte Nac, out bool fast)
        {
            Nac = 0xff;
            fast = false;
            ErrorCode = 0;
            LinAnswer = BasicFrame.LinAck;
            FGen.Reset();
            LinAnswer = 0;
            FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 6, CmdOptionGet, 0, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max20Ms, false);
            FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7], BasicFrame.DelayTime.Max10Ms, false);

            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.InitLinSchedule(FGen.GetFrameDescriptors()))
                return false;

            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.SendLinFrames(0, FGen.GetFrameData(0, 2)))
                return false;

            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.StartLinSchedule(1))
                return false;

            CurrentState = XmcCommander.ScheduleState.executing;
            if (!WaitForSchedule(200))
                return false;
            byte[] answer = FGen.GetFrameData(1, 1);
            if (answer[1] == 0x80)
            {
                Nac = answer[3];
                fast = (answer[2] & 0x1) == 0x01;
            }
            else if (answer[1] == AckResponse)
            {
                ErrorCode = (short)(answer[2] * 256 + answer[3]);
            }
            else
            {
                ErrorCode = -1;
            }
            SetLinAnswer();

            return ErrorCode == 0;
        }

        /// <summary>
        /// Turns ErrorCode into LinAnswer by negating it and keeping the low byte: 0 gives 0, -1
        /// gives 1 and -8 gives 8. A result equal to LinAck is lowered by one so an error code does
        /// not read as an acknowledgement.
        /// </summary>
        protected void SetLinAnswer()
        {
            LinAnswer = (byte)(-ErrorCode);
            if (LinAnswer == BasicFrame.LinAck)
                LinAnswer--;
        }

        public override string GetErrorText()
        {
            return BasicFrame.GetAnswer(ErrorCode);
        }

        
        /// <summary>
        /// Reports success for every call.
        /// </summary>
        public override bool IsDownloadSuccess()
        {
            return true;
        }
        

        /// <summary>
        /// Sends exactly one 128-byte page. start must be 128-aligned and data exactly 128 bytes
        /// long, or it returns false before touching FGen. A mode equal to CmdRamWrite writes RAM
        /// at an offset from RamStart; any other value writes NVM at an offset from NvmStart. It
        /// returns true after starting the schedule and sleeping 300 ms, so the caller must still
        /// wait for the answer frame.
        /// </summary>
        protected override bool Download(uint start, byte[] data, byte mode, bool eot)
        {
            const int PacketLength = 5;
            uint offset;
            const int PageSize = 128;

            LinAnswer = 0;
            if (((start & (PageSize - 1)) != 0) || (data.Length != PageSize))
                return false;
            FGen.Reset();
            offset = mode == CmdRamWrite ? start - AppComponents.RenrizaConfiguration.RamStart : start - AppComponents.RenrizaConfiguration.NvmStart;
            // The header holds the write command, the 24-bit offset high byte first, and 128 as
            // the byte count.
            FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 6, (mode == CmdRamWrite ? CmdRamWrite : CmdNvmWrite), (byte)((offset >> 16) & 0xff), (byte)((offset >> 8) & 0xff),
                                                    (byte)(offset & 0xff), 0, PageSize }, BasicFrame.DelayTime.Max10Ms, false);
            int pos;
            // The loop stops at pos 125, since 125 + 5 is not below 128, so 25 frames carry bytes
            // 0 to 124.
            for (pos = 0; pos + PacketLength < PageSize; pos += PacketLength)
                FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 6, DataFrame, data[pos], data[pos + 1], 
                                data[pos + 2], data[pos + 3], data[pos + 4] }, BasicFrame.DelayTime.Max10Ms, false);
            // The end frame carries the last three bytes, 125 to 127; its length is 4, the command
            // plus three bytes.
            FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 4, CmdEot, data[pos], data[pos + 1], data[pos + 2], 0, 0 }, BasicFrame.DelayTime.Max30Ms, false);
            // This makes 28 frames in all, uploaded below in four chunks of seven.
            FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7], BasicFrame.DelayTime.Max10Ms, true);
            

            if (!Xc.InitLinSchedule(FGen.GetFrameDescriptors()))
                return false;

            int n = 0;
            while (n < FGen.FrameCount)
            {
                int length = Math.Min(FGen.FrameCount - n, 7);
                if (!Xc.SendLinFrames(n, FGen.GetFrameData(n, length)))
                    return false;
                n += length;
            }
            if (!Xc.StartLinSchedule(1))
                return false;
            CurrentState = XmcCommander.ScheduleState.executing;
            System.Threading.Thread.Sleep(300);
            return true;
        }

        /// <summary>
        /// Starts a 128-byte read at offset, which is already relative to NvmStart, and returns
        /// once the schedule runs. It queues the request and 26 answer slots at indices 1 to 26,
        /// which ReadNvm reads after WaitForSchedule. The 27 frames go up as 7, 7, 7 and 6.
        /// </summary>
        protected bool UploadNvmPage(uint offset)
        {
            FGen.Reset();
            FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 6, CmdNvmRead, (byte)(offset >> 16), (byte)(offset >> 8),
                    (byte)offset, 0, 128 }, BasicFrame.DelayTime.Max10Ms, false);
            for (int n = 0; n < 25; n++)
            {
                FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7], BasicFrame.DelayTime.Max10Ms, false);
            }
            FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7], BasicFrame.DelayTime.Max10Ms, false);
            if (!Xc.InitLinSchedule(FGen.GetFrameDescriptors()))
                return false;
            int pos = 0;
            while (pos < FGen.FrameCount)
            {
                int length = FGen.FrameCount - pos;
                if (length > 7)
                    length = 7;
                if (!Xc.SendLinFrames(pos, FGen.GetFrameData(pos, length)))
                    return false;
                pos += length;
            }
            if (!Xc.StartLinSchedule(1))
                return false;
            CurrentState = XmcCommander.ScheduleState.executing;
            return true;
        }

        /// <summary>
        /// Sends two fixed reset frames rather than the configured counters, followed by the
        /// 14-byte pass phrase built as in EnterBootLoader. No answer slot is queued. After a 400
        /// ms sleep it returns the result of WaitForSchedule.
        /// </summary>
        public bool SendPassPhrase()
        {
            FGen.Reset();
            LinAnswer = 0;
            byte[] passPhrase = new byte[14];
            Array.Clear(passPhrase, 0, passPhrase.Length);
            for (int n = 0; n < (passPhrase.Length < AppComponents.RenrizaConfiguration.Passphrase.Length ? passPhrase.Length : 
                    AppComponents.RenrizaConfiguration.Passphrase.Length); n++)
                passPhrase[n] = (byte)AppComponents.RenrizaConfiguration.Passphrase[n];
            FGen.AddFrame(BasicFrame.FrameType.Reset, new byte[] { 0, 0, 0x10, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max50Ms, false);
            FGen.AddFrame(BasicFrame.FrameType.Reset, new byte[] { 0x00, 0xc0, 0x07, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max1Ms, false);
            FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { passPhrase[0], passPhrase[1], passPhrase[2], passPhrase[3],
                passPhrase[4], passPhrase[5], passPhrase[6] }, BasicFrame.DelayTime.Max10Ms, false);
            FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { passPhrase[7], passPhrase[8], passPhrase[9], passPhrase[10],
                passPhrase[11], passPhrase[12], passPhrase[13] }, BasicFrame.DelayTime.Max10Ms, false);
            if (!Xc.InitLinSchedule(FGen.GetFrameDescriptors()))
                return false;

            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.SendLinFrames(0, FGen.GetFrameData(0, FGen.FrameCount)))
                return false;

            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.StartLinSchedule(1))
                return false;

            CurrentState = XmcCommander.ScheduleState.executing;
            System.Threading.Thread.Sleep(400);   // Wait for a few milliseconds
            return WaitForSchedule(50);
        }

        /// <summary>
        /// Runs the same connect sequence with these differences: no log message, and a first reset
        /// that waits only when a second reset follows. It also uses a fixed 600 ms sleep before
        /// polling and a stricter check that requires an answer of exactly 4 bytes, with length
        /// byte 4 and type 0x80.
        /// </summary>
        protected override bool EnterBootLoader(byte delay)
        {
            uint reset1, reset2;
            int statusIndex;
            bool status;

            AppComponents.RenrizaConfiguration.GetResetCounters(out reset1, out reset2);
            FGen.Reset();
            LinAnswer = 0;

            byte[] passPhrase = new byte[14];
            Array.Clear(passPhrase, 0, passPhrase.Length);
            for (int n = 0; n < (passPhrase.Length < AppComponents.RenrizaConfiguration.Passphrase.Length ? passPhrase.Length :
                    AppComponents.RenrizaConfiguration.Passphrase.Length); n++)
                passPhrase[n] = (byte)AppComponents.RenrizaConfiguration.Passphrase[n];

            // The first reset frame waits Max1Ms only when a second reset follows. Otherwise the
            // pass phrase follows it without delay.
            FGen.AddFrame(BasicFrame.FrameType.Reset, new byte[] { (byte)reset1, (byte)(reset1 >> 8), (byte)(reset1 >> 16),
                    (byte)(reset1 >> 24), 0, 0, 0 }, reset2 == 0 ? BasicFrame.DelayTime.NoDelay : BasicFrame.DelayTime.Max1Ms, false);
            if (reset2 != 0)
                FGen.AddFrame(BasicFrame.FrameType.Reset, new byte[] { (byte)reset2, (byte)(reset2 >> 8), (byte)(reset2 >> 16),
                    (byte)(reset2 >> 24), 0, 0, 0 }, GetLinDelay(), false);
            
            FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { passPhrase[0], passPhrase[1], passPhrase[2], passPhrase[3],
                passPhrase[4], passPhrase[5], passPhrase[6] }, BasicFrame.DelayTime.Max10Ms, false);
            FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { passPhrase[7], passPhrase[8], passPhrase[9], passPhrase[10],
                passPhrase[11], passPhrase[12], passPhrase[13] }, BasicFrame.DelayTime.Max10Ms, false);
            FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[] { 1, CmdOptionGet, 0, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max10Ms, false);
            statusIndex = FGen.FrameCount;
            FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7], BasicFrame.DelayTime.Max20Ms, true);
            
            if (!Xc.InitLinSchedule(FGen.GetFrameDescriptors()))
                return false;

            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.SendLinFrames(0, FGen.GetFrameData(0, FGen.FrameCount)))
                return false;

            AppComponents.CommonDataViewModel.WaitForNextCommand();
            if (!Xc.StartLinSchedule(1))
                return false;

            CurrentState = XmcCommander.ScheduleState.executing;
            System.Threading.Thread.Sleep(600);   // Wait for a few milliseconds
            status = WaitForSchedule(500);
            if (status == true)
            {
                byte[] answer = FGen.GetFrameData(statusIndex, 1);
                if (answer == null || answer.Length != 4 || answer[0] != 4 || answer[1] != 0x80)
                    status = false;
            }
            // LinAnswer here comes from the wait: SetLinAnswer after a failed subscriber check, or
            // LinTimeout from GetScheduleState. It is still 0 when neither ran.
            if (!status)
            {
                if (LinAnswer == 0)
                    LinAnswer = BasicFrame.LinTimeout;   // TIMEOUT
                else if (LinAnswer == BasicFrame.LinProtectionError2)
                {
                    // LIN SLAVE Reports "Error: protection active, incorrect LIN pass phrase, upload not possible"
                    // => LIN Init OK, but LIN phrase error. Trace error, but do not fail (for other command that doesn't need LIN pass phrase)
                    System.Diagnostics.Trace.WriteLine("EnterBootLoader: protection error");
                    status = true;
                }
            }
            return status;
        }
    }
}
