/*
 * Checks BpiV7 against a CommandFlash mapped into a MemoryHost window at Base. An Intel HEX file
 * loaded and then read back must give the whole 0x80000-byte image. A flash that reports error
 * status must make LoadFlash throw with that status in its message.
 */
using System;
using System.IO;
using Intel.GALDETRO.Hardware.EEproms;
using Intel.GALDETRO.Services.HostInterface;
using Xunit;

namespace Intel.GALDETRO.Hardware.EEproms.Tests
{
    public class BpiV7Tests
    {
        private const ulong Base = 0x200000;

        [Fact]
        public void LoadFlash_ThenReadFlash_GivesTheHexImageBack()
        {
            MemoryHost host = new MemoryHost();
            host.Map(Base, 0x80000, new CommandFlash(Base, new int[] { 0x20000, 0x20000 }, 0xE9));
            byte[] low = new byte[32];
            byte[] high = new byte[16];
            // Fixed seeds give the same random data on every run.
            new Random(7).NextBytes(low);
            new Random(8).NextBytes(high);
            byte[] expected = new byte[0x80000];
            // Bytes that no record writes are expected to read back as 0xFF.
            Array.Fill(expected, (byte)0xFF);
            low.CopyTo(expected, 0x100);
            high.CopyTo(expected, 0x5FFF0);
            string path = Path.GetTempFileName();
            // The type 4 record sets the upper address to 0x0005, so the 0xFFF0 record lands at
            // 0x50000 + 0xFFF0 = 0x5FFF0 and ends exactly at 0x60000.
            File.WriteAllLines(path, new string[] { HexText.Record(0x100, 0, low), HexText.Record(0, 4, new byte[] { 0, 5 }),
                HexText.Record(0xFFF0, 0, high), HexText.Record(0, 1, new byte[0]) });

            BpiV7 bpi = new BpiV7(host, Base);
            bpi.ISR_FLASH_SIZE = 0x80000;
            bpi.LoadFlash(path);
            bpi.ReadFlash();

            Assert.Equal(expected, bpi.FlashContent);
            File.Delete(path);
        }

        [Fact]
        public void LoadFlash_FlashReportsAnError_Throws()
        {
            // 128 KB blocks: every second one is never unlocked, so programming it sets the status error bits.
            MemoryHost host = new MemoryHost();
            host.Map(Base, 0x80000, new CommandFlash(Base, new int[] { 0x10000, 0x10000, 0x10000, 0x10000 }, 0xE9));
            string path = HexText.WriteImage(new byte[16], 0);
            BpiV7 bpi = new BpiV7(host, Base);
            bpi.ISR_FLASH_SIZE = 0x80000;

            // Assert.Throws needs the exact type Exception, not a subclass of it.
            Exception ex = Assert.Throws<Exception>(() => bpi.LoadFlash(path));

            Assert.Equal("wait_flash_ready FAILED on:(0xd0)", ex.Message);
            File.Delete(path);
        }
    }
}
