/*
 * Drives the 8311 EEPROM through its two access classes, PciEx and Lcs, each opened by
 * EEpromInterfaceAccess over a memory host that has the simulated port mapped at its register
 * offset above Base. Burns use EEpromChecks.TempImage files and are checked against the port's
 * memory, and read calls are checked against earlier writes. Every message the EEPROM sends goes
 * into one list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Intel.GALDETRO.Hardware.EEproms;
using Intel.GALDETRO.Services.HostInterface;
using Xunit;

namespace Intel.GALDETRO.Hardware.EEproms.Tests
{
    public class PexEEprom8311Tests
    {
        private const ulong Base = 0x20000;
        private readonly MemoryHost host = new MemoryHost();
        private readonly List<string> messages = new List<string>();

        private PexEEprom8311PciEx OpenPciEx(Plx8311EepromPort port)
        {
            // The offset passed to OpenInterfaceType2 must match where the port is mapped, Base +
            // 0x1004.
            host.Map(Base + 0x1004, 4, port);
            PexEEprom8311PciEx eeprom = (PexEEprom8311PciEx)EEpromInterfaceAccess.OpenInterfaceType2(host, Base, 0x1004);
            eeprom.e_SendMessage += messages.Add;
            return eeprom;
        }

        private PexEEprom8311Lcs OpenLcs(Plx8311LcsEeprom lcs)
        {
            host.Map(Base + 0x6C, 4, lcs);
            PexEEprom8311Lcs eeprom = (PexEEprom8311Lcs)EEpromInterfaceAccess.OpenInterfaceType3(host, Base, 0x6C);
            eeprom.e_SendMessage += messages.Add;
            return eeprom;
        }

        [Fact]
        public void PciExBurnEEprom_WritesAndVerifiesTheWords()
        {
            string path;
            byte[] image = EEpromChecks.TempImage(40, out path);
            Plx8311EepromPort port = new Plx8311EepromPort(0x1000);

            OpenPciEx(port).BurnEEprom(path);
            File.Delete(path);

            Assert.Contains("Verification PASSED!", messages);
            // The PciEx port stores the image bytes in file order.
            Assert.Equal(image, port.Memory.AsSpan(0, image.Length).ToArray());
        }

        [Fact]
        public void PciExReadCalls_ReturnWhatTheWriteCallsWrote()
        {
            byte[] bytes = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
            PexEEprom8311PciEx eeprom = OpenPciEx(new Plx8311EepromPort(0x1000));

            eeprom.WriteUint(0x120, 0xA1B2C3D4);
            eeprom.WriteBuffer(0x240, bytes, 0, 8);

            Assert.Equal(0xA1B2C3D4u, eeprom.ReadUint(0x120));
            // ReadUlong is little-endian: bytes 1 to 8 at 0x240 give 0x0807060504030201.
            Assert.Equal(0x0807060504030201UL, eeprom.ReadUlong(0x240));
            // Offset 0x245 is the sixth byte written, whose value is 6.
            Assert.Equal(6, eeprom.ReadByte(0x245));
            Assert.Equal(bytes, eeprom.ReadBuffer(0x240, 8));
            // A 7-byte read, which is not a whole number of dwords, still returns exactly the
            // bytes asked for.
            Assert.Equal(bytes[..7], eeprom.ReadBuffer(0x240, 7));
        }

        [Fact]
        public void LcsBurnEEprom_WritesAndVerifiesTheDwords()
        {
            string path;
            byte[] image = EEpromChecks.TempImage(16, out path);
            Plx8311LcsEeprom lcs = new Plx8311LcsEeprom();

            OpenLcs(lcs).BurnEEprom(path);
            File.Delete(path);

            Assert.Contains("Verification PASSED!", messages);
            for (int i = 0; i < image.Length / 2; i++)
            {
                // The Lcs route stores the image as 16-bit words, each read little-endian from two
                // image bytes.
                Assert.Equal(BitConverter.ToUInt16(image, i * 2), lcs.Words[i]);
            }
        }

        [Fact]
        public void LcsReadCalls_ReturnWhatTheWriteCallsWrote()
        {
            byte[] bytes = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };
            Plx8311LcsEeprom lcs = new Plx8311LcsEeprom();
            PexEEprom8311Lcs eeprom = OpenLcs(lcs);

            eeprom.EepromWriteByOffset(0x10, 0x12345678);
            eeprom.WriteUint(0x1FC, 0x9ABCDEF0);
            eeprom.WriteBuffer(0x30, bytes, 0, 8);

            // The dword at byte offset 0x10 covers word indexes 8 and 9, high half first, so
            // 0x12345678 gives 0x1234 and then 0x5678.
            Assert.Equal(new ushort[] { 0x1234, 0x5678 }, lcs.Words.AsSpan(8, 2).ToArray());
            Assert.Equal(0x12345678u, eeprom.EepromReadByOffset(0x10));
            Assert.Equal(0x9ABCDEF0u, eeprom.ReadUint(0x1FC));
            Assert.Equal(bytes, eeprom.ReadBuffer(0x30, 8));
        }

        [Fact]
        public void LcsBurnEEprom_WithoutEEprom_Throws()
        {
            string path;
            EEpromChecks.TempImage(8, out path);
            Plx8311LcsEeprom lcs = new Plx8311LcsEeprom();
            // With the EEPROM reported absent, BurnEEprom throws before writing.
            lcs.Present = false;

            Exception e = Assert.Throws<Exception>(() => OpenLcs(lcs).BurnEEprom(path));
            File.Delete(path);

            Assert.Equal("EEprom LCS not present", e.Message);
        }
    }
}
