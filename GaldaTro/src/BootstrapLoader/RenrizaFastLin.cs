/*
 * Puts the target into its bootloader over Fast-LIN by building a LIN frame schedule and running
 * it, and otherwise falls back to the inherited UART behaviour. EnterBootLoader fills the frame
 * generator, loads and starts the schedule on the commander, then calls WaitForSchedule.
 * WaitForSchedule and RecalcTimeout take their LIN branch only after EnterBootLoader has set the
 * shared mode flag. The subscriber answer left in LinAnswer decides the error message shown.
 */
using System;

using GaldaTro.FrameGenerator;
using GaldaTro.Settings;

namespace GaldaTro.BootstrapLoader
{
    public class RenrizaFastLin : RenrizaUart
    {
        /// <summary>
        /// Set once EnterBootLoader takes the Fast-LIN path; it moves WaitForSchedule and
        /// RecalcTimeout from the base behaviour to LIN polling and timeout scaling.
        /// </summary>
        private bool _linMode;

        public RenrizaFastLin(XmcCommander xc)
            : base(xc)
        {
            _linMode = false;
            Type = RenrizaNormalLin.FrameType.Fast;
        }

        public override bool EnterBootLoader()
        {
            // Without LIN support or with another connection mode, the inherited UART entry runs
            // and the flag stays false.
            if (AppComponents.RenrizaConfiguration.LinNotSupported ||
                AppComponents.RenrizaConfiguration.ConnectionMode != ConnectionMode.FastLIN)
                return base.EnterBootLoader();

            _linMode = true;

            uint resetDuration1;
            UInt32 resetDuration2;

            AppComponents.RenrizaConfiguration.GetResetCounters(out resetDuration1, out resetDuration2);

            FGen.Reset();
            // The first reset counter is packed little-endian, so 500 (0x1F4) becomes F4 01 00 00
            // followed by three zero bytes. The delay is Max1Ms when no second reset follows and
            // Max10Ms otherwise.
            FGen.AddFrame(BasicFrame.FrameType.Reset,
                new byte[] { (byte)(resetDuration1), (byte)(resetDuration1 >> 0x08), (byte)(resetDuration1 >> 0x10), (byte)(resetDuration1 >> 0x18), 0x00, 0x00, 0x00 },
                resetDuration2 == 0 ? BasicFrame.DelayTime.Max1Ms : BasicFrame.DelayTime.Max10Ms, false);
            // A second reset frame is queued only for a nonzero second counter, which gives the
            // schedule four or five frames.
            if (resetDuration2 != 0)
                FGen.AddFrame(BasicFrame.FrameType.Reset,
                    new byte[] { (byte)(resetDuration2), (byte)(resetDuration2 >> 0x08), (byte)(resetDuration2 >> 0x10), (byte)(resetDuration2 >> 0x18), 0x00, 0x00, 0x00 },
                    GetLinDelay(), false);

            FGen.AddFrame(BasicFrame.FrameType.Publisher,
                new byte[] { 0x00, 0x02, 0x00, 0x00, 0x00, 0x00, 0x01 }, BasicFrame.DelayTime.Max10Ms, false);
            // The configured baud rate is packed little-endian, so 230400 (0x38400) becomes 00 84
            // 03 00.
            FGen.AddFrame(BasicFrame.FrameType.FastLinSwitch,
                new byte[] { (byte)(AppComponents.RenrizaConfiguration.Baudrate & 0xFF), (byte)((AppComponents.RenrizaConfiguration.Baudrate >> 8) & 0xFF), (byte)((AppComponents.RenrizaConfiguration.Baudrate >> 16) & 0xFF), (byte)((AppComponents.RenrizaConfiguration.Baudrate >> 24) & 0xFF), 0x00, 0x00, 0x01 }, BasicFrame.DelayTime.NoDelay, false);
            // This frame is the only one passed true. It is pre-filled with 0xCC, the same value
            // WaitForSchedule stores in LinAnswer before polling.
            FGen.AddFrame(BasicFrame.FrameType.Subscriber,
                new byte[] { 0xCC, 0xCC, 0xCC, 0xCC, 0xCC, 0xCC, 0xCC },
                BasicFrame.DelayTime.Max10Ms, true);

            // Frame descriptors must be loaded before the frame data is sent and the schedule is
            // started. Each step that fails returns false before the later steps run.
            if (!Xc.InitLinSchedule(FGen.GetFrameDescriptors()))
                return false;
            AppComponents.CommonDataViewModel.WaitForNextCommand();

            if (!Xc.SendLinFrames(0, FGen.GetFrameData(0, FGen.FrameCount)))
                return false;
            AppComponents.CommonDataViewModel.WaitForNextCommand();

            ActiveSchedule = XmcCommander.ScheduleType.LIN;
            if (!Xc.StartLinSchedule(1))
                return false;

            // The sleep covers 50 ms plus both reset durations as milliseconds, so the resets have
            // passed before polling begins.
            System.Threading.Thread.Sleep(50 + (int)AppComponents.RenrizaConfiguration.ResetDuration1 + (int)AppComponents.RenrizaConfiguration.ResetDuration2);

            CurrentState = XmcCommander.ScheduleState.executing;
            if (WaitForSchedule(200))
                return true;

            // LinAnswer keeps 0xCC when the schedule did not succeed, so these messages appear
            // only after a completed schedule whose subscriber check returned 0xFD.
            if (LinAnswer == 0xFD)
            {
                AppComponents.CommonDataViewModel.AddApplicationMessage("Fast-LIN", "cannot switch to fast LIN", AppComponents.MessageColorError);
                AppComponents.CommonDataViewModel.AddApplicationMessage(" ", "Please connect using LIN!", AppComponents.MessageColorError);
            }

            return false;
        }

