using System;
using System.Collections.Generic;
using System.IO;
using Intel.GALDETRO.Hardware.EEproms;
using Intel.GALDETRO.Services.I2C;
using Xunit;

namespace Intel.GALDETRO.Hardware.EEproms.Tests
{
    public class EEpromAT24C02Tests
    {
        [Fact]
        public void BurnEEprom_OverI2C_VerifiesAndReadsBackTheImage()
        {
            WireBus bus = new WireBus();
            MemoryEeprom device = new MemoryEeprom(256, 1);
            bus.Attach(0xA0, device);
            byte[] image = new byte[40];
            new Random(2).NextBytes(image);
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, image);
            List<string> messages = new List<string>();

            EEprom_AT24C02 eeprom = (EEprom_AT24C02)EEpromInterfaceAccess.OpenInterfaceAT24C02(0xA0, new I2CInterface(bus));
            eeprom.e_SendMessage += messages.Add;
            eeprom.BurnEEprom(path);

            Assert.Contains("Verification PASSED!", messages);
            Assert.Equal(image, eeprom.ReadBuffer(0, image.Length));
            File.Delete(path);
        }
    }
}
