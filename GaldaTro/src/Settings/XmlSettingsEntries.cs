using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace GaldaTro.Settings
{
    /// <summary>
    /// Both attributes are required, and the values stay strings.
    /// </summary>
    public class Baudrate
    {
        public string id { get; set; }
        public string val { get; set; }

        public Baudrate(XElement baudrate)
        {
            id = baudrate.Attribute("ID").Value.ToString();
            val = baudrate.Attribute("Value").Value.ToString();
        }
    }

    public class WebLink
    {
        public string id { get; set; }
        public string text { get; set; }
        public string link { get; set; }

        public WebLink(XElement weblink)
        {
            id = weblink.Attribute("ID").Value.ToString();
            link = weblink.Attribute("Address").Value.ToString();
            text = weblink.Attribute("Name").Value.ToString();
        }
    }

    public class TargetConfig
    {

        public enum VerifyMode
        {
            Readback = 0,           // read back and compare data
            PageCrc = 1,            // page wise CRC calculation
            DeviceCrc = 2           // target performs complete CRC calculation    
        }

        private readonly VerifyMode _verifyMode;
        private readonly NvmContent.CrcType _crcType;

        /// <summary>
        /// ID, NAME, RAM, NVM, MC8BIT, FAST, OPTION, RENRIZA, PROTECT and PASS must all be present, and
        /// OPTION must parse as an unsigned number, or construction throws.
        /// </summary>
        public TargetConfig(XElement targetConfig)
        {
            ID = targetConfig.Attribute("ID").Value.ToString();
            Name = targetConfig.Attribute("NAME").Value.ToString();
            RAM = targetConfig.Attribute("RAM").Value.ToString();
            NVM = targetConfig.Attribute("NVM").Value.ToString();
            // Only "1" means 8-bit, while any FAST value other than "0" means fast.
            Is8Bit = (targetConfig.Attribute("MC8BIT").Value.ToString() == "1");    // internal 2 or 1 byte address width
            IsFast = (targetConfig.Attribute("FAST").Value.ToString() != "0");      // Can Do FastLIN
            // OPTION bits: 0x02 no LIN, 0x04 fixed 115200 baud, 0x10 inverted XOR16 instead of plain, 0x20
            // Is985xType, and 0x01 with 0x08 select the verify mode.
            uint option = UInt32.Parse(targetConfig.Attribute("OPTION").Value);
            LinNotSupported = ((option & 0x02) == 0x02);
            FixBaud115200 = ((option & 0x04) == 0x04);
            _crcType = (option & 0x10) == 0x00 ? NvmContent.CrcType.Xor16 : NvmContent.CrcType.InvertedXor16;
            Is985xType = ((option & 0x20)!=0);
            
            // Bit 3 wins over bit 0, so 0x08 and 0x09 both give DeviceCrc. Example: OPTION 0x11
            // gives PageCrc with the inverted XOR16.
            switch (option & 0x09)      // b0 = Read CRC available, b3 = Verify CRC available
            {
                case 0x00:
                    _verifyMode = VerifyMode.Readback;  // verify algorithm on PC side
                    break;
                case 0x01:
                    _verifyMode = VerifyMode.PageCrc;    // not availbale on TP058,TP100 and TP150s
                    break;
                default:
                    _verifyMode = VerifyMode.DeviceCrc;  // CRC algorithm is completed on target, only one CRC is compared 
                    break;
            }
            
            UInt32 val;
            if (!UInt32.TryParse(targetConfig.Attribute("RENRIZA").Value.ToString(), out val))
            {
                val = 1;
            }
            // Any value other than 2, unparsable text included, selects V1.
            if (val == 2)
            {
                RenrizaProtocol = RenrizaProtocol.V2;
            }
            else
            {
                RenrizaProtocol = RenrizaProtocol.V1;
            }
            
            if (!UInt32.TryParse(targetConfig.Attribute("PROTECT").Value.ToString(), out val))
            {
                val = 0;
            }
            // Values above 15, or unparsable text, give 0, so Protection stays within four bits.
            if (val > 15)
            {
                val = 0;
            }
            Protection = val;
            Passphrase = targetConfig.Attribute("PASS").Value.ToString();
        }

        public string ID { get; set; }
        public string Name { get; set; }
        public string RAM { get; set; }
        public string NVM { get; set; }
        public Boolean Is8Bit { get; set; }
        public Boolean IsFast { get; set; }
        public RenrizaProtocol RenrizaProtocol { get; set; }
        public uint Protection { get; set; }
        public string Passphrase { get; set; }
        public Boolean LinNotSupported { get; set; }
        public Boolean FixBaud115200 { get; set; }
        public Boolean Is985xType { get; set; }

        /// <summary>
        /// How to verify loaded content
        /// </summary>
        public VerifyMode Verify
        { get { return _verifyMode; } }

        /// <summary>
        /// CRC Algorithm to use - merekd as option from target xml file
        /// </summary>
        public NvmContent.CrcType CrcType
        { get { return _crcType; } }
    }

    public class Protocol
    {
        public String ID { get; set; }
        public String Name { get; set; }
        public String Typ { get; set; }
        public List<Baudrate> Bauds { get; set; }

        public Protocol(XElement protocol)
        {
            ID = protocol.Attribute("ID").Value.ToString();
            Name = protocol.Attribute("NAME").Value.ToString();
            Typ = protocol.Attribute("TYPE").Value.ToString();
            // Collects Baudrate elements at any depth below the protocol, in document order.
            var bauds = from lnk in protocol.Descendants("Baudrate") select new Baudrate(lnk);
            Bauds = new List<Baudrate>(bauds);
        }
    }
}
