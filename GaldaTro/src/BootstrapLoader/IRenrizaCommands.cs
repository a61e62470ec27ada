/*
 * Declares the bootloader command set: erasing, reading and programming nonvolatile memory,
 * writing RAM, starting code, setting protection and NAC/NAD values, CRC verification and chip ID
 * readout. Every member except SetNadForConnect and GetScheduleState returns a bool result, and
 * any data read comes back through out parameters.
 */
namespace GaldaTro.BootstrapLoader
{
    public interface IRenrizaCommands
    {
        bool EraseFull();
        bool EraseRange(uint start, uint end);
        bool ErasePage(uint start);
        bool ReadNvm(uint start, uint length, out byte[] data, bool silent);
        bool ProgramNvm(uint start, byte[] data, bool eot, bool setAddress);
        bool Read100Tp(byte page, out byte[] data);
        bool Program100Tp(byte page, byte[] data);
        bool ProgramNacNad(byte nac, byte nad);
        bool WriteRam(uint start, byte[] data, bool eot);
        bool Run(bool inNvm);
        bool ProtectionSet(byte pw);

        bool EnterBootLoader();
        bool SendEOT(uint length);
        XmcCommander.ScheduleState GetScheduleState();
        bool WaitForSchedule(uint timeout);

        bool GetNac(out byte Nac, out bool FastLIN);
        bool SetNac(byte Nac, bool FastLIN);
        bool GetNad(out byte Nad);
        bool SetNad(byte Nad);
        void SetNadForConnect(byte nad);
        /// <summary>
        /// This overload takes an array of expected CRCs starting at addr and returns the memory's
        /// own CRCs through nvmCrcs; the next one handles a single CRC.
        /// </summary>
        bool Verify(uint addr, uint[] crcs, out uint[] nvmCrcs);

        bool Verify(uint expectedCrc, out uint nvmCrc);
        bool ReadChipId(out uint chipId);
	}
}
