/*
 * Drives a bootloader over LIN by building frame schedules and running them on an XmcCommander.
 * Each command resets the shared LinFrameGenerator, adds publisher frames (requests) and
 * subscriber frames (answer slots), then uploads the descriptors and frame data to Xc and starts
 * the schedule. Some commands then block in WaitForSchedule and read answers back from the
 * generator. Others return as soon as the schedule runs and leave the result to a later
 * WaitForSchedule, GetScheduleState or IsDownloadSuccess call. CurrentState and LinAnswer carry
 * the outcome between these calls, so commands must run one after another, not overlapped.
 */
using GaldaTro.FrameGenerator;
using System;
using System.Diagnostics;
using System.Threading;

namespace GaldaTro.BootstrapLoader
{
	public class RenrizaNormalLin : IRenrizaCommands
	{
		public enum FrameType
		{
			Normal = 0x0,
			Fast,
			Uart
		}
		/// <summary>
		/// One schedule builder shared by every command. GetScheduleState loads the subscriber
		/// answers back into it after a successful run, so answers are only valid until the next
		/// command calls Reset.
		/// </summary>
		protected LinFrameGenerator FGen = new LinFrameGenerator();

		protected XmcCommander Xc;
		/// <summary>
		/// Set to executing once a schedule starts. GetScheduleState only polls Xc while it is
		/// executing, and moves it to successful or erroneus.
		/// </summary>
		protected XmcCommander.ScheduleState CurrentState;
		/// <summary>
		/// Commands clear this to 0 before building frames. A 0 still present when a schedule ends
		/// erroneus means no answer was seen, and GetScheduleState then replaces it with
		/// LinTimeout.
		/// </summary>
		public ushort LinAnswer { get; protected set; }
		public short ErrorCode { get; protected set; }
		public uint RamOffset { get; set; }
		public uint NvmOffset { get; set; }
		public FrameType Type { get; set; }
		protected byte NadForConnect;

		public RenrizaNormalLin(XmcCommander xc)
		{
			Xc = xc;
			CurrentState = XmcCommander.ScheduleState.not_started;
			Type = FrameType.Normal;
			LinAnswer = 204;
			NvmOffset = 0;
			RamOffset = 0;
		}

		public virtual void SetNadForConnect(byte nad)
		{
			NadForConnect = nad;
		}

		/// <summary>
		/// A configured value of 0 gives no delay, and 2 to 5 give 10 to 50 ms. A value of 1, or
		/// any other value, falls through to the default of Max1Ms.
		/// </summary>
		public BasicFrame.DelayTime GetLinDelay()
		{
			switch (AppComponents.RenrizaConfiguration.LinDelay)
			{
				case 0: return BasicFrame.DelayTime.NoDelay;
				default: return BasicFrame.DelayTime.Max1Ms;
				case 2: return BasicFrame.DelayTime.Max10Ms;
				case 3: return BasicFrame.DelayTime.Max20Ms;
				case 4: return BasicFrame.DelayTime.Max30Ms;
				case 5: return BasicFrame.DelayTime.Max50Ms;
			}
		}

