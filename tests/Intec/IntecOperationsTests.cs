/*
 * Checks that IntecOperations.GetDevicesTopology turns an IntecUsbDevice built from IntecUnit
 * objects into a tree of IntecDevice entries, and that it rejects null. Each filled sub-device
 * slot and the Tdau value of a unit become typed children. A TH-connected sub-device gets a TH
 * child of its own. The returned list is also kept in the static IntecOperations.Devices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Intel.GALDETRO.Data.Intec;
using Intel.GALDETRO.Hardware.EEproms.Intec;
using Intel.GALDETRO.Hardware.Intec;
using Xunit;

namespace Intel.GALDETRO.Hardware.EEproms.Tests
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, so no other test can replace the static
    /// IntecOperations.Devices while these checks run.
    /// </summary>
    [Collection("Statics")]
    public class IntecOperationsTests
    {
        private static IntecUnit Unit(IntecUsbDeviceType type, string name, string version)
        {
            IntecUnit unit = new IntecUnit(type, name, IntecDeviceOperationMode.Application);
            unit.Version = version;
            // The B and SN prefixes let version, bundle version and serial number be told apart
            // for one unit.
            unit.BundleVersion = "B" + version;
            unit.SerialNumber = "SN" + version;
            return unit;
        }

        [Fact]
        public void GetDevicesTopology_ReadsDevicesSubDevicesAndTdau()
        {
            IntecUnit pic = Unit(IntecUsbDeviceType.Pic32, "PIC32 board", "1.2");
            // The sub-devices are built as Unknown, so the child types asserted below come from
            // GetDevicesTopology and not from these units.
            pic.SubDevices[1] = Unit(IntecUsbDeviceType.Unknown, "Intec-D 3", "3.0");
            pic.SubDevices[1].ThConnected = true;
            pic.SubDevices[4] = Unit(IntecUsbDeviceType.Unknown, "Water Module", "4.0");
            pic.SubDevices[31] = Unit(IntecUsbDeviceType.Unknown, "TIC", "5.0");
            // Expected as a TDAU child with index 0 and version 12AB, which is this value without
            // its low byte 01.
            pic.Tdau = 0x12AB01;
            IntecUnit path = Unit(IntecUsbDeviceType.Path, "Path board", "2.0");
            path.SubDevices[2] = Unit(IntecUsbDeviceType.Unknown, "INTEC-D", "6.0");
            IntecUnit bootMain = new IntecUnit(IntecUsbDeviceType.Main, "Main in boot", IntecDeviceOperationMode.Boot);
            bootMain.BootLoader = new Pic32BootLoader(0xD2, 1, 0);
            IntecUnit main = Unit(IntecUsbDeviceType.Main, "Main board", "7.0");

            List<IntecDevice> tree = IntecOperations.GetDevicesTopology(new IntecUsbDevice(pic, bootMain, path, main));

            // the boot mode device reads as FX2LP, which is not Main, so it is left out
            Assert.Same(tree, IntecOperations.Devices);
            Assert.Equal(new[] { "PIC32 board", "Path board", "Main board" }, tree.Select(d => d.Name));
            Assert.Equal(new[] { IntecUsbDeviceType.Pic32, IntecUsbDeviceType.Path, IntecUsbDeviceType.Main }, tree.Select(d => d.DeviceType));
            // The Main board is fourth in the list passed in but has index 1.
            Assert.Equal(1, tree[2].DeviceIndex);
            Assert.Equal(new[] { "1.2", "B1.2", "SN1.2" }, new[] { tree[0].Version, tree[0].FwBundleVersion, tree[0].SerialNumber });
            List<IntecDevice> childs = tree[0].Childs;
            Assert.Equal(new[] { IntecUsbDeviceType.Path, IntecUsbDeviceType.Water, IntecUsbDeviceType.TicMI, IntecUsbDeviceType.TDAU }, childs.Select(d => d.DeviceType));
            Assert.Equal(new[] { 1, 4, 31, 0 }, childs.Select(d => d.DeviceIndex));
            Assert.Equal(new[] { "3.0", "4.0", "5.0", "12AB" }, childs.Select(d => d.Version));
            Assert.True(childs[0].IsThConnected);
            Assert.Equal(IntecUsbDeviceType.TH, childs[0].Childs.Single().DeviceType);
            Assert.Same(tree[0], childs[3].Parent);
            IntecDevice pathChild = tree[1].Childs.Single();
            Assert.Equal(IntecUsbDeviceType.Path, pathChild.DeviceType);
            Assert.False(pathChild.IsThConnected);
            Assert.Empty(pathChild.Childs);
        }

        [Fact]
        public void GetDevicesTopology_OfNull_Throws()
        {
            Exception ex = Assert.Throws<Exception>(() => IntecOperations.GetDevicesTopology(null));

            Assert.Equal("IIntecDevice parameter cannot be NULL", ex.Message);
        }
    }
}
