/*
 * Reads and writes an EEPROM through an I2C controller whose registers are reached either at
 * baseAddress plus an offset on the host interface (PCIE mode) or through an FPGA I2C accessor
 * (I2C mode). The register offsets and the device's I2C address must be set through SetParameters
 * or the setters before any transfer. Every access ends in EepromWriteByOffset or
 * EepromReadByOffset, which write a command word and then poll the ready and status registers. The
 * buffer, word and byte helpers are built on those two methods. BurnEEprom parses a tab-separated
 * hex file, writes it in 16-bit chunks from start_address, then reads it back as 32-bit words to
 * verify it, reporting through the three events.
 */
using System;
using System.Collections;
using System.Text;
using Intel.GALDETRO.Services.HostInterface;
using System.IO;
using Intel.GALDETRO.Common.Data;
using tutilities;
using Intel.GALDETRO.Services.I2C;


namespace Intel.GALDETRO.Hardware.EEproms
{
    public class U5G : BaseEEprom, IEEpromInterface
    {
        /// <summary>
        /// Raised only when a handler is attached. e_SetProgressMax receives the item count divided
        /// by 10, and e_UpdateProgressVal receives the current step on that scale.
        /// </summary>
        public event _U5G_e_SetProgressBar e_SetProgressMax;
        public event _U5G_e_UpdateProgressBar e_UpdateProgressVal;
        public event _U5G_e_SendMessage e_SendMessage;

        private IHostInterface hif;
        private IFpgaI2CInterfaceAccess i2cAccess;

        /// <summary>
        /// Added to every register offset in PCIE mode. It is ignored in I2C mode, where offsets go
        /// straight to the FPGA accessor.
        /// </summary>
        private ulong baseAddress;

        private UInt32 command;
        private UInt32 data_write;
        private UInt32 status;
        private UInt32 data_read;
        private UInt32 ready;
        /// <summary>
        /// Half of this value is the number of tab-separated columns BurnEEprom parses from each
        /// line. The verifier also uses it to turn a word index back into a line number.
        /// SetParameters does not set it.
        /// </summary>
        private UInt32 data_row;
        /// <summary>
        /// Register offset written with 1 before a burn and 0 afterwards. This happens only in PCIE
        /// mode when the I2C address is 0xA4.
        /// </summary>
        private UInt32 eeprom_burn;
        private UInt32 start_address;
        /// <summary>
        /// Its low byte becomes the top byte of each command word. The read phase uses this value
        /// plus 1, which sets the read/write bit of an even 8-bit I2C address.
        /// </summary>
        private UInt32 i2c_baseAddress;
        private InterfaceMode mode;

        public InterfaceMode _InterfaceMode { set { mode = value; } }
        public IFpgaI2CInterfaceAccess I2cAccess { set { i2cAccess = value; } }
        public UInt32 Command { set { command = value; } }
        public UInt32 Data_write { set { data_write = value; } }
        public UInt32 Status { set { status = value; } }
        public UInt32 Data_read { set { data_read = value; } }
        public UInt32 Ready { set { ready = value; } }
        public UInt32 Data_row { set { data_row = value; } }
        public UInt32 Eeprom_burn { set { eeprom_burn = value; } }
        public UInt32 Start_address { set { start_address = value; } }
        public UInt32 I2C_baseAddress { set { i2c_baseAddress = value; } }

        /// <summary>
        /// Takes exactly six values in this order: command, data_write, status, data_read, ready
        /// and I2C address. Any other count throws. data_row, eeprom_burn and start_address still
        /// need their own setters.
        /// </summary>
        public void SetParameters(params UInt32[] _params)
        {
            if (_params.Length != 6)
            {
                throw new Exception("Number of parameters for this EEprom should be 6!");
            }

            command = _params[0];
            data_write = _params[1];
            status = _params[2];
            data_read = _params[3];
            ready = _params[4];
            i2c_baseAddress = _params[5];
        }
        /// <summary>
        /// This byte overload ignores its arguments and changes no state.
        /// </summary>
        public void SetParameters(params Byte[] _params)
        {

        }
        /// <summary>
        /// The mode starts as PCIE. Switching to I2C mode also needs I2cAccess to be set, because
        /// ReadRegister and WriteRegister then go through it.
        /// </summary>
        public U5G(ulong baseAddress, IHostInterface opendInterface)

