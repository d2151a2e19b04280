/*
 * Runs SxpFlash.BurnEEprom on small .mcs files and checks what it forwards through ESendMessage
 * and ESendErrorMessage. After burning a file from elsewhere, no file of that name may remain in
 * ToolFolder, whether or not the burn threw. A file that already sits in ToolFolder is left in
 * place. A missing file or another extension is turned away with an exception before anything is
 * burned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Intel.GALDETRO.Hardware.EEproms;
using Xunit;

namespace Intel.GALDETRO.Hardware.EEproms.Tests
{
    public class SxpFlashTests
    {
        private static readonly string ToolFolder = Path.Combine(AppContext.BaseDirectory, "sxp", "programming");

        /// <summary>Burns an .mcs file of two 16-byte records at 0x10000 (checksum of the last one spoiled when asked: the tool then fails and the burn throws).</summary>
        private static string Burn(bool badChecksum, List<string> messages, List<string> errors)
        {
            string name = Guid.NewGuid() + ".mcs";
            string path = Path.Combine(Path.GetTempPath(), name);
            // This record's checksum is 0xE0, because the bytes 10 00 10 00 and sixteen zeros sum
            // to 0x20, so writing 00 over its last two hex digits always spoils it.
            string last = HexText.Record(0x10, 0, new byte[16]);
            if (badChecksum)
            {
                last = last.Substring(0, last.Length - 2) + "00";
            }
            // The type 4 record sets the upper address to 0x0001, so the two 16-byte records land
            // at 0x10000 and 0x10010. That gives the 32 bytes at 0x00010000-0x0001001F named in
            // the success message.
            File.WriteAllLines(path, new string[] { HexText.Record(0, 4, new byte[] { 0, 1 }), HexText.Record(0, 0, new byte[16]),
                last, HexText.Record(0, 1, new byte[0]) });
            using (SxpFlash sxp = new SxpFlash())
            {
                sxp.ESendMessage += messages.Add;
                sxp.ESendErrorMessage += errors.Add;
                // Only the spoiled file may throw.
                Assert.Equal(badChecksum, Record.Exception(() => sxp.BurnEEprom(path)) != null);
            }
            Assert.False(File.Exists(Path.Combine(ToolFolder, name)));
            File.Delete(path);
            // The name is returned because the tool's messages quote it.
            return name;
        }

        [Fact]
        public void BurnEEprom_RunsTheToolOnTheCopy_ForwardsItsOutput()
        {
            List<string> messages = new List<string>();
            List<string> errors = new List<string>();

            string name = Burn(false, messages, errors);

            Assert.Equal(new string[] { "Burning " + name, "Burned 2 records, 32 bytes at 0x00010000-0x0001001F" }, messages);
            Assert.Empty(errors);
        }

        [Fact]
        public void BurnEEprom_ToolRejectsTheFile_ForwardsItsErrorLine()
        {
            List<string> messages = new List<string>();
            List<string> errors = new List<string>();

            string name = Burn(true, messages, errors);

            // The spoiled record is the third line of the file.
            Assert.Equal(new string[] { name + ": line 3 has a bad checksum" }, errors);
            Assert.DoesNotContain(messages, m => m.StartsWith("Burned"));
        }

        [Fact]
        public void BurnEEprom_FileInTheToolFolder_IsKept()
        {
            string path = Path.Combine(ToolFolder, Guid.NewGuid() + ".mcs");
            File.WriteAllLines(path, new string[] { HexText.Record(0, 0, new byte[16]), HexText.Record(0, 1, new byte[0]) });

            new SxpFlash().BurnEEprom(path);

            Assert.True(File.Exists(path));
            File.Delete(path);
        }

        [Theory]
        [InlineData(".mcs", false, "Cannot find file:")]
        [InlineData(".hex", true, "File should be with '.mcs' extention only")]
        public void BurnEEprom_MissingFileOrOtherExtension_Throws(string extension, bool exists, string error)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
            if (exists)
            {
                File.WriteAllText(path, HexText.Record(0, 1, new byte[0]));
            }

            Exception ex = Assert.Throws<Exception>(() => new SxpFlash().BurnEEprom(path));

            Assert.StartsWith(error, ex.Message);
            File.Delete(path);
        }
    }
}
