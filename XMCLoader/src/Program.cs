/*
 * Reads command-line options into local settings, checks that a firmware file was named and
 * exists, then hands PID, VID and logging to one Loader and runs a single update. The file is read
 * as gzip by default, or as hex with -NOZIP. Each kind of failure has its own exit code: 1 for -?,
 * 2 for no arguments or an unknown option, 10 to 14 for option or file errors, 20 for a failed
 * update, and 0 for success.
 */
namespace XMCLoader
{
    using System;
    using System.IO;

    using GaldaTro;

    /// <summary>
    /// Parses the command-line options and runs one update. It returns 0 on success and a nonzero
    /// code for each kind of failure.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            string hexFile = "";
            // Parsed and passed on, but the loaders place the CRC relative to the image start.
            UInt32 crcPos = 0xC000401C;
            // These defaults equal those the Loader constructor sets, so leaving out -PID or -VID
            // gives the same target either way.
            UInt32 USB_PID = 0x0081;
            UInt32 USB_VID = XmcCommander.EvtelorVid;

            // -Q turns off the loader's progress output and the final SUCCESS line.
            bool quietMode = false;
            bool noZip = false;
            // print the header
            PrintHeader();

            // help
            if (args.Length == 0)
            {
                PrintHelp();
                // Returns 2 both when there are no arguments and when an option is unknown.
                return 2;
            }

            // Options are handled left to right. The first bad option returns at once, and a
            // repeated option overrides the earlier one, so "-PID=10 -PID=20" ends with 0x20.
            foreach (var arg in args)
            {
                UInt32 val;
                // Options take the form -NAME=value. Only the first '=' splits, so a value may
                // contain '='.
                string[] str = arg.Split(new[] { '=' }, 2);

                // Only the option name is upper-cased, so "-fw=a.gz" matches -FW while the value
                // keeps its case.
                switch (str[0].ToUpper())
                {
                    case "-?":
                        PrintHelp();
                        return 1;

                    case "-FW":
                        // A -FW with no value or a missing file returns 10 here, before the
                        // remaining options are read.
                        if (str.Length != 2 || File.Exists(str[1]) == false)
                        {
                            Console.WriteLine("ERROR: hex file missing or not exist!");
                            PrintHelp();
                            return 10;
                        }
                        hexFile = str[1];
                        break;

                    case "-POS":
                        if ( str.Length != 2)
                        {
                            Console.WriteLine("ERROR: position of CRC32 table is wrong!");
                            PrintHelp();
                            return 11;
                        }
                        // Unlike -PID and -VID, this value is passed to ConvertHex exactly as
                        // written, with no 0x prefix added.
                        crcPos = Utils.ConvertHex(str[1]);
                        break;

                    case "-PID":
                    case "-VID":
                        if (str.Length != 2)
                        {
                            Console.WriteLine("ERROR: PID or VID value is missing!");
                            PrintHelp();
                            return 12;
                        }
                        // The value is read as hex, with or without 0x.
                        val = Utils.ConvertHex(str[1].StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? str[1] : "0x" + str[1]);
                        if (str[0].ToUpper() == "-VID")
                            USB_VID = val;
                        else
                            USB_PID = val;
                        break;

                    case "-Q":
                        quietMode = true;
                        break;

                    case "-NOZIP":
                        // With -NOZIP the file is read as hex by Load. Without it, the default is
                        // the gzip path.
                        noZip = true; 
                        break;

                    default:
                        Console.WriteLine("ERROR: unknown option '" + arg + "'");
                        Console.WriteLine("");
                        PrintHelp();
                        return 2;
                }
            }

            // hexFile is still empty only when no -FW option appeared, because -FW either sets it
            // or returns.
            if (hexFile == "")
            {
                Console.WriteLine("ERROR: missing firmware file name!");
                Console.WriteLine("");
                PrintHelp();
                return 13;
            }

            // This repeats the existence check just before any loader work, returning 14 if the
            // file is gone by now.
            if (File.Exists(hexFile) == false)
            {
                Console.WriteLine("ERROR: hex file does not exist!");
                PrintHelp();
                return 14;
            }

            Loader hexLoader = new Loader();
            // Cast to ushort. Values above 0xFFFF lose their upper bits.
            hexLoader.PID = (ushort)USB_PID;
            hexLoader.VID = (ushort)USB_VID;
            hexLoader.EnableLog = !quietMode;

            bool result;
            // Both paths receive the same crcPos and quietMode values, and only noZip decides
            // which loader method runs.
            if (noZip)
                result = hexLoader.Load(hexFile, crcPos, quietMode);
            else
                result = hexLoader.LoadZip(hexFile, crcPos, quietMode);

            if (result)
            { 
                if (quietMode == false)
                    Console.WriteLine("SUCCESS!");
                return 0;
            }

            // Every loader failure, such as no device found, an erase error or a CRC mismatch,
            // maps to this single code.
            return 20;
        }


        static void PrintHeader()
        {
            string version = "              ".Substring(0, (10 - "1.0.0.289".Length)) + "v1.0.0.289";
            Console.WriteLine("");
            Console.WriteLine("----------------------------------------------");
            Console.WriteLine("Firmware Update Tool " + version);
            Console.WriteLine("----------------------------------------------");
        }


        static void PrintHelp()
        {
            // The help text covers -FW, -PID, -VID and -Q. Main also accepts -?, -POS and -NOZIP.
            Console.WriteLine("Valid commands line arguments:");
            Console.WriteLine("");
            Console.WriteLine("-FW=\"hex_file_name\"      firmware file name");
            Console.WriteLine("");
            Console.WriteLine("Optional command line arguments:");
            Console.WriteLine("");
            Console.WriteLine("-PID=pid                 target device PID");
            Console.WriteLine("-VID=vid                 target device VID");
            Console.WriteLine("-Q                       quite mode");
            Console.WriteLine("");
            Console.WriteLine("hex_file_name  : defines the hex file for the download");
            Console.WriteLine("pid            : USB PID as hex number (default 0081)");
            Console.WriteLine("vid            : USB VID as hex number (default 0640)");
            Console.WriteLine("");
            Console.WriteLine("-------------------------------------------------------------------------------");
        }
    }
}
