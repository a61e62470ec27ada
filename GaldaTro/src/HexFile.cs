using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;

using static GaldaTro.AppComponents;

namespace GaldaTro
{
    /// <summary>
    /// Holds one firmware image: hex lines, scanned address range and a paged container. The layout
    /// depends on Type and on the configured protocol version.
    /// </summary>
    public class HexFile
    {
        public enum ContentType { RamContent, XmcContent, NvmContent, NvmContentWithNacNad };
        
        private NvmContent _nvm;
        private bool _loaded;
        private List<string> _hexLines;       // container for hex file lines
        private uint _startAddress;           // start address defined in hex file
        private uint _lowestAddress;          // lowest address defined in hex file
        private uint _highestAddress;         // highest address defined in hex file
        
        private ContentType _type = ContentType.NvmContentWithNacNad;
        public ContentType Type
        {
            get => _type;
            // Changing the type drops the container, so CreateFile or Load must run again. Until
            // then Load(byte[]) returns false and the other accessors dereference null.
            set
            { if (value != _type)
                { _type = value; _nvm = null;} 
            }
        } 
        // configuration parameter

        public string Name { get; set; }        // the complete path to the file
        public byte PlaceHolder { get; set; }   // placeholder byte used when creating an image 

        public uint LowestAddress { get => _lowestAddress; }
        public uint HighestAddress { get => _highestAddress; }
        public uint RealLength { get; private set; }

        public string LastErrorText { get; set; }
        public bool IsLoaded { get => _loaded; }

        /// <summary>
        /// the following are only available for file types ContentType.NvmContentWithNacNad
        /// </summary>
        public byte Nac
        {
           get => _nacNad[0];
           set 
           {   _nacNad[0] = value;
               // Recomputes both complements and, in V1 when the range ends on the last NVM byte,
               // rewrites them in the container.
               if (_type == ContentType.NvmContentWithNacNad) UpdateNacNad();
           }
        }
        public byte Nad
        {
            get => _nacNad[2];
            set
            {
                _nacNad[2] = value;
                if (_type == ContentType.NvmContentWithNacNad) UpdateNacNad();
            }
        }

        /// <summary>
        /// Four bytes as stored at the end of NVM in V1: NAC, its complement, NAD, its complement.
        /// The defaults 0x7F and 0x80 already form such pairs.
        /// </summary>
        private byte[] _nacNad = new byte[] { 0x7F, 0x80, 0x7F, 0x80 };      // containes NAC and NAD

        /// <summary>
        /// the following is for RAM content (XMC) only
        /// </summary>
        public uint Alignment
        {   get => _alignment; 
            // Accepts only 0 or a power of two: 128 has one bit set and is taken, 96 has two and
            // is ignored, keeping the previous value. Load uses the value minus 1 as a mask and
            // skips rounding for 0.
            set
            {   // only use numbers with single bit set
                uint bits = value;
                uint noOfBits = 0;
                while (bits != 0)
                {   noOfBits += bits & 1;
                    bits >>= 1;
                }
                if (noOfBits < 2) _alignment = value;
            }
        }
        private uint _alignment = 128;

        public HexFile()
        {   
            Name = null;
            PlaceHolder = 0x00;
            _loaded = false;
            Alignment = 128;
        }

        /// <summary>
        /// constructor used to create image file in main memory
        /// </summary>
        /// <param name="startAddress"></param>
        /// <param name="size"></param>
        public HexFile(uint startAddress, uint size, byte placeholder)
        {
            Name = null;
            PlaceHolder = placeholder;
            _loaded = false;
            Alignment = 128;
            // Rounds out to 4 KB boundaries: start 0x10100 with size 0x200 gives 0x10000..0x10FFF.
            // Size must be at least 1, since 0 puts the end one below start.
            uint lowestAddress = startAddress & ~0xFFFu;
            uint highestAddress = (startAddress + size - 1) | 0xFFFu;
            _lowestAddress = lowestAddress;
            _highestAddress = highestAddress;
            // create NVM
            _nvm = new NvmContent();
            // highest - lowest + 1 is a whole number of 4 KB pages, so this gives that count
            // exactly: (0xFFF + 0xFFF) / 0x1000 = 1.
            _nvm.Allocate(lowestAddress, (highestAddress - lowestAddress + 4096 - 1) / 4096, 32, 128, PlaceHolder); // create empty required size
            UpdateNacNad();
        }