        {
            this.baseAddress = baseAddress;
            this.hif = opendInterface;
            this.mode = InterfaceMode.PCIE;
        }
        /// <summary>
        /// Returns true as soon as the ready register reads 1. A read of 0xFFFFFFFF returns false
        /// at once with no message. Any other value is re-polled up to 5 times, 50 ms apart, so the
        /// wait is about 250 ms at most before it reports "not ready" and returns false.
        /// </summary>
        private bool WaitForReady()
        {
            int numTries = 5;

            try
            {
                UInt64 readyValue;
                int i=0;               
                readyValue = ReadRegister(this.ready);
                if (readyValue == 0xFFFFFFFF)
                {
                    return false;
                }

                if (readyValue == 0x1)
                {
                    return true;
                }
                else
                {
                    do
                    {
                        System.Threading.Thread.Sleep(50);
                        i++;
                        readyValue = ReadRegister(this.ready);
                        if (readyValue == 0xFFFFFFFF)
                        {
                            return false;
                        }

                        if (readyValue == 0x1)
                        {
                            return true;
                        }
                    } while (i < numTries);
                    if (this.e_SendMessage != null)
                    {
                        e_SendMessage("Error: EEPROM device not ready!");
                    }
                    return false;
                }
            }
            catch (Exception e)
            {
                throw e;
            }

        }
        /// <summary>
        /// In PCIE mode the offset is relative to baseAddress. In I2C mode it is passed to the FPGA
        /// accessor unchanged. For any other mode value the method returns 0 without accessing
        /// hardware.
        /// </summary>
        private UInt32 ReadRegister(UInt32 offset)
        {
            UInt32 ret = 0;
            try
            {
                switch (this.mode)
                {

                    case InterfaceMode.PCIE:
                        ret = this.hif.HTreadUint(this.baseAddress + offset);
                        break;

                    case InterfaceMode.I2C:
                        ret = this.i2cAccess.ReadFPGAReg(offset);
                        break;
                }

                return ret;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// Mirrors ReadRegister. For a mode other than PCIE or I2C the write does nothing.
        /// </summary>
        private void WriteRegister(UInt32 offset, UInt32 data)
        {
            try
            {
                switch (this.mode)
                {

                    case InterfaceMode.PCIE:
                        this.hif.HTwriteUint(this.baseAddress + offset, data);
                        break;

                    case InterfaceMode.I2C:
                        this.i2cAccess.WriteFPGAReg(offset, data);
                        break;
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// After a 5 ms pause, fails if any of bits 30, 12 or 11 is set in the status register,
        /// because those bits make up the mask 0x40001800. For example, a status of 0x00000800
        /// reports an I2C transaction error and returns false.
        /// </summary>
        private bool CheckStatusReg()
        {
            try
            {
                System.Threading.Thread.Sleep(5);
                UInt32 statusValue = this.ReadRegister(status);
                if ((statusValue & 0x40001800) != 0)
                {
                    if (this.e_SendMessage != null)
                    {
                        e_SendMessage("Error: I2C transaction error! " + statusValue.ToString("X"));
                    }
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        private bool CheckReadyAndStatus()
        {
            try
            {
                // The status register is read only when ready succeeds, because && short-circuits.
                if (this.WaitForReady() && this.CheckStatusReg())
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        private void ReadTrasactions(ArrayList data)
        {

            UInt32 read_address = this.start_address;
            UInt32 read_data;
            int divide_by = 10;
            try
            {
                if (this.e_SendMessage != null)
                {
                    this.e_SendMessage("Start verification U5G EEPROM");
                }
                if (this.e_SetProgressMax != null)
                {
                    this.e_SetProgressMax(data.Count / divide_by);
                }

                for (int i = 0; i < data.Count; i++)
                {
                    if ((i % divide_by == 0) && this.e_UpdateProgressVal != null)
                    {
                        this.e_UpdateProgressVal((i / divide_by));
                    }

                    read_data = this.EepromReadByOffset(read_address, 4);

                    if (read_data != (UInt32)data[i])
                    {
                        string message = string.Format("Error: Verification error! line number: {0} , Read: {1:x8} , Expected: {2:x8}",
                                                        (i / (this.data_row / 2) + 1), read_data, data[i]);
                        if (this.e_SendMessage == null)
                        {
                            throw new Exception(message);
                        }
                        this.e_SendMessage(message);
                        return;
                    }

                    read_address = read_address + 4;
                }
                if (this.e_SendMessage != null)
                {
                    this.e_SendMessage("Verify passed!");
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                // Runs on success, mismatch or exception alike, so the progress bar always ends at
                // its maximum.
                if (this.e_UpdateProgressVal != null)
                {
                    e_UpdateProgressVal(data.Count / divide_by);
                }
            }
        }
        /// <summary>
        /// Each entry is a 16-bit half-word written as a 2-byte transfer, with the address
        /// advancing by 2. A list of N entries therefore covers 2N bytes from start_address.
        /// </summary>
        private void WriteTransactions(ArrayList data)
        {
            int divide_by = 10;
            UInt32 write_address = this.start_address;
            try
            {
                if (this.e_SendMessage != null)
                {
                    this.e_SendMessage("Start burning U5G EEPROM");
                }
                if (this.e_SetProgressMax != null)
                {
                    this.e_SetProgressMax(data.Count / divide_by);
                }


                for (int i = 0; i < data.Count; i++)
                {
                    if ((i % divide_by == 0) && this.e_UpdateProgressVal != null)
                    {
                        this.e_UpdateProgressVal((i / divide_by));
                    }


                    this.EepromWriteByOffset((UInt32)data[i], write_address, 2);
                    write_address = write_address + 2;

                }

            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (this.e_UpdateProgressVal != null)
                {
                    e_UpdateProgressVal(data.Count / divide_by);
                }
            }
        }

        /// <summary>
        /// Builds a single data_write word: the 16-bit EEPROM address with its two bytes swapped
        /// sits in the low half, and the low 16 bits of data sit in the high half. Example: offset
        /// 0x0102 and data 0xBEEF give 0xBEEF0201. For sizes above 2 the upper 16 bits of data are
        /// written to the same register a second time.
        /// </summary>
        public void EepromWriteByOffset(UInt32 data, UInt32 offset, Byte size)
        {
            try
            {

                UInt32 eeprom_address = offset & 0xFFFF;
                // Swaps the address bytes so the high address byte sits in the low register byte.
                // Example: 0x1234 becomes 0x3412.
                eeprom_address = ((eeprom_address & 0xFF) * 0x100) + (eeprom_address / 0x100);

                UInt32 tmp = (data * 0x10000) + eeprom_address;

                this.WaitForReady();

                this.WriteRegister(this.data_write, tmp);
                if (size > 2)
                {
                    this.WriteRegister(this.data_write, data >> 16);
                }
                // The command's low nibble counts the bytes to send: 2 address bytes plus the
                // size. Example: I2C address 0xA4 with size 2 gives 0xA4000004.
                this.WriteRegister(this.command, (UInt32)(((i2c_baseAddress & 0xFF) * 0x1000000) + 2 + (size & 0x0F)));

                if (!this.CheckReadyAndStatus())
                {
                    throw new Exception("U5G I2C device error !");
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// Reads in two phases. First an address-only write with a count of 2 sets the EEPROM's
        /// internal pointer. Then a read command at address+1 fetches the requested number of bytes
        /// into data_read. Example: with I2C address 0xA4 and size 4 the command words are
        /// 0xA4000002 and then 0xA5000004.
        /// </summary>
        public UInt32 EepromReadByOffset(UInt32 offset, Byte size)
        {
            try
            {

                UInt32 eeprom_address = offset & 0xFFFF;
                eeprom_address = ((eeprom_address & 0xFF) * 0x100) + (eeprom_address / 0x100);

                this.WriteRegister(this.data_write, eeprom_address);
                this.WriteRegister(this.command, ((i2c_baseAddress & 0xFF) * 0x1000000) + 2);


                // The read command must not be issued until the address phase has completed.
                if (!this.WaitForReady())
                {
                    throw new Exception("U5G I2C device error !");
                }

                this.WriteRegister(this.command, (UInt32)((((i2c_baseAddress + 0x1) & 0xFF) * 0x1000000) + (size & 0x0F)));

                if (!this.CheckReadyAndStatus())
                {
                    throw new Exception("U5G I2C device error !");
                }

                return ReadRegister(this.data_read);
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// Parses the whole file before any write, then burns it and verifies it. Blank lines are
        /// skipped. Only the first data_row/2 tab-separated columns of each line are examined, and
        /// only columns starting with "0x" are parsed as hex.
        /// </summary>
        public override void BurnEEprom(string inFile)
        {
            TextReader tr=null;
            ArrayList TransactionsList=null;
            ArrayList VerifyTransactionsList=null;
            char[] separators = { '\t' };
            string currentLine;
            UInt32 data=0;
            try
            {
                TransactionsList = new ArrayList();
                VerifyTransactionsList = new ArrayList();
                tr = new StreamReader(
                                        System.IO.File.OpenRead(inFile)
                                     );
                // Sets the burn register before writing. The finally block clears it even if
                // parsing, writing or verification throws.
                if(this.mode==InterfaceMode.PCIE && this.i2c_baseAddress== 0xA4)
                {
                    this.WriteRegister(this.eeprom_burn,0x1);
                }
                while(true)
                {
                    currentLine=tr.ReadLine();
                    if (currentLine == null)
                    {
                        break;
                    }
                    if (currentLine.Trim() == "")
                    {
                        continue;
                    }
                    string[] dataArr = currentLine.Split(separators);

                    for (int i = 0; i < (this.data_row/2); i++)
                    {
                        if (dataArr[i].Trim().StartsWith("0x"))
                        {
                            data = UInt32.Parse(Converter.Remove0x(dataArr[i].Trim()), System.Globalization.NumberStyles.HexNumber);
                            // Each 32-bit value is queued for writing as its low half and then its
                            // high half. Example: 0x12345678 queues 0x5678 at the current address
                            // and 0x1234 two bytes later, while the full word is kept for
                            // verification.
                            TransactionsList.Add(data & 0xFFFF);
                            TransactionsList.Add((data & 0xFFFF0000)>>16);
                            VerifyTransactionsList.Add(data);
                        }                        
                    }                  
                }
                
                // Verification runs only after every chunk has been written, and it starts from
                // the same start_address.
                this.WriteTransactions(TransactionsList);
                this.ReadTrasactions(VerifyTransactionsList);
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                if (this.mode == InterfaceMode.PCIE && this.i2c_baseAddress == 0xA4)
                {
                    this.WriteRegister(this.eeprom_burn, 0x0);
                }
                if (tr != null)
                {
                    tr.Close();
                }
            }
          
        }
        public BitsData Read( UInt32 offset, Int32 size)
        {

            try
            {
                byte[] tmp = ReadBuffer(offset, size);
                return new BitsData(tmp);
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        
        public void Write( UInt32 offset, BitsData data)
        {
            try
            {
                this.WriteBuffer(offset, data.Data, 0, data.Data.Length);
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// Reads whole 32-bit words, rounding the byte count up, and copies only the requested
        /// bytes. Example: size 6 makes 2 reads, and the second one contributes 2 bytes. Bytes come
        /// from BitConverter, so they follow the platform's byte order.
        /// </summary>
        public byte[] ReadBuffer(UInt32 address, int size)
        {
            try
            {
                int size4Read;
                if (size % 4 == 0)
                {
                    size4Read = size / 4;
                }
                else
                {
                    size4Read = (size / 4) + 1;
                }

                UInt32[] tmpData=new UInt32[size4Read];
                Byte[] ret = new Byte[size];


                for (int i = 0; i < size4Read; i++)
                {
                    tmpData[i] = EepromReadByOffset((UInt32)(address + (i * 4)), 4);
                    Buffer.BlockCopy(BitConverter.GetBytes(tmpData[i]), 0, ret, i * 4, Math.Min(4, size - i * 4));
                }
                return ret;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Here size counts 32-bit words, not bytes. Words are read 4 bytes apart from address.
        /// </summary>
        public UInt32[] ReadUintBuffer(UInt32 address, int size)
        {
            try
            {
                UInt32[] tmpData = new UInt32[size];

                for (int i = 0; i < size; i++)
                {
                    tmpData[i] = EepromReadByOffset((UInt32)(address + (i * 4)), 4);
                }
                return tmpData;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public UInt32 ReadUint(UInt32 address)
        {
            try
            {
                return this.EepromReadByOffset(address, 4);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// The word at address becomes the low 32 bits and the word at address+4 the high 32 bits.
        /// </summary>
        public UInt64 ReadUlong(UInt32 address)
        {
            try
            {
                UInt32 low = this.EepromReadByOffset(address, 4);
                UInt32 high = this.EepromReadByOffset(address+4, 4);

                return (((UInt64)high << 32) | low);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Splits the value into two 2-byte writes: the low half at address and the high half at
        /// address+2.
        /// </summary>
        public void WriteUint(UInt32 address, uint data)
        {
            try
            {
                this.EepromWriteByOffset((data & 0xFFFF), address, 2);
                this.EepromWriteByOffset((data & 0xFFFF0000) >> 16, address + 2, 2);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Copies the requested slice and converts it to 32-bit words. Each word is written at
        /// address + 4i with a size equal to the bytes still remaining, capped at 4. Example: a
        /// size of 6 gives transfers of 4 and then 2 bytes.
        /// </summary>
        public void WriteBuffer( UInt32 address, byte[] buffer, int startIndex, int size)
        {
            Byte[] tmp = new Byte[size];
            try
            {

                Buffer.BlockCopy(buffer, startIndex, tmp, 0, tmp.Length);
                UInt32[] dataBuffer = Converter.ByteArrayToUin32Array(tmp);

                for (int i = 0; i < dataBuffer.Length; i++)
                {
                    this.EepromWriteByOffset(dataBuffer[i], address + (UInt32)(i * 4), (Byte)Math.Min(4, size - i * 4));
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public Byte ReadByte(uint offset)
        {
            try
            {
                // Issues a one-byte read and keeps only the low 8 bits of data_read.
                return (Byte)(this.EepromReadByOffset(offset, 1) & 0xFF);
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public void WriteByte(uint offset, Byte data)
        {
            byte[] tmp=new byte[1];
            tmp[0] = data;
            try
            {
                // Goes through WriteBuffer with a one-byte slice, so a single 1-byte I2C transfer
                // is made.
                this.WriteBuffer(offset, tmp, 0, 1);
            }
            catch (Exception e)
            {
                throw e;
            }

        }
        /// <summary>
        /// Init always reports success, and UnInit does nothing.
        /// </summary>
        public bool Init() { return true; }
        public void UnInit() { }
    }
}
