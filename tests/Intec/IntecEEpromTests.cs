/*
 * Burns and reads the main and TH EEPROMs of a Path-type IntecUnit placed as sub-device 2 of a
 * PIC32 unit, reached through an opened IntecUsbDevice. Each burn goes through a temp image file
 * that is deleted afterwards. Success is checked both from the Verification PASSED! message and by
 * comparing the board's own Memory with the image. Byte, buffer, integer and BitsData accesses
 * must read back what was written, and a TH EEPROM that stays busy must time out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Intel.GALDETRO.Common.Data;
using Intel.GALDETRO.Data.Intec;
using Intel.GALDETRO.Hardware.EEproms.Intec;
using Intel.GALDETRO.Hardware.Intec;
using Xunit;

namespace Intel.GALDETRO.Hardware.EEproms.Tests
{
    /// <summary>IntecEEprom and IntecThEEprom on the sub-device 2 of a PIC32 device.</summary>
    public class IntecEEpromTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so memory written by one test never shows in
        /// another.
        /// </summary>
        private readonly IntecUnit board = new IntecUnit(IntecUsbDeviceType.Path, "Intec-D", IntecDeviceOperationMode.Application);
        private readonly IntecUsbDevice intec;

        public IntecEEpromTests()
        {
            IntecUnit pic = new IntecUnit(IntecUsbDeviceType.Pic32, "PIC32", IntecDeviceOperationMode.Application);
            pic.SubDevices[2] = board;
            board.ThConnected = true;
            intec = new IntecUsbDevice(pic);
            intec.Open(IntecUsbDeviceType.Pic32);
            // The eeprom objects below reach the board through this device at index 0, using their
            // own sub-device number 2.
            intec.SetDeviceIndex(0);
        }

        /// <summary>Burns a random image of size bytes from a temp file; returns the image.</summary>
        private static byte[] Burn(int size, Action<string> burn)
        {
            string path;
            byte[] image = EEpromChecks.TempImage(size, out path);
            burn(path);
            File.Delete(path);
            return image;
        }

        [Fact]
        public void IntecEEprom_BurnEEprom_WritesEveryByteAndVerifies()
        {
            IntecEEprom eeprom = new IntecEEprom(intec, 2);
            List<string> messages = new List<string>();
            eeprom.e_SendMessage += messages.Add;

            byte[] image = Burn(257, eeprom.BurnEEprom);

            Assert.Contains("Verification PASSED!", messages);
            Assert.Equal(image, board.Eeprom.Memory.AsSpan(0, image.Length).ToArray());
        }

        [Fact]
        public void IntecEEprom_Reads_ReturnWhatTheWritesStored()
        {
            IntecEEprom eeprom = new IntecEEprom(intec, 2);
            byte[] eight = { 1, 0x10, 4, 0xF0, 0x80, 0x7F, 0, 9 };
            byte[] four = { 0xDE, 0xAD, 0xBE, 0xEF };

            eeprom.WriteByte(0x1234, 0x5A);
            eeprom.WriteBuffer(0x100, eight, 0, eight.Length);
            // Writes eight[2..6], the bytes 04 F0 80 7F, starting from offset 2 of the array.
            eeprom.WriteBuffer(0x200, eight, 2, 4);
            // The four bytes span 0x2FE-0x301, across the 0x300 boundary.
            eeprom.Write(0x2FE, new BitsData(four));

            Assert.Equal(0x5A, eeprom.ReadByte(0x1234));
            Assert.Equal(eight, eeprom.ReadBuffer(0x100, 8));
            Assert.Equal(eight[2..6], eeprom.ReadBuffer(0x200, 4));
            // The eight bytes must read back as one ulong in the same byte order that BitConverter
            // uses.
            Assert.Equal(BitConverter.ToUInt64(eight, 0), eeprom.ReadUlong(0x100));
            Assert.Equal(BitConverter.ToUInt32(four, 0), eeprom.ReadUint(0x2FE));
            Assert.Equal(four, eeprom.Read(0x2FE, 4).Data);
        }

        [Fact]
        public void IntecThEEprom_BurnEEprom_WritesIn32ByteChunksAndVerifies()
        {
            IntecThEEprom eeprom = new IntecThEEprom(intec, 2);
            List<string> messages = new List<string>();
            eeprom.ESendMessage += messages.Add;

            // 70 = 32 + 32 + 6, so the image ends in a partial chunk. ReadBuffer(20, 40) below
            // reads bytes 20-59, which cross the 32 boundary.
            byte[] image = Burn(70, eeprom.BurnEEprom);

            Assert.Contains("Verification PASSED!", messages);
            Assert.Equal(image, board.ThEeprom.Memory.AsSpan(0, image.Length).ToArray());
            Assert.Equal(image.AsSpan(20, 40).ToArray(), eeprom.ReadBuffer(20, 40));
        }

        [Fact]
        public void IntecThEEprom_ThatStaysBusy_TimesOut()
        {
            IntecThEEprom eeprom = new IntecThEEprom(intec, 2);
            board.ThBusy = true;

            Exception ex = Assert.Throws<Exception>(() => eeprom.WriteBuffer(0, new byte[] { 1, 2 }, 0, 2));

            Assert.Equal("TH EEprom timeout...", ex.Message);
        }
    }
}
