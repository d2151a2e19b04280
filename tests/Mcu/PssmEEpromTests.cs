/*
 * Burns and accesses a simulated PSSM device whose EEPROM window starts at 0xF800, through a
 * PssmEEprom built with the same 0xAA value as the device, which sits at 0xFE on the bus. The burn
 * test builds the expected 0x400-byte window by hand: erased 0xFF, the image over it, and the old
 * content kept at 0xA0 to 0xFF. The second test checks that each write call reads back at its
 * offset.
 */
using System;
using System.IO;
using Intel.GALDETRO.Common.Data;
using Intel.GALDETRO.Hardware.EEproms;
using Intel.GALDETRO.Services.I2C;
using Xunit;

namespace Intel.GALDETRO.Hardware.EEproms.Tests
{
    public class PssmEEpromTests
    {
        private readonly PssmDevice device = new PssmDevice(0xAA);
        private readonly PssmEEprom eeprom;

        public PssmEEpromTests()
        {
            WireBus bus = new WireBus();
            bus.Attach(0xFE, device);
            eeprom = new PssmEEprom(0xAA, new I2CInterface(bus));
        }

        [Theory]
        [InlineData(0x400)]
        [InlineData(0x30)]
        public void BurnEEprom_ErasesAndWritesEveryPageButTheReservedOnes_AndVerifies(int length)
        {
            byte[] image = new byte[length];
            new Random(6).NextBytes(image);
            byte[] old = new byte[0x400];
            new Random(7).NextBytes(old);
            Array.Copy(old, 0, device.Memory, 0xF800, old.Length);
            string path = HexText.WriteImage(image, 0xF800);

            eeprom.BurnEEprom(path);

            byte[] expected = new byte[0x400];
            Array.Fill(expected, (byte)0xFF);
            image.CopyTo(expected, 0);
            // Whatever the image holds at 0xA0 to 0xFF, the old content stays there; with a
            // 0x30-byte image everything from 0x30 up is erased except that range.
            Array.Copy(old, 0xA0, expected, 0xA0, 0x60);
            Assert.Equal(expected, device.Memory[0xF800..0xFC00]);
            // After the burn, register 0x93 reads 0 and 0x90 reads 1.
            Assert.Equal(0x00, device.Registers[0x93]);
            Assert.Equal(0x01, device.Registers[0x90]);
            File.Delete(path);
        }

        [Fact]
        public void WritesAndReads_GiveBackTheDataAtTheirOffsets()
        {
            byte[] buffer = new byte[45];
            new Random(8).NextBytes(buffer);

            // Buffer offset 3 and count 40 put buffer[3..43] at 0xF900 to 0xF927.
            eeprom.WriteBuffer(0xF900, buffer, 3, 40);
            eeprom.WriteUint(0xFA00, 0x11223344);
            eeprom.WriteByte(0xFA10, 0x5A);
            eeprom.Write(0xFA20, new BitsData(buffer[..8]));

            Assert.Equal(buffer[3..43], device.Memory[0xF900..0xF928]);
            Assert.Equal(buffer[3..43], eeprom.ReadBuffer(0xF900, 40));
            // Only one dword was written at 0xFA00, so the second reads as erased, 0xFFFFFFFF.
            Assert.Equal(new uint[] { 0x11223344, 0xFFFFFFFF }, eeprom.ReadUintBuffer(0xFA00, 2));
            Assert.Equal(0x11223344u, eeprom.ReadUint(0xFA00));
            Assert.Equal(0x5A, eeprom.ReadByte(0xFA10));
            // The eight bytes written at 0xFA20 read back as a little-endian ulong.
            Assert.Equal(BitConverter.ToUInt64(buffer, 0), eeprom.ReadUlong(0xFA20));
            Assert.Equal(buffer[..8], eeprom.Read(0xFA20, 8).Data);
        }
    }
}
