/*
 * The four IEEpromI2c classes cover I2C or the host's SMBus, each with one- or two-byte offsets.
 * Each is created on a 512-byte device at 0xA0, opened, burned, written and read with WriteBytes
 * and ReadBytes, and closed. A DDR4 case on an SpdEeprom expects addresses from 0x100 on to be
 * reached through the page select. The SMBus classes are expected to refuse ReadBytes and
 * WriteBytes before Open. Creation alternates between new and Factory<IEEpromI2c>.Create, so both
 * ways are exercised.
 */
using System;
using Intel.GALDETRO.Hardware.EEproms;
using Intel.GALDETRO.Services.HostInterface;
using Intel.GALDETRO.Services.I2C;
using Xunit;

namespace Intel.GALDETRO.Hardware.EEproms.Tests
{
    public class EEpromBaseTests
    {
        [Theory]
        [InlineData(nameof(I2CPriOneByteOffset))]
        [InlineData(nameof(I2CPriTwoBytesOffset))]
        [InlineData(nameof(SmbusPriOneByteOffset))]
        [InlineData(nameof(SmbusPriTwoBytesOffset))]
        public void BurnEEprom_WritesVerifiesAndReadsBack(string kind)
        {
            MemoryEeprom device;
            IEEpromI2c eeprom = Create(kind, out device);

            eeprom.Open();
            EEpromChecks.AssertBurns(handler => eeprom.ESendMessage += handler, eeprom.BurnEEprom, device.Memory);
            eeprom.WriteBytes(0x10, 1, 2, 3);
            byte[] readBack = eeprom.ReadBytes(0x10, 3);
            eeprom.Close();

            Assert.Equal(new byte[] { 1, 2, 3 }, device.Memory[0x10..0x13]);
            Assert.Equal(new byte[] { 1, 2, 3 }, readBack);
        }

        [Theory]
        [InlineData(nameof(I2CPriOneByteOffset))]
        [InlineData(nameof(SmbusPriOneByteOffset))]
        public void Ddr4_ReachesThe2ndPageThroughThePageSelect(string kind)
        {
            SpdEeprom spd = new SpdEeprom();
            WireBus bus = new WireBus();
            MemoryHost host = new MemoryHost();
            IEEpromI2c eeprom;
            if (kind == nameof(I2CPriOneByteOffset))
            {
                spd.Attach(bus, 0xA0);
                // The third constructor argument true is given only in this test, and with it the
                // test expects the upper page to be reachable.
                eeprom = new I2CPriOneByteOffset(0xA0, new I2CInterface(bus), true);
            }
            else
            {
                spd.Attach(host.Smbus, 0xA0);
                eeprom = Factory<IEEpromI2c>.Create<SmbusPriOneByteOffset>((byte)0xA0, host, true);
            }

            eeprom.Open();
            // The four bytes from 0xFE land at 0xFE-0x101 and straddle 0x100, so one write spans
            // both pages. Reading 0x101 alone must then give the last of them, 4.
            eeprom.WriteBytes(0xFE, 1, 2, 3, 4);
            byte[] across = eeprom.ReadBytes(0xFE, 4);
            byte[] page1 = eeprom.ReadBytes(0x101, 1);
            // 0x1C0 is on the upper page and 0x20 on the lower, so the next write checks that the
            // driver switches back to the lower page.
            eeprom.WriteBytes(0x1C0, 5);
            eeprom.WriteBytes(0x20, 6, 7);
            eeprom.Close();

            Assert.Equal(new byte[] { 1, 2, 3, 4 }, spd.Memory[0xFE..0x102]);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, across);
            Assert.Equal(new byte[] { 4 }, page1);
            Assert.Equal(new byte[] { 5, 6, 7 }, new[] { spd.Memory[0x1C0], spd.Memory[0x20], spd.Memory[0x21] });
        }

        [Theory]
        [InlineData(nameof(SmbusPriOneByteOffset))]
        [InlineData(nameof(SmbusPriTwoBytesOffset))]
        public void SmbusClasses_BeforeOpen_Throw(string kind)
        {
            MemoryEeprom device;
            IEEpromI2c eeprom = Create(kind, out device);

            // Only the SMBus classes are checked here: the device is attached, but Open is never
            // called.
            Assert.Contains("Call 'Open' function prior to 'ReadBytes'", Assert.Throws<Exception>(() => eeprom.ReadBytes(0, 1)).Message);
            Assert.Contains("Call 'Open' function prior to 'WriteBytes'", Assert.Throws<Exception>(() => eeprom.WriteBytes(0, 1)).Message);
        }

        /// <summary>The kind of EEprom at 0xA0 on a bus (I2C) or a host's SMBus, created as a caller does (new, or Factory).</summary>
        private static IEEpromI2c Create(string kind, out MemoryEeprom device)
        {
            WireBus bus = new WireBus();
            MemoryHost host = new MemoryHost();
            // The device's offset width follows the kind's name: 2 bytes for the TwoBytes kinds,
            // otherwise 1.
            device = new MemoryEeprom(512, kind.Contains("TwoBytes") ? 2 : 1);
            (kind.StartsWith("I2C") ? bus : host.Smbus).Attach(0xA0, device);
            switch (kind)
            {
                case nameof(I2CPriOneByteOffset):
                    return new I2CPriOneByteOffset(0xA0, new I2CInterface(bus));
                case nameof(I2CPriTwoBytesOffset):
                    return Factory<IEEpromI2c>.Create<I2CPriTwoBytesOffset>((byte)0xA0, new I2CInterface(bus));
                case nameof(SmbusPriOneByteOffset):
                    return new SmbusPriOneByteOffset(0xA0, host);
                // Any other name, here SmbusPriTwoBytesOffset, gets the SMBus two-byte class.
                default:
                    return Factory<IEEpromI2c>.Create<SmbusPriTwoBytesOffset>((byte)0xA0, host);
            }
        }
    }
}