        /// <summary>
        /// Create a Hex file for Ram or Xmc content type - usually done on save only.
        /// For boot loader content it is created by loading from flash.
        /// </summary>
        /// <param name="start"></param>
        /// <param name="size"></param>
        public void CreateFile(uint start, uint size)
        {
            _nvm = new NvmContent();
            if (_type == ContentType.XmcContent)
            {
                uint lowestAddress = start & ~0xFFu;
                uint highestAddress = (start + size - 1) | 0xFFu;
                // XMC rounds to 256 bytes and uses 16 KB pages: start 0x0C000000 with size 0x5000
                // ends at 0x0C004FFF and needs (0x4FFF + 0x3FFF) / 0x4000 = 2 pages.
                _nvm.Allocate(lowestAddress, (highestAddress - lowestAddress + 16384 - 1) / 16384, 64, 256, PlaceHolder); // create empty required size
            }
            else if (_type == ContentType.RamContent)  // set only as part of loss of connection
            {             
                _nvm.Allocate(start, 1, 1, size, PlaceHolder); // create always in size of NVM content
            }
            else
            {
                uint lowestAddress = start & ~0xFFFu;
                // V2 files keep NAC/NAD at NvmStart - 4, so one extra 4 KB page is added below the
                // rounded start. A start below 4096 makes this subtraction wrap.
                if (AppComponents.RenrizaConfiguration.Protocol == Settings.RenrizaProtocol.V2) lowestAddress -= 4096;
                uint highestAddress = (start + size - 1) | 0xFFFu;
                _nvm.Allocate(lowestAddress, (highestAddress - lowestAddress + 4096 - 1) / 4096, 32, 128, PlaceHolder); // create empty required size
            }
        }

        /// <summary>
        /// Write data into container
        /// </summary>
        /// <param name="address"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        public bool SetData(uint address, byte[] data)
        {
            return _nvm.Write(address, data);
        }

        /// <summary>
        /// get data from container
        /// </summary>
        /// <param name="address"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public byte[] GetData(uint address, uint length)
        {
            // Only the Load methods set _loaded, so after the constructor or CreateFile plus
            // SetData this still returns null.
            if (_loaded) return _nvm.Read(address, length);
            else return null;
        }

        /// <summary>
        /// fill file container with binary data
        /// used to create content of device before flashing , protection of data on host
        /// </summary>
        /// <param name="img"></param>
        /// <param name="startAddress"></param>
        /// <returns></returns>
        public bool Load(byte[] img, uint startAddress)         // Load an image from the device
        {
            if (_nvm == null) return false;
            LastErrorText = "";
            // IsLoaded is set before the write and stays true when Write returns false.
            _loaded = true;
            return _nvm.Write(startAddress, img);
        }

