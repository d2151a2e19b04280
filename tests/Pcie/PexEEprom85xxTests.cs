/*
 * Burns and accesses a PEX 85xx EEPROM through a simulated 8000-series controller whose two
 * registers sit at Base + 0x260 and Base + 0x264 of a memory host. Open builds a fresh host and
 * controller on each call and keeps the controller in device, so tests can read its dword memory
 * or switch presence off. The tests cover the burn in both encodings, reads after writes, the
 * presence check, offset bounds and the parameter count.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using Intel.GALDETRO.Common.Data;
using Intel.GALDETRO.Hardware.EEproms;
using Intel.GALDETRO.Services.HostInterface;
using Xunit;

namespace Intel.GALDETRO.Hardware.EEproms.Tests
{
    public class PexEEprom85xxTests
    {
        private const ulong Base = 0x10000;
        private Plx8000EepromController device;

        private PexEEprom85xx Open()
        {
            MemoryHost host = new MemoryHost();
            // The controller takes the two absolute register addresses; OpenInterfaceType1 gets
            // them as offsets from Base, 0x264 first and then 0x260.
            device = new Plx8000EepromController(Base + 0x260, Base + 0x264);
            host.Map(Base + 0x260, 4, device);
            host.Map(Base + 0x264, 4, device);
            return (PexEEprom85xx)EEpromInterfaceAccess.OpenInterfaceType1(host, Base, 0x264, 0x260);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BurnEEprom_WritesEveryDwordInItsEncodingAndVerifies(bool littleEndian)
        {
            string path;
            byte[] image = EEpromChecks.TempImage(40, out path);
            List<string> messages = new List<string>();

            PexEEprom85xx eeprom = Open();
            // By default each image dword is stored big-endian; LITTLE_ENDIAN stores it
            // little-endian, so bytes 01 02 03 04 become 0x01020304 by default and 0x04030201 in
            // little-endian mode.
            if (littleEndian)
            {
                eeprom.EncMode = EncodingMode.LITTLE_ENDIAN;
            }
            eeprom.e_SendMessage += messages.Add;
            eeprom.BurnEEprom(path);
            File.Delete(path);

            Assert.Contains("Programming and Verification PASSED!", messages);
            for (int i = 0; i < image.Length / 4; i++)
            {
                ReadOnlySpan<byte> dword = image.AsSpan(i * 4, 4);
                Assert.Equal(littleEndian ? BinaryPrimitives.ReadUInt32LittleEndian(dword) : BinaryPrimitives.ReadUInt32BigEndian(dword), device.Memory[i]);
            }
        }

        [Fact]
        public void ReadCalls_ReturnWhatTheWriteCallsWrote()
        {
            byte[] bytes = new byte[16];
            new Random(7).NextBytes(bytes);
            PexEEprom85xx eeprom = Open();

            eeprom.IsEEpromPresent();
            eeprom.WriteUint(0xFFFC, 0x11223344);
            eeprom.WriteBuffer(0x10, bytes, 0, 16);
            eeprom.Write(0x40, new BitsData(bytes));

            // Byte offset 0xFFFC is dword index 0x3FFF, the last one below 0x10000.
            Assert.Equal(0x11223344u, device.Memory[0x3FFF]);
            Assert.Equal(0x11223344u, eeprom.ReadUint(0xFFFC));
            Assert.Equal(BitConverter.ToUInt64(bytes, 0), eeprom.ReadUlong(0x10));
            // Element 3 of a four-dword read from 0x10 is the dword at 0x1C, that is bytes 12 to
            // 15.
            Assert.Equal(BitConverter.ToUInt32(bytes, 12), eeprom.ReadUintBuffer(0x10, 4)[3]);
            Assert.Equal(bytes, eeprom.ReadBuffer(0x10, 16));
            Assert.Equal(bytes, eeprom.Read(0x40, 16).Data);
        }

        [Fact]
        public void IsEEpromPresent_WithoutEEprom_Throws()
        {
            PexEEprom85xx eeprom = Open();
            // Presence is switched off after Open, so only the IsEEpromPresent call sees it.
            device.Present = false;

            Assert.Equal("EEPROM not present!", Assert.Throws<Exception>(() => eeprom.IsEEpromPresent()).Message);
        }

        [Fact]
        public void ReadAndWrite_PastTheDwordSpace_ThrowInvalidOffset()
        {
            PexEEprom85xx eeprom = Open();

            // 0x10000 is the first byte offset past the dword space; both reads and writes there
            // throw.
            Assert.Equal("Invalid offset", Assert.Throws<Exception>(() => eeprom.ReadUint(0x10000)).Message);
            Assert.Equal("Invalid offset", Assert.Throws<Exception>(() => eeprom.WriteUint(0x10000, 0)).Message);
            // The rejected write leaves memory at its erased value.
            Assert.Equal(0xFFFFFFFFu, device.Memory[0]);
        }

        [Fact]
        public void SetParameters_OtherThanTwoValues_Throws()
        {
            // SetParameters accepts exactly two values, so three throw.
            Exception e = Assert.Throws<Exception>(() => Open().SetParameters(new uint[3]));

            Assert.Equal("Number of parameters for this EEprom should be 2!", e.Message);
        }
    }
}
