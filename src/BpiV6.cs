/*
 * Programs a BPI flash through a register window reached at BaseAddress plus offsets given to the
 * constructor: an address register, a control register that takes command words, a status register
 * polled for ready and error bits, and a data buffer. BurnEEprom drives the whole run. It first
 * reads the block size, block count and packed timeouts into fields, then runs ReadConfig,
 * BlocksUnlock and Erase, and finally writes the file in 4096-byte chunks, reading each chunk back
 * to compare it. Every command is followed by WaitForReady, and error states are decoded by
 * ErrorsValidation and cleared by ErrClearFlow.
 */
using System;
using System.Threading;
using System.IO;
using Intel.GALDETRO.Services.HostInterface;
using Intel.GALDETRO.Formats.IntelHex;

namespace Intel.GALDETRO.Hardware.EEproms
{    
    public class BpiV6
    {
        /// <summary>
        /// Read and Write place these codes at bit 1 and up of the control word, above
        /// PROG_CONTROL_START_BIT at bit 0. READ adds nothing there and WRITE adds 2, so a write
        /// word has its low two bits set.
        /// </summary>
        private enum PROG_CONTROL_COMMANDS :uint {READ = 0, WRITE = 1, ERASE = 2, SET_CONFIG = 3, BLOC_UNLOCK = 4};
        private const uint PROG_CONTROL_START_BIT = 0x00000001;
        private const int ALIGN_TO = 4;
         
        #region events

        public event SetProgressBar e_SetProgressMax;

        public event UpdateProgressBar e_UpdateProgressVal;

        public event SendMessage e_SendMessage; 
        #endregion

        #region fields

        /// <summary>
        /// Geometry read from the device by BurnEEprom, which rejects zero values. BlocksUnlock and
        /// Erase walk blocks 0 to numberOfBlocks - 1 at multiples of bpiBlockSizeValue.
        /// </summary>
        private uint bpiBlockSizeValue;
        private uint numberOfBlocks;
        /// <summary>
        /// Poll limits used by WaitForReady, counted in polls with a 1 ms sleep between them.
        /// BurnEEprom unpacks the erase and write limits from a register; the others keep these
        /// fixed values.
        /// </summary>
        private uint eraseTimeOut;
        private uint writeTimeOut;
        private uint unblockTimeOut = 1;
        private uint readConfigTimeOut = 1;
        private uint errClearFlowTimeOut = 1;
        private uint readTimeOut = 2;
        /// <summary>
        /// Offsets added to BaseAddress on every register access; they are set once in the
        /// constructor and exposed read-only through the BPI_PROG_* properties.
        /// </summary>
        private uint bpi_prog_buf_base;
        private uint bpi_prog_ctrl;
        private uint bpi_prog_addr;
        private uint bpi_prog_status;
        #endregion

        #region properties
        public ulong BaseAddress { get; set; }
        public IHostInterface HostInterface { get; set; }
        public uint BPI_PROG_BUF_BASE { get { return bpi_prog_buf_base; } }
        public uint BPI_PROG_CTRL { get { return bpi_prog_ctrl; } }
        public uint BPI_PROG_ADDR { get { return bpi_prog_addr; } }
        public uint BPI_PROG_STATUS { get { return bpi_prog_status; } }
        /// <summary>
        /// Offsets of the registers holding the packed timeouts, the block size and the block
        /// count; BurnEEprom reads each of them once at its start.
        /// </summary>
        public uint BPI_FLASH_TIMEOUT_ADDRESS { get; set; }
        public uint BPI_BLOCKSIZE_ADDRESS { get; set; }
        public uint BPI_NUM_BLOCKS_ADDRESS { get; set; }
        #endregion

        #region constructor
        public BpiV6() { }

