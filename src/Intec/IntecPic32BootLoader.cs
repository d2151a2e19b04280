/*
 * Drives a bootloader through an IIntecDevice, either directly or, when IsSubDevice is set,
 * through addressed writes and reads whose addresses SetDevice picks. Each public command builds a
 * payload whose first byte is a command code. SendCommand appends a CRC-16, wraps the payload in
 * an SOH…EOT frame with DLE escaping, writes it, and then polls reads until BuildRxFrame assembles
 * a reply whose trailing CRC matches. ProgramFlash loads the hex file at the stored path through
 * IntelHex and sends its records in groups of NumRecordsToSend, reporting progress through the
 * events. The frame buffers, RxFrameValid and the sub-device addresses are instance fields shared
 * by every call, so one command must finish before another starts, and SetDevice should come first
 * because the commands read deviceInfo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Intel.GALDETRO.Formats.IntelHex;
using Intel.GALDETRO.Hardware.Intec;
using System.Security.Cryptography;
using Intel.GALDETRO.Data.Intec;

namespace Intel.GALDETRO.Hardware.EEproms.Intec
{
    /// <summary>
    /// Intec Pic-32 Boot loader class implementation
    /// </summary>
    public class IntecPic32BootLoader
    {
        #region fields

        /// <summary>
        /// Framing bytes: SOH opens a frame and EOT closes it. DLE goes before any payload byte
        /// equal to one of these three so that byte is taken literally.
        /// </summary>
        private const byte SOH = 0x01;
        private const byte EOT = 0x04;
        private const byte DLE = 0x10;

        /// <summary>
        /// Command codes, sent as the first payload byte. SendCommand does not check which command
        /// a reply answers.
        /// </summary>
        private enum T_COMMANDS : byte
        {
            READ_BOOT_INFO = 0x01,
            ERASE_FLASH = 0x02,
            PROGRAM_FLASH = 0x03,
            READ_CRC = 0x04,
            JMP_TO_APP = 0x05,
            DEVICE_TYPE = 0xEE,
        }

        public enum inteDevicelType : uint
        {
            INETC_PDU_DEVICE_TYPE_MAIN = 3
        }

        private IntecDevice deviceInfo;
        private IIntecDevice intecInterface;
        private IntelHex hexFile;
        private string pathToHexFile = String.Empty;

        /// <summary>
        /// Scratch buffer for outgoing frames. It starts at 1024 bytes and PrepareTxBuffer enlarges
        /// it to twice the payload plus two when needed. txPacketLen is its write position and is
        /// reset to 0 after each frame.
        /// </summary>
        private byte[] txBuffer = new byte[1024];
        private int txPacketLen;
        /// <summary>
        /// Collects the unescaped reply bytes during one BuildRxFrame call. rxDataLen is reset to 0
        /// at the end of each call.
        /// </summary>
        private byte[] rxData = new byte[255];
        private int rxDataLen = 0;

        /// <summary>
        /// Set by BuildRxFrame when a CRC-valid frame longer than two bytes is seen, and cleared by
        /// SendCommand after a successful exchange. While it is true, BuildRxFrame consumes no
        /// input.
        /// </summary>
        private bool RxFrameValid = false;

        /// <summary>
        /// Number of hex records packed into each PROGRAM_FLASH payload. It is also the divisor for
        /// the progress-bar maximum, so zero makes ProgramFlash fail.
        /// </summary>
        int numberOfRecordsToSend = 10;      

        /// <summary>
        /// Addresses for sub-device writes and reads. The defaults match what SetDevice picks for
        /// FX1, Unknown and FX2LP in Download_HEX mode.
        /// </summary>
        uint subDeviceWriteCommand = 0xb0;
        uint subDeviceReadCommand = 0xb1;

        /// <summary>
        /// Sixteen-entry table indexed by a 4-bit value, letting CalculateCrc fold data into the
        /// CRC four bits at a time.
        /// </summary>
        uint[] crc_table = new uint[16] 
			{   
                0x0000,
				0x1021,  0x2042,	0x3063,	0x4084,	
				0x50A5,	 0x60C6,	0x70E7,	0x8108,
				0x9129,	 0xA14A,	0xB16B,	0xC18C,
                0xD1AD,	 0xE1CE,	0xF1EF
            };

        #endregion

        #region delegates
        /// <summary>
		/// Setting progress bar delegate
		/// </summary>
		public event SetProgressBar e_SetProgressMax;

		/// <summary>
		/// Updateing progress bar delegate
		/// </summary>
		public event UpdateProgressBar e_UpdateProgressVal;

        /// <summary>
        /// Send message to UI delegate
        /// </summary>
        public event SendMessage e_SendMessage;

        #endregion

        #region Properties

        public int NumRecordsToSend
        {
            get { return numberOfRecordsToSend; }
            set { numberOfRecordsToSend = value; }
        }

        /// <summary>
        /// When true, frames go through WriteDeviceByAddress and ReadDeviceByAddress with a leading
        /// length byte, instead of through WriteDevice and ReadDevice.
        /// </summary>
        public bool IsSubDevice { get; set; }

        #endregion

        #region c_tor
        public IntecPic32BootLoader()
        {
            IsSubDevice = false;
        }
        
        public IntecPic32BootLoader(string pathToHexFile, IIntecDevice intecInterface)
            : this()
        {
            // Rejects a missing interface up front, since every command writes through it. The
            // parameterless constructor skips this check and leaves the interface unset.
            if (IntecInterfaceControl.IsNull(intecInterface))
                throw new Exception("'Intel.GALDETRO.Hardware.Intec.IIntecDevice intecInterface' parameter canot be NULL");
            
            this.pathToHexFile = pathToHexFile;
            this.intecInterface = intecInterface;            
        }

        #endregion

        #region exposed methods

        /// <summary>
        /// Only stores the path; the file is not opened until ProgramFlash runs.
        /// </summary>
        public void UpdatePathToHexFile(string pathToHexFile)
        {
            this.pathToHexFile = pathToHexFile;
        }

        public void SetDevice(IntecDevice deviceInfo)
        {
            // Stores the device, whose name appears in the progress messages, and picks the
            // sub-device addresses from its type and mode. Device types the switch does not list,
            // such as FT2232H, keep whatever addresses were set before.
            this.deviceInfo = deviceInfo;

            switch(deviceInfo.DeviceType)
            {
                case IntecUsbDeviceType.FX2LP:
                    {
                        // FX2LP outside Download_HEX mode uses the 0x10105/0x10104 addresses; in
                        // Download_HEX mode it uses 0xb0/0xb1.
                        if (deviceInfo.DeviceOperationMode != IntecDeviceOperationMode.Download_HEX)
                        {
                            subDeviceWriteCommand = 0x10105;
                            subDeviceReadCommand = 0x10104;
                        }
                        else
                        {
                            subDeviceWriteCommand = 0xb0;
                            subDeviceReadCommand = 0xb1;
                        }
                    }
                    break;
                case IntecUsbDeviceType.FX1:
                case IntecUsbDeviceType.Unknown:
                    {
                        subDeviceWriteCommand = 0xb0;
                        subDeviceReadCommand = 0xb1;
                    }
                    break;
            }
        }
        #endregion

        #region events delegates functions

        void SetProgressBarMaximum(Int32 n)
        {
            // Each of these helpers raises its event only when a handler is attached, so commands
            // run with no listener.
            if (e_SetProgressMax != null)
                e_SetProgressMax(n);
        }

        void UpdateProgressBar(Int32 n)
        {
            if (e_UpdateProgressVal != null)
                e_UpdateProgressVal(n);
        }

        void SendMessage(String msg)
        {
            if (e_SendMessage != null)
                e_SendMessage(msg);
        }

        #endregion

        #region commands
        /// <summary>
        /// Erase flash memory
        /// </summary>
        public void EraseFlash(uint numberOfRetries, uint retryDelayInMs, Int32 delayBetweenWriteAndReadInMilliSeconds)
        {
            string log = "";
            this.EraseFlash(numberOfRetries, retryDelayInMs, delayBetweenWriteAndReadInMilliSeconds, ref log);
        }

        /// <summary>
        /// Erase flash memory
        /// </summary>
        public void EraseFlash(uint numberOfRetries, uint retryDelayInMs, Int32 delayBetweenWriteAndReadInMilliSeconds, ref string log)
        {
            // Erases with a caller-chosen delay before the first read. Any failure is rethrown
            // without wrapping, unlike the overload below, which adds the device name to the
            // message.
            byte[] buffer = { (byte)T_COMMANDS.ERASE_FLASH };
            try
            {
                SendMessage(String.Format("Erasing {0} flash...", deviceInfo.Name));
                SendCommand(numberOfRetries, retryDelayInMs, delayBetweenWriteAndReadInMilliSeconds, buffer, ref log);
                SendMessage(String.Format("Erasing operation completed"));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Erase flash memory
        /// </summary>
        public void EraseFlash(uint numberOfRetries, uint retryDelayInMs)
        {
            string log = "";
            this.EraseFlash(numberOfRetries, retryDelayInMs, ref log);
        }

        /// <summary>
        /// Erase flash memory
        /// </summary>
        public void EraseFlash(uint numberOfRetries, uint retryDelayInMs, ref string log)
        {
            byte[] buffer = { (byte)T_COMMANDS.ERASE_FLASH };
            try
            {
                SendMessage(String.Format("Erasing {0} flash...", deviceInfo.Name));
                // Passes a zero delay, so SendCommand starts reading as soon as each write is
                // done.
                SendCommand(numberOfRetries, retryDelayInMs, 0, buffer, ref log);
                SendMessage(String.Format("Erasgin operation completed"));
            }
            catch (Exception ex)
            {
                throw new Exception(String.Format("Erasing operation failed for device: {0} ({1})", deviceInfo.Name, ex.Message));
            }
        }

        /// <summary>
        ///  Get Device Type
        /// </summary>
        public IntecUsbDeviceType ReadDeviceType(uint numberOfRetries, uint retryDelayInMs)
        {
            byte[] buffer = { (byte)T_COMMANDS.DEVICE_TYPE };
            Byte[] data = null;
            IntecUsbDeviceType deviceType = IntecUsbDeviceType.Unknown;
            string log;
            
            try {
                log = "";
                // A 100 ms pause comes before reading. Only the first reply byte is used: 0xD2
                // maps to FX2LP, 0xD3 to FT2232H and 0xE7 to FX1, while any other value or an
                // empty reply gives Unknown.
                data = SendCommand(numberOfRetries, retryDelayInMs, 100, buffer, ref log); 
                if (data.Length > 0)
                {
                    switch (data[0])
                    {
                        case 0xD2:
                            deviceType = IntecUsbDeviceType.FX2LP;
                            break;
                        case 0xD3:
                            deviceType = IntecUsbDeviceType.FT2232H;
                            break;
                        case 0xE7:
                            deviceType = IntecUsbDeviceType.FX1;
                            break;
                        default:
                            deviceType = IntecUsbDeviceType.Unknown;
                            break;
                    }
                }
                else
                    deviceType = IntecUsbDeviceType.Unknown;
            }
            catch (Exception ex)
            {
                throw ex;
            }            
            return deviceType;
        }

        /// <summary>
        /// Read boot revision
        /// </summary>
        /// <returns>Boot revision string</returns>
        public string ReadBootInfo(uint numberOfRetries, uint retryDelayInMs, ref string log)
        {
            byte[] buffer = { (byte)T_COMMANDS.READ_BOOT_INFO };   
            Byte[] data = null;          
            try
            {       
                 // The reply still ends with its two CRC bytes, and the revision is built from the
                 // bytes at indices 1 and 2. For example, a reply {0x01, 0x02, 0x05, crcLo, crcHi}
                 // gives "2.5". A shorter reply throws an index exception, which propagates to the
                 // caller.
                 data = SendCommand(numberOfRetries, retryDelayInMs, 100, buffer, ref log);            
                 return String.Format("{0}.{1}", data[1], data[2]);
            }
            catch (Exception ex)
            {
                throw ex;
            }            
        }

        /// <summary>
        /// Read boot revision
        /// </summary>
        /// <returns>Boot revision string</returns>
        public string ReadBootInfo(uint numberOfRetries, uint retryDelayInMs)
        {
            string log = "";
            return this.ReadBootInfo(numberOfRetries, retryDelayInMs, ref log);
        }

        /// <summary>
        /// Jump from boot to application
        /// </summary>
        public void JumpToApplication()
        {
            byte[] buffer = { (byte)T_COMMANDS.JMP_TO_APP };            
            try
            {
                string log = "";
                // validateFrame is false, so SendCommand writes the frame once and returns null
                // without reading. The retry count and delay only allow that single pass.
                SendCommand(3, 10, 0, buffer, false, ref log);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Program flash with firmware file
        /// </summary>
        public void ProgramFlash(uint numberOfRetries, uint retryDelayInMs)
        {
            string log = "";
            this.ProgramFlash(numberOfRetries, retryDelayInMs, ref log);
        }

        /// <summary>
        /// Program flash with firmware file
        /// </summary>
        public void ProgramFlash(uint numberOfRetries, uint retryDelayInMs, ref string log)
        {
            List<IntelHexLine> list;          
            int size = 0;
            byte[] buffer=null;
            int j = 0;
            int progress= 0;
            
            try
            {
                SendMessage(String.Format("Programming {0} flash...", deviceInfo.Name));
                
                // The hex file is opened fresh on every call, so a path changed through
                // UpdatePathToHexFile takes effect on the next run.
                hexFile = new IntelHex(pathToHexFile);
                // The progress maximum uses integer division; for example, 25 records at 10 per
                // packet gives a maximum of 2. The progress value then rises by one per packet
                // sent.
                SetProgressBarMaximum(hexFile.GetNumberOfRecords() / numberOfRecordsToSend);

                while (true)
                {
                    j = 1;
                    size = 0;
                    // GetNextRecords returning null ends the loop, and the last group may hold
                    // fewer records than requested.
                    list = hexFile.GetNextRecords(numberOfRecordsToSend);
                    if (list == null)
                        break;

                    UpdateProgressBar(progress++);

                    // Each record's LineHexBuffer.Data bytes are copied back to back after the
                    // command byte. Records of 16, 16 and 8 bytes give a 41-byte payload before
                    // the CRC.
                    for (int i = 0; i < list.Count; i++)
                        size += list[i].LineHexBuffer.Data.Length;

                    buffer = new byte[size + 1];
                    buffer[0] = (byte)T_COMMANDS.PROGRAM_FLASH;
                    for (int i = 0; i < list.Count; i++)
                    {
                        Buffer.BlockCopy(list[i].LineHexBuffer.Data, 0, buffer, j, list[i].LineHexBuffer.Data.Length);
                        j += list[i].LineHexBuffer.Data.Length;
                    }

                    // Waits 12 ms between writing each chunk and the first read. A chunk that
                    // never gets a valid reply makes SendCommand throw, which aborts programming
                    // with the device name in the message.
                    SendCommand(numberOfRetries, retryDelayInMs, 12, buffer, ref log);
                    
                }
                SendMessage(String.Format("Programming opearation completed", deviceInfo.Name));
                
            }
            catch (Exception ex)
            {
                throw new Exception(String.Format("Programming operation failed for device: {0} ({1})",deviceInfo.Name , ex.Message));
            }
            finally
            {
                // Runs on both success and failure, resetting the progress bar to 0.
                UpdateProgressBar(0);
            }
        }

        #endregion

        #region Utils
        /// <summary>
        /// Send command to boot loader
        /// </summary>
        /// <param name="buffer">data</param>
        /// <returns>response data</returns>
        private byte[] SendCommand(uint numberOfRetries, uint retryDelayInMs, Int32 delayBetweenWriteAndReadInMilliSecounds, byte[] buffer, ref string log)
        {           
            try {
                // Shorthand that always expects a reply frame and validates it.
                return SendCommand(numberOfRetries, retryDelayInMs, delayBetweenWriteAndReadInMilliSecounds, buffer, true, ref log);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Send command to boot loader
        /// </summary>
        /// <param name="buffer">data</param>
        /// <param name="validateFrame">Validate response frame</param>
        /// <returns>response data</returns>
        private byte[] SendCommand(uint numberOfRetries, uint retryDelayInMs, Int32 delayBetweenWriteAndReadInMilliSecounds, byte[] buffer, bool validateFrame, ref string log)
        {
            byte[] txFrame = null;
            byte[] readFrame = null;
            byte[] subDeviceFrame = null;
            int buildRetriesCount = 0;
            byte[] returnfrm = null;
            int readLoop = 0;
            int maxReadLoop = 15;
            string localLog = string.Empty;

            try
            {
                // The CRC is appended before framing, so CRC bytes equal to SOH, EOT or DLE are
                // escaped like any other byte.
                buffer = AppendCrc(buffer);
                txFrame = PrepareTxBuffer(buffer);

                // The outer loop re-sends the same frame up to numberOfRetries times. With
                // numberOfRetries 0 nothing is sent, and the method throws because no valid frame
                // was seen.
                while (buildRetriesCount < numberOfRetries)
                {
                    localLog += String.Format("---Retry #{0}\n", buildRetriesCount);

                    if (!IsSubDevice)
                    {
                        intecInterface.WriteDevice(txFrame);
                    }
                    else
                    {
                        // The length prefix is cast to byte, so a 300-byte frame is announced as
                        // 44. A 3 ms pause comes before each addressed write.
                        subDeviceFrame = new byte[txFrame.Length + 1];
                        subDeviceFrame[0] = (byte)txFrame.Length;
                        Buffer.BlockCopy(txFrame, 0, subDeviceFrame, 1, txFrame.Length);
                        Thread.Sleep(3);
                        intecInterface.WriteDeviceByAddress(subDeviceWriteCommand, subDeviceFrame);
                        localLog += String.Format("sub device write completed\n");
                    }
                    if (validateFrame)
                    {
                        if (delayBetweenWriteAndReadInMilliSecounds > 0)
                        {
                            localLog += String.Format("Sleep between write and read - {0} ms\n", delayBetweenWriteAndReadInMilliSecounds);
                            Thread.Sleep(delayBetweenWriteAndReadInMilliSecounds);
                        }
                            

                        readLoop = 0;
                        // Polls up to 15 reads, sleeping retryDelayInMs after each read that does
                        // not complete a valid frame. Direct reads request 255 bytes and
                        // sub-device reads request 60.
                        while (readLoop < maxReadLoop)
                        {
                            localLog += String.Format("*****Read retry #{0}\n", readLoop);
                            if (!IsSubDevice)
                            {
                                readFrame = intecInterface.ReadDevice(255);
                            }
                            else
                            {
                                readFrame = intecInterface.ReadDeviceByAddress(subDeviceReadCommand, 60);
                                localLog += String.Format("sub device read completed\n");
                            }
                            returnfrm = BuildRxFrame(readFrame);
                            if (RxFrameValid)
                            {
                                localLog += String.Format("RxFrameValid = true\n");
                                break;
                            }
                            else
                            {
                                localLog += String.Format("RxFrameValid = false\n");
                                Thread.Sleep((Int32)retryDelayInMs);
                                localLog += String.Format("Sleep between read retries - {0} ms\n", retryDelayInMs);
                            }
                            readLoop++;
                        }

                        // A valid frame ends both loops. Otherwise the outer loop sleeps again and
                        // writes the whole frame once more.
                        if (RxFrameValid)
                            break;

                        localLog += String.Format("RxFrameValid = false\n");
                        Thread.Sleep((Int32)retryDelayInMs);
                        localLog += String.Format("Sleep between read retries - {0} ms\n", retryDelayInMs);
                        buildRetriesCount++;
                    }
                    else
                    {
                        return null;
                    }                        
                }
                
                // Clearing RxFrameValid here lets the next command start parsing fresh. The log
                // reports the last inner-loop count and the number of full re-sends.
                if (RxFrameValid)
                {
                    RxFrameValid = false;
                    localLog += String.Format("Flow completed, RxFrameValid = true\n");
                }
				else {
					// The exception message carries the accumulated per-retry log, because the
					// caller's log is assigned only on success.
					throw new Exception(String.Format("Rx frame is not valid! numOfReadRetries = {0}, numRetries = {1}\n{2}", readLoop, buildRetriesCount, localLog));
				}

                log = String.Format("numOfReadRetries = {0}, numRetries = {1}\n\n\n{2}", readLoop, buildRetriesCount, localLog);
                return returnfrm;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Build Rx frame after looknig SOH/DLE and EOT/DLE chars
        /// </summary>
        /// <param name="readBuffer">data</param>
        /// <returns>frame</returns>
        private byte[] BuildRxFrame(byte[] readBuffer)
        {
            // Unescapes the incoming bytes. An unescaped SOH restarts collection, DLE marks the
            // next byte as literal, and an unescaped EOT checks the last two collected bytes as a
            // CRC over everything before them.
            int length = readBuffer.Length;
            int index = 0;
            byte[] returnBuf = null;
            bool possibleDle = false;
            ushort recivedCRC, calcCRC;
            try
            {
                
                possibleDle = false;

               
                // Stops at the first valid frame; any bytes after its EOT in the same read are
                // left unread.
                while (length > 0 && !RxFrameValid)
                {
                    length--;
                    // When 253 bytes have been collected, the count wraps to 0 and the partial
                    // frame is discarded, so writes never run past the 255-byte array.
                    if (rxDataLen >= rxData.Length - 2)
                        rxDataLen = 0;
                    
                    switch (readBuffer[index])
                    {
                        case SOH:
                            if (possibleDle)
                            {
                                rxData[rxDataLen++] = readBuffer[index];
                                possibleDle = false;
                            }
                            else
                            {
                                rxDataLen = 0;
                            }
                            break;
                        case EOT:
                            if (possibleDle)
                            {
                                rxData[rxDataLen++] = readBuffer[index];
                                possibleDle = false;
                            }
                            else if (rxDataLen > 1)
                            {
                                // The CRC is read low byte first. For example, the wire bytes 01
                                // 10 01 21 10 10 04 collect as 01 21 10. The received CRC is 0x21
                                // | 0x10 << 8 = 0x1021, which equals the CRC of {0x01}, so the
                                // frame is valid.
                                recivedCRC = (ushort)(rxData[rxDataLen - 2] & 0xff);
                                recivedCRC |= (ushort)((rxData[rxDataLen - 1] << 8) & 0xff00);
                                calcCRC = this.CalculateCrc(rxData, rxDataLen - 2);
                                if (calcCRC == recivedCRC)
                                {
                                    // A frame of exactly two bytes, a CRC with no payload, is
                                    // never marked valid. Such a frame would be 00 00, since the
                                    // CRC of nothing is 0.
                                    if (rxDataLen > 2)
                                    {
                                        RxFrameValid = true;
                                    }
                                }
                            }
                            break;
                        case DLE:
                            if (possibleDle)
                            {
                                rxData[rxDataLen++] = readBuffer[index];
                                possibleDle = false;
                            }
                            else possibleDle = true;
                            break;
                        default:
                            rxData[rxDataLen++] = readBuffer[index];
                            possibleDle = false;
                            break;
                    }
                    index++;
                }

                // The returned copy keeps the two CRC bytes at its end. Without a valid frame, it
                // holds whatever was collected since the last SOH, and SendCommand returns it only
                // when RxFrameValid is set.
                returnBuf = new byte[rxDataLen];

                Buffer.BlockCopy(rxData, 0, returnBuf, 0, rxDataLen);
                rxDataLen = 0;
                
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return returnBuf;
        }
        
        /// <summary>
        /// Append crc int the end of the buffer
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        private byte[] AppendCrc(byte[] buffer)
        {
            // The output is the input plus two bytes holding the input's CRC, low byte first. A
            // CRC of 0x1234 is stored as 0x34, 0x12, the same order BuildRxFrame reads.
            byte[] newBuffer = new byte[buffer.Length + 2];
            UInt16 crc = 0;
            try
            {
                Buffer.BlockCopy(buffer, 0, newBuffer, 0, buffer.Length);
                crc = this.CalculateCrc(buffer, buffer.Length);
                newBuffer[newBuffer.Length - 2] = (byte)(crc & 0xff);
                newBuffer[newBuffer.Length - 1] = (byte)(crc >> 8);
                return newBuffer;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Build tx buffer
        /// </summary>
        /// <param name="buffer">data</param>
        /// <returns>fram</returns>
        private byte[] PrepareTxBuffer(byte[] buffer)
        {
            byte[] returnBuf = null;
            try
            {
                // Sized for the worst case, where every byte is escaped (2n), plus SOH and EOT.
                if (txBuffer.Length < 2 * buffer.Length + 2)
                    txBuffer = new byte[2 * buffer.Length + 2];
                // Escaping example: the bytes {0x03, 0x10} are framed as 01 03 10 10 04.
                txBuffer[txPacketLen++] = SOH;
                for (int i = 0; i < buffer.Length; i++)
                {
                    if (buffer[i] == EOT || buffer[i] == SOH || buffer[i] == DLE)
                        txBuffer[txPacketLen++] = DLE;

                    txBuffer[txPacketLen++] = buffer[i];
                }
                txBuffer[txPacketLen++] = EOT;

                returnBuf = new byte[txPacketLen];
                Buffer.BlockCopy(txBuffer, 0, returnBuf, 0, txPacketLen);
                txPacketLen = 0;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return returnBuf;
        }

        /// <summary>
        /// Calculate crc
        /// </summary>
        /// <param name="buffer">data</param>
        /// <param name="len">length od data</param>
        /// <returns>crc</returns>
        private UInt16 CalculateCrc(byte[] buffer, int len)
        {           
            uint index;           
            uint result = 0;
            try
            {
                // Each byte is handled as its high nibble and then its low nibble. The top four
                // bits of the running value are XORed with the nibble to pick a table entry, which
                // is then XORed with the value shifted left by four. For {0x01}, the high nibble
                // leaves the value at 0 and the low nibble picks entry 1, giving 0x1021; an empty
                // buffer gives 0.
                for (int i = 0; i < len; i++)
                {
                    // First nibble
                    index = result >> 12 ^ (uint)(buffer[i] >> 4);
                    result = this.crc_table[index & 0xf] ^ (result << 4);

                    // Second nibble
                    index = result >> 12 ^ buffer[i];
                    result = this.crc_table[index & 0xf] ^ (result << 4);
                }
                // result is a uint that is not masked inside the loop. The & 0xf on each index and
                // this final mask keep only 16 bits.
                return (ushort)(result & 0xffff);
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }
        #endregion
    }
}
