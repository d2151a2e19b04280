/*
 * Tests U5G, an EEPROM on an I2C bus behind a simulated FPGA I2C controller, in PCIe and I2C
 * interface modes. Open maps the controller's registers onto a shared memory host, at 0x8000 for
 * PCIe and at 0 for I2C, and gives U5G an FpgaI2CAccess over that host in both modes. The host
 * interface passed to OpenInterfaceType4 is that host only in PCIe mode. Burns read tab-separated
 * hex dword files, write from Start_address 0x100, verify and report through e_SendMessage, and
 * tests check the EEPROM bytes, the messages and the burn flag register at base + 0x20.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Intel.GALDETRO.Hardware.EEproms;
using Intel.GALDETRO.Services.HostInterface;
using Intel.GALDETRO.Services.I2C;
using Xunit;

namespace Intel.GALDETRO.Hardware.EEproms.Tests
{
    public class U5GTests
    {
        private const uint BurnFlag = 0x20;
        private readonly MemoryHost registers = new MemoryHost();
        private readonly List<string> messages = new List<string>();
        private MemoryEeprom memory;
        private ulong baseAddress;

        /// <summary>The FPGA I2C controller at 0x8000 of the host (PCIe) or at 0 of the FPGA reached over I2C; the EEPROM at i2cAddress.</summary>
        private U5G Open(InterfaceMode mode, uint i2cAddress, int eepromSize)
        {
            WireBus bus = new WireBus();
            memory = new MemoryEeprom(eepromSize, 2);
            bus.Attach((byte)i2cAddress, memory);
            // baseAddress is kept so tests can read the burn flag at baseAddress + BurnFlag.
            baseAddress = mode == InterfaceMode.PCIE ? 0x8000UL : 0;
            new FpgaI2CController(baseAddress, 0x0, 0x4, 0x8, 0xC, 0x10, bus).MapOn(registers);
            // In I2C mode the host interface is a fresh empty host that does not hold the
            // controller; the I2cAccess set below does.
            IHostInterface hif = mode == InterfaceMode.PCIE ? registers : new MemoryHost();

            U5G u5g = (U5G)EEpromInterfaceAccess.OpenInterfaceType4(hif, 0x8000, 0x0, 0x4, 0x8, 0xC, 0x10, i2cAddress);
            u5g._InterfaceMode = mode;
            u5g.I2cAccess = new FpgaI2CAccess(registers);
            u5g.Data_row = 8;
            u5g.Start_address = 0x100;
            u5g.Eeprom_burn = BurnFlag;
            u5g.e_SendMessage += messages.Add;
            return u5g;
        }

        private static string TempImage(params string[] rows)
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, rows);
            return path;
        }

        [Theory]
        [InlineData(InterfaceMode.PCIE, 0xA4, 1u)]
        [InlineData(InterfaceMode.PCIE, 0xA0, 0u)]
        [InlineData(InterfaceMode.I2C, 0xA4, 0u)]
        public void BurnEEprom_WritesVerifiesAndFlagsTheBurnOnPcieA4(InterfaceMode mode, uint i2cAddress, uint flagDuringBurn)
        {
            // The blank row carries no dwords; the eight dwords from the two data rows are written
            // in order.
            string path = TempImage("0x11223344\t0x55667788\t0x99AABBCC\t0xDDEEFF00", "", "0x01020304\t0x05060708\t0x090A0B0C\t0x0D0E0F10");
            U5G u5g = Open(mode, i2cAddress, 0x200);
            uint flag = 0xFF;
            // The handler samples the flag register when the start message arrives and otherwise
            // keeps its old value, so 0xFF remains if that message never comes.
            u5g.e_SendMessage += m => flag = m == "Start burning U5G EEPROM" ? registers.HTreadUint(baseAddress + BurnFlag) : flag;

            u5g.BurnEEprom(path);
            File.Delete(path);

            Assert.Contains("Verify passed!", messages);
            // The flag reads 1 during the burn only in PCIe mode with address 0xA4, and reads 0
            // afterwards in every case.
            Assert.Equal(flagDuringBurn, flag);
            Assert.Equal(0u, registers.HTreadUint(baseAddress + BurnFlag));
            uint[] dwords = { 0x11223344, 0x55667788, 0x99AABBCC, 0xDDEEFF00, 0x01020304, 0x05060708, 0x090A0B0C, 0x0D0E0F10 };
            // The dwords land little-endian from 0x100: eight dwords fill 32 bytes.
            Assert.Equal(tutilities.Converter.UInt32ArrayToByteArray(dwords), memory.Memory.AsSpan(0x100, 32).ToArray());
        }

        [Theory]
        [InlineData(InterfaceMode.PCIE)]
        [InlineData(InterfaceMode.I2C)]
        public void ReadCalls_ReturnWhatTheWriteCallsWrote(InterfaceMode mode)
        {
            U5G u5g = Open(mode, 0xA0, 0x200);

            u5g.WriteUint(0x10, 0x11223344);
            u5g.WriteByte(0x20, 0x5A);
            u5g.WriteBuffer(0x30, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, 0, 8);
            // This byte write, done after the buffer write, changes only byte 0x31.
            u5g.WriteByte(0x31, 0xA5);

            Assert.Equal(0x11223344u, u5g.ReadUint(0x10));
            // ReadBuffer shows the dword stored low byte first.
            Assert.Equal(new byte[] { 0x44, 0x33, 0x22, 0x11 }, u5g.ReadBuffer(0x10, 4));
            Assert.Equal(0x5A, u5g.ReadByte(0x20));
            Assert.Equal(new byte[] { 1, 0xA5, 3, 4, 5, 6, 7, 8 }, memory.Memory.AsSpan(0x30, 8).ToArray());
        }

        [Fact]
        public void WriteUint_WithNoDeviceAtTheAddress_ThrowsDeviceError()
        {
            U5G u5g = Open(InterfaceMode.PCIE, 0xA0, 0x200);
            // No device sits at 0xA2, so the I2C transaction fails, U5G sends the transaction
            // error message and then throws.
            u5g.I2C_baseAddress = 0xA2;

            Assert.Equal("U5G I2C device error !", Assert.Throws<Exception>(() => u5g.WriteUint(0, 1)).Message);
            Assert.Contains("Error: I2C transaction error! 800", messages);
        }

        [Fact]
        public void BurnEEprom_ImageLargerThanTheEEprom_SendsVerificationError()
        {
            string path = TempImage("0x11223344\t0x55667788\t0x99AABBCC\t0xDDEEFF00");
            // The EEPROM holds 8 bytes, while four dwords from 0x100 need 16.
            U5G u5g = Open(InterfaceMode.PCIE, 0xA0, 8);

            u5g.BurnEEprom(path);
            File.Delete(path);

            Assert.Contains("Error: Verification error! line number: 1 , Read: 99aabbcc , Expected: 11223344", messages);
            Assert.DoesNotContain("Verify passed!", messages);
        }

        [Fact]
        public void SetParameters_OtherThanSixValues_Throws()
        {
            Exception e = Assert.Throws<Exception>(() => Open(InterfaceMode.PCIE, 0xA0, 8).SetParameters(new uint[5]));

            // SetParameters accepts exactly six values, so five throw.
            Assert.Equal("Number of parameters for this EEprom should be 6!", e.Message);
        }
    }
}