        /// <summary>
        /// Read hex file and create pages filled with 'placeholder' if required
        /// </summary>
        public bool Load()
        {   // initialise object
            // Defaults and a fresh container are set before any check, so a failed load never
            // keeps the previous file's image or NAC/NAD.
            LastErrorText = "";
            _loaded = false;
            _nacNad[0] = 0x7F;
            _nacNad[1] = (byte)~_nacNad[0];
            _nacNad[2] = 0x7F;
            _nacNad[3] = (byte)~_nacNad[2];
            _hexLines = new List<string>(5000);

            _nvm = new NvmContent();                   // create new empty nvm type container
            // parameter check
            if (Name == null || !File.Exists(Name))
            {  LastErrorText = "invalid file name";
               return false;
            }
            // read lines
            if (!ReadFile()) return false;
            // After the scan, in V2 a range starting at the NAC/NAD word, NvmStart - 4, begins 4
            // bytes higher; CreateImage keeps that word out of the container.
            if (!ScanFile()) return false;

            // reduce lowest address to protocol start
            if ((AppComponents.RenrizaConfiguration.Protocol == Settings.RenrizaProtocol.V2) && (_lowestAddress == AppComponents.RenrizaConfiguration.NvmStart - 4))
            {   _lowestAddress += 4;
            }
            // round start and end address to minimum alignment size for use in writing flash
            if (_alignment != 0)
            {
                // With 128 the mask is 0x7F, so a range 0x1234..0x12F5 becomes 0x1200..0x12FF.
                uint mask = _alignment - 1;
                _lowestAddress &= ~mask;
                _highestAddress |= mask;
            }

            if (_type == ContentType.XmcContent)
            {   // min address
                // A file without data records leaves the scan at lowest 0xFFFFFFFF and highest 0.
                // After rounding lowest is still above highest, so the first test rejects it.
                if ((_lowestAddress >= _highestAddress) || (_lowestAddress < 0x0C000000)) 
                {
                    LastErrorText = "invalid address range (outside of flash)";
                    return false;
                }
                uint lowestAddress = _lowestAddress & ~0xFFu;
                uint highestAddress = (_highestAddress) | 0xFFu;
                _nvm.Allocate(lowestAddress, (highestAddress - lowestAddress + 16384 - 1) / 16384, 64, 256, PlaceHolder); // create empty required size in pages of 16kB
            }
            else
            {
                // RAM content skips the range test and only gets the 4 KB layout.
                if (_type != ContentType.RamContent)
                {   // NVM content, with and without NacNad
                    if ((_lowestAddress >= _highestAddress) || ((!RenrizaConfiguration.IsInNvm(_lowestAddress, _highestAddress) && (!RenrizaConfiguration.IsInRam(_lowestAddress, _highestAddress))) ))
                    {
                        LastErrorText = "invalid address range (outside of RAM and NVM)";
                        return false;
                    }
                }
                uint lowestAddress = _lowestAddress & ~0xFFFu;
                uint highestAddress = (_highestAddress) | 0xFFFu;
                _nvm.Allocate(lowestAddress, (highestAddress - lowestAddress + 4096 - 1) / 4096, 32, 128, PlaceHolder); // create empty required size
            }

            // create image
            if (!CreateImage()) return false;
            _loaded = true;
            return true;
        }

        // check for NAC NAD content in the hexfile - following V1.1 format
        // defines the type of Hex files depending on address ranges

        public void CheckForNacNad()
        {
            if (AppComponents.RenrizaConfiguration.IsInNvm(_lowestAddress, _highestAddress))
            {
                // A range reaching the last NVM byte is taken to carry NAC/NAD. Its last 4 bytes
                // are read from the container and the complements recomputed, so stored
                // complements are ignored. A range outside NVM leaves the type unchanged. Call
                // only after Load has filled the container.
                if (_highestAddress >= (AppComponents.RenrizaConfiguration.NvmStart + AppComponents.RenrizaConfiguration.NvmSize - 1))
                {
                    _type = ContentType.NvmContentWithNacNad;
                    _nacNad = _nvm.Read(AppComponents.RenrizaConfiguration.NvmStart + AppComponents.RenrizaConfiguration.NvmSize - 4, 4);
                    _nacNad[1] = (byte)~_nacNad[0];
                    _nacNad[3] = (byte)~_nacNad[2];
                }
                else
                {   _type = ContentType.NvmContent;
                }
            }
        }

