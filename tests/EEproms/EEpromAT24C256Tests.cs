/*
 * An AT24C256 driver on a 0x8000-byte, two-byte-offset MemoryEeprom is tested through I2C, the
 * host's SMBus and an MCU proxy. The tests cover a burn with read-back, writes that cross 64-byte
 * boundaries and the static offset helpers. They also cover the errors for the NONE type and for a
 * proxy that lacks its four parameters. Open builds each access path around the same device
 * object, so device.Memory shows every write.
 */
using System;
using Intel.GALDETRO.Common.Data;
using Intel.GALDETRO.Hardware.EEproms;
using Intel.GALDETRO.Services.HostInterface;
using Intel.GALDETRO.Services.I2C;
using Xunit;

namespace Intel.GALDETRO.Hardware.EEproms.Tests
{
    public class EEpromAT24C256Tests
    {
        [Theory]
        [InlineData(AT24C256_AcessType.I2C)]
        [InlineData(AT24C256_AcessType.PRIMARY_SMBUS)]
        [InlineData(AT24C256_AcessType.SMBUS_SEC_MCUCARD_PROXY)]
        public void BurnEEprom_VerifiesAndReadsWhatWasWritten(AT24C256_AcessType type)
        {
            MemoryEeprom device = new MemoryEeprom(0x8000, 2);
            EEprom_AT24C256 eeprom = Open(type, device);

            EEpromChecks.AssertBurns(handler => eeprom.e_SendMessage += handler, eeprom.BurnEEprom, device.Memory);
            EEpromChecks.AssertReadsWhatWasWritten(eeprom, 0x1234);
            Assert.Equal(0x5A, device.Memory[0x1234]);
        }

        [Fact]
        public void I2CWritesAcrossPages_StoreEveryByteInPlace()
        {
            MemoryEeprom device = new MemoryEeprom(0x8000, 2, 64);
            EEprom_AT24C256 eeprom = Open(AT24C256_AcessType.I2C, device);
            byte[] data = new byte[150];
            new Random(1).NextBytes(data);

            // These writes go to a device given 64 as its third argument. The 140 bytes at 0x30
            // end at 0xBC and cross 0x40 and 0x80. The 150 bytes at 0x1F0 end at 0x286 and cross
            // 0x200, 0x240 and 0x280. The uint at 0x3FE spans 0x3FE-0x401 and crosses 0x400.
            eeprom.WriteBuffer(0x30, data, 10, 140);
            eeprom.Write(0x1F0, new BitsData(data));
            eeprom.WriteUint(0x3FE, 0x12345678);

            Assert.Equal(data[10..], device.Memory[0x30..0xBC]);
            Assert.Equal(data, eeprom.ReadBuffer(0x1F0, 150));
            Assert.Equal(0x12345678u, eeprom.ReadUint(0x3FE));
        }

        [Fact]
        public void StaticWritesAndReads_ReachTheTwoByteOffset()
        {
            WireBus bus = new WireBus();
            MemoryEeprom device = new MemoryEeprom(0x8000, 2);
            bus.Attach(0xA0, device);
            I2CInterface connector = new I2CInterface(bus);

            // The last argument is the byte count: only 3 of the little-endian bytes 78 56 34 12
            // are written. The fourth keeps the 0xFF the test expects in unwritten bytes, so the
            // 4-byte read gives 0xFF345678.
            EEprom_AT24C256.EepromWriteByOffset(connector, 0xA0, 0x12345678u, 0x0200u, 3);
            EEprom_AT24C256.EepromWriteByOffset(connector, 0xA0, new byte[] { 1, 2 }, 0x0210u);
            // Only 2 of the 3 bytes are written, so 0x222 still reads 0xFF.
            EEprom_AT24C256.EepromWriteByOffset(connector, 0xA0, new byte[] { 3, 4, 5 }, 0x0220u, 2);

            Assert.Equal(0xFF345678u, EEprom_AT24C256.EepromReadByOffsetUInt32(connector, 0xA0, 0x0200, 4));
            Assert.Equal(new byte[] { 1, 2, 0xFF }, EEprom_AT24C256.EepromReadByOffsetBuffer(connector, 0xA0, 0x0210, 3));
            Assert.Equal(new byte[] { 3, 4, 0xFF }, EEprom_AT24C256.EepromReadByOffsetBuffer(connector, 0xA0, 0x0220, 3));
        }

        [Fact]
        public void NoneAccessType_Throws()
        {
            Exception error = Assert.Throws<Exception>(() => new EEprom_AT24C256(AT24C256_AcessType.NONE, 0xA0, new MemoryHost()));

            Assert.Equal("Wrong type was selected!", error.Message);
        }

        [Fact]
        public void ProxyWithoutFourParameters_Throws()
        {
            EEprom_AT24C256 eeprom = new EEprom_AT24C256(AT24C256_AcessType.SMBUS_SEC_MCUCARD_PROXY, 0x40, new MemoryHost());

            // With no parameters set, and then with only two, both the byte write and the byte
            // read of the proxy type throw.
            Assert.StartsWith("Number of params is incorrect!", Assert.Throws<Exception>(() => eeprom.WriteByte(0, 1)).Message);
            eeprom.SetParameters(0x0C, 0xE0);
            Assert.StartsWith("Number of params is incorrect!", Assert.Throws<Exception>(() => eeprom.ReadByte(0)).Message);
        }

        /// <summary>An AT24C256 of the access type, on device: I2C, the host's SMBus, or the card bus behind an MCU proxy at 0x40.</summary>
        private static EEprom_AT24C256 Open(AT24C256_AcessType type, MemoryEeprom device)
        {
            WireBus bus = new WireBus();
            bus.Attach(0xA0, device);
            if (type == AT24C256_AcessType.I2C)
            {
                return (EEprom_AT24C256)EEpromInterfaceAccess.OpenInterfaceAT24C256(0xA0, new I2CInterface(bus));
            }
            MemoryHost host = new MemoryHost();
            if (type == AT24C256_AcessType.PRIMARY_SMBUS)
            {
                host.Smbus.Attach(0xA0, device);
                return new EEprom_AT24C256(type, 0xA0, host);
            }
            host.Smbus.Attach(0x40, new McuCardProxy(bus));
            EEprom_AT24C256 eeprom = new EEprom_AT24C256(type, 0x40, host);
            // These are the four parameters the proxy type needs. The third, 0xA0, is the device's
            // address on the wire bus behind the proxy.
            eeprom.SetParameters(0x0C, 0xE0, 0xA0, 0);
            return eeprom;
        }
    }
}
