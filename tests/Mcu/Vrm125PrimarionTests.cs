/*
 * Checks the VRM 12.5 report parser and register access to a simulated controller reached three
 * ways: directly on I2C, behind a bridge on an I2C bus, or behind a bridge on a host's SMBus.
 * Parsed offsets and data feed WriteRegisters, whose values are then checked in the controller's
 * NVM and read back. Other tests cover unlock state across sessions, a failing register write,
 * writing before Unlock and an unsupported offset. The power-cycle tests live in a separate class
 * under the Statics collection because they edit the static PowerSplitterInterfcaeControl.Attached
 * list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Intel.GALDETRO.Common.Data;
using Intel.GALDETRO.Hardware.EEproms;
using Intel.GALDETRO.Services.HostInterface;
using Intel.GALDETRO.Services.I2C;
using Intel.GALDETRO.Services.PowerSplitter;
using Xunit;

namespace Intel.GALDETRO.Hardware.EEproms.Tests
{
    public class Vrm125PrimarionTests
    {
        private const byte ADDRESS = 0xB0;
        private readonly PrimarionController controller = new PrimarionController();

        /// <summary>
        /// Each report line holds a hex offset, the value in binary and a comment; blank lines and
        /// lines starting with // give no register. For example, 00110101 is 0x35, and
        /// 0000000100100011 is 0x0123, returned low byte first as 0x23, 0x01.
        /// </summary>
        private static Vrm125PrimarionParser Report(out string path)
        {
            path = Path.GetTempFileName();
            File.WriteAllText(path, "// VRM 12.5 report\n10\t00110101\t// VOUT\n21\t0000000100100011\t// ILIM\n\n1A0\t10101010\t// extended\n");
            return new Vrm125PrimarionParser(path);
        }

        /// <summary>
        /// SEC puts the controller straight on the I2C bus, PRI puts it behind a bridge at 0xF0 on
        /// that bus, and any other mode puts the bridge on a host's SMBus.
        /// </summary>
        private Vrm125Primarion Open(CONTROLLER_ACCESS access)
        {
            WireBus bus = new WireBus();
            if (access == CONTROLLER_ACCESS.USB_TO_I2C_SEC)
            {
                bus.Attach(ADDRESS, controller);
                return new Vrm125Primarion(access, new I2CInterface(bus), ADDRESS);
            }
            WireBus secondary = new WireBus();
            secondary.Attach(ADDRESS, controller);
            if (access == CONTROLLER_ACCESS.USB_TO_I2C_PRI)
            {
                bus.Attach(0xF0, new SmbusBridge(secondary));
                return new Vrm125Primarion(access, new I2CInterface(bus), ADDRESS);
            }
            MemoryHost host = new MemoryHost();
            host.Smbus.Attach(0xF0, new SmbusBridge(secondary));
            return new Vrm125Primarion(access, host, ADDRESS);
        }

        [Fact]
        public void Parser_GivesTheOffsetsAndDataOfTheReport()
        {
            string path;
            Vrm125PrimarionParser parser = Report(out path);

            // GetOffsets and GetData include the extended offset 0x1A0, but GetOffsetsAndData
            // leaves it out until LoadExtendedRegisters is set.
            Assert.Equal(new ushort[] { 0x10, 0x21, 0x1A0 }, parser.GetOffsets());
            Assert.Equal(new[] { new byte[] { 0x35 }, new byte[] { 0x23, 0x01 }, new byte[] { 0xAA } }, parser.GetData().ConvertAll(d => d.Data));
            Assert.Equal(new ushort[] { 0x10, 0x21 }, parser.GetOffsetsAndData().ConvertAll(p => p.Offset));
            parser.LoadExtendedRegisters = true;
            List<VrmOffsetData> all = parser.GetOffsetsAndData();
            Assert.Equal(new ushort[] { 0x10, 0x21, 0x1A0 }, all.ConvertAll(p => p.Offset));
            Assert.Equal(new[] { new byte[] { 0x35 }, new byte[] { 0x23, 0x01 }, new byte[] { 0xAA } }, all.ConvertAll(p => p.Data.Data));
            File.Delete(path);
        }

        [Theory]
        [InlineData(CONTROLLER_ACCESS.USB_TO_I2C_SEC)]
        [InlineData(CONTROLLER_ACCESS.USB_TO_I2C_PRI)]
        [InlineData(CONTROLLER_ACCESS.MCU_CARD_HW_BRIDGE_SECONDARY_BUS)]
        public void WriteRegisters_UnlocksWritesAndStoresToNvm_AndReadRegistersGiveThemBack(CONTROLLER_ACCESS access)
        {
            string path;
            List<VrmOffsetData> data = Report(out path).GetOffsetsAndData();
            Vrm125Primarion vrm = Open(access);

            // No Unlock call comes first, yet the values reach Nvm, so WriteRegisters does both
            // the unlock and the store itself.
            vrm.WriteRegisters(data);

            Assert.Equal(0x35, controller.Nvm[0x10]);
            Assert.Equal(new byte[] { 0x23, 0x01 }, controller.Nvm[0x21..0x23]);
            List<BitsData> read = vrm.ReadRegisters(data);
            // Reads come back as two bytes even for a one-byte register: 0x35 returns as 0x35,
            // 0x00.
            Assert.Equal(new byte[] { 0x35, 0x00 }, read[0].Data);
            Assert.Equal(new byte[] { 0x23, 0x01 }, read[1].Data);
            File.Delete(path);
        }

        [Fact]
        public void WriteRegisters_AfterAFailedUnlockAndAfterAStoredSession_UnlocksAgain()
        {
            Vrm125Primarion vrm = Open(CONTROLLER_ACCESS.USB_TO_I2C_SEC);
            // Failing register 0xFE makes Unlock throw; setting -1 afterwards restores normal
            // behaviour.
            controller.FailingRegister = 0xFE;
            Assert.Throws<Exception>(() => vrm.Unlock());
            controller.FailingRegister = -1;

            // Writing twice checks that the second session, started after the first was stored,
            // unlocks again instead of failing.
            foreach (byte value in new byte[] { 0x35, 0x77 })
            {
                vrm.WriteRegisters(new List<ushort> { 0x10 }, new List<BitsData> { new BitsData(new byte[] { value }) });
                Assert.Equal(value, controller.Nvm[0x10]);
            }
        }

        [Fact]
        public void WriteRegisters_WhenARegisterWriteFails_ThrowsItsErrorAndStoresNothing()
        {
            string path;
            List<VrmOffsetData> data = Report(out path).GetOffsetsAndData();
            controller.FailingRegister = 0x21;

            Exception e = Assert.Throws<Exception>(() => Open(CONTROLLER_ACCESS.USB_TO_I2C_SEC).WriteRegisters(data));

            Assert.Equal("Primarion: bus error writing register 0x21", e.Message);
            // Register 0x10 comes before 0x21 in the report, yet Nvm[0x10] stays 0, so no NVM
            // store follows a failed write.
            Assert.Equal(0, controller.Nvm[0x10]);
            File.Delete(path);
        }

        [Fact]
        public void WriteRegister_BeforeUnlock_Fails()
        {
            // Without Unlock, WriteRegister throws before the register changes.
            Exception e = Assert.Throws<Exception>(() => Open(CONTROLLER_ACCESS.USB_TO_I2C_SEC).WriteRegister(0x10, new BitsData(new byte[] { 1 })));

            Assert.StartsWith("Call ' Unlock' function before writing", e.Message);
            Assert.Equal(0, controller.Registers[0x10]);
        }

        [Fact]
        public void ReadRegister_OverI2CAtAnExtendedOffset_Fails()
        {
            // Offset 0x100 is rejected over direct I2C, and the message prints it as four hex
            // digits.
            Exception e = Assert.Throws<Exception>(() => Open(CONTROLLER_ACCESS.USB_TO_I2C_SEC).ReadRegister(0x100));

            Assert.Equal("Unsupported offset 0100", e.Message);
        }
    }

    [Collection("Statics")]
    public class Vrm125PrimarionPowerTests
    {
        [Fact]
        public void PerformPowerSpltterPowerCycle_TurnsTheFirstSplitterOffThenOn()
        {
            RecordingPowerSplitter first = new RecordingPowerSplitter();
            RecordingPowerSplitter second = new RecordingPowerSplitter();
            // Clearing first keeps splitters left by other tests out of index 0.
            PowerSplitterInterfcaeControl.Attached.Clear();
            PowerSplitterInterfcaeControl.Attached.AddRange(new[] { first, second });

            new Vrm125Primarion().PerformPowerSpltterPowerCycle(0, 0);

            // Only the first splitter is switched, off and then on; the second gets no calls.
            Assert.Equal(new[] { false, true }, first.States);
            Assert.Empty(second.States);
            // Clearing again leaves the static list empty for the next test.
            PowerSplitterInterfcaeControl.Attached.Clear();
        }

        [Fact]
        public void PerformPowerSpltterPowerCycle_WithoutASplitter_Fails()
        {
            PowerSplitterInterfcaeControl.Attached.Clear();

            Exception e = Assert.Throws<Exception>(() => new Vrm125Primarion().PerformPowerSpltterPowerCycle(0, 0));

            Assert.Equal("Cannot open PowerSplitterInterfcae!", e.Message);
        }
    }
}