        /// <summary>
        /// save the container content as hex file
        /// </summary>
        /// <param name="start"></param>
        /// <param name="binary"></param>
        /// <returns></returns>
        public bool Save(uint start, byte[] binary)
        {   // store binary data as Intel Hex file
            LastErrorText = "";
            try
            {   using StreamWriter sw = new StreamWriter(Name);
                // insert nac & nad info in V2 protocol files
                if ((_type != ContentType.RamContent) && (AppComponents.RenrizaConfiguration.Protocol == Settings.RenrizaProtocol.V2))
                {   // Intel section with NAC and NAD followed by regular data
                    // Puts the NAC/NAD record first in V2 files. Its values come from
                    // RenrizaConfiguration, not from Nac and Nad of this object.
                    WriteExtAddressRecord(sw, AppComponents.RenrizaConfiguration.NvmStart - 4 );
                    byte[] record = new byte[8];
                    record[0] = 4;
                    record[1] = (byte)(((AppComponents.RenrizaConfiguration.NvmStart - 4) & 0xFFFF) >> 8);   // low address
                    record[2] = (byte)((AppComponents.RenrizaConfiguration.NvmStart - 4) & 0xFF);   // low address
                    record[3] = 0;   // normal type
                    record[4] = 0;   // NAC + NAD
                    record[5] = 0;   // NAC + NAD
                    record[6] = AppComponents.RenrizaConfiguration.Nac;
                    record[7] = AppComponents.RenrizaConfiguration.Nad;
                    WriteRecord(sw, record);
                }
                // Write hex file - without NAC/NAD info
                if (start > 0xFFFF) WriteExtAddressRecord(sw, start);  // ammend upper address bits
                uint lowWord = start & 0xFFFF;
                int index = 0;
                // An empty binary yields only the optional NAC/NAD record and the EOF record.
                while(index < binary.Length)
                {
                    uint length = (uint)(binary.Length - index);
                    if (length > 16) length = 16;
                    // A record never crosses a 64 KB boundary: with lowWord 0xFFF8 and 20 bytes
                    // left, only 8 go into this record.
                    if ((lowWord + length) > 0x10000) length = 0x10000 - lowWord; // only for PC bootloader which has flash up to 0x10100 
                    byte[] record = new byte[length + 4];
                    record[0] = (byte)length;   // length
                    record[1] = (byte)(lowWord >> 8);   // low address
                    record[2] = (byte)(lowWord & 0xFF);   // low address
                    record[3] = 0;   // normal type
                    for ( int i = 0; i < length; i++) record[4 + i] = binary[index++];
                    WriteRecord(sw, record);
                    lowWord += length;

                    // The extended address record keeps only the upper 16 bits, so adding 0x10000
                    // to an unaligned start still names the next segment: 0x1FFF8 becomes 0x2FFF8,
                    // written as 0x0002. When the data ends exactly on a boundary this record is
                    // still written before the EOF record.
                    if (lowWord >= 0x10000)
                    {   // jum now to next address boundary
                        start += 0x10000;
                        lowWord -= 0x10000;
                        WriteExtAddressRecord(sw, start);  // ammend upper address bits
                    }
                   
                }
                // write eof
                WriteEof(sw);                              // Write End of file record :00000001FF
                sw.Close();
            }
            catch (Exception e)
            {   Trace.WriteLine("ERROR: cannot write hex file\n" + e.Message);
                LastErrorText = e.Message;
                return false;
            }
            return true;
        }

        // methods
        /// <summary>
        /// get the state of a page
        /// </summary>
        /// <returns></returns>
        public NvmContent.NvmState GetPageState(uint address)
        {
            return _nvm.PageState(address);
        }
        /// <summary>
        /// get the state of a sector
        /// </summary>
        /// <returns></returns>
        public NvmContent.NvmState GetSectorState(uint address)
        {
            return _nvm.SectorState(address);
        }

