/*
 * Programs a flash device reached through memory-mapped registers on a host interface, then reads
 * the whole image back to verify it. Every flash bus cycle goes through the FCU2 registers at
 * baseAddress. A cycle loads an address and a data word, then starts with a control write. Each
 * Setup method first loads the timing registers for its kind of cycle. BurnEEprom drives a fixed
 * order: load the file as 32-bit words, reset, unlock, erase, program in chunks of up to 256
 * words, then verify. Each 32-bit word takes two consecutive flash addresses, low half first, and
 * progress and messages go out through the three events.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Intel.GALDETRO.Services.HostInterface;

namespace Intel.GALDETRO.Hardware.EEproms
{
    /// <summary>
    /// Utility to support Flash update for Becsyii.
    /// </summary>
    public class BecFpp
    {

        #region Flash Masks ...
        /// <summary>
        /// Register offsets, each added to baseAddress on every host access; FCU2_CONTROL starts a
        /// cycle using whatever address, data and timing registers hold at that moment.
        /// </summary>
        private ulong FCU2_ADDR = 0x80A010;
        private ulong FCU2_WRITE_DATA = 0x80A014;
        private ulong FCU2_READ_DATA = 0x80A018;
        private ulong FCU2_CONTROL = 0x80A01C;
        private ulong FCU2_ADV_TIMING = 0x80A020;
        private ulong FCU2_CE_TIMING = 0x80A024;
        private ulong FCU2_OE_TIMING = 0x80A028;
        private ulong FCU2_WE_TIMING = 0x80A02C;
        private ulong FCU2_SAMPLE_TIMING = 0x80A030;
        /// <summary>
        /// FLASH_CONTROL normally holds bit 2 (FLASH_CONTROL_MASK) set; ResetFlash pulses bit 0 on
        /// top of it, and BufferedProgram writes 0 only while streaming buffer data.
        /// </summary>
        private ulong FLASH_CONTROL = 0x80A100;
        private uint FLASH_CONTROL_MASK = 0x00000004;
        /// <summary>
        /// Block layout for GetBlockStartingAddr: four bottom blocks K16 apart, then blocks K64
        /// apart; unlock and erase both walk 76 blocks.
        /// </summary>
        private uint F_NUM_BOTTOM_BLOCKS = 4;
        private uint F_NUM_RELEVANT_BLOCKS = 76;
        private uint K16 = 0x4000;
        private uint K64 = 0x10000;

        #endregion

        #region Events for updating progress bar, sending messages ...
        /// <summary>
        /// Sets the size of the progress bar
        /// </summary>
        public event SetProgressBar e_SetProgressMax;

        /// <summary>
        /// Updates progress bar.
        /// </summary>
        public event UpdateProgressBar e_UpdateProgressVal;

        /// <summary>
        /// Sends a message.
        /// </summary>
        public event SendMessage e_SendMessage;
        #endregion

        /// <summary>
        /// Leaves hif null, so every flash method needs an instance built with the two-argument
        /// constructor.
        /// </summary>
        public BecFpp() { }

        public BecFpp(IHostInterface hif, ulong baseAddress)
        {
            // The interface is checked before any field is assigned; only a BAR0 host interface is
            // accepted.
            if (HInterfaceFactory.CheckIfNullOrNone(hif) ||
                 hif.GetInterfaceType() != HostInterfaceType.BAR0)
                throw new Exception(string.Format("Sonora Flash can be programmed only through Kfir host interface!"));

            // Initialize the interface...
            this.hif = hif;
            this.baseAddress = baseAddress;
        }

        /// <summary>
        /// Raises bit 0 of FLASH_CONTROL for about 10 ms while keeping bit 2 set, then drops it
        /// back to 0x4 and waits 1 ms before the next access.
        /// </summary>
        public void ResetFlash()
        {
            hif.HTwriteUint(baseAddress + FLASH_CONTROL, FLASH_CONTROL_MASK | 0x1);
            System.Threading.Thread.Sleep(10);
            hif.HTwriteUint(baseAddress + FLASH_CONTROL, FLASH_CONTROL_MASK);
            System.Threading.Thread.Sleep(1);
        }

        /// <summary>
        /// Bottom blocks map to idx*0x4000 (0, 0x4000, 0x8000, 0xC000). Later blocks map to
        /// (idx-3)*0x10000, so block 4 starts at 0x10000 right after the bottom region, and block
        /// 75 at 0x480000.
        /// </summary>
        private uint GetBlockStartingAddr(uint block_idx)
        {
            if (block_idx < F_NUM_BOTTOM_BLOCKS)
                return block_idx * K16;
            return (block_idx - 3) * K64;
        }

        /// <summary>
        /// Loads write-cycle timings; the value of addr_strobe picks one of two fixed timing sets.
        /// </summary>
        private void SetupWrite(uint addr_strobe)
        {
            UInt32 write_data;

            if (addr_strobe == 1)
            {
                write_data = 0x04;
                hif.HTwriteUint(baseAddress + FCU2_ADV_TIMING, write_data);
                write_data = 0x3e;
                hif.HTwriteUint(baseAddress + FCU2_CE_TIMING, write_data);
                write_data = 0x00;
                hif.HTwriteUint(baseAddress + FCU2_OE_TIMING, write_data);
                write_data = 0x10;
                hif.HTwriteUint(baseAddress + FCU2_WE_TIMING, write_data);
                write_data = 0x06;
                hif.HTwriteUint(baseAddress + FCU2_SAMPLE_TIMING, write_data);
            }
            else
            {
                write_data = 0xFF;
                hif.HTwriteUint(baseAddress + FCU2_ADV_TIMING, write_data);
                write_data = 0x3c;
                hif.HTwriteUint(baseAddress + FCU2_CE_TIMING, write_data);
                write_data = 0x00;
                hif.HTwriteUint(baseAddress + FCU2_OE_TIMING, write_data);
                write_data = 0x18;
                hif.HTwriteUint(baseAddress + FCU2_WE_TIMING, write_data);
                write_data = 0x06;
                hif.HTwriteUint(baseAddress + FCU2_SAMPLE_TIMING, write_data);
            }

        }

        /// <summary>
        /// One command or data write: write timings, then address, data and control 0x1. A counted
        /// busy loop follows as the only wait for the cycle to finish, since nothing is polled
        /// here.
        /// </summary>
        private void WriteStrobe(UInt32 addr, UInt32 write_data)
        {

            UInt32 fcu2_mux_sel = 1;
            UInt32 address_strobe = 1;
            int j = 0;
            if (fcu2_mux_sel == 1)
            {
                SetupWrite(address_strobe);
            }

            hif.HTwriteUint(baseAddress + FCU2_ADDR, addr);
            hif.HTwriteUint(baseAddress + FCU2_WRITE_DATA, write_data);
            hif.HTwriteUint(baseAddress + FCU2_CONTROL, 0x1);
            for (int ic = 0; ic < 100000; ic++)
                j++;
        }

        /// <summary>
        /// Loads the timings used by single Read cycles; SetupFlashRead uses wider CE and OE values
        /// for bulk verification.
        /// </summary>
        private void SetupRead()
        {
            UInt32 write_data;
            write_data = 0xFF;
            hif.HTwriteUint(baseAddress + FCU2_ADV_TIMING, write_data);
            write_data = 0x7e;
            hif.HTwriteUint(baseAddress + FCU2_CE_TIMING, write_data);
            write_data = 0x7e;
            hif.HTwriteUint(baseAddress + FCU2_OE_TIMING, write_data);
            write_data = 0x00;
            hif.HTwriteUint(baseAddress + FCU2_WE_TIMING, write_data);
            write_data = 0x06;
            hif.HTwriteUint(baseAddress + FCU2_SAMPLE_TIMING, write_data);
        }

        /// <summary>
        /// Control 0x3 starts a read cycle at addr, and the data register is zeroed first. After
        /// the same busy-loop delay, the full 32-bit FCU2_READ_DATA value is returned, so callers
        /// comparing with 0x80 compare the whole word.
        /// </summary>
        private UInt32 Read(UInt32 addr)
        {
            UInt32 fcu2_mux_sel = 1;
            UInt32 write_data = 0x0;
            int j = 0;

            if (fcu2_mux_sel == 1)
                SetupRead();

            hif.HTwriteUint(baseAddress + FCU2_ADDR, addr);
            hif.HTwriteUint(baseAddress + FCU2_WRITE_DATA, write_data);
            hif.HTwriteUint(baseAddress + FCU2_CONTROL, 0x3);
            for (int ic = 0; ic < 100000; ic++)
                j++;
            return hif.HTreadUint(baseAddress + FCU2_READ_DATA);
        }

        private void Write(UInt32 addr, UInt32 write_data)
        {
            WriteStrobe(addr, write_data);
        }

        /// <summary>
        /// Command 0x70 at address 0 followed by a read of address 0 yields the status value used
        /// throughout; 0x80 alone is treated as ready with no other bits set.
        /// </summary>
        private UInt32 ReadStatusRegister()
        {
            Write(0x0, 0x70);
            return Read(0x0);
        }

        /// <summary>
        /// Sends 0x50, then throws unless the status reads back exactly 0x80. The throw ends
        /// whichever sequence called it.
        /// </summary>
        private void ClearStatusRegister()
        {
            Write(0x0, 0x50);
            UInt32 read_data = ReadStatusRegister();
            if (read_data != 0x80)
                throw new Exception(string.Format("ERROR: Clear status register failed, Read Status Register value does not return to 0x80, it is {0:x8}", read_data));
        }

        /// <summary>
        /// Unlocks blocks in order, using a 0x60/0xD0 pair per block. It then polls the block's
        /// lock bits via command 0x90 until they read clear, up to 100 attempts per block.
        /// </summary>
        public void UnlockAllBlocks()
        {
            UInt32 i = 0;
            UInt32 ii = 0;
            UInt32 addr = 0;
            UInt32 read_data = 0;
            UInt32 lock_state = 0;
            UInt32 polling_threshold = 100;
            UInt32 polling_failure_exit = 1;

            for (i = 0; i < F_NUM_RELEVANT_BLOCKS; i++)
            {
                addr = GetBlockStartingAddr(i);
                WriteStrobe(addr, 0x60);
                WriteStrobe(addr, 0xd0);
                if (polling_failure_exit == 1)
                {
                    //polling-for-Rsr mode:
                    for (ii = 0; ii < polling_threshold; ii++)
                    {
                        Write(addr, 0x90);
                        // Lock state is read at block address + 2; the low two bits both zero
                        // means unlocked and ends the poll.
                        read_data = Read(addr + 0x2);
                        lock_state = read_data & 0x3;
                        if (lock_state == 0)
                            break;

                    }
                    // After 100 failed polls the block is skipped without a message. Only
                    // ClearStatusRegister can stop the run, by throwing if the status does not
                    // return to 0x80.
                    if (ii == polling_threshold)  //polling failure
                    {
                        read_data = ReadStatusRegister();
                        ClearStatusRegister();
                    }
                }
            }
            // Uses the address left from the last loop pass, block 75 at 0x480000, to return the
            // device to command 0xFF mode.
            Write(addr, 0xff);
        }

        /// <summary>
        /// Erases blocks in order with a 0x20/0xD0 pair each, waiting for the device after every
        /// block before checking its status.
        /// </summary>
        private void EraseAllBlocks()
        {
            UInt32 i = 0;
            UInt32 ii = 0;
            UInt32 addr;
            UInt32 read_data = 0;
            UInt32 polling_threshold = 4000;
            UInt32 polling_failure_exit = 1;

            for (i = 0; i < F_NUM_RELEVANT_BLOCKS; i++)
            {
                addr = GetBlockStartingAddr(i);
                Write(addr, 0x20);
                Write(addr, 0xd0);
                if (polling_failure_exit == 1)
                {
                    for (ii = 0; ii < polling_threshold; ii++)
                    {
                        // Reads address 0 directly rather than through ReadStatusRegister. Only
                        // exactly 0x80 ends the wait, so a ready value with other bits set keeps
                        // polling until the 4000-read limit throws.
                        read_data = Read(0x0);
                        if (read_data == 0x80)
                            break;
                    }

                    if (ii == polling_threshold)            //it is safe to exit for this reason
                        throw new Exception(string.Format("RSR timeout after Erase block command: expectec {0:x2} actual {1:x8}..", 0x80, read_data));
                }
                else
                    System.Threading.Thread.Sleep(1);

                // A second status read per block catches values that differ from 0x80 after the
                // wait loop exits.
                read_data = ReadStatusRegister();        //*** need to read the status register after every block erase ***

                if (read_data != 0x80)
                {
                    // A mismatch here only warns; the run continues unless the following clear
                    // fails to bring status back to 0x80.
                    SendMessage(string.Format("Warning: status register mismatch after block erase (expected 0x80 actual {0:x8})", read_data));
                    ClearStatusRegister();
                }
            }

        }

        /// <summary>
        /// Timings for the buffer data phase of BufferedProgram. The writes there start cycles with
        /// no busy-loop delay.
        /// </summary>
        private void SetupWriteFastClk()
        {
            UInt32 write_data;
            write_data = 0x06;
            hif.HTwriteUint(baseAddress + FCU2_ADV_TIMING, write_data);
            write_data = 0xFF;
            hif.HTwriteUint(baseAddress + FCU2_CE_TIMING, write_data);
            write_data = 0x00;
            hif.HTwriteUint(baseAddress + FCU2_OE_TIMING, write_data);
            write_data = 0x30;
            hif.HTwriteUint(baseAddress + FCU2_WE_TIMING, write_data);
            write_data = 0x06;
            hif.HTwriteUint(baseAddress + FCU2_SAMPLE_TIMING, write_data);
        }

        /// <summary>
        /// Reads status until bit 7 is set, then requires the whole value to equal expected. The
        /// do-while allows timeout+1 reads: timeout 10 gives 11 reads before the timeout throw. A
        /// ready value with extra bits throws at once.
        /// </summary>
        private void PollRsr(uint timeout, uint expected, string msg)
        {
            uint cnt = 0;
            uint s = 0;

            do
            {
                s = ReadStatusRegister();
                if ((s & 0x80) == 0x80)
                {
                    if (s != expected)
                    {
                        SendMessage(String.Format("ERROR: timeout reading status register for {0} times", timeout));
                        SendMessage(String.Format("ERROR: RSR expected: {0}, acutal: {1}", expected, s));
                        throw new Exception(string.Format("ERROR: {0}", msg));
                    }
                    return;
                }
                cnt++;
            }
            while (cnt <= timeout);

            SendMessage(String.Format("ERROR: timeout : status register not ready after {0} read operations.", timeout));
            throw new Exception(string.Format("ERROR: {0}", msg));
        }

        /// <summary>
        /// Programs size 32-bit words from data, which must hold at least size entries, starting at
        /// flash address initial_addr. The steps are 0xE8 setup, a word count, streamed halves and
        /// a 0xD0 confirm. After the confirm it polls for ready and clears status.
        /// </summary>
        private void BufferedProgram(UInt32[] data, UInt32 initial_addr, UInt32 size)
        {
            UInt32 i;
            UInt32 lo;
            UInt32 hi;
            UInt32 addr_lo;
            UInt32 addr_hi;
            UInt32 read_data = 0;

            Write(initial_addr, 0xE8);

            // A mismatch after 0xE8 only warns, and programming continues.
            read_data = Read(initial_addr);
            if (read_data != 0x80)
            {
                SendMessage(string.Format("Warning: status register mismatch after E8 (expected 0x80 actual {0:x8})", read_data));
            }
            // The count is 16-bit halves minus one: a full chunk of 256 words gives 511.
            Write(initial_addr, ((size * 2 - 1)));

            // FLASH_CONTROL is 0 only during the data stream; it goes back to FLASH_CONTROL_MASK
            // before the confirm command, which uses the normal WriteStrobe path.
            hif.HTwriteUint(baseAddress + FLASH_CONTROL, 0);
            for (i = 0; i < 2; i++) { }

            SetupWriteFastClk();

            // Each word is split in two: with initial_addr 0x200 and i = 3, the low half goes to
            // 0x206 and the high half to 0x207. Here the data register is written before the
            // address, with no delay between cycles.
            for (i = 0; i < size; i++)
            {
                lo = data[i] & 0xFFFF;
                hi = (data[i] >> 16) & 0xFFFF;
                addr_lo = initial_addr + 2 * i;
                addr_hi = initial_addr + 2 * i + 1;

                hif.HTwriteUint(baseAddress + FCU2_WRITE_DATA, lo);
                hif.HTwriteUint(baseAddress + FCU2_ADDR, addr_lo);
                hif.HTwriteUint(baseAddress + FCU2_CONTROL, 0x1);

                hif.HTwriteUint(baseAddress + FCU2_WRITE_DATA, hi);
                hif.HTwriteUint(baseAddress + FCU2_ADDR, addr_hi);
                hif.HTwriteUint(baseAddress + FCU2_CONTROL, 0x1);
            }

            hif.HTwriteUint(baseAddress + FLASH_CONTROL, FLASH_CONTROL_MASK);

            Write(initial_addr, 0xD0);
            // Up to 1001 status reads are allowed for the chunk to finish programming.
            PollRsr(1000, 0x80, "RSR timeout after Buffered Program Confirm command");

            ClearStatusRegister();
        }

        /// <summary>
        /// Resets the flash first, so the verification reads that follow start from the reset
        /// state, then loads read timings.
        /// </summary>
        private void SetupFlashRead()
        {
            ResetFlash();

            // STEP  1 +
            UInt32 write_data;
            write_data = 0xFF;
            hif.HTwriteUint(baseAddress + FCU2_ADV_TIMING, write_data);
            write_data = 0xFE;
            hif.HTwriteUint(baseAddress + FCU2_CE_TIMING, write_data);
            write_data = 0xFE;

            hif.HTwriteUint(baseAddress + FCU2_OE_TIMING, write_data);
            write_data = 0x00;
            hif.HTwriteUint(baseAddress + FCU2_WE_TIMING, write_data);
            write_data = 0x06;
            hif.HTwriteUint(baseAddress + FCU2_SAMPLE_TIMING, write_data);
            // STEP  1 -
        }

        /// <summary>
        /// Runs the full burn in order, and any failure along the way throws and ends the run.
        /// Streams are closed both after loading and in finally.
        /// </summary>
        public void BurnEEprom(string pathToFile)
        {
            FileStream read_fs = null;
            BinaryReader read_br = null;
            List<UInt32> write_buffer = new List<uint>();
            try
            {
                UInt32[] next_dwords;
                // Size of the flash we are writing to...
                int flash_write_size = 256;

                // Make sure the file exists...
                if (!File.Exists(pathToFile))
                    throw new Exception(string.Format("File:{0} does not exist", pathToFile));


                read_fs = new FileStream(pathToFile, FileMode.Open, FileAccess.Read);
                // Latin1 is a single-byte encoding, so PeekChar looks at one byte and returns -1
                // exactly at end of file.
                read_br = new BinaryReader(read_fs, System.Text.Encoding.Latin1);
                // The do-while reads at least one word, so an empty file throws on the first
                // ReadUInt32. A length that is not a multiple of 4 throws on the last read.
                do
                {
                    write_buffer.Add(read_br.ReadUInt32());
                }
                while (read_br.PeekChar() != -1);

                if (read_fs != null)
                    read_fs.Close();
                if (read_br != null)
                    read_br.Close();

                // Burn the flash - checking the status register after every step...
                // Reset flash...
                ResetFlash();
                // The device must report exactly 0x80 within 11 status reads after reset.
                PollRsr(10, 0x80, "RSR timeout after resetting the Flash ...");

                // Unlock all blocks ...
                UnlockAllBlocks();

                // Erase all blocks ... 
                Write(0x0, 0x50);
                if (e_SendMessage != null)
                    e_SendMessage("Erasing flash ... ");
                EraseAllBlocks();
                // Clears status again after erase, without checking the result as
                // ClearStatusRegister would.
                Write(0x0, 0x50);

                int buf_index = 0;
                int callback_counter = 0;
                UInt32 initial_addr = 0;
                SendMessage("Start flash programming");
                // The maximum uses integer division: 1000 words gives 3, while the loop below runs
                // 4 chunks (256, 256, 256, 232) and reports values 0 to 3.
                if (e_SetProgressMax != null)
                    e_SetProgressMax(write_buffer.Count / flash_write_size);
                // Fast write to the flash...
                while ((next_dwords = GetNextDwords(write_buffer, buf_index, flash_write_size)) != null)
                {
                    if (e_UpdateProgressVal != null)
                        e_UpdateProgressVal(callback_counter++);
                    // buf_index advances by the full chunk size; GetNextDwords returns null once
                    // it passes the end.
                    buf_index += flash_write_size;
                    BufferedProgram(next_dwords, initial_addr, (UInt32)next_dwords.Length);
                    // Flash addresses advance two per word, so full chunks start at 0, 0x200,
                    // 0x400.
                    initial_addr += (uint)(next_dwords.Length * 2);
                }
                SendMessage("Flash has been programmed!");

                if (e_UpdateProgressVal != null)
                    e_UpdateProgressVal(write_buffer.Count / flash_write_size);

                // Verification ...
                SetupFlashRead();
                // Each word is read back as two 16-bit halves from addresses 2*i and 2*i+1,
                // mirroring BufferedProgram.
                SendMessage("Verifying");
                if (e_SetProgressMax != null)
                    e_SetProgressMax(write_buffer.Count / flash_write_size);
                UInt32 read_data = 0;
                UInt32 read_addr = 0;
                UInt32 read_dword = 0;

                for (UInt32 i = 0; i < write_buffer.Count; i++)
                {
                    if ((i % flash_write_size == 0) && (e_UpdateProgressVal != null))
                        e_UpdateProgressVal((int)(i / flash_write_size));

                    read_dword = 0;
                    // Registers are driven directly here, with no busy-loop delay between setting
                    // up the read and reading FCU2_READ_DATA.
                    hif.HTwriteUint(baseAddress + FCU2_ADDR, read_addr);
                    hif.HTwriteUint(baseAddress + FCU2_CONTROL, 0x3);
                    read_data = hif.HTreadUint(baseAddress + FCU2_READ_DATA);
                    read_dword |= (read_data & 0xFFFF);

                    hif.HTwriteUint(baseAddress + FCU2_ADDR, read_addr + 1);
                    hif.HTwriteUint(baseAddress + FCU2_CONTROL, 0x3);
                    read_data = hif.HTreadUint(baseAddress + FCU2_READ_DATA);
                    read_dword |= ((read_data & 0xFFFF) << 16);

                    if (read_dword != write_buffer[(int)i])
                    {
                        // The reported value is the word index i; the flash address checked is
                        // 2*i.
                        SendMessage(string.Format("Error: Verification failed: Address: {0:x8} ,Expected data: {1:x8} ,Read data {2:x8} ", i, write_buffer[(int)i], read_dword));
                        throw new Exception("Error: Verification failed");
                    }

                    read_addr += 2;
                }

                if (e_UpdateProgressVal != null)
                    e_UpdateProgressVal(write_buffer.Count / flash_write_size);
                SendMessage("Verification PASSED!");
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (read_fs != null) read_fs.Close();
                if (read_br != null) read_br.Close();

            }
        }

        /// <summary>
        /// Copies up to size words starting at index. It returns a shorter last chunk, for example
        /// 88 words for Count 600 and index 512, and null once index reaches Count.
        /// </summary>
        private UInt32[] GetNextDwords(List<UInt32> write_buffer, int index, int size)
        {
            int length;
            // If the index passed exceeds the buffer index...
            if (index >= write_buffer.Count)
                return null;

            // If the buffer size will exceed the size of the file...
            if ((index + size) > write_buffer.Count)
                length = write_buffer.Count - index;
            else
                length = size;

            UInt32[] ret_buffer = new UInt32[length];

            int j = 0;
            for (int i = index; i < (index + length); i++, j++)
                ret_buffer[j] = write_buffer[i];

            return ret_buffer;
        }

        /// <summary>
        /// Drops null or empty text and does nothing when no listener is subscribed.
        /// </summary>
        private void SendMessage(string str)
        {
            // If empty or no one is listening...
            if (string.IsNullOrEmpty(str) || e_SendMessage == null)
                return;

            // Notify listener...
            e_SendMessage(str);
        }
        #region Private Members...
        /// <summary>
        /// Set only by the two-argument constructor; every register access adds its offset to
        /// baseAddress.
        /// </summary>
        private IHostInterface hif;
        private ulong baseAddress;
        #endregion
    }
}
