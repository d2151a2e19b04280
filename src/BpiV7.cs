/*
 * Reads and programs a flash mapped at BaseAddress plus PCI_BPI_DATA_START, using 16-bit writes
 * for commands and data and 16-bit reads for data and status. LoadFlash parses an Intel HEX file
 * into a full-size image filled with 0xFF, erases every 256 KiB block, then writes the image block
 * by block in 512-word bursts, each ended by a ready wait. ReadFlash copies the whole device into
 * FlashContent. The loops step by whole blocks, so ISR_FLASH_SIZE must be a multiple of
 * ISR_BLOCK_SIZE.
 */
using System;
using Intel.GALDETRO.Services.HostInterface;
using System.IO;
using Intel.GALDETRO.Formats.IntelHex;
using Intel.GALDETRO.Common.Data;

namespace Intel.GALDETRO.Hardware.EEproms
{
    public class BpiV7
    {
        #region events
 
        
        public event SetProgressBar e_SetProgressMax;

        public event UpdateProgressBar e_UpdateProgressVal;

        public event SendMessage e_SendMessage;
        #endregion

        #region properties

        public ulong BaseAddress { get; set; }
        public IHostInterface HostInterface { get; set; }
        public uint PCI_BPI_DATA_START { get; set; }
        public int ISR_FLASH_SIZE { get; set; }
        public byte[] FlashContent { get { return flashContent; } }
        #endregion

        #region fields

        byte[] flashContent;
                
        private const int ISR_BLOCK_SIZE = 256 * 1024;
        private const UInt32 DROP_SIZE = 512;

        #endregion


        #region constructor

        /// <summary>
        /// The defaults describe a 128 MiB flash, which is 512 blocks of 256 KiB, mapped at offset
        /// 0. Set the properties before calling LoadFlash or ReadFlash, since both size their
        /// buffers from ISR_FLASH_SIZE.
        /// </summary>
        public BpiV7()
        {
            PCI_BPI_DATA_START = 0;
            ISR_FLASH_SIZE = 128 * 1024 * 1024;
        }
        #endregion

        #region methods

        public BpiV7(IHostInterface hif, ulong baseAddress):this()
        {
            HostInterface = hif;
            BaseAddress = baseAddress;

        }

        #region EventInvokers

        private void SetProgressMax(int n)
        {
            if (e_SetProgressMax != null)
            {
                e_SetProgressMax(n);
            }
        }

        private void UpdateProgressVal(int n)
        {
            if (e_UpdateProgressVal != null)
            {
                e_UpdateProgressVal(n);
            }
        }

        private void SendMessage(string message)
        {
            if (e_SendMessage != null)
            {
                e_SendMessage(message);
            }
        }
        #endregion

