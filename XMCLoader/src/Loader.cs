/*
 * Flashes firmware onto a device reached through XmcCommander, from either a hex file read by
 * HexFile (Load) or a gzip package with a small header (LoadZip). Both paths follow one order: get
 * the bootloader running (Start), Open, show flash info, compute a CRC32 and write it with a size
 * field into the image, erase, program 256-byte chunks, compare the device's CRC with the computed
 * one, then clear the update flag, reset and Close. Start tries the configured USB IDs, then two
 * stick PIDs, then a serial port found through WMI. Image state lives in fields (_hexFile for hex,
 * firmwareData, firmwareStart and the version fields for zip), so the CRC step must run after
 * loading and before programming. PID and VID are copied into _xc again on each Start and Open.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO.Ports;
using System.Management;
using System.Threading;

namespace XMCLoader
{
    using System.Diagnostics;
    using System.IO;

    using GaldaTro;
    using static GaldaTro.AppComponents;

    public class Loader
    {
        /// <summary>
        /// Start polls for this PID after triggering the bootloader and Open connects with it; the
        /// constructor defaults it to 0x0081.
        /// </summary>
        public ushort PID { get; set; }
        public ushort VID { get; set; }
        public bool EnableLog { get; set; }
        /// <summary>
        /// All device traffic goes through _xc; Start changes its PID while probing other IDs,
        /// which is why Start and Open reset it before use.
        /// </summary>
        private XmcCommander _xc;
        private HexFile _hexFile;
        /// <summary>
        /// Load rejects hex images whose lowest address differs from this value, and CalcCrc writes
        /// its four header fields at offsets 28 to 43 from it; the zip path uses firmwareStart
        /// instead.
        /// </summary>
        private uint appStartAddress = 0x0C020000;

        /// <summary>
        /// Set by GetPekPort and read by StartBootloaderPek as the serial port name, for example
        /// "COM5".
        /// </summary>
        private string _portText;
        /// <summary>
        /// MajorVersion, MinorVersion and SubVersion come from the zip header and are only printed
        /// by ShowInfo.
        /// </summary>
        private int MajorVersion;
        private int MinorVersion;
        private int SubVersion;
        private const string PidString = "PID_0A09";
        /// <summary>
        /// Payload of the last LoadZip call, starting at firmwareStart; CalcCrcZip writes the CRC
        /// and size fields into it before it is programmed, and it is set to null if LoadZip
        /// throws.
        /// </summary>
        private byte[] firmwareData;
        private uint firmwareStart;
        /// <summary>
        /// Only used for the Type line that ShowInfo prints.
        /// </summary>
        private bool isPekFirmware = false;

        /// <summary>
        /// The defaults match those in Program.Main. Start and Open copy PID and VID into _xc
        /// again, so values set after construction reach the device.
        /// </summary>
        public Loader()
        {
            PID = 0x0081;
            VID = XmcCommander.EvtelorVid;

            _hexFile = new HexFile();
            // XMC content with PlaceHolder 0xFF (set in Load) fills gaps between hex records
            // with the erased-flash value.
            _hexFile.Type = HexFile.ContentType.XmcContent;

            _xc = new XmcCommander();
            _xc.Timeout = 200;
            _xc.PID = PID;
            _xc.VID = VID;

            EnableLog = true;
        }

        /// <summary>
        /// Returns true at once if a device with PID and VID answers IsReady. Otherwise it tries
        /// the two stick PIDs in turn and, on a hit, asks that stick to start its bootloader; with
        /// no stick it tries the PEK serial path. After a trigger it polls for the configured PID
        /// for about 10 s.
        /// </summary>
        private bool Start()
        {           
            _xc.PID = PID;
            _xc.VID = VID;
            // A device that already answers with the configured IDs ends the search, so no trigger
            // is sent.
            if (_xc.IsReady())
                return true;

            // Only the PID is swapped here; VID keeps the value copied above.
            _xc.PID = XmcCommander.RenrizaStickPid;

            bool found = false;
            bool result = _xc.IsReady();
            if (!result)
            {
                _xc.PID = XmcCommander.RenrizaTestStickPid;
                result = _xc.IsReady();
            }

            if (result)
            {
                // disable log
                _xc.EnableLog = false;
                // Logging on _xc stays off for the rest of this run once switched off here.
                if (_xc.Open(1))
                {
                    Console.WriteLine("RENRIZA device found, start bootloader...");
                    found = _xc.StartBootloader();
                    _xc.Close();
                    // The configured PID is restored right after Close so the poll below looks for
                    // the bootloader, not the stick.
                    _xc.PID = PID;
                    found = true;
                }
            }
            else
            {
                // Neither stick PID answered, so the bootloader is triggered through a serial port
                // instead.
                found = StartBootloaderPek();
            }

            if (found)
            {
                Console.WriteLine("Bootloader started, wait until system enumerates...");

                _xc.PID = PID;
                // 100 polls with 100 ms sleeps give the device about 10 s to enumerate under the
                // configured PID.
                for (var i = 0; i < 100; i++)
                {
                    Thread.Sleep(100);
                    if (_xc.IsReady())
                        return true;
                }
                Console.WriteLine("TIMEOUT: The bootloader is not available.");
            }

            // Reached when no trigger succeeded or when the poll above timed out.
            Console.WriteLine("No device not found.\n" +
                              "Please restart your stick!");
            return false;
        }

        /// <summary>
        /// Programs an Intel-hex style image. It returns false on any failure, and every step after
        /// a failed one is skipped. crcPos and quiet are accepted but not used here. The log file
        /// is saved only on paths that reach the end.
        /// </summary>
        public bool Load(string hexFile, uint crcPos, bool quiet)
        {
            bool result = true;

            if (!File.Exists(hexFile))
            {
                Console.WriteLine("\nERROR: cannot open " + hexFile);
                return (false);
            }

            // These settings must be in place before _hexFile.Load reads the file.
            _hexFile.PlaceHolder = 0xFF;
            _hexFile.Alignment = 256;
            _hexFile.Name = hexFile;
            if (!_hexFile.Load())
            {
                Console.WriteLine("\nERROR: wrong hex file " + hexFile);
                Console.WriteLine("       " + _hexFile.LastErrorText);
                return false;
            }

            // _xc logging follows EnableLog while connecting; Start may switch it off, and it is
            // forced off before erasing.
            _xc.EnableLog = EnableLog;
            _xc.Timeout = 200;
            if (!Start())
                return false;

            if (Open() == false)
            {
                Console.WriteLine("\nERROR: cannot connect to device");
                return false;
            }

            ShowInfo(false);

            // ------------------------------
            // check hex file
            // ------------------------------
            if (_hexFile.LowestAddress != appStartAddress)
            {
                // Both address checks run even if the first fails; either one makes result false,
                // so erase, program and CRC steps are skipped, but the device is still closed and
                // the log saved below.
                Console.WriteLine("ERROR: invalid start address! It must be 0x" + appStartAddress.ToString("X8"));
                result = false;
            }
            if (_hexFile.HighestAddress < appStartAddress)
            {
                Console.WriteLine("ERROR: invalid end address! It must be higher as 0x" + appStartAddress.ToString("X8"));
                result = false;
            }

            // crcFile stays 0 when the address checks fail; it is only compared after a successful
            // program step.
            uint crcFile = 0;
            // Timing starts here, so the printed execution time covers CRC, erase, programming,
            // verification and reset but not the connection.
            DateTime time = DateTime.Now;
            // CalcCrc runs only when LowestAddress equals appStartAddress, so its byte offsets 28
            // to 43 line up with the fields it writes at appStartAddress + 28; it must run before
            // programming so the written image already carries the CRC and size.
            if (result)
            {
                // -------------------------
                // calculate firmware CRC32
                // -------------------------
                crcFile = Utils.Reverse(CalcCrc());


                // ------
                // erase
                // ------
                _xc.EnableLog = false;                
                Trace.WriteLine("erasing flash area...");
                if (EnableLog)
                    Console.Write("Erasing .");
                // Erases whole 4096-byte blocks from LowestAddress while below HighestAddress:
                // 0x0C020000 to 0x0C0217FF erases the blocks at 0x0C020000 and 0x0C021000.
                for (uint i = _hexFile.LowestAddress; i < _hexFile.HighestAddress; i += 4096)
                {
                    if (!Erase(i, 4096))
                    {
                        result = false;
                        break;
                    }
                    if (EnableLog)
                        Console.Write(".");
                }
                                
            }
            // ------------
            // program
            // ------------
            if ( result )
            {
                if ( EnableLog)
                    Console.Write("\nProgramming .");

                Trace.WriteLine("programming flash area...");
                for ( uint address = _hexFile.LowestAddress; address < _hexFile.HighestAddress; )
                {
                    // The loop advances by the length GetData returns rather than by a fixed 256.
                    byte [] data = _hexFile.GetData( address , 256 );
                    if ( _xc.Program( address , data ) == false )
                    {
                        Console.WriteLine("\nERROR: programming error at 0x" + address.ToString("X"));
                        result = false;
                        break;
                    }

                    address += (uint) data.Length;
                    if (EnableLog)
                        Console.Write(".");
                }
            }

            // -------------------
            // program crc32
            // -------------------
            if ( result)
            {
                if (EnableLog)
                    Console.Write("\nProgram CRC32");
                uint pcrc = 0;
                // ProgramCrc is given the range appStartAddress to HighestAddress and reports the
                // device's CRC in pcrc; a transfer failure and a mismatch with crcFile both fail
                // the load.
                if (_xc.ProgramCrc(appStartAddress, _hexFile.HighestAddress, out pcrc) == false)
                {
                    Console.WriteLine("\nERROR: CRC32 programming error");
                    result = false;                 
                }
                else if (pcrc == crcFile)
                    Console.WriteLine("\nThe calculated CRC32 value is    0x" + pcrc.ToString("X8"));
                else
                {
                    result = false;
                    Console.WriteLine("\nERROR: The firmware has calculated a different CRC32 value!");
                    Console.WriteLine("The firmware CRC32 is 0x" + pcrc.ToString("X8") + " expected value 0x" + crcFile.ToString("X8"));
                }
            }


            if ( result)
            {
                // The update flag is cleared and the device reset only after the CRC matched.
                result = _xc.ClearUpdateFlag();
                if (result == false)
                    Console.WriteLine("ERROR: cannot clear the Update Command Word");
            }

            if (result)
            {
                result = _xc.ExecuteReset();
                if (result == false)
                    Console.WriteLine("ERROR: cannot reset the target device");
            }

            if (EnableLog)
            {
                double time_diff = DateTime.Now.Subtract(time).TotalMilliseconds;
                Console.WriteLine("Execution time " + time_diff.ToString("N0") + "ms");
            }

            // Close runs on every path that got past Open, including failed ones, before the log
            // is saved.
            Close();

            Thread.Sleep(400);
            // save the status log
            CommonDataViewModel.SaveLogFile("status.log");
            return result;
        }


        /// <summary>
        /// Flashes a gzip package whose decompressed form starts with five 4-byte integers in
        /// machine byte order: type, major, minor and sub version, then start address; all bytes
        /// after them are the firmware image. No start-address check is made. Any exception,
        /// including one from a device step, is printed, firmwareData is cleared and false is
        /// returned without saving the log.
        /// </summary>
        public bool LoadZip(string zipFile, uint crcPos, bool quiet)
        {
            uint pcrc = 0;
            try
            {
                // The using blocks dispose both streams on every return, including the early ones
                // after Start or Open fail.
                using (var SourceStream = new FileStream(zipFile, FileMode.Open, FileAccess.Read))
                {
                    using (var decompressionStream = new GZipStream(SourceStream, CompressionMode.Decompress))
                    {
                        byte[] b = new byte[4];
                        decompressionStream.Read(b, 0, 4);
                        int type = BitConverter.ToInt32(b, 0);
                        // This type value marks a PEK image. Any other value is shown as RENRIZA and
                        // handled the same way.
                        isPekFirmware = (type == 11223344);
                        decompressionStream.Read(b, 0, 4);
                        MajorVersion = BitConverter.ToInt32(b, 0);
                        decompressionStream.Read(b, 0, 4);
                        MinorVersion = BitConverter.ToInt32(b, 0);
                        decompressionStream.Read(b, 0, 4);
                        SubVersion = BitConverter.ToInt32(b, 0);
                        decompressionStream.Read(b, 0, 4);
                        firmwareStart = BitConverter.ToUInt32(b, 0);
                        // The rest of the stream is buffered in memory so its full length is known
                        // before firmwareData is sized.
                        var st = new MemoryStream();
                        decompressionStream.CopyTo(st);
                        firmwareData = new byte[st.Length];
                        st.Seek(0, SeekOrigin.Begin);
                        int readbytes = st.Read(firmwareData, 0, firmwareData.Length);
                        Trace.WriteLine("Read bytes: " + readbytes);
                        uint crcFile = 0;
                        DateTime time = DateTime.Now;
                        // lastaddress is inclusive: start 0x0C020000 with 0x5000 bytes gives
                        // 0x0C024FFF.
                        var lastaddress = (uint)(firmwareStart + firmwareData.Length - 1);

                        _xc.EnableLog = EnableLog;
                        _xc.Timeout = 200;
                        if (!Start())
                            return false;

                        if (Open() == false)
                        {
                            Console.WriteLine("\nERROR: cannot connect to device");
                            return false;
                        }
                        // ShowInfo reads firmwareStart and firmwareData, so it must follow the
                        // header parsing above.
                        ShowInfo(true);
                        // CalcCrcZip next stores CRC and size in firmwareData at offsets 28 to 43,
                        // so those values are part of what gets programmed.
                        bool result = true;
                        // crc
                        crcFile = Utils.Reverse(CalcCrcZip());

                        // erase
                        _xc.EnableLog = false;
                        Trace.WriteLine("erasing flash area...");
                        if (EnableLog)
                            Console.Write("Erasing .");
                        // This path erases in 16384-byte blocks, up to the block holding lastaddress.
                        for (uint i = firmwareStart; i <= lastaddress; i += 16384)
                        {
                            // With the example above, i takes 0x0C020000 and 0x0C024000, so two
                            // 16384-byte blocks are erased.
                            if (!Erase(i, 16384))
                            {
                                result = false;
                                break;
                            }
                            if (EnableLog)
                                Console.Write(".");
                        }
                        // program
                        if (result)
                        {
                            if (EnableLog)
                                Console.Write("\nProgramming .");
                            Trace.WriteLine("programming flash area...");
                            // Every chunk sent is exactly 256 bytes and is written at
                            // firmwareStart plus its offset.
                            for (uint j = 0; j < firmwareData.Length; j += 256)
                            {
                                var data = new byte[256];
                                for (var x = 0; x < 256; x++)
                                {
                                    // Bytes past the end are sent as 0: 0x1010 bytes give 17
                                    // chunks, the last holding 16 data bytes and 240 zeros.
                                    if (j + x < firmwareData.Length)
                                        data[x] = (firmwareData[j + x]);
                                    else
                                        data[x] = 0;
                                }

                                if (_xc.Program(firmwareStart + j, data) == false)
                                {
                                    Console.WriteLine("\nERROR: programming error at 0x" + (firmwareStart + j).ToString("X8"));
                                    result = false;
                                    break;
                                }
                                if (EnableLog)
                                    Console.Write(".");
                            }
                        }
                        // crc
                        if (result)
                        {
                            if (EnableLog)
                                Console.Write("\nProgram CRC32");
                            // The device is given the same inclusive range, firmwareStart to
                            // lastaddress, that CalcCrcZip hashed.
                            if (_xc.ProgramCrc(firmwareStart, lastaddress, out pcrc) == false)
                            {
                                Console.WriteLine("\nERROR: CRC32 programming error");
                                result = false;
                            }
                            else if (pcrc == crcFile)
                                Console.WriteLine("\nThe calculated CRC32 value is    0x" + pcrc.ToString("X8"));
                            else
                            {
                                result = false;
                                Console.WriteLine("\nERROR: The firmware has calculated a different CRC32 value!");
                                Console.WriteLine("The firmware CRC32 is 0x" + pcrc.ToString("X8") + " expected value 0x" + crcFile.ToString("X8"));
                            }
                        }


                        if (result)
                        {
                            result = _xc.ClearUpdateFlag();
                            if (result == false)
                                Console.WriteLine("ERROR: cannot clear the Update Command Word");
                        }

                        if (result)
                        {
                            result = _xc.ExecuteReset();
                            if (result == false)
                                Console.WriteLine("ERROR: cannot reset the target device");
                        }

                        if (EnableLog)
                        {
                            double time_diff = DateTime.Now.Subtract(time).TotalMilliseconds;
                            Console.WriteLine("Execution time " + time_diff.ToString("N0") + "ms");
                        }

                        Close();

                        Thread.Sleep(400);
                        // save the status log
                        CommonDataViewModel.SaveLogFile("status.log");
                        return result;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("ERROR: " + ex.Message);
                // Clearing firmwareData drops a partly read image so it is not kept after a failed
                // load.
                firmwareData = null;
            }
            return false;
        }

        /// <summary>
        /// Memory settings are requested from the device even when EnableLog is false; only the
        /// printing depends on it. With zipFile true it reads firmwareStart and firmwareData, which
        /// LoadZip must have set.
        /// </summary>
        private void ShowInfo(bool zipFile)
        {
            XmcCommander.MemoryInfo info = _xc.GetMemorySettings();
            if (EnableLog)
            {
                Console.WriteLine("\nCurrent flash information");
                Console.WriteLine("-------------------------");
                Console.WriteLine("The flash start address is       0x" + info.FlashStartAddress.ToString("X8"));
                Console.WriteLine("The flash end address is         0x" + info.FlashEndAddress.ToString("X8"));
                Console.WriteLine("The application start address is 0x" + info.ApplicationStartAddress.ToString("X8"));
                Console.WriteLine("The flash CRC32 address is       0x" + info.FlashCrcAddress.ToString("X8"));
                Console.WriteLine("The reference CRC32 value is     0x" + info.ReferenceCrc.ToString("X8"));
                Console.WriteLine("The internal CRC32 value is      0x" + info.InternalCrc.ToString("X8"));
                Console.WriteLine("\nUpdate Firmware information");
                Console.WriteLine("---------------------------");

                if (zipFile)
                {
                    Console.WriteLine("The lowest address is            0x" + firmwareStart.ToString("X8"));
                    // For the zip image this prints firmwareStart plus length, the address just
                    // past the last byte.
                    Console.WriteLine("The highest address is           0x" + (firmwareStart + firmwareData.Length).ToString("X8"));
                    Console.WriteLine("Type is                          " + (isPekFirmware ? "PEK" : "RENRIZA"));
                    Console.WriteLine("Version is                       " + MajorVersion + "." + MinorVersion + "." + SubVersion);
                    Console.WriteLine("Start address is                 0x" + firmwareStart.ToString("X8"));
                    Console.WriteLine("Size is                          0x" + firmwareData.Length.ToString("X8"));
                }
                else
                {
                    Console.WriteLine("The lowest address is            0x" + _hexFile.LowestAddress.ToString("X8"));
                    Console.WriteLine("The highest address is           0x" + _hexFile.HighestAddress.ToString("X8"));
                }
            }
        }

        /// <summary>
        /// Computes an MSB-first CRC-32 with polynomial 0x04C11DB7, start value 0xFFFFFFFF and
        /// final inversion over the bytes from LowestAddress to HighestAddress inclusive, then
        /// passes it through Utils.Reverse. The returned value is also written into the hex image
        /// with the size field, so the programmed image carries it.
        /// </summary>
        private uint CalcCrc()
        {
            var crc = 0xFFFFFFFF;
            uint adr = 0;
            Trace.WriteLine("Calculate CRC for 0x" + _hexFile.LowestAddress.ToString("X8") + " - 0x" + _hexFile.HighestAddress.ToString("X8"));

            // One is added because HighestAddress is the last byte: 0x0C020000 to 0x0C0217FF gives
            // 0x1800 bytes.
            byte[] data = _hexFile.GetData(_hexFile.LowestAddress, _hexFile.HighestAddress - _hexFile.LowestAddress + 1);
            foreach (var t in data)
            {
                byte x = 0;
                // Offsets 28 to 43 are fed in as zero bytes rather than skipped, so the CRC does
                // not depend on the four fields written below and is unchanged after they are
                // filled in.
                if (adr < 28 || adr > 43)
                    x = t; // do not include the CRC or Size in calculation of CRC

                for (uint i = 0x80; i != 0; i >>= 1)
                {
                    // bit is the outgoing top bit XORed with the current data bit; when set, the
                    // polynomial is applied after the shift.
                    var bit = crc & 0x80000000;
                    crc <<= 1;
                    if ((x & i) != 0)
                        bit ^= 0x80000000;
                    if (bit != 0)
                        crc ^= 0x4C11DB7;
                }
                adr++;
            }

            crc ^= 0xFFFFFFFF;
            crc = Utils.Reverse(crc);

            // save the crc value
            {
                var data32 = new byte[4];
                _xc.Uint32ToBytes(crc, data32, 0);
                _hexFile.SetData(appStartAddress + 28, data32); //CRC

                _xc.Uint32ToBytes(0, data32, 0);
                _hexFile.SetData(appStartAddress + 32, data32); // RESERVED

                // The size field holds HighestAddress + 1, the address just past the image, for
                // example 0x0C021800 for an image ending at 0x0C0217FF.
                _xc.Uint32ToBytes(_hexFile.HighestAddress + 1, data32, 0);
                _hexFile.SetData(appStartAddress + 36, data32); // Size

                _xc.Uint32ToBytes(0, data32, 0);
                _hexFile.SetData(appStartAddress + 40, data32); // RESERVED

                Console.WriteLine("The calculated CRC32 value is    0x" + crc.ToString("X8"));
                Console.WriteLine(" ");
                return crc;
            }
        }

        /// <summary>
        /// Computes the same CRC as CalcCrc, but over firmwareData with offsets 28 to 43 counted
        /// from its first byte, and copies the four fields straight into firmwareData instead of a
        /// hex image.
        /// </summary>
        private uint CalcCrcZip()
        {
            var crc = 0xFFFFFFFF;
            uint adr = 0;
            Trace.WriteLine("Calculate CRC for 0x" + firmwareStart.ToString("X8") + " - 0x" + (firmwareStart + firmwareData.Length - 1).ToString("X8"));

            foreach (var t in firmwareData)
            {
                byte x = 0;
                if (adr < 28 || adr > 43)
                    x = t; // do not include the CRC or Size in calculation of CRC

                for (uint i = 0x80; i != 0; i >>= 1)
                {
                    var bit = crc & 0x80000000;
                    crc <<= 1;
                    if ((x & i) != 0)
                        bit ^= 0x80000000;
                    if (bit != 0)
                        crc ^= 0x4C11DB7;
                }
                adr++;
            }

            crc ^= 0xFFFFFFFF;
            crc = Utils.Reverse(crc);

            // save the crc value
            {
                var data32 = new byte[4];
                _xc.Uint32ToBytes(crc, data32, 0);
                // CopyTo throws if firmwareData is shorter than 44 bytes; the catch in LoadZip
                // then reports it.
                data32.CopyTo(firmwareData, 28); //CRC

                _xc.Uint32ToBytes(0, data32, 0);
                data32.CopyTo(firmwareData, 32); // RESERVED

                // firmwareStart plus length is the address just past the image, the same meaning
                // as HighestAddress + 1 on the hex path.
                _xc.Uint32ToBytes((uint)(firmwareStart + firmwareData.Length), data32, 0);
                data32.CopyTo(firmwareData, 36); // Size

                _xc.Uint32ToBytes(0, data32, 0);
                data32.CopyTo(firmwareData, 40); // RESERVED

                Console.WriteLine("The calculated CRC32 value is    0x" + crc.ToString("X8"));
                Console.WriteLine(" ");
                return crc;
            }
        }

        /// <summary>
        /// Returns false after printing the address if the device reports an erase failure.
        /// </summary>
        private bool Erase(uint start, uint length)
        {
            if (_xc.Erase(start, length) == false)
            {
                Console.WriteLine("\nERROR: erasing error at 0x" + start.ToString("X8"));
                return false;
            }
            return true;
        }


        /// <summary>
        /// A port matches only if the caption contains "(COM" and the device ID contains "USB", the
        /// VID string and PidString. A device with matching IDs but no COM caption is only traced,
        /// and the method still returns false.
        /// </summary>
        public bool IsPekPort(String caption, String deviceId)
        {
            if (caption.Contains("(COM"))
            {
                Trace.WriteLine("CAPTION: " + caption + ", DEVICE: " + deviceId);
                if (deviceId.Contains("USB") &&
                    deviceId.Contains("VID_0640") &&
                    deviceId.Contains(PidString))
                    return true;
            }
            else if (deviceId.Contains("VID_0640") &&
                    deviceId.Contains(PidString))
                Trace.WriteLine("CAPTION: " + caption + ", DEVICE: " + deviceId);
            return false;
        }

        /// <summary>
        /// Takes the last space-separated word and, if it starts with "(", drops its first and last
        /// characters: "USB Serial Device (COM5)" gives "COM5".
        /// </summary>
        private string ParseCom(string s)
        {
            string token = "";
            string[] strSplit = s.Split(new char[1] { ' ' });
            token += strSplit[strSplit.Length - 1];
            if (token.StartsWith("("))
            {
                token = token.Substring(1, token.Length - 2);
            }
            return token;
        }

        public string GetPekPort()
        {
            // query the com ports
            Trace.WriteLine("SCAN for COM ports...");
            try
            {

                // ConfigManagerErrorCode = 0 limits the query to devices Windows reports as
                // working.
                using var mgmtObjSearcher =
               new ManagementObjectSearcher("root\\CIMV2",
               "SELECT * FROM Win32_PnPEntity WHERE ConfigManagerErrorCode = 0");

                using var queryResults = mgmtObjSearcher.Get();
                foreach (ManagementObject queryObj in queryResults)
                {
                    var caption = queryObj["Caption"];
                    var deviceId = queryObj["DeviceID"];

                    var id = deviceId == null ? "---" : deviceId.ToString();
                    var description = caption == null ? "---" : caption.ToString();

                    // The first matching entry wins and its COM name is stored in _portText as
                    // well as returned; with no match or a ManagementException, null is returned
                    // and _portText is left as it was.
                    if (caption != null && IsPekPort(description, id))
                    {
                        Trace.WriteLine("found " + description + " on " + id);
                        _portText = ParseCom(description);
                        return _portText;
                    }
                }

            }
            catch (ManagementException e)
            {
                Trace.WriteLine("An error occurred while querying for WMI data: " + e.Message);
            }
            return null;
        }

        private bool StartBootloaderPek()
        {
            // _portText is cleared first so a port found by an earlier call is not reused when
            // this scan finds none.
            _portText = "";
            GetPekPort();

            if (string.IsNullOrEmpty(_portText))
                return false;

            bool ret = false;
            Console.WriteLine("PEK device found, start bootloader...");
            try
            {
                // The port runs at 115200 baud, 8 data bits, no parity, one stop bit, with RTS/CTS
                // flow control; using disposes it even when Write throws.
                using var serialPort = new SerialPort(_portText, 115200, Parity.None, 8, StopBits.One)
                {
                    Handshake = Handshake.RequestToSend,
                    WriteTimeout = 100,
                    ReadTimeout = 100,
                    WriteBufferSize = 1000,
                    ReadBufferSize = 1000
                };

                serialPort.Open();
                Trace.WriteLine("connected to " + _portText);
                byte[] readMsg = { 0x02, 0x07, 0x00, 0xff, 0xff, 0xff, 0xff, 0, 0, 0, 0, 0, 0, 0, 0 };
                serialPort.Write(readMsg, 0, readMsg.Length);
                // ret turns true once the message is written; no reply from the device is read.
                ret = true;
                // The pause before Close gives the written bytes time to go out.
                Thread.Sleep(100);
                serialPort.Close();
            }
            catch (UnauthorizedAccessException)
            {
                // Each failure is printed and leaves ret false, so Start goes on to report no
                // device.
                Console.WriteLine("UnauthorizedAccessException, access is denied to the port" + _portText + ".", "COM Port Open Error");
            }
            catch (InvalidOperationException)
            {
                Console.WriteLine("InvalidOperationException, the port " + _portText + " is already open.", "COM Port Open Error");
            }
            catch (Exception ex)
            {
                Console.WriteLine(_portText + ": " + ex.Message, "COM Port Open Error");
            }
            return ret;
        }


        /// <summary>
        /// start the bootloader application 
        /// </summary>
        private void StartBootloader()
        {
            // Triggers the bootloader through the stick PID, then polls Open up to 50 times, 200
            // ms apart (about 10 s). Open switches _xc back to PID and VID, so these IDs only
            // apply to the first Open(1). Success and failure are only printed; nothing is
            // returned.
            _xc.VID = XmcCommander.EvtelorVid;
            _xc.PID = XmcCommander.RenrizaStickPid;

            Console.WriteLine("Bootloader is not running!");
            if (_xc.Open(1))
            {
                // Command logging is set to TleFirmware mode for the stick session; a later
                // successful Open sets it to Disabled.
                UsbComm.LogMode = UsbComm.CommandoLogMode.TleFirmware;

                Console.WriteLine("Connect to stick and start the bootloader...");

                bool result = _xc.StartBootloader();
                _xc.Close();
                if (result == false)
                    Console.WriteLine("ERROR: cannot start the bootloader!");
                else
                {
                    Console.WriteLine("Wait until Windows enumerating the Bootloader!");
                    for (int i = 0; i < 50; i++)
                    {
                        Thread.Sleep(200);
                        if (Open() == true)
                        {
                            Console.WriteLine("Bootloader started.");
                            // The connection only confirms that the bootloader has enumerated; it
                            // is closed again at once.
                            Close();
                            return;
                        }
                    }
                }
                Console.WriteLine("ERROR: cannot start the bootloader...");
            }
        }

        /// <summary>
        /// Connects with Open(0) using the configured IDs, which undoes any PID change Start made;
        /// on success command logging is turned off.
        /// </summary>
        private bool Open()
        {
            _xc.PID = PID;
            _xc.VID = VID;
            bool result = _xc.Open(0);
            if (result)
            {
                UsbComm.LogMode = UsbComm.CommandoLogMode.Disabled;
                return true;
            }
            return false;
        }

        private void Close()
        {
            _xc.Close();
        }
    }
}
