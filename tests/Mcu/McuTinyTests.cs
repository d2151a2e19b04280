/*
 * Programs and verifies a simulated tiny bootloader from hex files generated for each test. One
 * device is reachable over two paths: the host's SMBus, through McuTiny built with a host and
 * TinyLocation.PRIMARY, and a plain I2C bus. Because both buses carry the same device, an image
 * programmed over one path can be verified over the other.
 */
using System;
using System.IO;
using Intel.GALDETRO.Hardware.EEproms;
using Intel.GALDETRO.Services.HostInterface;
using Intel.GALDETRO.Services.I2C;
using Xunit;

namespace Intel.GALDETRO.Hardware.EEproms.Tests
{
    public class McuTinyTests
    {
        private const byte ADDRESS = 0x58;
        private readonly TinyBootLoader tiny = new TinyBootLoader();
        private readonly MemoryHost host = new MemoryHost();
        private readonly WireBus i2c = new WireBus();

        public McuTinyTests()
        {
            host.Smbus.Attach(ADDRESS, tiny);
            i2c.Attach(ADDRESS, tiny);
        }

        private McuTiny Open(bool smbus, string hex)
        {
            return smbus ? new McuTiny(host, TinyLocation.PRIMARY, ADDRESS, hex) : new McuTiny(new I2CInterface(i2c), ADDRESS, hex);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ProgamMcu_WritesTheAlignedImage_AndVerifyMcuPassesOverTheOtherBus(bool programOverSmbus)
        {
            byte[] firmware = new byte[200];
            new Random(16).NextBytes(firmware);
            string hex = HexText.WriteImage(firmware, 0);

            Open(programOverSmbus, hex).ProgamMcu();

            Assert.Equal(firmware, tiny.Flash[..200]);
            // Flash past the 200 image bytes keeps its erased value 0xFF.
            Assert.All(tiny.Flash[200..], b => Assert.Equal(0xFF, b));
            Assert.True(tiny.Left);
            // Verification opens a new McuTiny on the other bus, so it reads what the device
            // stored rather than anything kept by the programming object.
            Assert.True(Open(!programOverSmbus, hex).VerifyMcu());
            File.Delete(hex);
        }

        [Fact]
        public void VerifyMcu_AgainstOtherFirmware_Fails()
        {
            byte[] firmware = new byte[128];
            new Random(17).NextBytes(firmware);
            string hex = HexText.WriteImage(firmware, 0);
            Open(true, hex).ProgamMcu();
            // Flipping one bit of byte 100 makes the second hex file differ from the flash in a
            // single bit, which is enough for VerifyMcu to throw.
            firmware[100] ^= 1;
            string other = HexText.WriteImage(firmware, 0);

            Exception e = Assert.Throws<Exception>(() => Open(true, other).VerifyMcu());

            Assert.Equal("Varify failed!", e.Message);
            File.Delete(hex);
            File.Delete(other);
        }

        [Fact]
        public void ProgamMcu_OfMoreThan0xD00Bytes_Fails()
        {
            // 0xD40 bytes is 0x40 over the 0xD00 limit.
            string hex = HexText.WriteImage(new byte[0xD40], 0);

            Exception e = Assert.Throws<Exception>(() => Open(false, hex).ProgamMcu());

            Assert.Equal("Total data size exceeded:0xd00 limit", e.Message);
            // The size check runs before anything is written, so the first flash byte is still
            // erased.
            Assert.Equal(0xFF, tiny.Flash[0]);
            File.Delete(hex);
        }
    }
}