        /// <summary>
        /// return crc value of a page - used for stored content only (NVM and XMC flash)
        /// </summary>
        /// <param name="address"></param>
        /// <returns>crc or undefined</returns>
        public uint GetPageCrc(uint address, NvmContent.CrcType crc)
        {   return _nvm.PageCrc(address, crc);
        }

        /// <summary>
        /// return crc value of entire content - used for RAM content only
        /// </summary>
        public uint GetDeviceCrc(NvmContent.CrcType crc)
        {
            return _nvm.DeviceCrc(crc);
        }

        /// <summary>
        /// write Intel Hex End of File record
        /// </summary>
        /// <param name="sw"></param>
        private void WriteEof( StreamWriter sw)
        {
            byte[] record = new byte[4];
            record[0] = 0x00;
            record[1] = 0x00;
            record[2] = 0x00;
            record[3] = 0x01;
            WriteRecord(sw, record);
        }

        /// <summary>
        /// write Intel Hex extended address record
        /// </summary>
        /// <param name="sw"></param>
        private void WriteExtAddressRecord( StreamWriter sw, uint addr)
        {
            byte[] record = new byte[6];
            record[0] = 0x02;
            record[1] = 0x00;
            record[2] = 0x00;
            record[3] = 0x04;
            // Type 04 carries only the upper 16 bits of addr: 0x08001000 gives data bytes 08 00.
            // The low word goes into each data record.
            record[4] = (byte)(addr >> 24);
            record[5] = (byte)(addr >> 16);
            WriteRecord(sw, record);
        }

        /// <summary>
        /// Write a record to Intel Hex file
        /// </summary>
        /// <param name="sw"></param>
        /// <param name="record"></param>
        private void WriteRecord( StreamWriter sw, byte[] record)
        {   
            // The record holds byte count, address high, address low, record type, then data; the
            // checksum is appended here.
            sw.Write(":");
            byte sum = 0;
            foreach( byte b in record)
            {   sw.Write(b.ToString("X2"));
                sum += b;
            }
            // Two's complement of the byte sum, so all bytes plus the checksum add to 0 modulo
            // 256. For the EOF record the sum is 1 and the checksum 0xFF.
            sum = (byte)~(sum );
            sum += 1;
            sw.WriteLine(sum.ToString("X2"));
        }

