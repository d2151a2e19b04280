/*
 * Drives IntecPic32BootLoader against a Pic32BootLoader attached either to a PIC32 unit in boot
 * mode or to its sub-device 1. Open builds the device, selects device 0 and sub-device 1, and
 * hands over an IntecDevice whose name appears in failure messages. The calls go in order: read
 * info, read type, erase, program, jump. Every line of the HEX file must reach the loader as raw
 * bytes, and the answer's first byte must set the reported device type. Answers with a bad CRC
 * must make reading, erasing and programming throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Intel.GALDETRO.Data.Intec;
using Intel.GALDETRO.Hardware.EEproms.Intec;
using Intel.GALDETRO.Hardware.Intec;
using Xunit;

namespace Intel.GALDETRO.Hardware.EEproms.Tests
{
    public class IntecPic32BootLoaderTests
    {
        /// <summary>The boot loader of a PIC32 device, or (isSubDevice) of its sub-device 1 of the given type.</summary>
        private static IntecPic32BootLoader Open(Pic32BootLoader loader, bool isSubDevice, IntecUsbDeviceType type, string hexPath)
        {
            IntecUnit pic = new IntecUnit(IntecUsbDeviceType.Pic32, "PIC32", IntecDeviceOperationMode.Boot);
            IntecUnit sub = new IntecUnit(type, "USB bridge", IntecDeviceOperationMode.Boot);
            pic.SubDevices[1] = sub;
            (isSubDevice ? sub : pic).BootLoader = loader;
            IntecUsbDevice intec = new IntecUsbDevice(pic);
            intec.Open(IntecUsbDeviceType.Pic32);
            intec.SetDeviceIndex(0);
            intec.SetSubDeviceIndex(1);
            IntecPic32BootLoader boot = new IntecPic32BootLoader(hexPath, intec);
            boot.IsSubDevice = isSubDevice;
            IntecDevice device = new IntecDevice();
            device.Name = isSubDevice ? sub.Name : pic.Name;
            device.DeviceType = type;
            device.DeviceOperationMode = IntecDeviceOperationMode.Boot;
            boot.SetDevice(device);
            return boot;
        }

        private static string[] WriteHex(string path, int dataRecords)
        {
            // A fixed seed gives the same records on every run.
            Random random = new Random(5);
            // The type 4 record sets the upper address to 0x1D00, so the data records fall at
            // 0x1D000000 onward.
            List<string> lines = new List<string> { HexText.Record(0, 4, new byte[] { 0x1D, 0x00 }) };
            for (int i = 0; i < dataRecords; i++)
            {
                byte[] data = new byte[16];
                random.NextBytes(data);
                lines.Add(HexText.Record(i * 16, 0, data));
            }
            lines.Add(HexText.Record(0, 1, new byte[0]));
            File.WriteAllLines(path, lines);
            return lines.ToArray();
        }

        /// <summary>The last row sends all 62 records in one frame of more than 1024 bytes.</summary>
        [Theory]
        [InlineData(false, IntecUsbDeviceType.Pic32, 7, 3)]
        [InlineData(true, IntecUsbDeviceType.FX2LP, 7, 3)]
        [InlineData(true, IntecUsbDeviceType.FX1, 7, 3)]
        [InlineData(false, IntecUsbDeviceType.Pic32, 60, 100)]
        public void BootLoaderCommands_ProgramTheHexFileRecords(bool isSubDevice, IntecUsbDeviceType type, int dataRecords, int recordsPerPacket)
        {
            string path = Path.GetTempFileName();
            string[] lines = WriteHex(path, dataRecords);
            Pic32BootLoader loader = new Pic32BootLoader(0xD3, 2, 7);
            IntecPic32BootLoader boot = Open(loader, isSubDevice, type, path);
            // With 7 data records plus the address and end records, 9 records go out in packets of
            // 3. With 60 data records there are 62 records of 7 + 60 × 21 + 5 = 1272 bytes, all
            // under one limit of 100.
            boot.NumRecordsToSend = recordsPerPacket;

            Assert.Equal("2.7", boot.ReadBootInfo(3, 10));
            Assert.Equal(IntecUsbDeviceType.FT2232H, boot.ReadDeviceType(3, 10));
            boot.EraseFlash(3, 10);
            boot.ProgramFlash(3, 10);
            boot.JumpToApplication();

            Assert.True(loader.Erased);
            Assert.True(loader.Jumped);
            // The loader must hold every line in file order, the address and end records included,
            // as the bytes after the colon.
            Assert.Equal(lines.Select(line => Convert.FromHexString(line.Substring(1))), loader.Records);
            File.Delete(path);
        }

        [Theory]
        [InlineData(0xD2, IntecUsbDeviceType.FX2LP)]
        [InlineData(0xD3, IntecUsbDeviceType.FT2232H)]
        [InlineData(0xE7, IntecUsbDeviceType.FX1)]
        [InlineData(0x42, IntecUsbDeviceType.Unknown)]
        public void ReadDeviceType_MapsTheAnswersFirstByte(byte answer, IntecUsbDeviceType expected)
        {
            // Nothing is programmed here, so no HEX path is needed.
            IntecPic32BootLoader boot = Open(new Pic32BootLoader(answer, 1, 0), false, IntecUsbDeviceType.Pic32, "");

            Assert.Equal(expected, boot.ReadDeviceType(3, 10));
        }

        [Fact]
        public void AnswersWithABadCrc_AreNotTaken_AndEraseAndProgramFailuresNameTheDevice()
        {
            string path = Path.GetTempFileName();
            WriteHex(path, 1);
            Pic32BootLoader loader = new Pic32BootLoader(0xD2, 1, 0);
            loader.BadCrc = true;
            IntecPic32BootLoader boot = Open(loader, false, IntecUsbDeviceType.Pic32, path);

            Exception read = Assert.Throws<Exception>(() => boot.ReadBootInfo(2, 0));
            Exception erase = Assert.Throws<Exception>(() => boot.EraseFlash(2, 0));
            Exception program = Assert.Throws<Exception>(() => boot.ProgramFlash(2, 0));

            // StartsWith is used because more text may follow. Erase and program wrap the same
            // reason in parentheses after the device name.
            Assert.StartsWith("Rx frame is not valid!", read.Message);
            Assert.StartsWith("Erasing operation failed for device: PIC32 (Rx frame is not valid!", erase.Message);
            Assert.StartsWith("Programming operation failed for device: PIC32 (Rx frame is not valid!", program.Message);
            File.Delete(path);
        }
    }
}