		/// <summary>
		/// Builds one publisher/subscriber pair per CRC, each for the next 128-byte block from
		/// addr, so N CRCs give 2N frames. The answers therefore sit at odd frame indices 1, 3, 5
		/// and so on.
		/// </summary>
		public virtual bool Verify(uint addr, uint[] crcs, out uint[] nvmCrcs)
		{
			nvmCrcs = null;
			FGen.Reset();
			byte[] cmd;
			int frameCount;
			foreach (var crc in crcs)
			{
				cmd = new byte[7] { 0, 10, 0, 0, 0, 0, 16 };
				// Bytes 2 and 3 carry address bits 15–22 and 7–14, which is the 128-byte block
				// number over two bytes; for addr 0x1080 they are 0x00 and 0x21.
				cmd[2] = (byte)((addr >> 15) & 0xff);
				cmd[3] = (byte)((addr >> 7) & 0xff);
				cmd[4] = (byte)((crc >> 8) & 0xff);
				cmd[5] = (byte)(crc & 0xff);
				FGen.AddFrame(BasicFrame.FrameType.Publisher, cmd, BasicFrame.DelayTime.NoDelay);
				FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7] { 0, 0, 0, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max10Ms);
				addr += 128;
			}
			frameCount = FGen.FrameCount;
			AppComponents.CommonDataViewModel.WaitForNextCommand();    // here and below - check if GUI needs fresh COM data better do it here
			if (!Xc.InitLinSchedule(FGen.GetFrameDescriptors())) return false;
			// Frames go to Xc at most seven per SendLinFrames call, with the start index placing
			// each chunk; nine frames go as 7 then 2.
			for (int i = 0; i < frameCount; i += 7)
			{
				AppComponents.CommonDataViewModel.WaitForNextCommand();
				var n = Math.Min(FGen.FrameCount - i, 7);
				if (!Xc.SendLinFrames(i, FGen.GetFrameData(i, n))) return false;
			}
			AppComponents.CommonDataViewModel.WaitForNextCommand();
			if (!Xc.StartLinSchedule(1)) return false;
			CurrentState = XmcCommander.ScheduleState.executing;
			// WaitForSchedule pulls the subscriber answers into FGen on success, so GetFrameData
			// below returns what the device replied.
			if (!WaitForSchedule(1000))
				return false;
			nvmCrcs = new uint[crcs.Length];
			for (var i = 0; i < crcs.Length; i++)
			{
				var ans = FGen.GetFrameData(2 * i + 1, 1);
				// Answer bytes 2 and 3 form a big-endian 16-bit CRC. An answer shorter than five
				// bytes gives -1 cast to uint, which is 0xFFFFFFFF.
				nvmCrcs[i] = (uint)(ans.Length < 5 ? -1 : ans[2] * 256 + ans[3]);
			}
			return true;
		}

