/*
 * Enters the bootloader through the UART base class. When the configured baud rate is not 115200,
 * it sends a set-baud frame through the commander, waits for that schedule, configures the node
 * and then sends a soft-reset frame. Each frame goes through the same sequence: reset the frame
 * generator, add the frame, init the UART schedule with the frame count, upload descriptors,
 * upload data, start the schedule, and mark it executing before waiting. WaitForSchedule and
 * RecalcTimeout keep a LIN-mode path keyed on _linMode and otherwise defer to the base class.
 */
using System;
using System.Threading;
using GaldaTro.FrameGenerator;

namespace GaldaTro.BootstrapLoader
{
    /// <summary>
    /// This is the Fast-LIN loader. It enters through RenrizaUart2, can then switch the loader's UART
    /// speed, and finally soft-resets the device.
    /// </summary>
    public class RenrizaFastLin2 : RenrizaUart2
    {
        /// <summary>
        /// Selects which wait and timeout logic the overrides below use; the constructor sets it to
        /// false.
        /// </summary>
        private bool _linMode;
        public RenrizaFastLin2(XmcCommander xc) : base(xc) 
        {
            // While _linMode is false, WaitForSchedule and RecalcTimeout defer to RenrizaUart2.
            _linMode = false;
            Type = RenrizaNormalLin.FrameType.Fast;
        }

        /// <summary>
        /// Returns the base result unchanged when the baud rate is 115200. Otherwise any failed
        /// step from schedule init through configuration clears success, and the later schedule
        /// steps are skipped once it is false.
        /// </summary>
        public override bool EnterBootLoader()
        {
            bool success = false;

            // First enter BootLoader with preconfigured LIN
            success = base.EnterBootLoader();

            // if we have entered the boot loader and have to modify the UART baudrate
            if (success && AppComponents.RenrizaConfiguration.Baudrate != 115200)
            {
                byte baudrateCfg = 0x00;
                int baudrate = AppComponents.RenrizaConfiguration.Baudrate;
                // Maps the baud rate to the set-baud configuration byte: 230400 gives 0x02, while
                // 38400 and any other rate leave 0x00.
                switch(baudrate) 
                {
                    case 38400: 
                        baudrateCfg = 0x00;
                        break;
                    case 230400: 
                        baudrateCfg = 0x02;
                        break;
                    default: break;
                }
                // Reset clears earlier frames so FrameCount and the descriptor and data ranges
                // below cover only this one frame.
                UartFGen.Reset();
                UartFGen.AddFrame(BasicFrame.FrameType.Publisher,
                    new Byte[] { 0x02, CmdSetBaud, baudrateCfg },    // config TOPUTI.MODE
                    BasicFrame.DelayTime.Max10Ms, 1, false);


                // Start the transmitter to send the inits
                AppComponents.CommonDataViewModel.WaitForNextCommand();
                // The schedule is sized from FrameCount before frames are added; the descriptor
                // and data uploads below start at index 0 and cover the same count.
                if (!Xc.InitUartSchedule(UartFGen.FrameCount))
                {
                    success = false;
                }
                // Add the LIN frames(s)
                if (success)
                {
                    AppComponents.CommonDataViewModel.WaitForNextCommand();
                    if (!Xc.AddUartFrames(0,
                        UartFGen.GetFrameDescriptors(0, UartFGen.FrameCount)))
                    {
                        success = false;
                    }
                }
                // Send the LIN frame(s)
                if (success)
                {
                    AppComponents.CommonDataViewModel.WaitForNextCommand();
                    if (!Xc.SendUartFrames(0, UartFGen.FrameCount, UartFGen.GetFrameData(0, UartFGen.FrameCount)))
                    {
                        success = false;
                    }
                }
                // And start the schedule
                if (success)
                {
                    AppComponents.CommonDataViewModel.WaitForNextCommand();
                    if (!Xc.StartUartSchedule(1))
                    {
                        success = false;
                    }
                    else
                    {
                        // CurrentState is set to executing right after the start succeeds and
                        // before waiting, as is done again for the soft reset.
                        CurrentState = XmcCommander.ScheduleState.executing;
                        success = WaitForSchedule(100);
                    }
                }
                // This makes at most three attempts, 100 ms apart, and stops at the first one that
                // returns true. If all three fail, the connect fails.
                bool configured = false;
                for (int k = 0; k < 3; k++)
                {
                    // Configure takes the NAD and the VsFunction setting cast to a byte, and these
                    // attempts run even when the schedule steps have already failed.
                    if (Xc.Configure(AppComponents.RenrizaConfiguration.Nad,
                            (byte)AppComponents.RenrizaConfiguration.VsFunction))
                    {
                        configured = true;
                        break;
                    }
                    Thread.Sleep(100);
                }
                if (!configured)
                {
                    success = false;
                }

                // The soft-reset frame is sent whether or not the earlier steps succeeded, and
                // neither the results of these calls nor the 400 ms wait change success.
                UartFGen.Reset();
                UartFGen.AddFrame(BasicFrame.FrameType.Publisher,
                    new Byte[] { 0x01, (byte)TopUtiCmd.SoftReset },
                    BasicFrame.DelayTime.Max1Ms, false);

                Xc.InitUartSchedule(UartFGen.FrameCount);
                Xc.AddUartFrames(0, UartFGen.GetFrameDescriptors(0, UartFGen.FrameCount));
                Xc.SendUartFrames(0, UartFGen.FrameCount, UartFGen.GetFrameData(0, UartFGen.FrameCount));
                Xc.StartUartSchedule(1);
                CurrentState = XmcCommander.ScheduleState.executing;
                WaitForSchedule(400);
            }


            return success;
        }

