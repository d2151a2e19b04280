/*
 * BecFpp programs a flash modelled by Fcu2Controller through host registers from Base. A burn must
 * verify, store each 16-bit word of the image and leave five control registers at set values. The
 * burn must also fail when a word changes before the verify. The constructor must refuse a P4_KIT
 * host, and a missing file must be reported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Intel.GALDETRO.Hardware.EEproms;
using Intel.GALDETRO.Services.HostInterface;
using Xunit;

namespace Intel.GALDETRO.Hardware.EEproms.Tests
{
    public class BecFppTests
    {
        private const ulong Base = 0x1000000;

        [Fact]
        public void BurnEEprom_ProgramsAndVerifiesTheDwords()
        {
            MemoryHost host = new MemoryHost();
            Fcu2Controller fcu2 = new Fcu2Controller(host, Base);
            string path;
            // 300 dwords make 1200 bytes, which is 600 16-bit flash words.
            byte[] image = EEpromChecks.TempImage(300 * 4, out path);
            List<string> messages = new List<string>();

            BecFpp fpp = new BecFpp(host, Base);
            fpp.e_SendMessage += messages.Add;
            fpp.BurnEEprom(path);

            Assert.Contains("Verification PASSED!", messages);
            for (int i = 0; i < image.Length / 2; i++)
            {
                // Word i is built from image bytes 2i and 2i+1, little-endian.
                Assert.Equal(BitConverter.ToUInt16(image, 2 * i), fcu2.Flash.Words[i]);
            }
            Assert.Equal(new uint[] { 0xFF, 0xFE, 0xFE, 0x00, 0x06 }, // ADV, CE, OE, WE, SAMPLE after the verify
                Array.ConvertAll(new ulong[] { 0x80A020, 0x80A024, 0x80A028, 0x80A02C, 0x80A030 }, r => host.HTreadUint(Base + r)));
            File.Delete(path);
        }

        [Fact]
        public void BurnEEprom_WordChangedBeforeVerify_Throws()
        {
            MemoryHost host = new MemoryHost();
            Fcu2Controller fcu2 = new Fcu2Controller(host, Base);
            string path;
            EEpromChecks.TempImage(300 * 4, out path);
            BecFpp fpp = new BecFpp(host, Base);
            // The handler flips bit 0 of word 5 when the "Verifying" message arrives, so the
            // read-back finds a word that differs from the image.
            fpp.e_SendMessage += m => { if (m == "Verifying") fcu2.Flash.Words[5] ^= 0x1; };

            Exception ex = Assert.Throws<Exception>(() => fpp.BurnEEprom(path));

            Assert.StartsWith("Error: Verification failed", ex.Message);
            File.Delete(path);
        }

        [Fact]
        public void Constructor_HostNotBar0_Throws()
        {
            // With a P4_KIT host the test expects the constructor itself to throw, before any burn
            // starts.
            Exception ex = Assert.Throws<Exception>(() => new BecFpp(new MemoryHost(HostInterfaceType.P4_KIT), Base));

            Assert.Equal("Sonora Flash can be programmed only through Kfir host interface!", ex.Message);
        }

        [Fact]
        public void BurnEEprom_MissingFile_Throws()
        {
            MemoryHost host = new MemoryHost();
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin");

            Exception ex = Assert.Throws<Exception>(() => new BecFpp(host, Base).BurnEEprom(path));

            Assert.Equal(string.Format("File:{0} does not exist", path), ex.Message);
        }
    }
}
