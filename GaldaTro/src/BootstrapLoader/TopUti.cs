namespace GaldaTro.BootstrapLoader
{
    /// <summary>
    /// Codes of the V2 Fast-LIN loader used by RenrizaFastLin2.
    /// </summary>
    public static class TopUti
    {
        public enum Answer : byte
        {
            ScheduleTimeout = 0xCC      // preset while waiting; GetAnswer shows "timeout"
        }
    }

    public enum TopUtiCmd : byte
    {
        // The code fixes no value for the soft reset; 0x94 is used by no other V2 command.
        SoftReset = 0x94
    }
}
