/*
 * Programs MCU firmware over one of three transports chosen by ProgrammingMode: an SMBus interface
 * opened from the host interface, an FTDI I2C connector, or a VcdI2Cdevice reached through the
 * host interface in Sinai mode. BurnMCU drives the whole run: it loads the image into the shared
 * _streamList buffer and brings the MCU into RAMP mode. It then erases each sector when the write
 * address first enters it, sends 16-byte lines in 256-byte blocks and checks the status register,
 * then sends a finish command and, outside Sinai mode, may reset the board. Every low-level send
 * and read switches on the same mode field, so the mode and its interface objects must be set up
 * by a constructor or HostInterfaceHandle before a burn. Setter-only properties override
 * addresses, register offsets and expected values, and the I2C ones are also forwarded to
 * sinaiMcu.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Intel.GALDETRO.Services.HostInterface;
using Intel.GALDETRO.Services.Smbus;
using System.IO;
using Intel.GALDETRO.Services.I2C;
using tutilities;
using Intel.GALDETRO.Actions.BoardControl;
using stlibs;
using Intel.GALDETRO.Formats.IntelHex;
using Intel.GALDETRO.Common.Paths;

namespace Intel.GALDETRO.Hardware.EEproms
{  
    /// <summary>
    /// Each BurnMCU call reloads _streamList from disk and drains it line by line, so a later call
    /// starts from a freshly loaded buffer.
    /// </summary>
    public class MCUProgramming
    {
        
      
      
        /// <summary>
        /// Matches the sector numbers 0 to 13 returned by GetSectorNumber; it serves as the
        /// progress bar maximum, and progress advances once for each sector entered.
        /// </summary>
        const int NUMBER_OF_SECTORS = 14;
        /// <summary>
        /// A line is 16 data bytes and a block is 16 lines, so each block covers 256 bytes and
        /// moves the write address by BLOCK &lt;&lt; 4 = 256.
        /// </summary>
        const int BYTES_IN_LINE = 16;
        const int BLOCK = 16;
        const int SECTOR = 2064;
        /// <summary>
        /// Backing delegates for the three events; BurnMCU invokes them directly without a null
        /// check, so each needs at least one subscriber before a burn.
        /// </summary>
        private SetProgressBar _setProgressMax;
        private UpdateProgressBar _updateProgressVal;
        private SendMessage _sendMessage;
        private string pathToFile;
        private IHostInterface _hif;
        private I2CInterface connector;
        /// <summary>
        /// Image bytes still to send; GetNext16Bytes removes from the front, while the Watch
        /// methods only peek.
        /// </summary>
        private List<Byte> _streamList;
        private ProgrammingMode _programmingMode;
        private ISmbusInterface smbInterface;
        /// <summary>
        /// Device address for RAMP-mode commands, status reads and line writes; MCU_BASEADDRESS is
        /// used only by SendRAMPmodeCommand to start RAMP mode.
        /// </summary>
        private uint MCU_BASEADDRESS_RAMP_MODE = 242; // 0xf2
        private uint MCU_BASEADDRESS = 114; //0x72


        private uint MCU_SINAI_BASEADDRESS=34;

         /// <summary>
         /// BurnMCU treats a nonzero low 16 bits of this register as an erase failure and a nonzero
         /// high 16 bits as a block-write failure.
         /// </summary>
         private uint STATUS_REGISTER = 248; //0xf8
        /// <summary>
        /// The verify register must read back exactly this value after the start command, or the
        /// burn stops; START_RAMP_MODE_DATA is the payload of that start command.
        /// </summary>
        private uint VERIFY_RAMP_MODE_EXPECTED_DATA = 0x504D4152;
        private uint START_RAMP_MODE_DATA = 0x00004f47;
        /// <summary>
        /// First write address; it stays 0 unless _SECTOR_START is set, and BurnMCU advances a
        /// local copy of it by 256 per block.
        /// </summary>
        private uint SECTOR_START;
        /// <summary>
        /// sinaiBaseAddress plus eeprom_burn is the host-interface address written before and after
        /// a Sinai burn; the I2C_* fields keep the values their setters also pass to sinaiMcu.
        /// </summary>
        private ulong sinaiBaseAddress;
        private uint eeprom_burn;
        private uint I2C_Cmd;
        private uint I2C_Data_Write;
        private uint I2C_Status;
        private uint I2C_Data_Read;
        private uint I2C_Ready;
        private uint I2C_baseAddreess;
       
        /// <summary>
        /// Recreated whenever HostInterfaceHandle is set, and the setters' earlier values are not
        /// re-applied to the new instance.
        /// </summary>
        private VcdI2Cdevice sinaiMcu;



        public event SetProgressBar e_SetProgressMax
        {
            add { _setProgressMax += value; }
            remove { _setProgressMax -= value; }
        }

       
        public event UpdateProgressBar  e_UpdateProgressVal
        {
            add { _updateProgressVal += value; }
            remove { _updateProgressVal -= value; }
        }

        public event SendMessage e_SendMessage
        {
            add { _sendMessage += value; }
            remove { _sendMessage -= value; }
        }

        public string PathToFile
        {
            get { return pathToFile; }
            set { pathToFile = value; }
        }

        /// <summary>
        /// Setting the handle rebuilds sinaiMcu and reopens the SMBus interface; the parameterless
        /// constructor leaves both null, so this must be set before BurnMCU or any setter that
        /// touches sinaiMcu. connector is not opened here, so EDOM_MCU_DEVASYS needs the
        /// three-argument constructor.
        /// </summary>
        public IHostInterface HostInterfaceHandle
        {
            get { return _hif; }
            set { _hif = value; sinaiMcu = new VcdI2Cdevice(_hif); smbInterface = SmbusInterfaceFactory.OpenInterface(_hif); }
        }

        public ProgrammingMode PProgrammingMode
        {
            get { return _programmingMode; }
            set { _programmingMode = value; }
        }

        public MCUProgramming()
        {

        }

        /// <summary>
        /// Defaults to EDOM_MCU_SMBUS and opens both the SMBus interface and sinaiMcu from the same
        /// host interface, whichever mode is used later.
        /// </summary>
        public MCUProgramming(string pathToFile, IHostInterface _hif)
        {
            this.pathToFile = pathToFile;
            this._hif = _hif;
            _programmingMode = ProgrammingMode.EDOM_MCU_SMBUS;
            sinaiMcu = new VcdI2Cdevice(_hif);
            this.smbInterface = SmbusInterfaceFactory.OpenInterface(this._hif);
        }

        /// <summary>
        /// Runs the two-argument constructor first, then replaces its default mode; only
        /// EDOM_MCU_DEVASYS opens an FTDI I2C connector, and sinaiMcu is created again, replacing
        /// the one the chained constructor made.
        /// </summary>
        public MCUProgramming(string pathToFile, IHostInterface _hif, ProgrammingMode _programmingMode):this(pathToFile,_hif)
        {
            this._programmingMode = _programmingMode;

            if (_programmingMode == ProgrammingMode.EDOM_MCU_DEVASYS)
            { 
              connector = I2CInterfaceFactory.OpenInterface(I2CDevice.FTDI);
            }

            sinaiMcu = new VcdI2Cdevice(_hif);
        
        
        }

        /// <summary>
        /// write MCU firmware 
        /// </summary>
        public void BurnMCU()
        {
            // progressCount counts 16-byte lines sent, and a block closes each time it reaches a
            // multiple of BLOCK; lastSector starts at UInt32.MaxValue so that a first address
            // inside the sector table is seen as a new sector.
            int progressCount = 0;
            int blockCount = 0;
            int currentSector = -1;
            UInt32 status;
            UInt32 sectorNumber;
            UInt32 address = SECTOR_START;
            UInt32 newSector = UInt32.MaxValue;
            UInt32 lastSector = UInt32.MaxValue;
            UInt32 sectorProgress=0;
            
            byte[] dataToSend;
            byte[] nextSector;
            byte[] byteToSend = null;
            
            
            try
            {
                // Progress runs from 1 up to NUMBER_OF_SECTORS, one step per sector entered, and
                // the finally block resets it to 0.
                _setProgressMax.Invoke(NUMBER_OF_SECTORS);

                switch (_programmingMode)
                
                {
                    // Sinai mode builds the buffer with the boot loader appended and calls HTwrite
                    // with 1 on sinaiBaseAddress + eeprom_burn; the finally block calls it with 0
                    // on every exit, including early returns and exceptions. No RAMP start command
                    // is sent in this mode.
                    case ProgrammingMode.SINAI_MCU_PCIE:
                        CreateBufferSinaiMcuBootLoader();
                        _hif.HTwrite(1, 4, sinaiBaseAddress + eeprom_burn);
                        break;
                    case ProgrammingMode.EDOM_MCU_SMBUS:
                    case ProgrammingMode.EDOM_MCU_DEVASYS:
                    // Both EDOM modes and any other mode value load the plain image and start RAMP
                    // mode through MCU_BASEADDRESS.
                    default:
                        CreateBuffer();
                        SendRAMPmodeCommand((byte)MCU_COMMANDS.MCU_START_CMD, START_RAMP_MODE_DATA);
                        break;
                }


                // Waits one second before reading the verify register; a mismatch reports both
                // values in hex and returns, so only the finally block runs after it.
                Sleep(1000);
                status = ReadCommandFromMCU((byte)MCU_COMMANDS.MCU_VERIFY_RAMP_MODE_CMD);
             
                if (status != VERIFY_RAMP_MODE_EXPECTED_DATA)
                {
                    _sendMessage.Invoke(string.Format("Error: MCU didn't jump to RAMP mode! read data = {0:x8} , expected = {1:x8}", status, VERIFY_RAMP_MODE_EXPECTED_DATA));
                    return;
                }
               
                while (true)
                {
                   // GetSectorNumber runs for every line, but address changes only after a full
                   // block, so a new sector can be seen at most once per block.
                   newSector = GetSectorNumber(address);
                    if (lastSector != newSector)
                    {
                        _updateProgressVal.Invoke((int)(++sectorProgress));
                        lastSector = newSector; //current sector that we burn
                        currentSector++; //sector that we are suppose to erase
                        if (address >= SECTOR_START)
                        {
                            // The erase command carries the sector number as its payload; after
                            // one second the low 16 bits of the status register must be zero, and
                            // one retry is made before the burn is abandoned.
                            SendCommandToMCU((byte)MCU_COMMANDS.MCU_ERASE_SECTORE_CMD, lastSector);
                            Sleep(1000);
                            status = ReadCommandFromMCU(((byte)STATUS_REGISTER));
                            if ((status & 0x0000FFFF) != 0)
                            {
                                _sendMessage.Invoke(string.Format("Error: Status indication error after erase: sector {0} , status value: {1:x8}", lastSector, (status & 0x0000FFFF)));
                                _sendMessage.Invoke(string.Format("Attempting to erase sector {0} once again ...", lastSector));
                                SendCommandToMCU((byte)MCU_COMMANDS.MCU_ERASE_SECTORE_CMD, lastSector);
                                Sleep(1000);
                                status = ReadCommandFromMCU(((byte)STATUS_REGISTER));
                                if ((status & 0x0000FFFF) != 0)
                                {
                                    _sendMessage.Invoke(string.Format("Error: Second attempt to erase sector: {0} failed! , status value: {1:x8}", lastSector, (status & 0x0000FFFF)));
                                    _sendMessage.Invoke("Error: Process terminated!");
                                    return;
                                }
                            }
                        }
                    }

                    // Takes the next line and removes it from the buffer; null means the buffer
                    // was already empty before this call.
                    dataToSend = this.GetNext16Bytes();

                    
                    // Pads the final block with 0xFF lines until progressCount reaches a multiple
                    // of BLOCK, all with the same block address; for example, after 37 lines it
                    // sends 11 padding lines and ends at 48, and a full block gets none. The loop
                    // then breaks without a status read.
                    if (dataToSend == null)
                    {
                        //complete last block to 256 bytes
                        for (; progressCount % BLOCK != 0; progressCount++)
                        {
                            // Only the first raddress.Length - 1 bytes of the converted address go
                            // ahead of the data, and the send size leaves out the unused last
                            // byte; with a four-byte conversion that is a 3-byte address plus 16
                            // data bytes, 19 bytes in all.
                            byte[] raddress = Converter.UInt32ToByteArray(address);
                            byteToSend = new byte[BYTES_IN_LINE + raddress.Length];
                            dataToSend = GetEmptyLine();
                            Buffer.BlockCopy(raddress, 0, byteToSend, 0, raddress.Length - 1);
                            Buffer.BlockCopy(dataToSend, 0, byteToSend, raddress.Length - 1, BYTES_IN_LINE);
                            SendCommandToMCU((byte)MCU_BASEADDRESS_RAMP_MODE, MCU_COMMANDS.MCU_WR_CMD, byteToSend, (BYTES_IN_LINE + raddress.Length - 1));
                        }
                        
                            break;
                       
                    }
                    else
                    {
                        //add address to 16 bytes and send this data to MCU 
                        byte[] raddress = Converter.UInt32ToByteArray(address);
                        // Same 19-byte layout as the padding path; every line of a block carries
                        // the block's start address, because address moves only after 16 lines.
                        byteToSend = new byte[BYTES_IN_LINE + raddress.Length];
                        Buffer.BlockCopy(raddress, 0, byteToSend, 0, raddress.Length - 1);
                        Buffer.BlockCopy(dataToSend, 0, byteToSend, raddress.Length - 1, BYTES_IN_LINE);
                        SendCommandToMCU((byte)MCU_BASEADDRESS_RAMP_MODE, MCU_COMMANDS.MCU_WR_CMD, byteToSend, (BYTES_IN_LINE + raddress.Length - 1));
                    }


                    progressCount++;
                   
                    // Every 16th line closes a block and moves address by BLOCK << 4 = 256; for
                    // example 0x0F00 becomes 0x1000, so the next line enters sector 1 and triggers
                    // its erase.
                    if (progressCount % BLOCK == 0)
                    {
                        address += (BLOCK << 4);
                        blockCount++;
                      
                        // After a 2 ms pause the high 16 bits of the status register must be zero
                        // or the burn stops; the message prints only argument {1}, the shifted
                        // high half.
                        Sleep(2);
                        status = ReadCommandFromMCU(((byte)STATUS_REGISTER));

                        if (((status & 0xFFFF0000) >> 16) != 0)
                        {
                            _sendMessage.Invoke(string.Format("Error: Status indication error after block write: status value: {1:x8}", lastSector, ((status & 0xFFFF0000) >> 16)));
                            _sendMessage.Invoke("Error: Process terminated!");
                            return;

                        }

                        // Peeks at the next 256 bytes without consuming them; once past sector 0,
                        // an all-zero block ends the loop with no more lines written. A short tail
                        // is padded with 0xFF and an empty buffer gives null, so neither counts as
                        // empty; an empty buffer instead ends the loop at the next null line.
                        nextSector = WatchNext256Bytes();
                        if (lastSector > 0 && IsSectorEmpty(nextSector))
                            break;
                    }

                }

                // The finish command carries a zero payload; outside Sinai mode the code waits 40
                // seconds before the reset step.
                SendCommandToMCU((byte)MCU_COMMANDS.MCU_FINISH_CMD, 0);
                if (_programmingMode != ProgrammingMode.SINAI_MCU_PCIE)
                {
                    System.Threading.Thread.Sleep(40 * 1000);
                    SendResetCommand();
                }
                
                
            }
            catch (Exception e)
            {
               
                // Exceptions reach the caller after the finally block has reset progress and, in
                // Sinai mode, called HTwrite with 0.
                throw(e);
            }
            finally
            {
                _updateProgressVal.Invoke(0);
                if (_programmingMode == ProgrammingMode.SINAI_MCU_PCIE)
                {
                    _hif.HTwrite(0, 4, sinaiBaseAddress + eeprom_burn);
                }
            }

           
        }
        private void SendResetCommand()
        {
            try 
            { 
                // Resets through BoardControl on the host interface only when connector is null,
                // so a run with the FTDI connector open sends no reset.
                if(connector == null)
                {
                   BoardControl boardControl = new BoardControl(this._hif, null);
                   boardControl.KTCtargetReset();

                }
            }

            catch (Exception e)
            {
            
                throw (e);
            }

         }

        /// <summary>
        /// This method checks if all the data received as a parameter is equal to 0 ...
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private bool IsSectorEmpty(byte[] data)
        {
            try
            {
                // A null block counts as not empty, which keeps BurnMCU writing when
                // WatchNext256Bytes finds no data; a zero-length array counts as empty.
                if (data == null)
                    return false;

                for (int i = 0; i < data.Length; i++)
                {
                    if (data[i] != 0)
                        return false;
                }
                return true;
            }
            catch (Exception e)
            {
     
                throw (e);
            }
        
        }

        /// <summary>
        /// Return sector number this address is part of. 
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        private UInt32 GetSectorNumber(uint address)
        {


            // Sectors 0 to 7 are 0x1000 bytes each and sectors 8 to 13 are 0x8000 bytes each,
            // together covering 0 to 0x37FFF; for example 0x12345 falls in 0x10000 to 0x17FFF and
            // returns 9.
            if (address >= 0x0000 && address < 0x1000)
                return 0;
            if (address >= 0x1000 && address < 0x2000)
                return 1;
            if (address >= 0x2000 && address < 0x3000)
                return 2;
            if (address >= 0x3000 && address < 0x4000)
                return 3;
            if (address >= 0x4000 && address < 0x5000)
                return 4;
            if (address >= 0x5000 && address < 0x6000)
                return 5;
            if (address >= 0x6000 && address < 0x7000)
                return 6;
            if (address >= 0x7000 && address < 0x8000)
                return 7;
            if (address >= 0x8000 && address < 0x10000)
                return 8;
            if (address >= 0x10000 && address < 0x18000)
                return 9;
            if (address >= 0x18000 && address < 0x20000)
                return 10;
            if (address >= 0x20000 && address < 0x28000)
                return 11;
            if (address >= 0x28000 && address < 0x30000)
                return 12;
            if (address >= 0x30000 && address < 0x38000)
                return 13; 

            // Addresses from 0x38000 up return UInt32.MaxValue, which is also the starting value
            // of lastSector in BurnMCU.
            return UInt32.MaxValue;
        }
        /// <summary>
        /// This method send command to activate MCU Ramp mode.
        /// *************************************************
        /// Writing for the first time will start RAMP mode *
        /// *************************************************
        /// </summary>
        private void SendRAMPmodeCommand(byte offset,uint data)
        {
            try
            {
                // BitConverter gives the bytes in machine order, least significant first on
                // little-endian hosts.
                byte[] ba = System.BitConverter.GetBytes(data);

                byte[] dataToSend;

               switch (_programmingMode)
                {
                   case ProgrammingMode.EDOM_MCU_SMBUS:
                       // SMBus passes 0xF0 as the first argument and MCU_BASEADDRESS as the
                       // second, with offset as the first of five data bytes; the DEVASYS path
                       // sends MCU_BASEADDRESS as the device address and offset as the command.
                       smbInterface.BlockWrite(0xf0, (byte)MCU_BASEADDRESS, new Byte[] { offset ,ba[0], ba[1], ba[2], ba[3] });
                       break;
                   case ProgrammingMode.EDOM_MCU_DEVASYS:
                       HBDevicesAccess.SMBUS_DwordWriteBlockMode(connector, null, (byte)MCU_BASEADDRESS,offset, ba, ba.Length);
                       break;
                   case ProgrammingMode.SINAI_MCU_PCIE:
                       // Sinai frames the payload as length 4, offset, then the four data bytes,
                       // six bytes in all; it first sets sinaiMcu's base address to 0xF0 through
                       // the _I2C_baseAddreess setter, and MCU_SINAI_BASEADDRESS goes in the
                       // offset argument.
                       dataToSend = new byte[ba.Length + 2];
                       
                       dataToSend[1] = offset;
                       dataToSend[0] = (byte)ba.Length;
                       Buffer.BlockCopy(ba, 0, dataToSend, 2, ba.Length);
                       _I2C_baseAddreess = 0xF0;
                       sinaiMcu.WriteDeviceByOffset(dataToSend, (byte)MCU_SINAI_BASEADDRESS, (byte)dataToSend.Length);
                       break;
                }


            }
            catch (Exception e)
            {
                
                throw (e);
            }
        }


        /// <summary>
        /// RAMP mode is assumed to be started. This method sends command to MCU according to the last used address.
        /// </summary>
        /// <param name="data"></param>
        private void SendCommandToMCU(byte offset, uint data)
        {
            try
            {
                byte[] ba;
                ba = System.BitConverter.GetBytes(data);
                byte[] dataToSend;
                // Sends the four data bytes to the RAMP-mode address with offset as the command;
                // Sinai mode prefixes a length byte and first sets sinaiMcu's base address,
                // because the write call here passes no device address.
                switch (_programmingMode)
                {
                    case ProgrammingMode.EDOM_MCU_SMBUS:
                        smbInterface.BlockWrite((byte)MCU_BASEADDRESS_RAMP_MODE, offset, new Byte[] { ba[0], ba[1], ba[2], ba[3] });
                        break;
                    case ProgrammingMode.EDOM_MCU_DEVASYS:
                        HBDevicesAccess.SMBUS_DwordWriteRampMode(connector, null, (byte)MCU_BASEADDRESS_RAMP_MODE, offset, ba, ba.Length);
                        break;
                    case ProgrammingMode.SINAI_MCU_PCIE:
                        dataToSend = new byte[ba.Length + 1];
                        dataToSend[0] = (byte)ba.Length;
                        Buffer.BlockCopy(ba, 0, dataToSend, 1, ba.Length);

                        _I2C_baseAddreess = MCU_BASEADDRESS_RAMP_MODE;
                        sinaiMcu.WriteDeviceByOffset(dataToSend, offset, (byte)dataToSend.Length);
                        break;
                }

            }
            catch (Exception e)
            {
               
                throw (e);
            }

        }

        /// <summary>
        /// This method allows writting byte array with dynamic size.
        /// </summary>
        /// <param name="deviceBaseAddress"></param>
        /// <param name="command"></param>
        /// <param name="dataToSend"></param>
        /// <param name="size"></param>
        private void SendCommandToMCU(byte deviceBaseAddress, MCU_COMMANDS command, byte[] dataToSend, int size)
        {
            byte[] data = new byte[size];
            byte[] dataToSendSinaiMcu;
            try
            {
                // Only the first size bytes are used, so callers can pass a larger buffer, as
                // BurnMCU does with size 19 on a 20-byte line buffer after a four-byte conversion.
                // SMBus gets a trimmed copy, DEVASYS gets the original array with size, and Sinai
                // gets a length-prefixed copy of size + 1 bytes.
                Buffer.BlockCopy(dataToSend, 0, data, 0, size);
                switch (_programmingMode)
                {
                    case ProgrammingMode.EDOM_MCU_SMBUS:
                        smbInterface.BlockWrite(deviceBaseAddress, (byte)command, data);
                        break;
                    case ProgrammingMode.EDOM_MCU_DEVASYS:
                        HBDevicesAccess.SMBUS_DwordWriteRampMode(connector, null, deviceBaseAddress,(byte)command, dataToSend, size);
                        break;
                    case ProgrammingMode.SINAI_MCU_PCIE:
                        dataToSendSinaiMcu = new byte[size + 1];
                        dataToSendSinaiMcu[0] = (byte)size;
                        Buffer.BlockCopy(dataToSend, 0, dataToSendSinaiMcu, 1, size);
                        _I2C_baseAddreess = MCU_BASEADDRESS_RAMP_MODE;

                        sinaiMcu.WriteDeviceByOffset(dataToSendSinaiMcu, (byte)command, (byte)dataToSendSinaiMcu.Length);
                        break;
                }


            }
            catch (Exception e)
            {
               
                throw (e);
            }
        }

        /// <summary>
        /// return 32bits from offset supplied as a parameter from base address 0xF2
        /// </summary>
        /// <param name="offset"></param>
        /// <returns></returns>
        private uint ReadCommandFromMCU(byte offset)
        {

            byte[] data = null;
            byte[] wordBytes;
            uint[] words=null;
            try
            {
                switch (_programmingMode)
                {
                    case ProgrammingMode.EDOM_MCU_SMBUS:
                        // The SMBus block read returns a count byte first, so the value is taken
                        // from bytes 1 to 4 with BitConverter; the other two paths convert with
                        // Converter.ByteArrayToUInt32 at the end.
                        data = smbInterface.BlockRead((byte)MCU_BASEADDRESS_RAMP_MODE, offset);
                        return System.BitConverter.ToUInt32(data, 1);//firs byte is for number of elements

                    case ProgrammingMode.EDOM_MCU_DEVASYS:
                        data =  HBDevicesAccess.SMBUS_DwordReadRampMode(connector, null, (byte)MCU_BASEADDRESS_RAMP_MODE, offset);
                        break;
                    case ProgrammingMode.SINAI_MCU_PCIE:
                        _I2C_baseAddreess = MCU_BASEADDRESS_RAMP_MODE;
                        // Sinai reads from offset with a length argument of 5, flattens the
                        // returned words to bytes and skips the first byte, keeping the next four.
                        words =  sinaiMcu.ReadDeviceByOffset(offset, 0x05);
                        wordBytes = Converter.UInt32ArrayToByteArray(words);
                        data = new byte[4];
                        Buffer.BlockCopy(wordBytes, 1, data, 0, data.Length);
                        break;



                }
                return Converter.ByteArrayToUInt32(data);


            }
            catch (Exception e)
            {
                throw (e);
            }

        }

        /// <summary>
        /// This method sends thread to sleep a number of msec.
        /// </summary>
        /// <param name="msec"></param>
        private void Sleep(int msec)
        {

            System.Threading.Thread.Sleep(msec);
        }

        /// <summary>
        /// Loads the firmware file into the byte buffer.
        /// </summary>
        private void CreateBuffer()
        {

            if (!File.Exists(pathToFile))
            {
                throw new Exception(string.Format("Error: can not find file: {0}", pathToFile));
            }

            // If the path does not already name a file in the current directory, the file is
            // copied there under its own name, overwriting any file of that name, and pathToFile
            // becomes that short name for this and later calls.
            if (Path.GetFullPath(pathToFile) != Path.GetFullPath(Path.GetFileName(pathToFile)))
            {
                File.Copy(pathToFile, Path.GetFileName(pathToFile), true);
            }

            pathToFile = Path.GetFileName(pathToFile);

            FileStream fs = new System.IO.FileStream(pathToFile, FileMode.Open);
            // Latin1 maps each byte to one char, so PeekChar looks ahead by exactly one byte.
            BinaryReader br = new BinaryReader(fs, Encoding.Latin1);
            List<Byte> streamList = new List<Byte>();
            try
            {
                // Reads the file as 32-bit words and re-emits each through
                // Converter.Int32ToByteArray, so the byte order in the buffer is the converter's;
                // the do-while reads at least one word, so an empty file or a length not divisible
                // by 4 ends in an EndOfStreamException from ReadInt32.
                do
                {
                    Int32 data = br.ReadInt32();
                    Array dataToByteArray = Converter.Int32ToByteArray(data);
                    for (int ByteIndex = 0; ByteIndex < 4; ByteIndex++)
                    {
                        streamList.Add((byte)dataToByteArray.GetValue(ByteIndex));
                    }

                }
                while (br.PeekChar() != -1);
                // _streamList is replaced only after the whole file has been read.
                _streamList = streamList;
            }
            catch (Exception e)
            {
                throw (e);
            }
            finally
            {
                br.Close();
                fs.Close();
            }

        }

        /// <summary>
        /// Loads the firmware file followed by the boot loader at 0x38000 into the byte buffer.
        /// </summary>
        private void CreateBufferSinaiMcuBootLoader()
        {

            // The loader is looked up under a files folder in Paths.CurrentDirectory, while the
            // firmware is copied into and read from the process's working directory as in
            // CreateBuffer.
            string pathToSinaiMcuBootLoader = Path.Combine(Paths.CurrentDirectory, "files", "SinaiMcu_loader.bin");
            byte[] byteToSend = null;
            FileStream loaderFile = null;
            FileStream firmwareFile = null;
            
            List<Byte> streamList = new List<Byte>();

            try
            {
                // The copy runs before the existence checks below, so a missing firmware file
                // fails inside File.Copy rather than with the custom message.
                if (Path.GetFullPath(pathToFile) != Path.GetFullPath(Path.GetFileName(pathToFile)))
                {
                    File.Copy(pathToFile, Path.GetFileName(pathToFile), true);
                }

                pathToFile = Path.GetFileName(pathToFile);

                if (!File.Exists(pathToSinaiMcuBootLoader))
                {
                    throw new Exception(string.Format("File:{0} does not exist!", pathToSinaiMcuBootLoader));
                }

                if (!File.Exists(pathToFile))
                {
                    throw new Exception(string.Format("File:{0} does not exist!", pathToFile));
                }

                loaderFile = new FileStream(pathToSinaiMcuBootLoader, FileMode.Open, FileAccess.Read);
                firmwareFile = new FileStream(pathToFile, FileMode.Open, FileAccess.Read);

                // The firmware is read at offset 0 and the loader at 0x38000, and bytes between
                // the end of the firmware and 0x38000 stay zero. The firmware must be at most
                // 0x38000 bytes: a longer one is partly overwritten by the loader or, past the
                // buffer end, makes Read throw.
                byteToSend = new byte[0x38000 + loaderFile.Length];

                firmwareFile.Read(byteToSend, 0, (int)firmwareFile.Length);
                loaderFile.Read(byteToSend, 0x38000, (int)loaderFile.Length);

               
                // Each byte is copied into a new list, so any previous buffer is dropped.
                _streamList = new List<byte>();

                for (int i = 0; i < byteToSend.Length; i++)
                {
                    _streamList.Add(byteToSend[i]);
                    
                }

             
            }
            catch (Exception e)
            {
                throw (e);
            }
            finally
            {
                if (loaderFile != null)
                    loaderFile.Close();
                if (firmwareFile != null)
                    firmwareFile.Close();
 
            }

        }



        /// <summary>
        /// Returns one 16-byte line of 0xFF, the same fill the peek and take methods use past the
        /// end of data; BurnMCU sends it to complete the last block.
        /// </summary>
        private byte[] GetEmptyLine()
        {
            byte[] bytesToSend = new byte[BYTES_IN_LINE];

            try
            {
                for (int i = 0; i < BYTES_IN_LINE; i++)
                {

                    bytesToSend[i] = 0xff;

                }
                return bytesToSend;
            }
            catch (Exception e)
            {
               
                throw (e);
            
            }
        }


        /// <summary>
        /// Peeks at up to 256 bytes from the front of _streamList without removing them, filling
        /// with 0xFF past the end, and returns null when nothing is left; for example, 100 bytes
        /// left gives 100 data bytes and 156 bytes of 0xFF.
        /// </summary>
        private byte[] WatchNext256Bytes()

        {
            try
            {
                if (_streamList.Count == 0)
                    return null;

                byte[] nextSector = new byte[BLOCK * BYTES_IN_LINE];

                for (int i = 0; i < (BLOCK * BYTES_IN_LINE); i++)
                {
                    nextSector[i] = 0xff;

                    if (i < _streamList.Count)
                        nextSector[i] = _streamList[i];

                }



                return nextSector;

            }
            catch (Exception e)
            {
                throw (e);
            }
        }

        /// <summary>
        /// Same peek as WatchNext256Bytes but for a single 16-byte line; _streamList is left
        /// unchanged.
        /// </summary>
        private byte[] WatchNext16Bytes()
        {
            try
            {
                if (_streamList.Count == 0)
                    return null;

                byte[] bytesToSend = new byte[BYTES_IN_LINE];

                for (int i = 0; i < BYTES_IN_LINE; i++)
                {
                    bytesToSend[i] = 0xff;

                    if (i < _streamList.Count)
                        bytesToSend[i] = _streamList[i];

                }

                return bytesToSend;
            }
            catch (Exception e)
            {
              
                throw (e);
            }
        }

        private byte[] GetNext16Bytes()
        {

            try
            {
                if (_streamList.Count == 0)
                    return null;

                byte[] bytesToSend = new byte[BYTES_IN_LINE];

                for (int i = 0; i < BYTES_IN_LINE; i++)
                {
                    bytesToSend[i] = 0xff;
                    if (i < _streamList.Count)
                        bytesToSend[i] = _streamList[i];

                }
                // A full line removes 16 bytes; a tail of n bytes is padded with 16 - n bytes of
                // 0xFF and empties the list, so the next call returns null. For example, 5 bytes
                // left gives 5 data bytes and 11 bytes of 0xFF.
                if (_streamList.Count >= BYTES_IN_LINE)
                {
                    _streamList.RemoveRange(0, BYTES_IN_LINE);

                }
                else
                {
                    _streamList.RemoveRange(0, _streamList.Count); 
                    
                }

                return bytesToSend;

            }
            catch (Exception e)
            {
            
                throw (e);
            }

        }

        /// <summary>
        /// These setter-only properties override the defaults and take effect at the next BurnMCU;
        /// _MCU_BASEADDRESS changes only the address of the RAMP start command.
        /// </summary>
        public uint _MCU_BASEADDRESS_RAMP_MODE
        {
            set { MCU_BASEADDRESS_RAMP_MODE = value; }
        }

        public uint _MCU_BASEADDRESS
        {
            set { MCU_BASEADDRESS = value; }
        }

        /// <summary>
        /// Sets the address sent with the first line and used for the first sector lookup and
        /// erase.
        /// </summary>
        public uint _SECTOR_START
        {
            set { SECTOR_START = value; }

        }

        public uint _STATUS_REGISTER
        {
            set { STATUS_REGISTER = value; }
        }

        public uint _VERIFY_RAMP_MODE_EXPECTED_DATA
        {
            set { VERIFY_RAMP_MODE_EXPECTED_DATA = value; }
        }

        public uint _START_RAMP_MODE_DATA
        {
            set {START_RAMP_MODE_DATA = value; }
        }
        /// <summary>
        /// Also passes the base address to sinaiMcu, so HostInterfaceHandle must already be set; a
        /// later handle change creates a sinaiMcu that this value is not re-applied to.
        /// </summary>
        public ulong _SinaiBaseAddress
        {
            set {sinaiBaseAddress = value;
            sinaiMcu._BaseAddress = sinaiBaseAddress; 
            }
        }

        /// <summary>
        /// Added to the Sinai base address to form the address BurnMCU writes before and after a
        /// Sinai burn.
        /// </summary>
        public uint Eeprom_burn
        {
            set { eeprom_burn = value; }
        }

        /// <summary>
        /// Each I2C setter stores the value and forwards it to sinaiMcu at once, so sinaiMcu must
        /// exist first.
        /// </summary>
        public uint _I2C_Cmd
        {
            set { I2C_Cmd = value; sinaiMcu._I2C_Cmd = I2C_Cmd; }
        }
        public uint _I2C_Data_Write
        {
            set { I2C_Data_Write = value; sinaiMcu._I2C_Data_Write = I2C_Data_Write; }
        }
        public uint _I2C_Status
        {
            set { I2C_Status = value; sinaiMcu._I2C_Status = I2C_Status; }
        }
        public uint _I2C_Data_Read
        {
            set { I2C_Data_Read = value; sinaiMcu._I2C_Data_Read = I2C_Data_Read; }
        }
        public uint _I2C_Ready
        {
            set { I2C_Ready = value; sinaiMcu._I2C_Ready = I2C_Ready; }
        }
        /// <summary>
        /// The send and read methods also set this before each Sinai transfer, so during a burn a
        /// value set from outside is replaced by 0xF0 or the RAMP-mode address.
        /// </summary>
        public uint _I2C_baseAddreess
        {
            set { I2C_baseAddreess = value; sinaiMcu._I2C_baseAddreess = I2C_baseAddreess; }
        }
    }



}