        public void LoadFlash(string pathToFile)
        {
            
            byte[] writeBuffer = null;
            try
            {
                writeBuffer = FillWriteBuffer(pathToFile);
                EraseAllBlocks();
                StoreBuffer(writeBuffer);
             }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Each iteration reads one word and stores it low byte first, so the word 0x1234 at
        /// address i puts 0x34 at i and 0x12 at i + 1.
        /// </summary>
        public void ReadFlash()
        {
            try
            {
                flashContent = new byte[ISR_FLASH_SIZE];
                for (uint i = 0; i < ISR_FLASH_SIZE; i = i + 2) // two bytes are read by every iteration, due to 16 bit width bus
                {

                    if (i % ISR_BLOCK_SIZE == 0)
                        FlashWriteWord(i, 0xFF); // read array mode at every block's base
                    ushort readWord = FlashReadWord(i);
                    flashContent[i] = (byte)((readWord) & 0xff);
                    flashContent[i + 1] = (byte)(((readWord) & 0xFF00) >> 8);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Writes the full image from address 0 block by block, including regions still at the 0xFF
        /// fill.
        /// </summary>
        private void StoreBuffer(byte[] wrBuffer)
        {
            try
            {
                SendMessage("Storring content in flash...");
                for (UInt32 block = 0; block < ISR_FLASH_SIZE; block += ISR_BLOCK_SIZE)
                {
                    this.SendMessage(string.Format("Writing block at address {0:x8}", block));
                    StoreBlock(block, wrBuffer);
                }
                SendMessage("Done...");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Programs one block in bursts. Each burst sends two setup writes to the block base, the
        /// second being 0x1FF, which equals DROP_SIZE - 1. Then come DROP_SIZE words, then 0xD0 and
        /// a ready wait. Each burst advances j by 1024 bytes, so a 256 KiB block takes 256 bursts,
        /// and wrBuffer must reach block_base_addr + ISR_BLOCK_SIZE.
        /// </summary>
        private void StoreBlock(uint block_base_addr, byte[] wrBuffer)
        {
            uint j = 0;
            while (j < ISR_BLOCK_SIZE)
            {
                FlashWriteWord(block_base_addr, 0xE9);
                FlashWriteWord(block_base_addr, 0x1FF);

                for (uint i = 0; (i < DROP_SIZE * 2); i += 2)
                {
                    // Pairs bytes little-endian: 0x34 followed by 0x12 forms the word 0x1234.
                    ushort ushBuffWord = (ushort)(wrBuffer[block_base_addr + j] + wrBuffer[block_base_addr + j + 1] * 0x100);
                    FlashWriteWord(block_base_addr + j, ushBuffWord);
                    j = j + 2;
                }

                FlashWriteWord(block_base_addr, 0xD0);

                WaitFlashReady(block_base_addr, "(0xd0)");
            }

        }

        /// <summary>
        /// Parses Intel HEX one record per line. Characters 1-2 give the byte count, 3-6 the 16-bit
        /// offset and 7-8 the record type, and data starts at character 9. Only type 00 data and
        /// type 04 upper-address records have any effect; other types are skipped. Bytes no record
        /// covers stay 0xFF.
        /// </summary>
        private byte[] FillWriteBuffer(string pathToFile)
        {
            byte[] writeBuff = new byte[ISR_FLASH_SIZE];

            TextReader reader = null;
            BitsData bitData = null;
            string line;

            int ihexSize = 0;
            int ihexOffset = 0;
            int upperAddress = 0;
            int recordType = 0;

            for (int i = 0; i < writeBuff.Length; i++)
            {
                writeBuff[i] = 0xff;
            }
            try
            {
                reader = new StreamReader(pathToFile);
                while (true)
                {
                    line = reader.ReadLine();

                    if (line == null)   // after last line read check if loop for all text lines 
                        break;
                    ihexSize = Convert.ToInt32(line.Substring(1,2),16) ;
                    // The offset adds the upper address set by earlier type 04 records; a type 04
                    // carrying 0x0010 makes later offsets start at 0x00100000.
                    ihexOffset = upperAddress + Convert.ToInt32(line.Substring(3, 4), 16) ;
                    recordType = Convert.ToInt32(line.Substring(7, 2), 16) ;
                    if (recordType == 0x04)
                    {
                        upperAddress = Convert.ToInt32(line.Substring(9, 4), 16) * 0x10000;
                    }
                    if (recordType == 0x00)
                    {
                        bitData = new BitsData(line.Substring(9, ihexSize * 2), true);
                        // Data that would run past the end of writeBuff makes BlockCopy throw,
                        // which ends the parse.
                        Buffer.BlockCopy(bitData.Data, 0, writeBuff, ihexOffset, bitData.Data.Length);

                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }

            }

            return writeBuff;
        }

        /// <summary>
        /// Resets and then erases each block in address order; with the defaults that is 512
        /// blocks.
        /// </summary>
        private void EraseAllBlocks()
        {
            try
            {
                SendMessage("Erasing all flash...");
                for (UInt32 block_ptr = 0; block_ptr < ISR_FLASH_SIZE; block_ptr += ISR_BLOCK_SIZE)
                {
                    ResetBlock(block_ptr);
                    this.SendMessage(string.Format("Erasing block at address: {0:x8}", block_ptr));
                    EraseBlock(block_ptr);
                }
                SendMessage("Done, flash erased");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Sends a fixed series of command words to the block base. It runs before each erase and
        /// again after a failed ready wait.
        /// </summary>
        private void ResetBlock(uint block_base_addr)
        {
            try
            {
                FlashWriteWord(block_base_addr, 0x70);
                FlashWriteWord(block_base_addr, 0x70);
                FlashWriteWord(block_base_addr, 0x70);
                FlashWriteWord(block_base_addr, 0x50);
                FlashWriteWord(block_base_addr, 0x50);
                FlashWriteWord(block_base_addr, 0x50);
                FlashWriteWord(block_base_addr, 0x50);
                FlashWriteWord(block_base_addr, 0x50);
                FlashWriteWord(block_base_addr, 0x50);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Polls up to 100 times with no delay and accepts only a status of exactly 0x80. On
        /// failure it reports the last status, resets the block and throws with the step label.
        /// </summary>
        private void WaitFlashReady(uint block_base_addr, string str)
        {
            uint status = 0;
            const uint MAX_READ_RETRIES = 100;
            for (uint i = 0; i < MAX_READ_RETRIES; i++)
            {
                status = FlashReadWord(block_base_addr);
                if (status == 0x80)
                {
                    return;
                }
            }

            this.SendMessage(string.Format("wait_flash_ready FAILED on:{0} (Last status={1:x8})", str, status));
            ResetBlock(block_base_addr);
            throw new Exception(string.Format("wait_flash_ready FAILED on:{0}", str));
        }

        /// <summary>
        /// Sends two command pairs, each word followed by its own ready wait; the labels appear in
        /// any failure message.
        /// </summary>
        private void EraseBlock(uint block_base_addr)
        {
            try
            {
                FlashWriteWord(block_base_addr, 0x60);
                WaitFlashReady(block_base_addr, "UNLOCK 60");
                FlashWriteWord(block_base_addr, 0xD0);
                WaitFlashReady(block_base_addr, "UNLOCK D0");

                FlashWriteWord(block_base_addr, 0x20);
                WaitFlashReady(block_base_addr, "ERAZE 20");
                FlashWriteWord(block_base_addr, 0xD0);
                WaitFlashReady(block_base_addr, "ERAZE D0");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// addr is a byte offset within the flash, added to BaseAddress and PCI_BPI_DATA_START;
        /// ReadFlash and StoreBlock step it by 2 per word.
        /// </summary>
        private void FlashWriteWord(uint addr, ushort value)
        {
            try
            {
                HostInterface.HTwriteUshort(BaseAddress + PCI_BPI_DATA_START + addr, value);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private ushort FlashReadWord(uint addr)
        {
            try
            {
                return HostInterface.HTreadUshort(BaseAddress + PCI_BPI_DATA_START + addr);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion
    }
}
