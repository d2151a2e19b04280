/*
 * BaseEEprom is tested through Burner, a subclass whose wrappers make its protected helpers
 * callable from the tests. One test expects each protected sender to raise its own event once, in
 * call order. One expects RetrieveFromXML to return a node's hex attribute, or uint.MaxValue when
 * no node has that name. One checks both ValidateBuffer overloads against hand-built ten-entry
 * buffers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Intel.GALDETRO.Hardware.EEproms;
using Xunit;

namespace Intel.GALDETRO.Hardware.EEproms.Tests
{
    public class BaseEEpromTests
    {
        /// <summary>A caller's own burner on BaseEEprom.</summary>
        private class Burner : BaseEEprom
        {
            /// <summary>
            /// Each sender is called once with a distinct argument, so a sender wired to the wrong
            /// event would show up as a wrong entry or a wrong order in the list.
            /// </summary>
            public override void BurnEEprom(string path)
            {
                SetProgressBarMax(2);
                UpdateProgressBar(1);
                SendMessage(path);
                SendErrorMessage("error");
                SendDebugMessage("debug");
                SendWarningMessage("warning");
            }

            public uint Retrieve(string node, string attribute, string path)
            {
                return RetrieveFromXML(node, attribute, path);
            }

            public bool Validate()
            {
                return ValidateBuffer();
            }

            public bool Validate(int[] buffer, int index, int mask)
            {
                return ValidateBuffer(buffer, index, mask);
            }
        }

        [Fact]
        public void ProtectedSenders_RaiseTheirEvents()
        {
            Burner burner = new Burner();
            List<string> seen = new List<string>();
            burner.ESetProgressBar += n => seen.Add("max " + n);
            burner.EUpdateProgressBar += n => seen.Add("value " + n);
            burner.ESendMessage += m => seen.Add("message " + m);
            burner.ESendErrorMessage += m => seen.Add("error " + m);
            burner.ESendDebugMessage += m => seen.Add("debug " + m);
            burner.ESendWarningMessage += m => seen.Add("warning " + m);

            burner.BurnEEprom("image.bin");

            Assert.Equal(new[] { "max 2", "value 1", "message image.bin", "error error", "debug debug", "warning warning" }, seen);
        }

        [Fact]
        public void RetrieveFromXML_ReturnsTheHexAttributeOfTheNode()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "<Board><Eeprom size=\"100\" offset=\"0x1A2B\"/><Other offset=\"5\"/></Board>");

            uint offset = new Burner().Retrieve("Eeprom", "offset", path);
            uint missing = new Burner().Retrieve("Flash", "offset", path);
            // The file is removed before the asserts, so a failing assert leaves no temp file
            // behind.
            File.Delete(path);

            Assert.Equal(0x1A2Bu, offset);
            Assert.Equal(uint.MaxValue, missing);
        }

        [Fact]
        public void ValidateBuffer_ChecksTheMaskOverTenEntries()
        {
            Burner burner = new Burner();
            burner.ValidationBuffer = new int[10];
            Array.Fill(burner.ValidationBuffer, -1);
            int[] buffer = new int[12];
            Array.Fill(buffer, 0x0F);
            buffer[11] = 0x0E;

            Assert.True(burner.Validate());
            // With all ten entries -1 the check passes; once entry 9 is 0x7FFFFFFF, which differs
            // from -1 only in the top bit, it fails.
            burner.ValidationBuffer[9] = 0x7FFFFFFF;
            Assert.False(burner.Validate());
            // Entries 0-9 are all 0x0F and hold both mask bits. From index 2 the window reaches
            // entry 11, which is 0x0E. Since 0x0E & 0x03 is 0x02, mask 0x03 fails there, while
            // 0x0E & 0x0C is 0x0C, so mask 0x0C passes.
            Assert.True(burner.Validate(buffer, 0, 0x03));
            Assert.False(burner.Validate(buffer, 2, 0x03));
            Assert.True(burner.Validate(buffer, 2, 0x0C));
        }
    }
}
