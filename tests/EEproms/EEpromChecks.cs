using System;
using System.Collections.Generic;
using System.IO;
using Intel.GALDETRO.Common.Data;
using Xunit;

namespace Intel.GALDETRO.Hardware.EEproms.Tests
{
    internal static class EEpromChecks
    {
        /// <summary>A random image of length bytes, written to a new temp file at path.</summary>
        internal static byte[] TempImage(int length, out string path)
        {
            byte[] image = new byte[length];
            // Seeding with the length makes an image of a given length the same on every run.
            new Random(length).NextBytes(image);
            path = Path.GetTempFileName();
            File.WriteAllBytes(path, image);
            return image;
        }

        /// <summary>Burns a 16-byte image file with burn, its messages going to the handler subscribe takes: "Verification PASSED!" is sent and memory holds the image.</summary>
        internal static void AssertBurns(Action<SendMessage> subscribe, Action<string> burn, byte[] memory)
        {
            string path;
            byte[] image = TempImage(16, out path);
            List<string> messages = new List<string>();
            // The handler is subscribed before the burn so that every message the burn sends is
            // caught.
            subscribe(messages.Add);

            burn(path);
            // The file is deleted before the asserts, so it is removed even when one of them
            // fails.
            File.Delete(path);

            Assert.Contains("Verification PASSED!", messages);
            Assert.Equal(image, memory[..16]);
        }

        /// <summary>Each read call of IEEpromInterface returns what its write calls wrote from offset on.</summary>
        internal static void AssertReadsWhatWasWritten(IEEpromInterface eeprom, uint offset)
        {
            byte[] data = { 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77, 0x88, 0x99, 0xAA };
            // Layout from offset: a byte at +0, a uint at +1..+4, data[2..9] at +5..+12, and 0xAB
            // 0xCD at +13 and +14.
            eeprom.WriteByte(offset, 0x5A);
            eeprom.WriteUint(offset + 1, 0x12345678);
            eeprom.WriteBuffer(offset + 5, data, 2, 8);
            eeprom.Write(offset + 13, new BitsData(new byte[] { 0xAB, 0xCD }));

            Assert.Equal(0x5A, eeprom.ReadByte(offset));
            Assert.Equal(0x12345678u, eeprom.ReadUint(offset + 1));
            Assert.Equal(BitConverter.ToUInt64(data, 2), eeprom.ReadUlong(offset + 5));
            Assert.Equal(new uint[] { BitConverter.ToUInt32(data, 2), BitConverter.ToUInt32(data, 6) }, eeprom.ReadUintBuffer(offset + 5, 2));
            // The uint reads back little-endian as 78 56 34 12, and +5 holds data[2], which is
            // 0x33.
            Assert.Equal(new byte[] { 0x78, 0x56, 0x34, 0x12, 0x33 }, eeprom.ReadBuffer(offset + 1, 5));
            // Offset +12 is data[9] (0xAA), the last byte of the buffer write, followed by the two
            // BitsData bytes.
            Assert.Equal(new byte[] { 0xAA, 0xAB, 0xCD }, eeprom.Read(offset + 12, 3).Data);
        }
    }
}
