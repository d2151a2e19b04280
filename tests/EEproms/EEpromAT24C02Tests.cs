/*
 * An AT24C02 driver is opened on one 256-byte, one-byte-offset MemoryEeprom through each access
 * type, then burned and read back with EEpromChecks. A second test expects a burn that does not
 * fit the device to fail verification.
 */
using System;
using System.IO;
using Intel.GALDETRO.Hardware.EEproms;
using Intel.GALDETRO.Services.HostInterface;
using Intel.GALDETRO.Services.I2C;
using Xunit;

namespace Intel.GALDETRO.Hardware.EEproms.Tests
{
    public class EEpromAT24C02Tests
    {
        [Theory]
        [InlineData(AT24C02_AcessType.I2C)]
        [InlineData(AT24C02_AcessType.EDOM_HERMON_SMBUS)]
        [InlineData(AT24C02_AcessType.PRIMARY_SMBUS)]
        [InlineData(AT24C02_AcessType.SMBUS_SEC_MCUCARD)]
        public void BurnEEprom_VerifiesAndReadsWhatWasWritten(AT24C02_AcessType type)
        {
            MemoryEeprom device = new MemoryEeprom(256, 1);
            WireBus bus = new WireBus();
            bus.Attach(0xA0, device);
            MemoryHost host = new MemoryHost();
            EEprom_AT24C02 eeprom;
            // Every path ends at the same device object, so device.Memory shows the result
            // whichever route the bytes took. The routes are: directly on the wire bus, from the
            // host's SMBus through an SmbusBridge at 0xF0, or from the host's SMBus through an
            // McuCardProxy at 0x40 in front of that bridge.
            if (type == AT24C02_AcessType.I2C)
            {
                eeprom = (EEprom_AT24C02)EEpromInterfaceAccess.OpenInterfaceAT24C02(0xA0, new I2CInterface(bus));
            }
            else if (type == AT24C02_AcessType.EDOM_HERMON_SMBUS)
            {
                host.Smbus.Attach(0xF0, new SmbusBridge(bus));
                eeprom = (EEprom_AT24C02)EEpromInterfaceAccess.OpenInterfaceAT24C02(0xA0, host);
            }
            else if (type == AT24C02_AcessType.SMBUS_SEC_MCUCARD)
            {
                host.Smbus.Attach(0x40, new McuCardProxy(bus));
                host.Smbus.Attach(0xF0, new SmbusBridge(bus));
                eeprom = new EEprom_AT24C02(0x40, 0xF0, 0xA0, host);
            }
            else
            {
                // For PRIMARY_SMBUS the device is also attached to the host's SMBus at its own
                // address 0xA0, with no bridge.
                host.Smbus.Attach(0xA0, device);
                eeprom = new EEprom_AT24C02(0xA0, host) { AccessType = type };
            }

            EEpromChecks.AssertBurns(handler => eeprom.e_SendMessage += handler, eeprom.BurnEEprom, device.Memory);
            EEpromChecks.AssertReadsWhatWasWritten(eeprom, 0x40);
            // 0x5A is the byte AssertReadsWhatWasWritten writes first, at the offset it is given.
            Assert.Equal(0x5A, device.Memory[0x40]);
        }

        [Fact]
        public void BurnEEprom_ReadBackDiffers_ThrowsVerificationFailed()
        {
            WireBus bus = new WireBus();
            bus.Attach(0xA0, new MemoryEeprom(16, 1));
            string path;
            // A 24-byte image is burned into a 16-byte device, and the test expects the first
            // mismatch to be reported at address 0.
            EEpromChecks.TempImage(24, out path);

            Exception error = Assert.Throws<Exception>(() => new EEprom_AT24C02(0xA0, new I2CInterface(bus)).BurnEEprom(path));
            File.Delete(path);

            Assert.StartsWith("Verification failed: Address: 00000000", error.Message);
        }
    }
}
