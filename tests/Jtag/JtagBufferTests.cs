/*
 * Checks the Utility helpers that build JTAG TDI, TMS and TDO bit streams into a BufferSaver,
 * along with the SVF text helpers and TDOindexer. In the buffers, stream bit n sits in byte n / 8
 * at bit n % 8, and T_Size is the next free bit. CombineBuffers appends header, scan and trailer
 * bits and also records one FtdiDataStructure per call. AddStateToTmsBuffer and AddRunTestToBuffer
 * move T_Size on by their bit counts.
 */
using System;
using Intel.GALDETRO.Hardware.EEproms;
using Xunit;

namespace Intel.GALDETRO.Hardware.EEproms.Tests
{
    public class JtagBufferTests
    {
        [Fact]
        public void CombineBuffers_PlacesHeaderScanTrailerTmsMarkerAndTdo()
        {
            BufferSaver saver = new BufferSaver(16);
            // The stream starts at bit 3 with bit 0 already set, and the expected first byte A9
            // keeps that bit.
            saver.T_Size = 3;
            saver.TdiBuffer[0] = 0x01;

            // H: 2 bits "01" at 3-4, S: A5 under SMASK 0F at 5-12, T: 1 bit at 13; expected TDO 3C under MASK F0 (scan bits 4-7).
            saver = Utility.CombineBuffers(new byte[] { 0x01 }, new byte[] { 0xFF }, 2,
                                           new byte[] { 0xA5 }, new byte[] { 0x0F }, 8,
                                           new byte[] { 0x01 }, new byte[] { 0xFF }, 1,
                                           new byte[] { 0x3C }, new byte[] { 0xF0 }, saver);
            // No header, trailer or TDO: the TMS marker goes on the last scan bit (17).
            saver = Utility.CombineBuffers(null, null, 0, new byte[] { 0x0F }, new byte[] { 0xFF }, 4,
                                           null, null, 0, null, null, saver);

            // The TDI buffer is expected to have grown by 524288 bytes.
            Assert.Equal(16 + 524288, saver.TdiBuffer.Length);
            Assert.Equal(new byte[] { 0xA9, 0xE0, 0x03 }, saver.TdiBuffer[0..3]);
            Assert.Equal(new byte[] { 0x00, 0x20, 0x02 }, saver.TmsBuffer[0..3]);
            Assert.Equal(new byte[] { 0x00, 0x06, 0x00 }, saver.TdoBuffer[0..3]);
            // TDO starts at scan bit 4, which is stream bit 5 + 4 = 9, and is 4 bits long: the set
            // bits of MASK F0.
            Assert.Equal(new object[] { 9, 4 }, saver.TdoLocationsAndSize.ToArray());
            Assert.Equal(18, saver.T_Size);
            FtdiDataStructure scan = saver.FtdiDataStructureList[0];
            // 2 header + 8 scan + 1 trailer bits. The TDI is 01 | 05 << 2 with the trailer at bit
            // 10, giving 15 04.
            Assert.Equal(11, scan.SizeInBits);
            Assert.Equal(new byte[] { 0x15, 0x04 }, scan.TdiBuffer);
            // FTDI TDO and MASK sit after the header, as the TDI does: scan bits 4-7 are bits 6-9.
            Assert.Equal(new byte[] { 0xC0, 0x00 }, scan.TdoBuffer);
            Assert.Equal(new byte[] { 0xC0, 0x03 }, scan.TdoMask);
            Assert.Equal(4, scan.TdoSizeInBits);
            Assert.Equal(4, scan.FirstSetBitLocation);
            Assert.Equal(0, saver.FtdiDataStructureList[1].TdoSizeInBits);
        }

        [Fact]
        public void AddStateAndRunTest_AdvanceTheStreamAndSetOnlyStateTms()
        {
            BufferSaver saver = new BufferSaver(1048510);

            // 22 is 0x16 in six TMS bits. The 100 run-test clocks that follow leave TMS at zero
            // through bit 105.
            saver = Utility.AddStateToTmsBuffer(22, 6, saver);
            saver = Utility.AddRunTestToBuffer(100, saver);

            Assert.Equal(106, saver.T_Size);
            Assert.Equal(0x16, saver.TmsBuffer[0]);
            Assert.All(saver.TmsBuffer[1..14], b => Assert.Equal(0, b));
            Assert.Equal(FtdiDataStructure.Command.RUN_TEST, saver.FtdiDataStructureList[0].Cmd);
            Assert.Equal(100, saver.FtdiDataStructureList[0].RunTestNumberOfPulses);
        }

        [Fact]
        public void InspectBuffersSize_CountsScanRunTestAndStateBits()
        {
            string[] svf =
            {
                "// comment", "! note", "", "HIR 2 TDI(0);", "SIR 8 TDI(A5)", " TDO(00);", "TIR 1 TDI(0);",
                "RUNTEST 100 TCK;", "HDR 1 TDI(0);", "SDR 16 TDI(0000);", "TDR 3 TDI(0);", "STATE IDLE;", "ENDDR IDLE;"
            };

            // 155 bits in all, and the sum has no term for the comment, note and blank lines.
            Assert.Equal(2 + 8 + 8 + 1 + 100 + 1 + 16 + 8 + 3 + 8, Utility.InspectBuffersSize(svf));
        }

        [Fact]
        public void StringToByteArrayAndSetBits_ReadSvfHexLowByteFirst()
        {
            int first = 0, count = 0;

            // The hex is read from the right, so the odd leading digit 1 gets a byte of its own,
            // last.
            Assert.Equal(new byte[] { 0xB3, 0xA2, 0x01 }, Utility.StringToByteArray(" 1A2B3 "));
            // 0x18 sets bits 3 and 4 of byte 1, which are stream bits 11 and 12. The second call
            // shows that both ref values are overwritten, not added to.
            Utility.GetNumberOfSetBitsAndFirstBitLocation(new byte[] { 0x00, 0x18 }, ref first, ref count);
            Assert.Equal(new[] { 11, 2 }, new[] { first, count });
            Utility.GetNumberOfSetBitsAndFirstBitLocation(new byte[] { 0x00 }, ref first, ref count);
            Assert.Equal(new[] { -1, 0 }, new[] { first, count });
        }

        [Fact]
        public void StringHelpers_TrimTokensAndFindTheEnd()
        {
            Assert.Equal("IDLE", Utility.ClearState(" IDLE; "));
            Assert.Equal("STATE", Utility.ClearSpaceAndEnter("\n STATE \n"));
            Assert.Equal("A5", Utility.RemoveBrackets(" (A5) "));
            Assert.Equal("A5", Utility.RemoveBrackets(Names.TDI, "TDI( A5 )"));
            Assert.True(Utility.IsEnd("SIR 8;"));
            Assert.False(Utility.IsEnd("SIR 8"));
        }

        [Fact]
        public void TdoIndexer_GivesIndexesInOrderThenMinusOne_ThrowsWhenFull()
        {
            TDOindexer indexer = new TDOindexer(2);
            indexer.SetNewTdoIndex(7);
            indexer.SetNewTdoIndex(9);

            // The failed third call leaves the two stored indexes intact.
            Exception ex = Assert.Throws<Exception>(() => indexer.SetNewTdoIndex(11));
            Assert.Equal("No enough memory alocated for TDO index buffer", ex.Message);

            Assert.Equal(new[] { 7, 9, -1 },
                new[] { indexer.GetNextTdoIndexFromBuffer(), indexer.GetNextTdoIndexFromBuffer(), indexer.GetNextTdoIndexFromBuffer() });
        }
    }
}
