/*
 * BpiV6 burns an image into a flash modelled by BpiV6Programmer, which serves the buffer, control,
 * address and status registers at Base. Burner presets the timeout, block-size and block-count
 * registers that BpiV6 reads. The tests cover a full burn, an image bigger than the blocks those
 * registers name, a zero in each of those registers, and a missing file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Intel.GALDETRO.Hardware.EEproms;
using Intel.GALDETRO.Services.HostInterface;
using Xunit;

namespace Intel.GALDETRO.Hardware.EEproms.Tests
{
    public class BpiV6Tests
    {
        private const ulong Base = 0x100000;

        /// <summary>Buffer at 0, control 0x1000, address 0x1004, status 0x1008; timeouts, block size, blocks at 0x100C-0x1014.</summary>
        private static BpiV6 Burner(MemoryHost host, uint blockSize, uint blocks, uint timeouts)
        {
            host.HTwriteUint(Base + 0x100C, timeouts);
            host.HTwriteUint(Base + 0x1010, blockSize);
            host.HTwriteUint(Base + 0x1014, blocks);
            return new BpiV6(host, Base, 0x0, 0x1000, 0x1004, 0x1008, 0x100C, 0x1010, 0x1014);
        }

        [Fact]
        public void BurnEEprom_UnlocksErasesAndProgramsEveryChunk()
        {
            MemoryHost host = new MemoryHost();
            // The model holds 2 blocks of 0x2000 bytes, 0x4000 in all. The 10001-byte image fits
            // with room left over, so the last flash byte must stay 0xFF.
            BpiV6Programmer programmer = new BpiV6Programmer(host, Base, 0x0, 0x1000, 0x1004, 0x1008, 0x2000, 2);
            string path;
            byte[] image = EEpromChecks.TempImage(10001, out path);
            List<string> messages = new List<string>();

            // 0x00050005 sets both 16-bit halves to 5. The zero cases below show that the low half
            // is checked as the erase timeout and the high half as the write timeout.
            BpiV6 bpi = Burner(host, 0x2000, 2, 0x00050005);
            bpi.e_SendMessage += messages.Add;
            bpi.BurnEEprom(path);

            Assert.Contains("Programming BPI flash passed", messages);
            Assert.Equal(image, programmer.Flash[..image.Length]);
            Assert.Equal(0xFF, programmer.Flash[^1]);
            File.Delete(path);
        }

        [Fact]
        public void BurnEEprom_ImagePastTheBlocksTheRegistersName_FailsVerify()
        {
            MemoryHost host = new MemoryHost();
            // The model is only constructed, not kept, and has 2 blocks of 0x1000 while the
            // registers name just 1. The 0x2000-byte image therefore runs into the second block,
            // and the error is expected at an address starting 00001, from 0x1000 on.
            new BpiV6Programmer(host, Base, 0x0, 0x1000, 0x1004, 0x1008, 0x1000, 2);
            string path;
            EEpromChecks.TempImage(0x2000, out path);

            Exception ex = Assert.Throws<Exception>(() => Burner(host, 0x1000, 1, 0x00050005).BurnEEprom(path));

            Assert.StartsWith("BPI flash verify error!", ex.Message);
            Assert.Contains("address: 00001", ex.Message);
            File.Delete(path);
        }

        [Theory]
        [InlineData(0u, 2u, 0x00050005u, "BPI block size value is 0x0")]
        [InlineData(0x2000u, 0u, 0x00050005u, "Number of blocks is 0")]
        [InlineData(0x2000u, 2u, 0x00050000u, "Erase timeout is 0x0")]
        [InlineData(0x2000u, 2u, 0x00000005u, "Write timeout is 0x0")]
        public void BurnEEprom_ZeroGeometryOrTimeoutRegister_Throws(uint blockSize, uint blocks, uint timeouts, string error)
        {
            MemoryHost host = new MemoryHost();
            new BpiV6Programmer(host, Base, 0x0, 0x1000, 0x1004, 0x1008, 0x2000, 2);
            string path;
            EEpromChecks.TempImage(64, out path);

            Exception ex = Assert.Throws<Exception>(() => Burner(host, blockSize, blocks, timeouts).BurnEEprom(path));

            Assert.Equal(error, ex.Message);
            File.Delete(path);
        }

        [Fact]
        public void BurnEEprom_MissingFile_Throws()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin");

            Exception ex = Assert.Throws<Exception>(() => Burner(new MemoryHost(), 0x2000, 2, 0x00050005).BurnEEprom(path));

            Assert.Equal("Cannot find file: " + path, ex.Message);
        }
    }
}