        public override bool WaitForSchedule(uint timeout)
        {
            if (_linMode)
            {
                System.Threading.Thread.Sleep(10);

                DateTime t = DateTime.Now;
                // LinAnswer is reset so that a value from an earlier run is not reported.
                LinAnswer = 0xCC;
                XmcCommander.ScheduleState state = XmcCommander.ScheduleState.executing;

                timeout = RecalcTimeout(timeout);
                // The state is polled every 10 ms until it leaves executing or the scaled timeout
                // runs out.
                while (DateTime.Now.Subtract(t).TotalMilliseconds < timeout)
                {
                    state = GetScheduleState();
                    if (state != XmcCommander.ScheduleState.executing)
                        break;
                    System.Threading.Thread.Sleep(10);
                }

                // A schedule still executing at timeout is stopped and counted as a failure.
                if (state == XmcCommander.ScheduleState.executing)
                    Xc.StopLinSchedule();
                if (state == XmcCommander.ScheduleState.successful)
                {
                    // A successful schedule still fails unless the subscriber check returns
                    // LinAck.
                    LinAnswer = FGen.CheckSubscribers();
                    if (BasicFrame.LinAck != LinAnswer)
                        state = XmcCommander.ScheduleState.erroneus;
                    if (state != XmcCommander.ScheduleState.successful)
                        AppComponents.CommonDataViewModel.AddApplicationMessage("Fast-LIN", BasicFrame.GetAnswer(LinAnswer), AppComponents.MessageColorError);
                }

                return state == XmcCommander.ScheduleState.successful;
            }

            return base.WaitForSchedule(timeout);
        }

        protected override uint RecalcTimeout(uint timeout)
        {
            if (_linMode)
            {
                // The timeout is multiplied by a quarter of the frame count, scaled from 115200
                // baud to the configured rate, and the product is truncated. For example, 4 frames
                // at 19200 baud give 1 × 6 = 6, so 200 ms becomes 1200 ms; at 230400 baud the
                // factor is 0.5 and 200 ms becomes 100 ms.
                double framecnt = ((double)FGen.FrameCount / 4.0);
                framecnt = framecnt * 115200 / AppComponents.RenrizaConfiguration.Baudrate;
                // Fractional milliseconds are dropped by the cast, and an empty frame list gives a
                // zero timeout, so the polling loop never runs.
                timeout = (uint)(timeout * framecnt);
                return timeout;
            }
            else
                return base.RecalcTimeout(timeout);
        }
}
}