		/// <summary>
		/// Sends a single request with the expected CRC in bytes 4–5 and returns true only when
		/// answer byte 1 is 0. nvmCrc stays uint.MaxValue if any step before the answer fails.
		/// </summary>
		public virtual bool Verify(uint expectedCrc, out uint nvmCrc)
		{
			nvmCrc = uint.MaxValue;
			FGen.Reset();
			var cmd = new byte[7] { 0, 10, 0, 0, 0, 0, 24 };
			cmd[4] = (byte)((expectedCrc >> 8) & 0xff);
			cmd[5] = (byte)(expectedCrc & 0xff);
			FGen.AddFrame(BasicFrame.FrameType.Publisher, cmd, BasicFrame.DelayTime.Max30Ms);
			FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7] { 0, 0, 0, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max10Ms);
			int frameCount = FGen.FrameCount;
			AppComponents.CommonDataViewModel.WaitForNextCommand();
			if (!Xc.InitLinSchedule(FGen.GetFrameDescriptors())) return false;
			for (int i = 0; i < frameCount; i += 7)
			{
				AppComponents.CommonDataViewModel.WaitForNextCommand();
				var n = Math.Min(FGen.FrameCount - i, 7);
				if (!Xc.SendLinFrames(i, FGen.GetFrameData(i, n))) return false;
			}
			AppComponents.CommonDataViewModel.WaitForNextCommand();
			if (!Xc.StartLinSchedule(1)) return false;
			CurrentState = XmcCommander.ScheduleState.executing;
			if (!WaitForSchedule(1000))
				return false;
			var ans = FGen.GetFrameData(1, 1);
			nvmCrc = (uint)(ans.Length < 5 ? -1 : ans[2] * 256 + ans[3]);
			return ans[1] == 0;
		}

		/// <summary>
		/// Uses the same two-frame exchange as Verify with a zero request payload. The id is the
		/// big-endian 16-bit value in answer bytes 2–3, and success needs answer byte 1 to be 0.
		/// </summary>
		public bool ReadChipId(out uint chipId)
		{
			chipId = uint.MaxValue;
			FGen.Reset();
			var cmd = new byte[7] { 0, 10, 0, 0, 0, 0, 0 };
			FGen.AddFrame(BasicFrame.FrameType.Publisher, cmd, BasicFrame.DelayTime.Max30Ms);
			FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7] { 0, 0, 0, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max10Ms);
			int frameCount = FGen.FrameCount;
			AppComponents.CommonDataViewModel.WaitForNextCommand();
			if (!Xc.InitLinSchedule(FGen.GetFrameDescriptors())) return false;
			for (int i = 0; i < frameCount; i += 7)
			{
				AppComponents.CommonDataViewModel.WaitForNextCommand();
				var n = Math.Min(FGen.FrameCount - i, 7);
				if (!Xc.SendLinFrames(i, FGen.GetFrameData(i, n))) return false;
			}
			AppComponents.CommonDataViewModel.WaitForNextCommand();
			if (!Xc.StartLinSchedule(1)) return false;
			CurrentState = XmcCommander.ScheduleState.executing;
			if (!WaitForSchedule(1000))
				return false;
			var ans = FGen.GetFrameData(1, 1);
			chipId = (uint)(ans.Length < 5 ? -1 : ans[2] * 256 + ans[3]);
			return ans[1] == 0;
		}

		/// <summary>
		/// These four NAC/NAD methods return false with fixed out values and send nothing on the
		/// bus; being virtual, a derived class can replace them.
		/// </summary>
		public virtual bool GetNac(out byte Nac, out bool FastLIN)
		{
			Nac = 0x7F;
			FastLIN = false;
			return false;
		}

		public virtual bool SetNac(byte Nac, bool FastLIN)
		{
			return false;
		}

		public virtual bool GetNad(out byte Nad)
		{
			Nad = 0xFF;
			return false;
		}

		public virtual bool SetNad(byte Nad)
		{
			return false;
		}

		/// <summary>
		/// Returns as soon as the erase schedule is running, so the device's answer must be checked
		/// afterwards with WaitForSchedule or GetScheduleState. The request delay is 50 ms when
		/// NvmSize exceeds 4096, otherwise 30 ms.
		/// </summary>
		public virtual bool EraseFull()
		{
			FGen.Reset();
			LinAnswer = 0;
			FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[7] { 0, 4, 0, 0, 0, 0, 0xc0 }, 
				AppComponents.RenrizaConfiguration.NvmSize > 4096 ? BasicFrame.DelayTime.Max50Ms : BasicFrame.DelayTime.Max30Ms);
			FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7] { 0, 0, 0, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max50Ms, true);
			AppComponents.CommonDataViewModel.WaitForNextCommand();
			if (!Xc.InitLinSchedule(FGen.GetFrameDescriptors())) return false;
			AppComponents.CommonDataViewModel.WaitForNextCommand();
			if (!Xc.SendLinFrames(0, FGen.GetFrameData(0, 2))) return false;
			AppComponents.CommonDataViewModel.WaitForNextCommand();
			if (!Xc.StartLinSchedule(1)) return false;
			CurrentState = XmcCommander.ScheduleState.executing;
			return true;
		}

		/// <summary>
		/// special case - since wake-up sequence is not reliable it repeats the connection attempt up to 7 times
		/// </summary>
		public virtual bool EnterBootLoader()
		{
			AppComponents.CommonDataViewModel.AddApplicationMessage("LIN", "try to connect...");
			Thread.Sleep(50);
			// Attempts pass extra-delay values 1 through 7 to the overload below, where they
			// lengthen the second reset frame's delay.
			for (byte b = 1; b < 8; b++)
			{
				if (EnterBootLoader(b))
					return true;
				AppComponents.CommonDataViewModel.AddApplicationMessage("LIN", "try to connect...");
			}
			return false;
		}

		/// <summary>
		/// normal connection attempt with the given extra delay
		/// </summary>
		protected virtual bool EnterBootLoader(byte delay)
		{
			uint cntrst, cntrst2;
			// The two counters are sent little-endian in bytes 0–3 of the reset frames; a second
			// counter of zero leaves out the second reset frame.
			AppComponents.RenrizaConfiguration.GetResetCounters(out cntrst, out cntrst2);

			FGen.Reset();
			LinAnswer = 0;
			FGen.AddFrame(BasicFrame.FrameType.Reset, new byte[7] { (byte)cntrst, (byte)(cntrst >> 8), (byte)(cntrst >> 16), (byte)(cntrst >> 24), 0, 0, 0 }, BasicFrame.DelayTime.Max50Ms);
			// The delay is the configured LIN delay with delay/2 added to its enum value, so
			// attempts 1 to 7 add 0, 1, 1, 2, 2, 3 and 3.
			if (cntrst2 != 0)
				FGen.AddFrame(BasicFrame.FrameType.Reset, new byte[7] { (byte)cntrst2, (byte)(cntrst2 >> 8), (byte)(cntrst2 >> 16), (byte)(cntrst2 >> 24), 0, 0, 0 },
					(BasicFrame.DelayTime)((int)GetLinDelay() + delay / 2));
			FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[7] { 0, 10, 0, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max1Ms);
			FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7] { 0, 0, 0, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max10Ms, true);

			if (!Xc.InitLinSchedule(FGen.GetFrameDescriptors())) return false;
			AppComponents.CommonDataViewModel.WaitForNextCommand();
			if (!Xc.SendLinFrames(0, FGen.GetFrameData(0, FGen.FrameCount))) return false;
			AppComponents.CommonDataViewModel.WaitForNextCommand();
			if (!Xc.StartLinSchedule(1)) return false;
			CurrentState = XmcCommander.ScheduleState.executing;
			// Waits out both configured reset durations plus 50 ms before polling. WaitForSchedule
			// then adds its own 200 ms sleep and a scaled timeout, for example 400 ms for four
			// frames at 115200.
			Thread.Sleep(50 + (int)AppComponents.RenrizaConfiguration.ResetDuration1 + (int)AppComponents.RenrizaConfiguration.ResetDuration2);
			var res = WaitForSchedule(400);
			if (!res)
			{
				// A missing answer is set to 204, the constructor's value. A protection error is
				// taken as a successful connection and rewritten to LinAck, so later checks of
				// LinAnswer see success.
				if (LinAnswer == 0)
					LinAnswer = 204;
				else if (LinAnswer == BasicFrame.LinProtectionError)
				{
					Trace.WriteLine("EnterBootLoader: protection error");
					LinAnswer = BasicFrame.LinAck;
					res = true;
				}
			}
			return res;
		}

		/// <summary>
		/// Erases the inclusive range start..end in three passes: 128-byte pages up to a 4096
		/// boundary, whole 4096-byte sectors while one fits, then trailing pages. For start 0x0F80
		/// and end 0x2FFF this gives a page at 0x0F80 and sectors at 0x1000 and 0x2000, six frames
		/// in all.
		/// </summary>
		public virtual bool EraseRange(uint start, uint end)
		{
			FGen.Reset();
			LinAnswer = 0;
			byte[] cmd;
			uint addr = start;
			while ((addr & 0xfff) != 0)
			{
				cmd = new byte[7] { 0, 4, 0, 0, 0, 0, 0 };
				SetAddress(addr, cmd);
				FGen.AddFrame(BasicFrame.FrameType.Publisher, cmd, BasicFrame.DelayTime.Max10Ms);
				FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7] { 0, 0, 0, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max10Ms, true);
				addr += 128;
				// Stops the leading pages once end is reached; the sector test below then fails
				// too, because addr + 4095 exceeds end.
				if (addr >= end) break;
			}
			while (addr + 4096 - 1 <= end)
			{
				// Sector requests differ from page requests only in byte 6 (64 instead of 0) and
				// in the longer 20 ms delay.
				cmd = new byte[7] { 0, 4, 0, 0, 0, 0, 64 };
				SetAddress(addr, cmd);
				FGen.AddFrame(BasicFrame.FrameType.Publisher, cmd, BasicFrame.DelayTime.Max20Ms);
				FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7] { 0, 0, 0, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max10Ms, true);
				addr += 4096;
			}
			while (addr + 128 - 1 <= end)
			{
				cmd = new byte[7] { 0, 4, 0, 0, 0, 0, 0 };
				SetAddress(addr, cmd);
				FGen.AddFrame(BasicFrame.FrameType.Publisher, cmd, BasicFrame.DelayTime.Max10Ms);
				FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7] { 0, 0, 0, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max10Ms, true);
				addr += 128;
			}
			// As with EraseFull, the method returns once the schedule starts, and the answers are
			// checked by a later wait or poll.
			if (!Xc.InitLinSchedule(FGen.GetFrameDescriptors())) return false;
			var i = 0;
			while (i < FGen.FrameCount)
			{
				int n = FGen.FrameCount - i;
				if (n > 7) n = 7;
				if (!Xc.SendLinFrames(i, FGen.GetFrameData(i, n))) return false;
				i += n;
			}
			if (!Xc.StartLinSchedule(1)) return false;
			CurrentState = XmcCommander.ScheduleState.executing;
			return true;
		}

		public virtual bool ErasePage(uint start)
		{
			FGen.Reset();
			LinAnswer = 0;
			var cmd = new byte[7] { 0, 4, 0, 0, 0, 0, 0 };
			SetAddress(start, cmd);
			FGen.AddFrame(BasicFrame.FrameType.Publisher, cmd, BasicFrame.DelayTime.Max10Ms);
			FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7] { 0, 0, 0, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max50Ms, true);

			if (!Xc.InitLinSchedule(FGen.GetFrameDescriptors())) return false;
			if (!Xc.SendLinFrames(0, FGen.GetFrameData(0, 2))) return false;
			if (!Xc.StartLinSchedule(1)) return false;
			CurrentState = XmcCommander.ScheduleState.executing;
			return true;
		}

		/// <summary>
		/// This method and the stubs below it until WriteRam clear LinAnswer, or set it to 204 in
		/// ProgramPage, and return false without any bus traffic.
		/// </summary>
		public virtual bool ReadNvm(uint start, uint length, out byte[] data, bool silent)
		{
			LinAnswer = 0;
			data = null;
			return false;
		}

		/// <summary>
		/// Programs NVM through Download with mode 2, where WriteRam uses mode 0. Here eot is
		/// always passed as false, and setAddress does not affect the frames.
		/// </summary>
		public virtual bool ProgramNvm(uint start, byte[] data, bool eot, bool setAddress)
		{
			LinAnswer = 0;
			return Download(start, data, 2, false);
		}

		public virtual bool ProgramPage(byte[] data)
		{
			LinAnswer = 204;
			return false;
		}

		public virtual bool Read100Tp(byte page, out byte[] data)
		{
			LinAnswer = 0;
			data = null;
			return false;
		}

		public virtual bool ProgramNacNad(byte nac, byte nad)
		{
			LinAnswer = 0;
			return false;
		}

		public virtual bool Program100Tp(byte page, byte[] data)
		{
			LinAnswer = 0;
			return false;
		}


		public virtual bool WriteRam(uint start, byte[] data, bool eot)
		{
			LinAnswer = 0;
			return Download(start, data, 0, eot);
		}

		/// <summary>
		/// Request byte 1 is 3 when inNvm is set and 1 otherwise. The method returns once the
		/// two-frame schedule is started.
		/// </summary>
		public virtual bool Run(bool inNvm)
		{
			FGen.Reset();
			LinAnswer = 0;
			FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[7] { 0, (byte)(inNvm ? 3 : 1), 0, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max10Ms);
			FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7] { 0, 0, 0, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max10Ms, true);

			if (!Xc.InitLinSchedule(FGen.GetFrameDescriptors())) return false;
			int i = 0;
			while (i < FGen.FrameCount)
			{
				int n = Math.Min(FGen.FrameCount - i, 7);
				if (!Xc.SendLinFrames(0, FGen.GetFrameData(i, n))) return false;
				i += n;
			}
			if (!Xc.StartLinSchedule(1)) return false;
			CurrentState = XmcCommander.ScheduleState.executing;
			return true;
		}

		/// <summary>
		/// Sends the one-byte pw in byte 2 of a command 6 request and returns once the schedule
		/// runs.
		/// </summary>
		public virtual bool ProtectionSet(byte pw)
		{
			FGen.Reset();
			LinAnswer = 0;
			FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[7] { 0, 6, pw, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max10Ms);
			FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7] { 0, 0, 0, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max50Ms, true);
			if (!Xc.InitLinSchedule(FGen.GetFrameDescriptors())) return false;
			for (int i = 0; i < FGen.FrameCount; i += 7)
			{
				var n = Math.Min(FGen.FrameCount - i, 7);
				if (!Xc.SendLinFrames(0, FGen.GetFrameData(i, n))) return false;
			}
			if (!Xc.StartLinSchedule(1)) return false;
			CurrentState = XmcCommander.ScheduleState.executing;
			return true;
		}

		/// <summary>
		/// Packs pw into command 137. Bits 0–31 go little-endian into bytes 2–5; byte 6 takes bits
		/// 32–33 at positions 3–4, bits 36–37 at positions 1–2 and bit 38 at position 0. Bits 34–35
		/// and those above 38 are not sent.
		/// </summary>
		public virtual bool ProtectionSet(ulong pw)
		{
			FGen.Reset();
			LinAnswer = 0;
			FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[]
			{
				0,
				137,
				(byte)(pw & 0xffUL),
				(byte)((pw >> 8) & 0xffUL),
				(byte)((pw >> 16) & 0xffUL),
				(byte)((pw >> 24) & 0xffUL),
				(byte)((pw >> 29) & 0x18UL | (pw >> 35) & 0x06UL | (pw >> 38) & 0x01UL),
			}, BasicFrame.DelayTime.Max10Ms);
			FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7] { 0, 0, 0, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max50Ms, true);
			if (!Xc.InitLinSchedule(FGen.GetFrameDescriptors())) return false;
			for (int i = 0; i < FGen.FrameCount; i += 7)
			{
				var n = Math.Min(FGen.FrameCount - i, 7);
				if (!Xc.SendLinFrames(0, FGen.GetFrameData(i, n))) return false;
			}
			if (!Xc.StartLinSchedule(1)) return false;
			CurrentState = XmcCommander.ScheduleState.executing;
			return true;
		}

		/// <summary>
		/// Only queries Xc while the stored state is executing; any other state is returned
		/// unchanged. On success it reads subscriber answers in groups of seven ids and loads each
		/// group at its offset. A failed read marks the state erroneus even though the schedule
		/// itself finished.
		/// </summary>
		public virtual XmcCommander.ScheduleState GetScheduleState()
		{
			if (CurrentState == XmcCommander.ScheduleState.executing)
			{
				AppComponents.CommonDataViewModel.WaitForNextCommand();
				CurrentState = Xc.GetScheduleState(XmcCommander.ScheduleType.LIN);
				switch (CurrentState)
				{
					case XmcCommander.ScheduleState.successful:
						int offset = 0;
						var subscribers = FGen.GetSubscribers();
						while (offset < subscribers.Length)
						{
							int n = Math.Min(subscribers.Length - offset, 7);
							byte[] ids = new byte[n];
							for (var i = 0; i < n; i++)
								ids[i] = subscribers[offset + i];
							AppComponents.CommonDataViewModel.WaitForNextCommand();
							if (Xc.GetLinFrames(ids, out byte[] data))
								FGen.LoadGetFrameAnswer(offset, data);
							else
							{
								CurrentState = XmcCommander.ScheduleState.erroneus;
								break;
							}
							offset += n;
						}
						break;
					case XmcCommander.ScheduleState.erroneus:
						if (LinAnswer == 0)
							LinAnswer = BasicFrame.LinTimeout;
						break;
				}
			}
			return CurrentState;
		}

		/// <summary>
		/// Always sleeps 200 ms, then polls until the state leaves executing or the timeout from
		/// RecalcTimeout runs out. In DebugMode it polls only twice, 100 ms apart, whatever the
		/// timeout.
		/// </summary>
		public virtual bool WaitForSchedule(uint timeout)
		{
			Thread.Sleep(200);
			DateTime ts = DateTime.Now;
			XmcCommander.ScheduleState st = CurrentState;
			timeout = RecalcTimeout(timeout);
			if (AppComponents.CommonDataViewModel.DebugMode)
			{
				for (int i = 0; i < 2; i++)
				{
					st = GetScheduleState();
					if (st != XmcCommander.ScheduleState.executing)
						break;
					Thread.Sleep(100);
				}
			}
			else
			{
				while (DateTime.Now.Subtract(ts).TotalMilliseconds < timeout)
				{
					st = GetScheduleState();
					if (st != XmcCommander.ScheduleState.executing)
						break;
					if (DateTime.Now.Subtract(ts).TotalMilliseconds > 100)   //avoid USB stall on FTD
						Thread.Sleep(100);
				}
			}
			// A finished schedule still fails unless CheckSubscribers returns LinAck. A schedule
			// still running after the timeout is stopped on Xc and marked erroneus, so the method
			// returns true only for a checked success.
			if (st == XmcCommander.ScheduleState.successful)
			{
				LinAnswer = FGen.CheckSubscribers();
				if (BasicFrame.LinAck != LinAnswer)
				{
					CurrentState = XmcCommander.ScheduleState.erroneus;
					st = CurrentState;
				}
			}
			else if (st == XmcCommander.ScheduleState.executing)
			{
				AppComponents.CommonDataViewModel.WaitForNextCommand();
				Xc.StopLinSchedule();
				CurrentState = XmcCommander.ScheduleState.erroneus;
				st = CurrentState;
			}
			else
				CurrentState = st;
			return st == XmcCommander.ScheduleState.successful;
		}

		/// <summary>
		/// Requires start to be 128-aligned and data to be exactly 128 bytes, otherwise it returns
		/// false. Frame 0 is the header and frame 1 its answer. Frames 2–22 are 21 data frames of
		/// six bytes each, tagged 1. Frame 23 is tagged 2 and carries bytes 126–127, and frame 24
		/// is the final answer. The 25 frames are uploaded as 7, 7, 7 and 4.
		/// </summary>
		protected virtual bool Download(uint start, byte[] data, byte mode, bool eot)
		{
			LinAnswer = 0;
			if ((start & 0x7f) != 0 || (data.Length != 128))
				return false;
			FGen.Reset();
			var cmd = new byte[7];
			cmd[1] = mode;
			SetAddress24(start, cmd);
			// The value 0x15 equals the 21 data frames that follow. It sits in byte 4 after the
			// 16-bit address in 8-bit mode, or in byte 5 after the 24-bit address otherwise.
			if (AppComponents.RenrizaConfiguration.Is8Bit)
				cmd[4] = 0x15;
			else
				cmd[5] = 0x15;
			FGen.AddFrame(BasicFrame.FrameType.Publisher, cmd, BasicFrame.DelayTime.Max1Ms);
			FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7] { 0, 0, 0, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max10Ms);
			for (int i = 0; i < 21; i++)
			{
				FGen.AddFrame(BasicFrame.FrameType.Publisher, new byte[7] { 1, data[6 * i], data[6 * i + 1], data[6 * i + 2], data[6 * i + 3], data[6 * i + 4], data[6 * i + 5] }, BasicFrame.DelayTime.NoDelay);
			}

			cmd = new byte[7];
			cmd[0] = 2;
			cmd[1] = mode;
			cmd[2] = data[126];
			cmd[3] = data[127];
			cmd[4] = 0;
			cmd[5] = 0;
			cmd[6] = 0;
			FGen.AddFrame(BasicFrame.FrameType.Publisher, cmd, BasicFrame.DelayTime.Max10Ms);
			FGen.AddFrame(BasicFrame.FrameType.Subscriber, new byte[7] { 0, 0, 0, 0, 0, 0, 0 }, BasicFrame.DelayTime.Max30Ms);
			if (!Xc.InitLinSchedule(FGen.GetFrameDescriptors())) return false;
			var pos = 0;
			while (pos < FGen.FrameCount)
			{
				var n = Math.Min(FGen.FrameCount - pos, 7);
				if (!Xc.SendLinFrames(pos, FGen.GetFrameData(pos, n))) return false;
				pos += n;
			}
			if (!Xc.StartLinSchedule(1)) return false;
			CurrentState = XmcCommander.ScheduleState.executing;
			return true;
		}

		/// <summary>
		/// Ids 1 and 24 are the two subscriber positions in Download's schedule. ans[7] is read as
		/// the second answer's first byte, which assumes seven bytes per frame. Both answers must
		/// be LinAck, and LinAnswer keeps the first one that is not. If GetLinFrames fails, the
		/// method returns false and leaves LinAnswer as it was.
		/// </summary>
		public virtual bool IsDownloadSuccess()
		{
			bool res = false;
			byte[] ids = { 1, 24 };
			if (Xc.GetLinFrames(ids, out byte[] ans))
			{
				LinAnswer = ans[0];
				if (BasicFrame.LinAck == LinAnswer)
				{
					LinAnswer = ans[7];
					if (BasicFrame.LinAck == LinAnswer)
						res = true;
				}
				else
					res = false;
			}
			return res;
		}

		public virtual bool SendEOT(uint length)
		{
			return true;
		}

		/// <summary>
		/// In 8-bit mode only the low 16 bits go big-endian into bytes 2–3. Otherwise all 32 bits
		/// go into bytes 2–5, so 0x00012380 becomes 00 01 23 80.
		/// </summary>
		protected void SetAddress(uint addr, byte[] cmd)
		{
			if (AppComponents.RenrizaConfiguration.Is8Bit)
			{
				cmd[2] = (byte)(addr >> 8);
				cmd[3] = (byte)(addr & 0xff);
			}
			else
			{
				cmd[2] = (byte)(addr >> 24);
				cmd[3] = (byte)((addr >> 16) & 0xff);
				cmd[4] = (byte)((addr >> 8) & 0xff);
				cmd[5] = (byte)(addr & 0xff);
			}
		}

		/// <summary>
		/// Writes the address big-endian into bytes 2–4 and leaves byte 5 free for the data count
		/// that Download writes there; 0x00012380 becomes 01 23 80.
		/// </summary>
		protected void SetAddress24(uint addr, byte[] cmd)
		{
			if (AppComponents.RenrizaConfiguration.Is8Bit)
			{
				cmd[2] = (byte)(addr >> 8);
				cmd[3] = (byte)(addr & 0xff);
			}
			else
			{
				cmd[2] = (byte)((addr >> 16) & 0xff);
				cmd[3] = (byte)((addr >> 8) & 0xff);
				cmd[4] = (byte)(addr & 0xff);
			}
		}

		public virtual string GetErrorText()
		{
			return BasicFrame.GetAnswer(LinAnswer);
		}

		/// <summary>
		/// In GUI mode the text goes to the application message list. Otherwise it is printed only
		/// when Verbose is set, with the header left-aligned in 16 columns.
		/// </summary>
		protected void LogMessage(string header, string text, System.Windows.Media.Color color)
		{
			if (AppComponents.RenrizaInterface.GuiMode)
				AppComponents.CommonDataViewModel.AddApplicationMessage(header, text, color);
			else
			{
				if (AppComponents.RenrizaInterface.Verbose)
					Console.WriteLine(String.Format("{0,-16}", header) + text);
			}
		}

		protected virtual uint RecalcTimeout(uint timeout)
		{
			// The timeout scales with schedule length and baud rate. For example, 8 frames at
			// 115200 give 1000 * 2 = 2000 ms, and 2 frames give 1000 * 0.5 = 500 ms; at 19200 the
			// factor is 12, and the result is capped at 2000 ms.
			double frcount = FGen.FrameCount / 4.0; //measured empirically for baudrate 115200
			frcount *= 115200d / AppComponents.RenrizaConfiguration.Baudrate;
			// The cast truncates the scaled value, so an empty schedule yields a timeout of 0 and
			// WaitForSchedule makes no polls outside DebugMode.
			timeout = (uint)(timeout * frcount);
			if (timeout > 2000)
				timeout = 2000;
			return timeout;
		}

		/// <summary>
		/// Adds each byte and subtracts 255 whenever the sum reaches 256, folding the carry back
		/// in; for bytes 200 and 100 the sum 300 becomes 45. A count of 0 means the whole array,
		/// and the range is clipped at the array's end.
		/// </summary>
		protected virtual byte CalcCrc(byte[] data, int start = 0, int count = 0)
		{
			if (count == 0)
				count = data.Length;
			ushort locCrc = 0;
			int end = Math.Min(start + count, data.Length);
			while (start < end)
			{
				locCrc += data[start++];
				if (locCrc >= 256)
					locCrc -= 255;
			}
			return (byte)locCrc;
		}
	}
}
