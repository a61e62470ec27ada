using System.Linq;
using Xunit;

namespace GaldaTro.Tests
{
    public class NvmContentTests
    {
        // Two sectors of two 6-byte pages from 0x1000 (pages at +0, +6, +12, +18), erased value 0xFF.
        // Six bytes are three words, so an erased page adds 0xFFFF to the device CRC.
        private const uint Base = 0x1000;
        private const uint PageSize = 6;

        // Page 0 gets four bytes; bytes 10..13 run from page 1 (sector 0) into page 2 (sector 1);
        // page 3 is never written. image holds the same bytes, erased bytes as 0xFF.
        private static NvmContent Image(out byte[] image)
        {
            NvmContent nvm = new NvmContent();
            nvm.Allocate(Base, 2, 2, PageSize, 0xFF);
            image = Enumerable.Repeat((byte)0xFF, 24).ToArray();
            byte[] a = { 0x34, 0x12, 0x78, 0x56 };
            byte[] b = { 0x01, 0x02, 0x03, 0x04 };
            Assert.True(nvm.Write(Base, a));
            Assert.True(nvm.Write(Base + 10, b));
            a.CopyTo(image, 0);
            b.CopyTo(image, 10);
            return nvm;
        }

        // The XOR of the little-endian 16-bit words, inverted for InvertedXor16.
        private static uint Expected(byte[] image, int start, int length, NvmContent.CrcType crc)
        {
            uint x = 0;
            for (int i = start; i < start + length; i += 2)
                x ^= (uint)(image[i] | image[i + 1] << 8);
            return crc == NvmContent.CrcType.InvertedXor16 ? x ^ 0xFFFF : x;
        }

        [Fact]
        public void PageStates()
        {
            NvmContent nvm = Image(out _);
            Assert.Equal(new[] { NvmContent.NvmState.Used, NvmContent.NvmState.Used, NvmContent.NvmState.Used, NvmContent.NvmState.Unused },
                new uint[] { 0, 6, 12, 18 }.Select(o => nvm.PageState(Base + o)).ToArray());
            // Only erased-value bytes: the page is allocated but stays Erased.
            Assert.True(nvm.Write(Base + 18, new byte[] { 0xFF, 0xFF }));
            Assert.Equal(NvmContent.NvmState.Erased, nvm.PageState(Base + 18));
            Assert.Equal(NvmContent.NvmState.Unused, nvm.PageState(Base + 24));
            Assert.False(nvm.Write(Base + 22, new byte[] { 1, 2, 3 }));
            // A sector read past its end gives null, as one below its start does.
            NvmSector sector = new NvmSector();
            sector.Allocate(Base, 2, PageSize, 0xFF);
            Assert.Null(sector.Read(Base + 18, 2));
        }

        [Theory]
        [InlineData(NvmContent.CrcType.Xor16)]
        [InlineData(NvmContent.CrcType.InvertedXor16)]
        public void PageCrc(NvmContent.CrcType crc)
        {
            NvmContent nvm = Image(out byte[] image);
            Assert.Equal(Expected(image, 0, 6, crc), nvm.PageCrc(Base, crc));
            Assert.Equal(Expected(image, 12, 6, crc), nvm.PageCrc(Base + 12, crc));
            Assert.Equal(0xFFFFFFFFu, nvm.PageCrc(Base + 24, crc));
        }

        [Theory]
        [InlineData(NvmContent.CrcType.Xor16)]
        [InlineData(NvmContent.CrcType.InvertedXor16)]
        public void DeviceCrc(NvmContent.CrcType crc)
        {
            NvmContent nvm = Image(out byte[] image);
            Assert.Equal(Expected(image, 0, image.Length, crc), nvm.DeviceCrc(crc));
        }

        // The same bytes at a sector's start and one page later give the same device CRC,
        // whether or not the first page is Used.
        [Fact]
        public void DeviceCrcDoesNotDependOnTheFirstPage()
        {
            uint[] crcs = new uint[] { 0, PageSize }.Select(offset =>
            {
                NvmContent nvm = new NvmContent();
                nvm.Allocate(Base, 2, 2, PageSize, 0xFF);
                Assert.True(nvm.Write(Base + offset, new byte[] { 0x34, 0x12, 0x78, 0x56 }));
                return nvm.DeviceCrc(NvmContent.CrcType.Xor16);
            }).ToArray();
            Assert.Equal(crcs[0], crcs[1]);
        }
    }
}