        public BpiV6(IHostInterface hif, ulong baseAddress, uint BPI_PROG_BUF_BASE,
            uint BPI_PROG_CTRL, uint BPI_PROG_ADDR, uint BPI_PROG_STATUS, uint BPI_FLASH_TIMEOUT_ADDRESS,
            uint BPI_BLOCKSIZE_ADDRESS, uint BPI_NUM_BLOCKS_ADDRESS)
            : this()
        {
            BaseAddress = baseAddress;
            HostInterface = hif;
            bpi_prog_buf_base = BPI_PROG_BUF_BASE;
            bpi_prog_ctrl = BPI_PROG_CTRL;
            bpi_prog_addr = BPI_PROG_ADDR;
            bpi_prog_status = BPI_PROG_STATUS;
            this.BPI_FLASH_TIMEOUT_ADDRESS = BPI_FLASH_TIMEOUT_ADDRESS;
            this.BPI_BLOCKSIZE_ADDRESS = BPI_BLOCKSIZE_ADDRESS;
            this.BPI_NUM_BLOCKS_ADDRESS = BPI_NUM_BLOCKS_ADDRESS;           
        }
        #endregion

        #region methods

        #region EventInvokers

        /// <summary>
        /// The progress and message events are raised only when a handler is attached, so the class
        /// runs without subscribers.
        /// </summary>
        public void SetProgressMax(int n)
        {
            if (e_SetProgressMax != null)
            {
                e_SetProgressMax(n);
            }
        }

        public void UpdateProgressVal(int n)
        {
            if (e_UpdateProgressVal != null)
            {
                e_UpdateProgressVal(n);
            }
        }

        public void SendMessage(string message)
        {
            if (e_SendMessage != null)
            {
                e_SendMessage(message);
            }
        } 
        #endregion