        /// <summary>
        /// create image from list of hex file lines and allocate pages if required
        /// allocate pages to cover complete address range of hex file
        /// </summary>
        private bool CreateImage()
        {   // add two empty pages in case of NAC/NAD and legecy boot loader (0x7F MAGIC = FLASHLIGHT)
            // The end is set to the last NVM byte because UpdateNacNad and the read-back after the
            // loop only act when _highestAddress equals exactly that address.
            if ((_type == ContentType.NvmContentWithNacNad) && (AppComponents.RenrizaConfiguration.Protocol == Settings.RenrizaProtocol.V1) && (_lowestAddress >= AppComponents.RenrizaConfiguration.NvmStart))
            {   // make sure last 8 bytes are available in file for NAD/NAC and FLASHLIGHT (and have been stored on Nvm as part of load() )
                _highestAddress = AppComponents.RenrizaConfiguration.NvmStart + AppComponents.RenrizaConfiguration.NvmSize - 1;
            }
            // add NAC/NAD content to update
            UpdateNacNad();

            uint upperAddress = 0;
            try
            {
                foreach (string line in _hexLines)
                {
                    // Character offsets after ':' at 0: byte count at 1, address at 3, record type
                    // at 7, data from 9. A line too short for these throws and the whole parse
                    // fails.
                    uint type = CharToU8(line, 7);
                    uint addr = CharToU16(line, 3);
                    uint length = CharToU8(line, 1);
                    uint address = upperAddress + addr;

                    switch (type)
                    {
                        case 0:                                     // Data record
                            byte[] data = new byte[length];
                            address = upperAddress + addr;
                            for (uint i = 0; i < length; i++) data[i] = (byte)CharToU8(line, 9 + 2 * (int)i);
                            // NAC+NAD must be stored in NVM - using swap flash new FW version, see KB290-163
                            if ((address == AppComponents.RenrizaConfiguration.NvmStart - 4) && (AppComponents.RenrizaConfiguration.Protocol == Settings.RenrizaProtocol.V2))
                            {   // store NAC/NAD in separate location 
                                _nacNad[0] = data[2];
                                _nacNad[2] = data[3];
                                // The break in the else branch leaves only the switch; the loop
                                // goes on with the next line.
                                if (data.Length > 4)
                                {   // FLASHLIGHT has also been included
                                    address += 4;
                                    byte[] lowerPart = new byte[data.Length - 4];
                                    Array.Copy(data, 4, lowerPart, 0, lowerPart.Length);
                                    data = lowerPart;
                                }
                                else
                                {   break;   // no further data to process
                                }
                            }
                            _nvm.Write(address, data);
                            break;
                        case 2:                                     // Extended address
                            // Type 02 gives a segment base, 0x1000 becoming 0x10000; type 04 gives
                            // the upper word, 0x0800 becoming 0x08000000. Each replaces the
                            // previous base.
                            upperAddress = (CharToU16(line, 9) << 4);
                            break;
                        case 4:                                     // Extended address
                            upperAddress = (CharToU16(line, 9) << 16);
                            break;
                        case 5:                                     // Start address
                            break;
                    }
                }

                if ((_type == ContentType.NvmContentWithNacNad) && (AppComponents.RenrizaConfiguration.Protocol == Settings.RenrizaProtocol.V1) && (_highestAddress == AppComponents.RenrizaConfiguration.NvmStart + AppComponents.RenrizaConfiguration.NvmSize - 1))
                {   // copy nac/nad content from NVM to structure
                    byte[] data = _nvm.Read(AppComponents.RenrizaConfiguration.NvmStart + AppComponents.RenrizaConfiguration.NvmSize - 4, 4);
                    if (data != null) data.CopyTo(_nacNad,0);
                }
            }
            catch (Exception e)
            {   Trace.WriteLine("ERROR: invalid hex record at address 0x"+ upperAddress.ToString("X8") + "\n" + e.Message );
                return false;
            }
            return true;
        }

        /// <summary>
        /// update NAC NAD bytes in container (ony for type NvmContentWithNacNad)
        /// </summary>
        private void UpdateNacNad()
        {
            // Complements are always recomputed. The bytes enter the container only in V1 with the
            // range ending on the last NVM byte; in V2 they stay in _nacNad.
            _nacNad[1] = (byte)~_nacNad[0];
            _nacNad[3] = (byte)~_nacNad[2];
            // register NAC NAD as part of nvm content
            if ((_nvm != null) && (AppComponents.RenrizaConfiguration.Protocol == Settings.RenrizaProtocol.V1) && (_highestAddress == AppComponents.RenrizaConfiguration.NvmStart + AppComponents.RenrizaConfiguration.NvmSize - 1))
            {   //  copy Nac/Nad bytes to Nvm so that they can be included into the update block
                _nvm.Write(AppComponents.RenrizaConfiguration.NvmStart + AppComponents.RenrizaConfiguration.NvmSize - 4, _nacNad);
            }
        }

