/*
 * Burns random firmware into a simulated MCU flash through MCUProgramming over three routes: an
 * FPGA I2C controller mapped into host memory, the host SMBus through a bridge, and the static
 * I2CInterfaceFactory.FtdiBus used by the EDOM_MCU_DEVASYS mode. Shared helpers wire the MCU
 * behind the bridge and run a burn with its messages collected. Each test then checks the flash
 * image, whether the MCU finished, the messages sent and how many board resets the host saw. The
 * FtdiBus test sits in its own class under the Statics collection because it assigns that static
 * property.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Intel.GALDETRO.Actions.BoardControl;
using Intel.GALDETRO.Hardware.EEproms;
using Intel.GALDETRO.Services.HostInterface;
using Intel.GALDETRO.Services.I2C;
using Xunit;

namespace Intel.GALDETRO.Hardware.EEproms.Tests
{
    public class MCUProgrammingTests
    {
        private readonly MemoryHost host = new MemoryHost();
        private readonly RampMcu mcu = new RampMcu();
        private readonly List<string> messages = new List<string>();

        /// <summary>The MCU on bus as the SMBus modes reach it: its own address 0x72 behind the bridge at 0xF0, its RAMP port at 0xF2.</summary>
        internal static void AttachBehindBridge(WireBus bus, RampMcu mcu)
        {
            WireBus secondary = new WireBus();
            secondary.Attach(0x72, mcu.StartPort);
            bus.Attach(0xF0, new SmbusBridge(secondary));
            bus.Attach(0xF2, mcu);
        }

        /// <summary>Burns random firmware of size bytes with p, its events subscribed; returns the firmware.</summary>
        internal static byte[] Burn(MCUProgramming p, string path, int size, List<string> messages)
        {
            byte[] firmware = new byte[size];
            // Seeding with the size makes each image repeatable while different sizes get
            // different contents.
            new Random(size).NextBytes(firmware);
            File.WriteAllBytes(path, firmware);
            // Progress events get empty handlers; only the messages are kept for the assertions.
            p.e_SetProgressMax += delegate(int n) { };
            p.e_UpdateProgressVal += delegate(int n) { };
            p.e_SendMessage += messages.Add;
            p.BurnMCU();
            File.Delete(path);
            // Also deletes any file of the same name in the working directory; File.Delete ignores
            // a missing file, so for a working-directory path this second call does nothing.
            File.Delete(Path.GetFileName(path));
            return firmware;
        }

        /// <summary>setUpByProperties: the parameterless constructor, then the properties, with a file in the working directory.</summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BurnMCU_SinaiPcie_WritesTheImageThroughTheFpgaI2CController(bool setUpByProperties)
        {
            WireBus bus = new WireBus();
            // The controller's base 0x1000 and register offsets 0x0 to 0x10 match the
            // _SinaiBaseAddress and _I2C_ properties set below.
            new FpgaI2CController(0x1000, 0x0, 0x4, 0x8, 0xC, 0x10, bus).MapOn(host);
            // Eeprom_burn 0x40 on base 0x1000 is host address 0x1040; it is mapped to the MCU so
            // the test can read it back as 0 after the burn.
            host.Map(0x1040, 4, mcu);
            bus.Attach(0xF2, mcu);
            // The property route uses a bare file name, so the file sits in the working directory;
            // the constructor route uses a full temp path.
            string path = setUpByProperties ? Path.GetRandomFileName() : Path.GetTempFileName();
            MCUProgramming p = setUpByProperties ? new MCUProgramming() : new MCUProgramming(path, host, ProgrammingMode.SINAI_MCU_PCIE);
            if (setUpByProperties)
            {
                p.PathToFile = path;
                p.HostInterfaceHandle = host;
                p.PProgrammingMode = ProgrammingMode.SINAI_MCU_PCIE;
            }
            p._SinaiBaseAddress = 0x1000;
            p.Eeprom_burn = 0x40;
            p._I2C_Cmd = 0x0;
            p._I2C_Data_Write = 0x4;
            p._I2C_Status = 0x8;
            p._I2C_Data_Read = 0xC;
            p._I2C_Ready = 0x10;

            byte[] firmware = Burn(p, path, 0x300, messages);

            Assert.Empty(messages);
            // In this mode the flash holds the image, zeros from 0x300 up to 0x1100, and the
            // erased value 0xFF at 0x1100.
            Assert.Equal(firmware, mcu.Flash[..0x300]);
            Assert.Equal(new byte[0x1100 - 0x300], mcu.Flash[0x300..0x1100]);
            Assert.Equal(0xFF, mcu.Flash[0x1100]);
            Assert.True(mcu.Finished);
            Assert.Equal(0u, host.HTreadUint(0x1040));
            // The SINAI_MCU_PCIE route ends without a board reset.
            Assert.Equal(0, BoardControl.Resets(host));
        }

        [Fact]
        public void BurnMCU_OverSmbus_OfAFileInTheWorkingDirectory_WritesTheImageAndResetsTheBoard()
        {
            AttachBehindBridge(host.Smbus, mcu);
            string path = Path.GetRandomFileName();

            // An image of 0x1130 bytes runs past 0x1100, and everything after it is expected to
            // stay erased rather than zero-filled.
            byte[] firmware = Burn(new MCUProgramming(path, host), path, 0x1130, messages);

            Assert.Empty(messages);
            Assert.Equal(firmware, mcu.Flash[..0x1130]);
            Assert.All(mcu.Flash[0x1130..], b => Assert.Equal(0xFF, b));
            Assert.True(mcu.Finished);
            // The SMBus route ends with exactly one board reset.
            Assert.Equal(1, BoardControl.Resets(host));
        }

        [Fact]
        public void BurnMCU_McuNotInRampMode_SendsTheErrorAndStops()
        {
            AttachBehindBridge(host.Smbus, mcu);
            string path = Path.GetTempFileName();
            MCUProgramming p = new MCUProgramming(path, host);
            // With this value changed the MCU is expected not to report RAMP mode; the burn then
            // only sends the error, leaves flash erased and does not reset the board.
            p._START_RAMP_MODE_DATA = 0x1234;

            Burn(p, path, 0x100, messages);

            Assert.Equal(new[] { "Error: MCU didn't jump to RAMP mode! read data = 00000000 , expected = 504d4152" }, messages);
            Assert.Equal(0xFF, mcu.Flash[0]);
            Assert.Equal(0, BoardControl.Resets(host));
        }
    }

    /// <summary>
    /// The Statics collection keeps this class from running alongside other classes that change
    /// static state, here I2CInterfaceFactory.FtdiBus.
    /// </summary>
    [Collection("Statics")]
    public class MCUProgrammingDevasysTests
    {
        [Fact]
        public void BurnMCU_OverTheDevasysAdapter_WritesTheImageWithoutABoardReset()
        {
            MemoryHost host = new MemoryHost();
            RampMcu mcu = new RampMcu();
            // A fresh bus replaces the static one so the EDOM_MCU_DEVASYS mode reaches this test's
            // MCU.
            I2CInterfaceFactory.FtdiBus = new WireBus();
            MCUProgrammingTests.AttachBehindBridge(I2CInterfaceFactory.FtdiBus, mcu);
            string path = Path.GetTempFileName();
            List<string> messages = new List<string>();

            byte[] firmware = MCUProgrammingTests.Burn(new MCUProgramming(path, host, ProgrammingMode.EDOM_MCU_DEVASYS), path, 0x200, messages);

            Assert.Empty(messages);
            Assert.Equal(firmware, mcu.Flash[..0x200]);
            Assert.True(mcu.Finished);
            // Unlike the SMBus route, this one ends without a board reset.
            Assert.Equal(0, BoardControl.Resets(host));
        }
    }
}
