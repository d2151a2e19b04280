/*
 * Reads EEPROM version dwords for devices named in an INI file, either from host memory above the
 * device's BAR0 or from PCI config dword 0x2C. The constructor points
 * SytemINIoperations.IniFilePath to a temporary INI that gives PEX8518 BAR0 0x20000 and bus 3,
 * device 0, function 1, and registers a framework host in HInterfaceFactory.Hosts. Dispose undoes
 * both after every test, which is why the class is in the Statics collection.
 */
using System;
using System.IO;
using Intel.GALDETRO.Hardware.EEproms;
using Intel.GALDETRO.Services.HostInterface;
using tutilities;
using Xunit;

namespace Intel.GALDETRO.Hardware.EEproms.Tests
{
    [Collection("Statics")]
    public class EEpromVersionsTests : IDisposable
    {
        private readonly string iniFilePath = SytemINIoperations.IniFilePath;
        private readonly string path = Path.GetTempFileName();
        private readonly MemoryHost framework = new MemoryHost(HostInterfaceType.UNIVERSAL_FRAMEWORK);

        public EEpromVersionsTests()
        {
            File.WriteAllLines(path, new string[] { "[PEX8518]", "BAR0=0x20000", "Bus=3", "Device=0", "Function=1" });
            SytemINIoperations.IniFilePath = path;
            // The framework host holds 0x82000002 while test hosts hold 0x82000001, so each result
            // shows which host served the config read.
            framework.PciConfig[Tuple.Create((byte)3, (byte)0, (byte)1, 0x2Cu)] = 0x82000002;
            HInterfaceFactory.Hosts.Add(framework);
        }

        public void Dispose()
        {
            HInterfaceFactory.Hosts.Remove(framework);
            SytemINIoperations.IniFilePath = iniFilePath;
            File.Delete(path);
        }

        [Fact]
        public void Get81xxAnd85xxEEpromVersion_ReadTheVersionDwordAboveBar0()
        {
            MemoryHost host = new MemoryHost();
            // 81xx versions sit at BAR0 + 0x8000 and 85xx versions at BAR0 + 0x1102C; the
            // overloads taking only a name get BAR0 from the INI, and the others take 0x30000
            // directly.
            host.HTwriteUint(0x20000 + 0x8000, 0x81000001);
            host.HTwriteUint(0x20000 + 0x1102C, 0x85000001);
            host.HTwriteUint(0x30000 + 0x8000, 0x81000002);
            host.HTwriteUint(0x30000 + 0x1102C, 0x85000002);

            Assert.Equal(0x81000001u, EEpromVersions.Get81xxEEpromVersion("PEX8518", host));
            Assert.Equal(0x85000001u, EEpromVersions.Get85xxEEpromVersion("PEX8518", host));
            Assert.Equal(0x81000002u, EEpromVersions.Get81xxEEpromVersion("PEX8518", 0x30000, host));
            Assert.Equal(0x85000002u, EEpromVersions.Get85xxEEpromVersion("PEX8518", 0x30000, host));
        }

        [Theory]
        [InlineData(HostInterfaceType.P4_KIT, 0x82000001u)]
        [InlineData(HostInterfaceType.BAR0, 0x82000002u)]
        public void Get82xxEEpromVersion_ReadsConfigDword2CThroughAPciHost(HostInterfaceType type, uint expected)
        {
            MemoryHost host = new MemoryHost(type);
            host.PciConfig[Tuple.Create((byte)3, (byte)0, (byte)1, 0x2Cu)] = 0x82000001;

            // A P4_KIT host returns its own config value, while a BAR0 host gets the framework
            // host's value, so its config read goes through the registered framework host.
            Assert.Equal(expected, EEpromVersions.Get82xxEEpromVersion("PEX8518", host));
            Assert.Equal(expected, EEpromVersions.Get82xxEEpromVersion(3, 0, 1, host));
        }

        [Fact]
        public void Get85xxEEpromVersion_DeviceMissingFromTheIniFile_Throws()
        {
            // PEX9999 has no INI section, and the error names it.
            Exception e = Assert.Throws<Exception>(() => EEpromVersions.Get85xxEEpromVersion("PEX9999", new MemoryHost()));

            Assert.Contains("PEX9999", e.Message);
        }
    }
}