        /// <summary>
        /// In LIN mode this polls every 10 ms until the state leaves executing or the timeout
        /// expires. A success still fails unless the subscriber answer is LinAck.
        /// </summary>
        public override bool WaitForSchedule(uint timeout)
        {
            if (_linMode)
            {
                Thread.Sleep(10);

                // LinAnswer starts as ScheduleTimeout, so it keeps that value unless the schedule
                // ends successfully and the subscribers are checked.
                DateTime st = DateTime.Now;
                LinAnswer = (byte)TopUti.Answer.ScheduleTimeout;
                XmcCommander.ScheduleState state = XmcCommander.ScheduleState.executing;

                timeout = RecalcTimeout(timeout);
                // The deadline uses the recalculated timeout, and the loop exits early once
                // GetScheduleState reports anything other than executing.
                while (DateTime.Now.Subtract(st).TotalMilliseconds < timeout)
                {
                    state = GetScheduleState();
                    if (state != XmcCommander.ScheduleState.executing)
                    {
                        break;
                    }
                    Thread.Sleep(10);
                }
                // A schedule still executing at the deadline is stopped through StopLinSchedule,
                // and the method then returns false.
                if (state == XmcCommander.ScheduleState.executing)
                {
                    Xc.StopLinSchedule();
                }
                if (state == XmcCommander.ScheduleState.successful)
                {
                    // After a successful schedule, any subscriber answer other than LinAck turns
                    // the result to erroneous and posts an error message with the answer text.
                    LinAnswer = FGen.CheckSubscribers();
                    if (LinAnswer != BasicFrame.LinAck)
                    {
                        state = XmcCommander.ScheduleState.erroneus;
                    }
                    if (state != XmcCommander.ScheduleState.successful)
                    {
                        AppComponents.CommonDataViewModel.AddApplicationMessage("Fast-LIN",
                            BasicFrame.GetAnswer(LinAnswer), AppComponents.MessageColorError);
                    }
                }

                return (state == XmcCommander.ScheduleState.successful);
            }
            else
            {
                // Outside LIN mode, the base UART wait handles timing and answers.
                return base.WaitForSchedule(timeout);
            }

        }

        protected override uint RecalcTimeout(uint timeout)
        {
            if (_linMode)
            {
                // Scales the timeout by the frame count over four and by 115200 over the
                // configured baud rate. For example, 8 frames at 57600 give 2 × 2 = 4, so 100 ms
                // becomes 400 ms. The factor is cast to uint before multiplying, which drops any
                // fraction.
                double factor = FGen.FrameCount / 4.0;
                factor *= 115200.0 / AppComponents.RenrizaConfiguration.Baudrate;
                timeout *= (uint)factor;

                return timeout;
            }
            else
            {
                return base.RecalcTimeout(timeout);
            }
        }
    }
}
