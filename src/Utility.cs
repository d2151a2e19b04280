/*
 * Provides static helpers for two jobs: cleaning and parsing statement text, and assembling bit
 * buffers held in a BufferSaver. The builders append TDI and TMS bits, plus TDO bits and a TDO
 * location-and-size pair when expected data is supplied, at the saver's running bit count T_Size.
 * Before writing they grow the byte buffers through ExtendBuffers, and they advance T_Size
 * afterwards so the next call appends after them. Scan and run-test builders also add an
 * FtdiDataStructure describing that step to the saver's list. InspectBuffersSize estimates the
 * total bit count of a statement list, using the same statement kinds as the builders.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Intel.GALDETRO.Hardware.EEproms
{
    public class Utility
    {
        /// <summary>
        /// Trims semicolons and spaces from both ends only. Example: " 8 ;" becomes "8".
        /// </summary>
        public static string ClearState(string str)
        {
            char[] charsToTrim = { ';', ' ' };
            str=str.Trim(charsToTrim);
            return str;
        }
        /// <summary>
        /// Removes only newlines and spaces from the ends. Tabs and carriage returns are kept.
        /// </summary>
        public static string ClearSpaceAndEnter(string str)
        {
            char[] charsToTrim = { '\n', ' ' };
            str = str.Trim(charsToTrim);
            return str;
        }
        /// <summary>
        /// After trimming whitespace, drops the first and last characters whatever they are.
        /// Example: "(0F)" becomes "0F". A trimmed string shorter than 2 characters makes Remove
        /// throw.
        /// </summary>
        public static string RemoveBrackets(string str)
        {
            str = str.Trim();
            str=str.Remove(0,1);
            str = str.Remove(str.Length-1, 1);
            return str;
        }
        /// <summary>
        /// Deletes every occurrence of the prefix, strips parentheses from both ends, then strips
        /// whitespace. Example: ("TDI", "TDI(0F)") gives "0F".
        /// </summary>
        public static string RemoveBrackets(string removePrefixString,string str)
        {
            return str.Trim().Replace(removePrefixString,"").Trim(new char[]{'(',')'}).Trim();
        }
        /// <summary>
        /// A statement counts as complete once it contains a semicolon anywhere.
        /// </summary>
        public static bool IsEnd(string str)
        {
            bool res = true;

            if (str.IndexOf(";") == -1)
            {
                res = false;
            }

            return res;
        }
        /// <summary>
        /// Pads an odd-length string with a leading '0', parses it two characters at a time, then
        /// reverses the bytes so index 0 holds the least significant byte. Example: "1A2B3" becomes
        /// "01A2B3", which parses to [01,A2,B3] and returns [B3,A2,01]. Non-hex characters make
        /// Convert.ToByte throw.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            try
            {
                hex = hex.Trim();

                int n;
                if (hex.Length % 2== 0)
                {
                    n = hex.Length / 2;
                }
                else
                {
                    n = hex.Length / 2 + 1;
                    hex = "0"+hex;
                }
                byte[] arr = new byte[n];
                using (StringReader sr = new StringReader(hex))
                {
                    for (int i = 0; i < n; i++)
                        arr[i] =
                          Convert.ToByte(new string(new[] { (char)sr.Read(), (char)sr.Read() }), 16);
                }
                Array.Reverse(arr);
                return arr;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// Bit positions count from bit 0 of byte 0. Example: {0x00,0x06} gives a first location of
        /// 9 and a count of 2. An all-zero array gives -1 and 0. The ref outputs are assigned only
        /// after the whole scan.
        /// </summary>
        public static void GetNumberOfSetBitsAndFirstBitLocation(
                                                byte[] byteArray,
                                                ref int firstSetBitLocation,
                                                ref int numberSetBits)
        {
            const int bitsPerByte = 8;
            int numberSetBitsL = 0; ;
            int firstSetBitLocationL = -1;
            try
            {
                for (int i = 0; i < byteArray.Length; i++)
                {
                    for (int bit = 0; bit < bitsPerByte; bit++)
                    {
                        if ((byteArray[i] & (1 << bit)) != 0)
                        {
                            numberSetBitsL++;
                            if (firstSetBitLocationL == -1)
                            {
                                firstSetBitLocationL = (i * bitsPerByte) + bit;
                            }
                        }
                    }
                }
                firstSetBitLocation = firstSetBitLocationL;
                numberSetBits = numberSetBitsL;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// Grows each of the TDI, TMS and TDO buffers by extrasize bytes until the TDI buffer has
        /// at least extrasize*8 free bits past T_Size. extrasize is 524288 bytes, or extendSize/8
        /// when that is larger. Old contents are copied and the new bytes are zero, which the
        /// callers' |= bit setting relies on.
        /// </summary>
        private static BufferSaver ExtendBuffers(BufferSaver bufferSaver, int extendSize)
        {
            int extrasize = 524288;
            if ((extendSize / 8) > extrasize)
            {
                extrasize = extendSize / 8;
            }
            while (((bufferSaver.TdiBuffer.Length * 8) - bufferSaver.T_Size) < (extrasize * 8))
            {
                byte[] btmpTdi = new byte[(bufferSaver.TdiBuffer.Length + extrasize)];
                Buffer.BlockCopy(bufferSaver.TdiBuffer, 0, btmpTdi, 0, bufferSaver.TdiBuffer.Length);
                bufferSaver.TdiBuffer = btmpTdi;

                byte[] btmpTms = new byte[(bufferSaver.TmsBuffer.Length + extrasize)];
                Buffer.BlockCopy(bufferSaver.TmsBuffer, 0, btmpTms, 0, bufferSaver.TmsBuffer.Length);
                bufferSaver.TmsBuffer = btmpTms;

                byte[] btmpTdo = new byte[(bufferSaver.TdoBuffer.Length + extrasize)];
                Buffer.BlockCopy(bufferSaver.TdoBuffer, 0, btmpTdo, 0, bufferSaver.TdoBuffer.Length);
                bufferSaver.TdoBuffer = btmpTdo;
            }
            return bufferSaver;
        }
        /// <summary>
        /// Appends the header, body and trailer TDI bits, each ANDed with its mask, at T_Size in
        /// the shared buffer. The same bits go into a new FtdiDataStructure at positions counted
        /// from its start: H first, then S, then T. Only 1 bits are written. Example: with T_Size
        /// 100, H_size 2, S_size 8 and T_size 0, the bits land at 100–109 and the TMS marker goes
        /// on bit 109.
        /// </summary>
        public static BufferSaver CombineBuffers( byte[] HTdi,  byte[] HMask,  int H_size,
                                                  byte[] STdi,  byte[] SMask,  int S_size,
                                                  byte[] TTdi,  byte[] TMask,  int T_size,
                                                  byte[] STdo, byte[] STdoMask, 
                                                  BufferSaver bufferSaver)
         {
             int tmsMarkerPosn = 0;
             bool bIRDRScan = false;
             int TdoSizeInBits = 0, FirstSetBitLocation = -1;


             FtdiDataStructure ftdiDataStruct = FtdiDataStructure.CreateObject(FtdiDataStructure.Command.IR, (H_size + S_size + T_size),
                                                                               FtdiDataStructure.DWTapControllerState.RUN_TEST_IDLE_STATE);
          try
          {
             bufferSaver = ExtendBuffers(bufferSaver, (H_size + S_size + T_size));
            /* Load H_tdi */
            /* Combine Prev_HdrIr with current H buffers */
            byte bitValue = 0;
            byte tdiValue = 0;
            byte tdoValue = 0;
            int bitpos = 0;
            int hpos = 0;
            int posn = bufferSaver.T_Size;
            int n = 0;
            // The masked source byte is reloaded every 8 bits. n counts within this segment while
            // posn counts within the whole stream.
            while (posn < (H_size + bufferSaver.T_Size))
            {
                if ((n % 8) == 0)
                {
                    bitpos = 0;
                    hpos = n / 8;
                    tdiValue = (byte)(HTdi[hpos] & HMask[hpos]);
                }
                bitValue = (byte)(1 << bitpos);
                if ((bitValue & tdiValue) == bitValue)
                {
                    bufferSaver.TdiBuffer[posn / 8] |= (byte)(1 << (posn % 8));
                    ftdiDataStruct.TdiBuffer[n / 8] |= (byte)(1 << (n % 8));
                }
                bitpos++;
                posn++;
                n++;
            }
            // T_Size advances after each segment so the next segment starts right after it.
            bufferSaver.T_Size = H_size + bufferSaver.T_Size;

            // Expected TDO data covers only the S segment. The structure's TDO buffers are sized
            // for H+S bits, rounded up to bytes, because S bits sit after the H bits.
            if (STdo != null) 
            {
                ftdiDataStruct.AllocateTdoBuffer((H_size + S_size + 7) / 8);
                ftdiDataStruct.AllocateTdoMaskBuffer((H_size + S_size + 7) / 8);

                GetNumberOfSetBitsAndFirstBitLocation(STdoMask,
                                                      ref FirstSetBitLocation,
                                                      ref TdoSizeInBits);
                // Records two entries: the absolute stream position of the first masked TDO bit,
                // then the number of masked bits.
                bufferSaver.TdoLocationsAndSize.Add(bufferSaver.T_Size + FirstSetBitLocation);
                ftdiDataStruct.TdoSizeInBits = TdoSizeInBits;
                ftdiDataStruct.FirstSetBitLocation = FirstSetBitLocation;


                bufferSaver.TdoLocationsAndSize.Add(TdoSizeInBits);
            }

            /* Load S_tdi */
            /* Combine Current IR with S buffers */
            bitValue = 0;
            tdiValue = 0;
            bitpos = hpos = 0;
            tdoValue = 0;
            posn = bufferSaver.T_Size;
            n = 0;
            while (posn < (S_size + bufferSaver.T_Size))
            {
                if ((n % 8) == 0)
                {
                    bitpos = 0;
                    hpos = n / 8;
                    tdiValue = (byte)(STdi[hpos] & SMask[hpos]);
                    if (STdo != null)
                    {
                      tdoValue = (byte)(STdo[hpos] & STdoMask[hpos]);  
                    }
                }
                bitValue = (byte)(1 << bitpos);
                if ((bitValue & tdiValue) == bitValue)
                {
                    bufferSaver.TdiBuffer[posn / 8] |= (byte)(1 << (posn % 8));
                    ftdiDataStruct.TdiBuffer[(n+ H_size) / 8] |= (byte)(1 << ((n+ H_size) % 8));
                }
                if (STdo != null)
                {
                    bIRDRScan = true;
                    if ((bitValue & tdoValue) == bitValue)
                    {
                        bufferSaver.TdoBuffer[posn / 8] |= (byte)(1 << (posn % 8));
                        ftdiDataStruct.TdoBuffer[(n + H_size) / 8] |= (byte)(1 << ((n + H_size) % 8));
                    }
                    // The TDO mask bit is copied straight from STdoMask, so it is set even where
                    // the expected TDO bit is 0.
                    if ((bitValue & STdoMask[hpos]) == bitValue)
                    {
                        ftdiDataStruct.TdoMask[(n + H_size) / 8] |= (byte)(1 << ((n + H_size) % 8));
                    }
                }
                bitpos++;
                posn++;
                n++;
            }

            // With no trailer, the scan's last bit is the final S bit. This is where TMS must go
            // high to leave the shift state.
            if (0 == T_size)
            {
                tmsMarkerPosn = posn - 1; /* save end of bit for TMS marker */
            }
            bufferSaver.T_Size = S_size + bufferSaver.T_Size;

            /* Load T_tdi */
            bitValue = 0;
            tdiValue = 0;
            bitpos = hpos = 0;
            posn = bufferSaver.T_Size;
            n = 0;
            while (posn < (T_size + bufferSaver.T_Size))
            {
                if ((n % 8) == 0)
                {
                    bitpos = 0;
                    hpos = n / 8;
                    tdiValue = (byte)(TTdi[hpos] & TMask[hpos]);
                }
                bitValue = (byte)(1 << bitpos);
                if ((bitValue & tdiValue) == bitValue)
                {
                    bufferSaver.TdiBuffer[posn / 8] |= (byte)(1 << (posn % 8));
                    ftdiDataStruct.TdiBuffer[(n + H_size + S_size) / 8] |= (byte)(1 << ((n + H_size + S_size) % 8));
                }

                bitpos++;
                posn++;
                n++;
            }
            // With a trailer, the final T bit replaces the marker chosen after the S segment.
            if (0 != T_size)
            {
                tmsMarkerPosn = posn - 1; /* save end of bit for TMS marker*/
            }
            bufferSaver.T_Size = T_size + bufferSaver.T_Size;

            /* Write a TMS to bufferSaver.for and of tokkens to move to next state */
            
            bufferSaver.TmsBuffer[tmsMarkerPosn / 8] |= (byte)(1 << (tmsMarkerPosn % 8));
            // A single TMS bit is set at the marker. All other TMS bits of the scan stay 0.
            bufferSaver.FtdiDataStructureList.Add(ftdiDataStruct);
            return bufferSaver;
         }
             catch (Exception e)
             {
                 throw e;
             }
         }
        /// <summary>
        /// Appends size TMS bits taken from stateData, least significant bit first. Example:
        /// stateData 0b0011 with size 4 appends TMS bits 1,1,0,0. TDI bits stay 0 and no
        /// FtdiDataStructure is added.
        /// </summary>
        public static BufferSaver AddStateToTmsBuffer(int stateData,
                                                       int size,
                                                       BufferSaver bufferSaver)
        {
            try
            {
                bufferSaver = ExtendBuffers(bufferSaver, size);
                byte mask = 0;
                for (int posn = bufferSaver.T_Size, bitpos = 0; posn < (size + bufferSaver.T_Size); posn++, bitpos++)
                {
                    mask = (byte)(1 << bitpos);
                    if ((mask & stateData) == mask)
                    {
                        bufferSaver.TmsBuffer[posn / 8] |= (byte)(1 << (posn % 8));
                    }
                }
                bufferSaver.T_Size = (bufferSaver.T_Size + size);
                return bufferSaver;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// Appends size zero bits to the stream simply by advancing T_Size, and adds a structure
        /// for that run. The buffers are extended again afterwards, so free space past the new
        /// T_Size is restored.
        /// </summary>
        public static BufferSaver AddRunTestToBuffer(int size, BufferSaver bufferSaver)
        {
            try
            {
                bufferSaver = ExtendBuffers(bufferSaver, size);
                FtdiDataStructure ftdiDataStruct = FtdiDataStructure.CreateObject(size);
                bufferSaver.T_Size = bufferSaver.T_Size + size;
                bufferSaver.FtdiDataStructureList.Add(ftdiDataStruct);
                bufferSaver = ExtendBuffers(bufferSaver, size);

                return bufferSaver;
            }
            catch (Exception e)
            {
                throw e;
            }

        }
        /// <summary>
        /// Estimates a bit count from statement lines. Comment lines starting with "//" or "!" and
        /// empty lines are skipped. A statement is joined across lines until one containing ';',
        /// with no separator inserted between the lines. The prefix checks run in order, and the
        /// first match wins.
        /// </summary>
        public static long InspectBuffersSize(string[] str)
        {
            char[] charsToTrim = { '\n' };
            char[] charsToTrimComm = { '\n', ';' };
            string statement;
            long bufferSize = 0;
            char[] splitBy = {' '};
            try
            {
                string[] tokens;
                for (int i = 0; i < str.Length; i++)
                {
                    statement = str[i].TrimStart(charsToTrim);
                    if (statement.StartsWith("//") || statement == "" )
                    {
                        continue;
                    }
                    if (statement.StartsWith("!")) 
                    { 
                        continue; 
                    }
                    while (!IsEnd(statement) && i + 1 < str.Length)
                    {
                        i++;
                        statement = statement + str[i].TrimStart(charsToTrim);
                    }
                    tokens = statement.Trim(charsToTrimComm).Split(splitBy);
                    // Header, trailer and plain lengths add the integer in the second token as is.
                    if (statement.StartsWith(Names.HIR))
                    {
                        bufferSize = bufferSize + int.Parse(tokens[1]);
                    }
                    else if (statement.StartsWith(Names.SIR))
                    {
                        // The S statements add their length plus 8 extra bits. Example: "32" as
                        // the second token adds 40.
                        bufferSize = bufferSize + int.Parse(tokens[1]);
                        bufferSize = bufferSize + 8;
                    }
                    else if (statement.StartsWith(Names.TIR))
                    {
                        bufferSize = bufferSize + int.Parse(tokens[1]);
                    }
                    else if (statement.StartsWith(Names.RUNTEST))
                    {
                        for (int m = 0; m < tokens.Length; m++)
                        {

                            // The run-test length is the token just before the first token that
                            // starts with Names.TCK.
                            if (tokens[m].StartsWith(Names.TCK))
                            {
                                bufferSize = bufferSize + int.Parse(tokens[m - 1]);
                                break;
                            }
                        }

                    }
                    else if (statement.StartsWith(Names.HDR))
                    {
                        bufferSize = bufferSize + int.Parse(tokens[1]);
                    }
                    else if (statement.StartsWith(Names.SDR))
                    {
                        bufferSize = bufferSize + int.Parse(tokens[1]);
                        bufferSize = bufferSize + 8;
                    }
                    else if (statement.StartsWith(Names.TDR))
                    {
                        bufferSize = bufferSize + int.Parse(tokens[1]);
                    }
                    else if (statement.StartsWith(Names.STATE))
                    {
                        //Make place for single TMS
                        bufferSize = bufferSize + 8;
                    }

                }
                return bufferSize;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}