        /// <summary>
        /// Recovers the controller after a failed write. It writes a zero address, then sends four
        /// control words in a fixed order, waiting for ready after each one, and finally rereads
        /// status. It throws if a program, erase or unknown error is still reported, so Write
        /// retries only from a cleared state.
        /// </summary>
        private void ErrClearFlow()
        {
            try
            {
                HostInterface.HTwriteUint(BaseAddress + bpi_prog_addr, 0x0);
                HostInterface.HTwriteUint(BaseAddress + bpi_prog_ctrl, 0x50000B);
                WaitForReady(FlashOperations.ERR_CLEAR_FLOW);
                HostInterface.HTwriteUint(BaseAddress + bpi_prog_ctrl, 0x70000B);
                WaitForReady(FlashOperations.ERR_CLEAR_FLOW);
                HostInterface.HTwriteUint(BaseAddress + bpi_prog_ctrl, 0x70000D);
                WaitForReady(FlashOperations.ERR_CLEAR_FLOW);
                HostInterface.HTwriteUint(BaseAddress + bpi_prog_ctrl, 0xFF000B);
                WaitForReady(FlashOperations.ERR_CLEAR_FLOW);
                                
                ErrorHandlerMap err = ErrorsValidation();
                switch (err)
                {
                    case ErrorHandlerMap.UNKNOWN_ERROR:
                    case ErrorHandlerMap.PROGRAM_ERROR:
                    case ErrorHandlerMap.ERASE_ERROR:
                        throw new Exception("Errors detected after errors clear flow");       
                }
                return;             
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
       
        /// <summary>
        /// Decodes the status register. When bits 16 to 23 read exactly 0x80 the result is
        /// NO_ERRORS; otherwise bit 20 gives PROGRAM_ERROR and bit 21 gives ERASE_ERROR, with the
        /// later test winning. A status with neither bit set still returns NO_ERRORS, and a failed
        /// read returns UNKNOWN_ERROR instead of throwing. Example: status 0x00300001 has both bits
        /// set and yields ERASE_ERROR.
        /// </summary>
        private ErrorHandlerMap ErrorsValidation()
        {
            uint status = 0;
            ErrorHandlerMap res = ErrorHandlerMap.NO_ERRORS;
            try
            {

                status = HostInterface.HTreadUint(BaseAddress + bpi_prog_status);
                if ((status & 0xFF0000) == 0x800000)
                {
                    return ErrorHandlerMap.NO_ERRORS;
                }
                if ((status & 0x100000) != 0)
                {
                    res = ErrorHandlerMap.PROGRAM_ERROR;
                }
                if ((status & 0x200000) != 0)
                {
                    res = ErrorHandlerMap.ERASE_ERROR;
                }
            }
            catch (Exception)
            {
                res = ErrorHandlerMap.UNKNOWN_ERROR;
            }
            return res;
        }

        /// <summary>
        /// Polls bit 0 of status until it is set, sleeping 1 ms between polls. The limit comes from
        /// the field matching the operation, and an operation with no case keeps 1. Because the
        /// loop runs while retryCounter &lt;= timeOut, a limit of 1 allows two polls and a limit of
        /// 100 allows 101. On expiry it throws with the last status and the retry count.
        /// </summary>
        private void WaitForReady(FlashOperations flashOperation)
        {
            uint status = 0;
            uint timeOut = 1;
            
            uint retryCounter = 0;
            try
            {
                switch (flashOperation)
                { 
                    case FlashOperations.ERASE :
                       timeOut =  eraseTimeOut;
                        break;
                    case FlashOperations.WRITE :
                        timeOut =  writeTimeOut;
                        break;
                    case FlashOperations.UNBLOCK :
                        timeOut =  unblockTimeOut;
                        break;
                    case FlashOperations.READ_CONFIG :
                        timeOut =  readConfigTimeOut;
                        break;
                    case FlashOperations.ERR_CLEAR_FLOW :
                        timeOut =  errClearFlowTimeOut;
                        break;
                    case FlashOperations.READ:
                        timeOut = readTimeOut;
                        break;
                }
                retryCounter = 0;
                while (retryCounter <= timeOut)
                {
                    status = HostInterface.HTreadUint(BaseAddress + bpi_prog_status);
                    if ((status & 0x1) == 0x1)
                    {
                        return;
                    }
                    Thread.Sleep(1);
                    retryCounter++;
                }               

                throw new Exception(string.Format("Wait for ready timeout. last status = {0:x8} , retry number = {1}", status, retryCounter));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Unlocks the blocks one at a time, addressing each at its start plus 4; with a block size
        /// of 0x20000, block 2 is addressed at 0x40004. Any nonzero bit in the upper 16 bits of
        /// status aborts the run and names the block.
        /// </summary>
        private void BlocksUnlock()
        {
            uint status = 0;
            try
            {
                for (int blocks = 0; blocks < numberOfBlocks; blocks++)
                {
                    HostInterface.HTwriteUint(BaseAddress + bpi_prog_addr, (uint)(bpiBlockSizeValue * blocks + 4)); //Set block address
                    HostInterface.HTwriteUint(BaseAddress + bpi_prog_ctrl, 0x0D09); //Send unlock block command
                    WaitForReady(FlashOperations.UNBLOCK);

                    status = HostInterface.HTreadUint(BaseAddress + bpi_prog_status);
                    if ((status & 0xFFFF0000) != 0)
                        throw new Exception(string.Format("BlocksUnlock error for block {0} , status {1:x8}", blocks, status));


                }
                // A single error-clear command runs after the whole loop, not after each block,
                // before Erase starts.
                HostInterface.HTwriteUint(BaseAddress + bpi_prog_ctrl, 0xFF000B); //Clear errors
                WaitForReady(FlashOperations.UNBLOCK);
                
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Erases each block at bpiBlockSizeValue * blocks. When bits 16 to 23 of status are not
        /// 0x80, ErrorsValidation decides the outcome: only a program, erase or unknown error
        /// aborts, and any other status moves on to the next block.
        /// </summary>
        private void Erase()
        {
            uint status = 0;
            ErrorHandlerMap err = ErrorHandlerMap.UNKNOWN_ERROR;
            try
            {
                for (int blocks = 0; blocks < numberOfBlocks; blocks++)
                {
                    HostInterface.HTwriteUint(BaseAddress + bpi_prog_addr, (uint)(bpiBlockSizeValue * blocks)); //Set block address
                    HostInterface.HTwriteUint(BaseAddress + bpi_prog_ctrl, 0xD05); //Send erase command
                    WaitForReady(FlashOperations.ERASE);

                    status = HostInterface.HTreadUint(BaseAddress + bpi_prog_status);
                    if ((status & 0xFF0000) != 0x800000)
                    {
                        err = ErrorsValidation();
                        switch (err)
                        {
                            case ErrorHandlerMap.UNKNOWN_ERROR:
                            case ErrorHandlerMap.PROGRAM_ERROR:
                            case ErrorHandlerMap.ERASE_ERROR:
                                throw new Exception("Error in Erase flow");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Sends a configuration command to wrapper address 0xA and clears errors. It then requires
        /// the upper 16 bits of status to read 0xBBBF, the same value carried in the upper half of
        /// the command word; any other value throws before unlock or erase is attempted.
        /// </summary>
        private void ReadConfig()
        {
            uint status;
            try
            {
                HostInterface.HTwriteUint(BaseAddress + bpi_prog_addr, 0xA);  // Set wrapper address
                HostInterface.HTwriteUint(BaseAddress + bpi_prog_ctrl, 0xBBBF0037); // Send Set config command
                WaitForReady(FlashOperations.READ_CONFIG);

                HostInterface.HTwriteUint(BaseAddress + bpi_prog_ctrl, 0xFF000B); //Clear errors
                WaitForReady(FlashOperations.READ_CONFIG);

                status = HostInterface.HTreadUint(BaseAddress + bpi_prog_status);
                if ((status & 0xFFFF0000) != 0xbbbf0000)
                {
                    throw new Exception("Async configuration error. config register != 0xbbbf0000");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// The control word combines the start bit, the READ code shifted left by one, and
        /// sizeInBytes - 2 in bits 16 and up. For 4096 bytes that gives (4094 &lt;&lt; 16) | 1 =
        /// 0x0FFE0001. After the ready wait, sizeInBytes bytes are read back from the data buffer.
        /// Expects sizeInBytes of at least 2.
        /// </summary>
        private byte[] Read(uint progAddress, int sizeInBytes)
        {
            uint command = 0;
            try
            {
                HostInterface.HTwriteUint(BaseAddress + BPI_PROG_ADDR, progAddress); //Wrapper address

                command |= PROG_CONTROL_START_BIT;     
                command |= (uint)PROG_CONTROL_COMMANDS.READ << 1;
                command |= (uint)((sizeInBytes - 2) << 16);                
                HostInterface.HTwriteUint(BaseAddress + BPI_PROG_CTRL, command); //Send read command
                WaitForReady(FlashOperations.READ); 
                return HostInterface.HTreadBuffer(BaseAddress + bpi_prog_buf_base, sizeInBytes); 
            }
            catch (Exception ex)
            {
                throw ex;
            }           
        }

        /// <summary>
        /// Loads the buffer, sets the address and sends a write word built like Read's but with the
        /// WRITE code, so 4096 bytes give 0x0FFE0003. If ErrorsValidation then reports an error,
        /// ErrClearFlow runs and the whole sequence repeats. The loop stops after two attempts
        /// whatever the second result, and ErrClearFlow throws if the error state persists.
        /// </summary>
        private void Write(byte[] buffer, uint progAddress)
        {
            uint command = 0;            
            ErrorHandlerMap err;
            bool needRepeat;
            int repeatCounter = 0;
            try
            {
                do
                {
                    needRepeat = false;
                    HostInterface.HTwriteBuffer(BaseAddress + bpi_prog_buf_base, buffer);   //Set buffer
                    HostInterface.HTwriteUint(BaseAddress + bpi_prog_addr, progAddress); //Wrapper address                
                    command |= PROG_CONTROL_START_BIT;
                    command |= (uint)PROG_CONTROL_COMMANDS.WRITE << 1;
                    command |= (uint)((buffer.Length - 2) << 16);                 
                    HostInterface.HTwriteUint(BaseAddress + bpi_prog_ctrl, command); //Send Wrattie command
                    WaitForReady(FlashOperations.WRITE);

                    err = ErrorsValidation();
                    switch (err)
                    {
                        case ErrorHandlerMap.UNKNOWN_ERROR:
                        case ErrorHandlerMap.PROGRAM_ERROR:
                        case ErrorHandlerMap.ERASE_ERROR:
                            needRepeat = true; // Error detected, should repeat verify
                            repeatCounter++;
                            ErrClearFlow(); // Clear the errors
                            break;
                    }
                } while (needRepeat && (repeatCounter < 2));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
         
        /// <summary>
        /// Programs the file's raw bytes starting at flash address 0. The geometry and timeouts
        /// must be read first because ReadConfig, BlocksUnlock, Erase and WaitForReady use those
        /// fields. Every block the device reports is erased, not only the range the file covers.
        /// Progress runs from 0 to the file length, is reset to 0 in finally, and the pass message
        /// is sent only when nothing threw.
        /// </summary>
        public void BurnEEprom(String pathToFile)
        {
          
            int bufferSize = 4096; 
            byte[] buffToSend = new byte[bufferSize];
            byte[] buffRead = new byte[bufferSize];
            byte[] buffExpected = new byte[bufferSize];
            uint timeoutValue = 0;
            bool programError = false;
            
            FileStream fileReader = null;
            if (!File.Exists(pathToFile))
            {
                throw new Exception(string.Format("Cannot find file: {0}", pathToFile));
            }
            try
            {
                fileReader = new FileStream(pathToFile, FileMode.Open, FileAccess.Read); 
                byte[] fileBuffer = new byte[fileReader.Length];               
                fileReader.Read(fileBuffer, 0, (int)fileReader.Length);           
                fileReader.Close();

                SendMessage("Erasing BPI flash");
                bpiBlockSizeValue = HostInterface.HTreadUint(BaseAddress + BPI_BLOCKSIZE_ADDRESS);
                if (bpiBlockSizeValue == 0)
                {
                    throw new Exception("BPI block size value is 0x0");
                }
                numberOfBlocks = HostInterface.HTreadUint(BaseAddress + BPI_NUM_BLOCKS_ADDRESS);
                if (numberOfBlocks == 0)
                {
                    throw new Exception("Number of blocks is 0");
                }

                timeoutValue = HostInterface.HTreadUint(BaseAddress + BPI_FLASH_TIMEOUT_ADDRESS);
                // The timeout register packs two 16-bit limits, erase in the low half and write in
                // the high half. Example: 0x00C80064 gives eraseTimeOut 100 and writeTimeOut 200;
                // a zero in either half throws.
                eraseTimeOut = (timeoutValue & 0xffff);
                writeTimeOut = (timeoutValue & 0xFFFF0000) >> 16;
                if (eraseTimeOut == 0)
                {
                    throw new Exception("Erase timeout is 0x0");
                }
                if (writeTimeOut == 0)
                {
                    throw new Exception("Write timeout is 0x0");
                }
                             
                ReadConfig();
        
                BlocksUnlock();

                Erase();

                this.SetProgressMax(fileBuffer.Length);
                SendMessage("Programming BPI flash");
                // Walks the file in 4096-byte steps, and the last chunk is cut to what remains. A
                // 10000-byte file gives 4096-byte chunks at 0 and 4096 and a 1808-byte chunk at
                // 8192. Read always requests buffExpected.Length, which is 4096, but
                // VerifyFlashData compares only buffToSend.Length bytes.
                for (int i = 0; i < fileBuffer.Length; i += bufferSize)
                {
                    this.UpdateProgressVal(i);
                    if (fileBuffer.Length - i < bufferSize)
                    {
                        buffToSend = new byte[fileBuffer.Length - i];
                    }
                    Buffer.BlockCopy(fileBuffer, i, buffToSend, 0, buffToSend.Length);
                    Write(buffToSend, (uint)i);
                    buffRead = Read((uint)i, buffExpected.Length);
                    VerifyFlashData(buffRead, buffToSend, (uint)i);
                }
               
            }
            catch (Exception ex)
            {
                programError = true;
                throw ex;
               
            }
            finally
            {
                if (fileReader != null)
                {
                    fileReader.Close();
                }
                UpdateProgressVal(0);
                if (!programError)
                {
                    SendMessage("Programming BPI flash passed");
                }
            }
        }

        /// <summary>
        /// Compares the first expectedBuffer.Length bytes and throws at the first mismatch,
        /// reporting both bytes and the address as the chunk address plus the index. readBuffer
        /// must be at least as long as expectedBuffer.
        /// </summary>
        private void VerifyFlashData(byte[] readBuffer, byte[] expectedBuffer , uint address)
        {
            try
            {
                for (int i = 0; i < expectedBuffer.Length; i++)
                {
                    if (readBuffer[i] != expectedBuffer[i])
                    {
                        throw new Exception(string.Format("BPI flash verify error! read: {0:x2} , expected: {1:x2} , address: {2:x8}",
                            readBuffer[i], expectedBuffer[i], address + i));
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #endregion



    }   
}