        /// <summary>
        /// scan the file for the highest and lowest address
        /// </summary>
        private bool ScanFile()
        {
            uint upperAddress = 0;
            // These start values let the first data record set both bounds.
            _startAddress = uint.MaxValue;
            _lowestAddress = uint.MaxValue;
            _highestAddress = 0;
            try
            {
                foreach (string line in _hexLines)
                {      // go through lines and read the values - report first empty address
                    uint type = CharToU8(line, 7);
                    uint addr = CharToU16(line, 3);
                    uint length = CharToU8(line, 1);
                    uint lowAddress = upperAddress;
                    uint highAddress = upperAddress;
                    switch (type)
                    {
                        case 0:                                     // Data record
                            lowAddress += addr;
                            // A data record covers addr through addr + length - 1 above the
                            // current base, e.g. 0x0100 with 16 bytes reaches 0x010F.
                            highAddress += addr + length - 1;
                            break;
                        case 1:                                     // End of file
                            // EOF, start address and type 02 and 04 records do not widen the range.
                            continue;
                        case 2:                                     // Extended address
                            upperAddress = (CharToU16(line, 9) << 4);
                            continue;
                        case 3:                                     // Start address
                            // Type 03 start address is segment times 16 plus offset.
                            _startAddress = (CharToU16(line, 9) << 4) + CharToU16(line, 13);
                            continue;
                        case 4:                                     // Extended address
                            upperAddress = (CharToU16(line, 9) << 16);
                            continue;
                        case 5:                                     // Start address
                            _startAddress = (CharToU16(line, 9) << 16);
                            continue;
                        default:
                            LastErrorText = "ERROR: invalid hex record " + line;
                            Trace.WriteLine(LastErrorText);
                            return false;
                    }
                    if (lowAddress < _lowestAddress) _lowestAddress = lowAddress;
                    if (highAddress > _highestAddress) _highestAddress = highAddress;
                }
                Trace.WriteLine("Scan result 0x" + _lowestAddress.ToString("X8") + " - 0x" + HighestAddress.ToString("X8") );
                return true;
            }
            catch (Exception e)
            {   Trace.WriteLine("ERROR: invalid hex record at address 0x" + upperAddress.ToString("X8") + "\n" + e.Message);
                LastErrorText = e.Message;
            }
            return false;
        }

        /// <summary>
        /// Read file and create list of pages and read data
        /// </summary>
        private bool ReadFile()
        {
            try
            {   // read all lines and store in memory
                string line;
                // create stream from file
                using StreamReader sr = new StreamReader(Name);
                // read all lines
                line = sr.ReadLine();
                while (line != null)
                {   // skip empty lines
                    if (!string.IsNullOrEmpty(line))
                    {  // store all lines with valid start condition
                        // Only lines beginning with ':' are kept; other text is dropped without
                        // error.
                        if (line[0] == ':') _hexLines.Add(line);
                    }
                    // read next line
                    line = sr.ReadLine();
                }
                sr.Close();
            }
            catch (Exception e)
            {
                Trace.WriteLine("ERROR: reading hex file " + Name + "\n" + e.Message);
                LastErrorText = e.Message;
                return false;
            }
            return true;
        }

        // aux functions for decoding hex file
        // hex character to uint (4 bit)
        private uint CharToUint(char c)
        {
            if ((c >= '0') && (c <= '9')) return (uint)c - '0';
            // Masking with 0xDF clears bit 5, so 'a'..'f' test like 'A'..'F'. The low nibble plus
            // 9 gives the value, e.g. 'B' is 0x42, so 2 + 9 = 11. Any other character reads as 0.
            if ((((uint)c & 0xdf) >= 'A') & (((uint)c & 0xdf) <= 'F')) return 9 + ((uint)c & 0xf);
            return 0;
        }

        // get index-th hex byte from string
        private uint CharToU8(string s, int index)
        {
            // index points at the high nibble: "1F" reads as 0x1F.
            return ((CharToUint(s[index]) << 4) + CharToUint(s[index + 1]));
        }

        // get index-th hex 16 bit number from string
        private uint CharToU16(string s, int index)
        {
            // Big-endian: "ABCD" gives 0xABCD.
            return ((CharToU8(s, index) << 8) + CharToU8(s, index + 2));
        }

        // get index-th hex 32 bit number from string
        private uint CharToU32(string s, int index)
        {
            return ((CharToU16(s, index) << 16) + CharToU16(s, index + 4));
        }
    }
}
