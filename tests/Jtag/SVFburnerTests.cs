/*
 * Runs SVFburner.ProgramSvfFile over a JtagChain that records its calls, in FTDI mode and in FPGA
 * mode. In FTDI mode the burner reports the device count and IDs on the chain, then sends each SVF
 * scan with its header and trailer bits and compares TDO. In FPGA mode it sends the stream in
 * blocks of 2048; TDO is checked in the first block of a .svf file but in every block of a .vsvf
 * file. Missing files, other extensions, a null interface and chains without devices are turned
 * away with an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Intel.GALDETRO.Hardware.EEproms;
using Intel.GALDETRO.Services.Jtag;
using Xunit;

namespace Intel.GALDETRO.Hardware.EEproms.Tests
{
    public class SVFburnerTests
    {
        // Two devices: each scan's TDO is its TDI two bits later. The IR scan is HIR 1 + SIR 8 + TIR 1 = 0x14B,
        // read back as 0x12C, whose SIR bits (1-8) are 96; the DR scan is HDR 1 + SDR 16 + TDR 1 = 0x22468,
        // read back as 0x091A0, whose SDR bits (1-16) are 48D0.
        private const string FtdiSvf =
            "// set up\nSTATE RESET;\nENDIR IDLE;\nENDDR DRPAUSE;\nHIR 1 TDI(1);\nTIR 1 TDI(0);\nHDR 1 TDI(0);\nTDR 1 TDI(1);\n" +
            "! IR scan\nSIR 8 TDI(A5) SMASK(FF) TDO(96) MASK(FF);\nRUNTEST IDLE 100 TCK ENDSTATE IDLE;\n" +
            "SDR 16 TDI(1234)\n  TDO(48D0) MASK(FFFF);\nSTATE IDLE;\n";

        /// <summary>
        /// The extension picks the file format. The temp file is deleted in finally even when the
        /// burn throws.
        /// </summary>
        private static List<string> Run(IJtagInterface chain, string extension, string svf)
        {
            List<string> messages = new List<string>();
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
            File.WriteAllText(path, svf);
            try
            {
                SVFburner burner = new SVFburner(chain);
                burner.e_SendMessage += messages.Add;
                burner.ProgramSvfFile(path);
            }
            finally
            {
                File.Delete(path);
            }
            return messages;
        }

        // An FPGA stream of two 2 KB blocks: a SIR in the first block, a SDR after 17000 RUNTEST clocks in the second.
        private static string FpgaSvf(string sirTdo, string sdrTdo, string sirMask = "FF")
        {
            return "STATE RESET;\nSIR 8 TDI(A5) TDO(" + sirTdo + ") MASK(" + sirMask + ");\nRUNTEST 17000 TCK;\nSDR 8 TDI(3C) TDO(" + sdrTdo + ");\n";
        }

        [Theory]
        [InlineData("\n")]
        [InlineData("\r\n")]
        public void ProgramSvfFile_OverFtdi_CountsChainReadsIdsAndSendsEveryScanInOrder(string lineEnd)
        {
            // The IDs after the interface type are the devices on the chain, in order.
            JtagChain chain = new JtagChain(JtagInterfaceType.FTDI_JTAG, 0x1234ABCD, 0x0BADF00D);

            // Both line ends must parse alike, including the SDR whose TDO sits on an indented
            // second line.
            List<string> messages = Run(chain, ".svf", FtdiSvf.Replace("\n", lineEnd));

            Assert.Contains("Detected 2 device on chain", messages);
            Assert.Contains("Device1: 0x1234abcd", messages);
            Assert.Contains("Device2: 0x0badf00d", messages);
            // Every call after the first five must match exactly and in order.
            Assert.Equal(new[] { "DR 16 0000 1", "IR 10 14B 2", "RUNTEST 100", "DR 18 22468 3", "DR 16 0000 2" },
                chain.Calls.GetRange(5, chain.Calls.Count - 5));
        }

        [Theory]
        [InlineData("TDO(96)", "TDO(A5)")]
        [InlineData("TDO(96) MASK(FF)", "MASK(FF)\nTDO(A5)")]
        [InlineData("TDO(96) MASK(FF)", "MASK(FF)\tTDO(A5)")]
        public void ProgramSvfFile_OverFtdi_WrongTdo_Throws(string field, string wrongTdo)
        {
            JtagChain chain = new JtagChain(JtagInterfaceType.FTDI_JTAG, 0x1234ABCD, 0x0BADF00D);

            // The chain returns 96 where A5 is expected; the message shows each as bits, highest
            // first: A5 is 10100101 and 96 is 10010110. The last two rows also move MASK before
            // TDO, across a newline or a tab.
            Exception ex = Assert.Throws<Exception>(() => Run(chain, ".svf", FtdiSvf.Replace(field, wrongTdo)));

            Assert.StartsWith("Wrong TDO data! expected: 10100101 read: 10010110", ex.Message);
        }

        [Fact]
        public void ProgramSvfFile_OverFpgaVsvf_SendsBlocksAndVerifiesAll()
        {
            JtagChain chain = new JtagChain(JtagInterfaceType.FPGA_JTAG, 1, 2);

            List<string> messages = Run(chain, ".vsvf", FpgaSvf("94", "F0"));

            Assert.Contains("Verification passed!", messages);
            Assert.Equal(new[] { "BLOCK 0 2048", "BLOCK 2048 2048" }, chain.Calls);
        }

        /// <summary>
        /// The right TDO is 94 for the SIR and F0 for the SDR. Row 1 spoils only the SDR in the
        /// second block, which .svf leaves unchecked. Row 2's 90 matches 94 under mask F0, since
        /// both give 90. Row 3 spoils the SIR in the first block. Row 4 spoils the SDR under .vsvf,
        /// which does check it.
        /// </summary>
        [Theory]
        [InlineData(".svf", "94", "FF", "00", false)]
        [InlineData(".svf", "90", "F0", "00", false)]
        [InlineData(".svf", "00", "FF", "F0", true)]
        [InlineData(".vsvf", "94", "FF", "00", true)]
        public void ProgramSvfFile_OverFpga_ChecksFirstBlockAndInVsvfModeAll(string extension, string sirTdo, string sirMask, string sdrTdo, bool fails)
        {
            JtagChain chain = new JtagChain(JtagInterfaceType.FPGA_JTAG, 1, 2);

            Exception ex = Record.Exception(() => Run(chain, extension, FpgaSvf(sirTdo, sdrTdo, sirMask)));

            if (fails)
            {
                Assert.StartsWith("Wrong TDO data!", ex?.Message);
            }
            else
            {
                Assert.Null(ex);
            }
        }

        [Fact]
        public void CountChainLengthAndReadDeviceId_WithTdoShiftSet_UseNoShiftAndRestoreIt()
        {
            JtagChain chain = new JtagChain(JtagInterfaceType.FTDI_JTAG, 0x11111111, 0x22222222, 0x0000ABCD);
            // A shift of 2 is set before counting. The IDs must still read correctly, and the
            // shift must be back in place afterwards.
            chain.TdoShift(TDO_SHIFT_MODE.SHIFT, 2);
            List<string> messages = new List<string>();
            SVFburner burner = new SVFburner(chain);
            burner.e_SendMessage += messages.Add;

            Assert.Equal(3, burner.CountChainLengthFtdi(chain));
            burner.ReadDeviceId(chain, 3);

            Assert.Equal(new[] { "Device1: 0x11111111", "Device2: 0x22222222", "Device3: 0x0000abcd" }, messages);
            TDO_SHIFT_MODE mode;
            uint bits;
            chain.GetShiftDetails(out mode, out bits);
            Assert.Equal(TDO_SHIFT_MODE.SHIFT, mode);
            Assert.Equal(2u, bits);
        }

        [Theory]
        [InlineData(false, "Detected 0 devices on chain")]
        [InlineData(true, "Detected -1 devices on chain")]
        public void ProgramSvfFile_EmptyOrAbsentChain_Throws(bool tdoPulledLow, string error)
        {
            JtagChain chain = new JtagChain(JtagInterfaceType.FTDI_JTAG);
            // With no devices the count is 0, and with TDO held low it is reported as -1.
            chain.TdoPulledLow = tdoPulledLow;

            Exception ex = Assert.Throws<Exception>(() => Run(chain, ".svf", FtdiSvf));

            Assert.Equal(error, ex.Message);
        }

        [Theory]
        [InlineData(false, ".svf", "does not exist!")]
        [InlineData(true, ".txt", "Unsupported svf file format")]
        public void ProgramSvfFile_MissingFileOrUnsupportedExtension_Throws(bool create, string extension, string error)
        {
            JtagChain chain = new JtagChain(JtagInterfaceType.FTDI_JTAG, 1);
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
            if (create)
            {
                File.WriteAllText(path, FtdiSvf);
            }

            // Assert.Throws needs exactly IOException. No call may reach the chain, so the file
            // checks come before any JTAG traffic.
            IOException ex = Assert.Throws<IOException>(() => new SVFburner(chain).ProgramSvfFile(path));

            // The file is deleted before the message check, so a failing assertion leaves no temp
            // file behind.
            File.Delete(path);
            Assert.Contains(error, ex.Message);
            Assert.Empty(chain.Calls);
        }

        [Fact]
        public void Constructor_NullInterface_Throws()
        {
            Exception ex = Assert.Throws<Exception>(() => new SVFburner(null));

            Assert.Equal("Jtag interface cannot be null!", ex.Message);
        }
    }
}
