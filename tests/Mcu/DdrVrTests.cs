/*
 * Runs DdrVr's CSV script interpreter against two simulated register devices on one wire bus,
 * checking each row type, the BlockRead comparison and the file checks. The devices sit at bus
 * addresses 0x80 and 0x82, while scripts name 0x40 and 0x41, so the assertions also show that
 * script address 0x40 reaches the device at 0x80 and 0x41 the one at 0x82. Each test writes its
 * script to a fresh temporary file and deletes it at the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Intel.GALDETRO.Hardware.EEproms;
using Intel.GALDETRO.Services.I2C;
using Xunit;

namespace Intel.GALDETRO.Hardware.EEproms.Tests
{
    public class DdrVrTests
    {
        private readonly RegisterDevice vr = new RegisterDevice();
        private readonly RegisterDevice other = new RegisterDevice();
        private readonly DdrVr ddrVr;

        public DdrVrTests()
        {
            WireBus bus = new WireBus();
            bus.Attach(0x80, vr);
            bus.Attach(0x82, other);
            ddrVr = new DdrVr(DdrVr_AcessType.USB_I2C_DIRECT_TO_DEVICE, new I2CInterface(bus), 0x40);
        }

        /// <summary>
        /// Uses a GUID-named file in the temp directory so tests never share a script; the
        /// extension parameter lets a test hand over a non-CSV file.
        /// </summary>
        private static string Script(string rows, string extension = ".csv")
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
            File.WriteAllText(path, rows);
            return path;
        }

        [Fact]
        public void DdrVRProgram_RunsEachRowOfTheScript()
        {
            string path = Script("Comment,Set the rail\nBlockWrite,0x40,0x21,0x1234\nWriteWord,0x41,0x22,0xABCD\n" +
                "WriteByte,0x40,0x30,0x5A\nSendByte,0x40,0x03\nPause,60\nBlockRead,0x40,0x21,0x1234\n");
            List<string> messages = new List<string>();
            ddrVr.e_SendMessage += messages.Add;
            Stopwatch watch = Stopwatch.StartNew();

            ddrVr.DdrVRProgram(path);

            Assert.True(watch.ElapsedMilliseconds >= 60);
            // Only the Comment row raises e_SendMessage; none of the other row types adds a
            // message.
            Assert.Equal(new[] { "Set the rail" }, messages);
            // Multi-byte values land low byte first: 0x1234 written to register 0x21 gives 0x34 at
            // 0x21 and 0x12 at 0x22.
            Assert.Equal(new byte[] { 0x34, 0x12 }, vr.Registers[0x21..0x23]);
            Assert.Equal(new byte[] { 0xCD, 0xAB }, other.Registers[0x22..0x24]);
            Assert.Equal(0x5A, vr.Registers[0x30]);
            // The SendByte command comes first, then 0x21, the register byte the BlockRead is
            // expected to send.
            Assert.Equal(new byte[] { 0x03, 0x21 }, vr.SentBytes);
            File.Delete(path);
        }

        [Fact]
        public void DdrVRProgram_BlockReadOfOtherData_Fails()
        {
            // The read expects 0x1235 where 0x1234 was written, so the comparison fails and the
            // message carries both values.
            string path = Script("BlockWrite,0x40,0x21,0x1234\nBlockRead,0x40,0x21,0x1235\n");

            Exception e = Assert.Throws<Exception>(() => ddrVr.DdrVRProgram(path));

            Assert.Equal("BlockRead: register 0x21 holds 0x1234, expected 0x1235", e.Message);
            File.Delete(path);
        }

        [Theory]
        [InlineData(".csv", false, "does not exist!")]
        [InlineData(".txt", true, "The file must be *.CSV")]
        public void DdrVRProgram_OfAMissingOrNonCsvFile_Fails(string extension, bool create, string message)
        {
            string path = Script("Comment,x\n", extension);
            // In the missing-file case the script is deleted so the existence check fails; the
            // .txt case keeps the file so the extension check is reached.
            if (!create)
            {
                File.Delete(path);
            }

            Exception e = Assert.Throws<Exception>(() => ddrVr.DdrVRProgram(path));

            Assert.EndsWith(message, e.Message);
            File.Delete(path);
        }
    }
}
