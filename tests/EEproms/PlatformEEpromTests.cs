/*
 * PlatformEEprom is tested on a two-byte-offset device over I2C, together with a MemoryHost. A
 * burn with a skip list must leave the listed ranges unwritten and still report "Verification
 * PASSED!", and a missing image file must throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Intel.GALDETRO.Hardware.EEproms;
using Intel.GALDETRO.Services.HostInterface;
using Intel.GALDETRO.Services.I2C;
using Xunit;

namespace Intel.GALDETRO.Hardware.EEproms.Tests
{
    public class PlatformEEpromTests
    {
        [Fact]
        public void BurnEEprom_SkipsTheListedRangesAndVerifies()
        {
            MemoryHost host;
            MemoryEeprom device;
            PlatformEEprom eeprom = Open(out host, out device);
            string path;
            byte[] image = EEpromChecks.TempImage(20, out path);
            List<string> messages = new List<string>();
            eeprom.e_SendMessage += messages.Add;
            // Each range is a start and a length. (4, 3) skips bytes 4-6. (10, 2) is added and
            // then removed by its start, so bytes 10-11 are written. (17, 3) skips bytes 17-19,
            // the last three of the 20-byte image.
            eeprom.AddToSkipList(4, 3);
            eeprom.AddToSkipList(10, 2);
            eeprom.RemoveFromSkipList(10);
            eeprom.AddToSkipList(17, 3);

            eeprom.BurnEEprom(path);
            File.Delete(path);
            eeprom.WriteByte(0x1234, 0x5A);

            byte[] expected = (byte[])image.Clone();
            // The skipped bytes are expected to keep 0xFF, as bytes that were never written.
            Array.Fill(expected, (byte)0xFF, 4, 3);
            Array.Fill(expected, (byte)0xFF, 17, 3);
            // The test expects host register 0x1890 to read 1 after the burn.
            Assert.Equal(1u, host.HTreadUint(0x1890));
            Assert.Contains("Verification PASSED!", messages);
            Assert.Equal(expected, device.Memory[..20]);
            Assert.Equal(0x5A, eeprom.ReadByte(0x1234));
            Assert.Equal(0x5A, device.Memory[0x1234]);
        }

        [Fact]
        public void BurnEEprom_MissingFile_Throws()
        {
            MemoryHost host;
            MemoryEeprom device;
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bin");

            Exception error = Assert.Throws<Exception>(() => Open(out host, out device).BurnEEprom(path));

            Assert.Equal(string.Format("File:{0} is not exist", path), error.Message);
        }

        private static PlatformEEprom Open(out MemoryHost host, out MemoryEeprom device)
        {
            WireBus bus = new WireBus();
            device = new MemoryEeprom(0x8000, 2);
            bus.Attach(0xA0, device);
            host = new MemoryHost();
            return new PlatformEEprom(new I2CInterface(bus), host, 0xA0);
        }
    }
}
