using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using GaldaTro.Settings;
using Xunit;

namespace GaldaTro.Tests
{
    public class XmlSettingsTests
    {
        /// <summary>
        /// A minimal Target with every attribute set; only OPTION, RENRIZA and PROTECT vary.
        /// </summary>
        private static XElement Target(uint option, string renriza = "1", string protect = "0")
        {
            return new XElement("Target", new XAttribute("ID", "1"), new XAttribute("NAME", "T"),
                new XAttribute("RAM", "0x400"), new XAttribute("NVM", "0x8000"), new XAttribute("MC8BIT", "1"),
                new XAttribute("FAST", "1"), new XAttribute("OPTION", option.ToString()),
                new XAttribute("RENRIZA", renriza), new XAttribute("PROTECT", protect), new XAttribute("PASS", ""));
        }

        // OPTION: 0x01 page CRC, 0x08 device CRC (wins over 0x01), 0x02 no LIN, 0x04 fixed 115200,
        // 0x10 the inverted CRC instead of the plain one, 0x20 985x.
        [Theory]
        [InlineData(0x00u, TargetConfig.VerifyMode.Readback, NvmContent.CrcType.Xor16, false, false, false)]
        [InlineData(0x11u, TargetConfig.VerifyMode.PageCrc, NvmContent.CrcType.InvertedXor16, false, false, false)]
        [InlineData(0x0Au, TargetConfig.VerifyMode.DeviceCrc, NvmContent.CrcType.Xor16, true, false, false)]
        [InlineData(0x2Du, TargetConfig.VerifyMode.DeviceCrc, NvmContent.CrcType.Xor16, false, true, true)]
        public void TargetOptionBits(uint option, TargetConfig.VerifyMode verify, NvmContent.CrcType crc,
            bool noLin, bool fix115200, bool is985x)
        {
            // 0x2D is 0x20|0x08|0x04|0x01: 985x, fixed 115200, and device CRC wins over page CRC.
            // 0x11 is page CRC with the inverted CRC.
            TargetConfig tc = new TargetConfig(Target(option));
            Assert.Equal(verify, tc.Verify);
            Assert.Equal(crc, tc.CrcType);
            Assert.Equal(noLin, tc.LinNotSupported);
            Assert.Equal(fix115200, tc.FixBaud115200);
            Assert.Equal(is985x, tc.Is985xType);
        }

        [Theory]
        [InlineData("2", "15", RenrizaProtocol.V2, 15u)]
        [InlineData("1", "16", RenrizaProtocol.V1, 0u)]
        public void TargetProtocolAndProtection(string renriza, string protect, RenrizaProtocol protocol, uint protection)
        {
            // Expected readings: with V2, PROTECT 15 is kept, while with V1, PROTECT 16 reads back
            // as 0.
            TargetConfig tc = new TargetConfig(Target(0, renriza, protect));
            Assert.Equal(protocol, tc.RenrizaProtocol);
            Assert.Equal(protection, tc.Protection);
        }

        [Fact]
        public void TargetConfigurationFileValidatesAndParses()
        {
            // The files are read from the Settings folder beside the test assembly, so the build
            // must copy them there.
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Settings");
            string xml = Path.Combine(dir, "TargetConfiguration.xml");
            // The reader settings of XmlSettings.VerifyXmlFile, where a warning fails the load too.
            List<string> messages = new List<string>();
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.ValidationType = ValidationType.Schema;
            // Warnings also reach the handler, so any warning fails the final Assert.Empty.
            settings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
            settings.ValidationFlags |= XmlSchemaValidationFlags.ProcessInlineSchema;
            settings.ValidationFlags |= XmlSchemaValidationFlags.ProcessSchemaLocation;
            settings.ValidationEventHandler += (s, e) => messages.Add(e.Message);
            settings.Schemas.Add("", Path.Combine(dir, "TargetConfiguration.xsd"));
            using (XmlReader reader = XmlReader.Create(xml, settings))
            {
                // Validation events fire only while the document is read, so it is read to the
                // end.
                while (reader.Read()) { }
            }
            XDocument doc = XDocument.Load(xml);
            // A file that names its user manual, as the last child, validates too.
            XDocument named = new XDocument(doc);
            named.Root.Add(new XElement("UserManual", new XAttribute("ID", "UM"), new XAttribute("Name", "manual.pdf")));
            named.Validate(settings.Schemas, (s, e) => messages.Add(e.Message));
            Assert.Empty(messages);

            // Select is lazy; ToList makes every constructor run, so a parse failure throws here.
            Assert.NotEmpty(doc.Descendants("Target").Select(t => new TargetConfig(t)).ToList());
            Assert.NotEmpty(doc.Descendants("Protocol").Select(p => new Protocol(p)).ToList());
        }
    }
}
