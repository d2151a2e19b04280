/*
 * Reads and writes a small byte-addressed EEPROM over one of four paths chosen by AccessType:
 * SMBus block transfers sent through 0xF0, a direct I2C connector, plain SMBus byte commands, or a
 * proxy through an MCU and a secondary bridge. The constructor fixes the path. Constructors taking
 * an IHostInterface open the SMBus interface immediately, and UnInit closes it. Every public read
 * or write, including the BitsData and uint helpers and BurnEEprom, ends in EepromReadByte,
 * EepromWriteByte or the ByOffset pair, which take byte offsets, so addresses wrap at 256.
 */
using System;
using System.IO;
using System.Collections;
using System.Text;
using Intel.GALDETRO.Services.Jtag;
using Intel.GALDETRO.Services.I2C;
using Intel.GALDETRO.Services.HostInterface;
using Intel.GALDETRO.Services.Smbus;
using System.Threading;
using Intel.GALDETRO.Common.Data;
using tutilities;

namespace Intel.GALDETRO.Hardware.EEproms
{
    public class EEprom_AT24C02 : BaseEEprom, IEEpromInterface
    {
        /// <summary>
        /// Sent as given on every path; the EDOM_HERMON_SMBUS reads set its low bit with | 1.
        /// </summary>
        private byte deviceAddress;
        /// <summary>
        /// secondaryBridgeAddress and mcuAddress are used only by the SMBUS_SEC_MCUCARD path.
        /// </summary>
        private byte secondaryBridgeAddress;
        private byte mcuAddress;
        private IHostInterface hif;
        public AT24C02_AcessType AccessType { get; set; }

        /// <summary>
        /// Set only by the I2CInterface constructor and used only on the I2C path.
        /// </summary>
        private I2CInterface connector;

        //Smbus part
        private ISmbusInterface smbInterface;

        public EEprom_AT24C02()
        { }
        public event SetProgressBar e_SetProgressMax;
        public event UpdateProgressBar e_UpdateProgressVal;
        public event SendMessage e_SendMessage;

        private EEprom_AT24C02(byte deviceAddress)
        {
            this.deviceAddress = deviceAddress;
        }

        /// <summary>
        /// Starts on the EDOM_HERMON_SMBUS path and opens the SMBus interface from hif right away.
        /// </summary>
        public EEprom_AT24C02(byte deviceAddress, IHostInterface hif)
            : this(deviceAddress)
        {
            AccessType = AT24C02_AcessType.EDOM_HERMON_SMBUS;
            this.hif = hif;
            SmbInit();
        }

        /// <summary>
        /// Chains through the hif constructor, so the SMBus interface is opened and
        /// EDOM_HERMON_SMBUS is set first; the mode is then overridden to SMBUS_SEC_MCUCARD.
        /// </summary>
        public EEprom_AT24C02(byte mcuAddress, byte secondaryBridgeAddress, byte deviceAddress, IHostInterface hif)
            : this(deviceAddress, hif)
        {
            try
            {
                AccessType = AT24C02_AcessType.SMBUS_SEC_MCUCARD;
                this.secondaryBridgeAddress = secondaryBridgeAddress;
                this.mcuAddress = mcuAddress;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public EEprom_AT24C02(byte deviceAddress, I2CInterface connector)
            : this(deviceAddress)
        {
            AccessType = AT24C02_AcessType.I2C;
            this.connector = connector;
        }

        /// <summary>
        /// Both overloads ignore their arguments. Addressing comes only from the constructors, so
        /// the factory's SetParameters pattern has no effect here.
        /// </summary>
        public void SetParameters(params UInt32[] _params)
        { }
        public void SetParameters(params byte[] _params)
        { }

        public void EepromWriteByte(byte data, byte offset)
        {
            int retriesNo = 10;
            byte[] tran_arr = new byte[2];
            try
            {
                switch (AccessType)
                {
                    case AT24C02_AcessType.EDOM_HERMON_SMBUS:        //This is for Alpine Ridge Board and Goshen Ridge
                        {
                            try
                            {
                                tran_arr[0] = offset;
                                tran_arr[1] = data;
                                // Sends offset then data as one block, the same layout
                                // EepromWriteByOffset builds for longer runs.
                                smbInterface.BlockWrite(0xF0, deviceAddress, tran_arr);
                            }
                            catch (Exception ex)
                            {
                                throw ex;
                            }
                            break;
                        }
                    case AT24C02_AcessType.I2C:
                        {
                            connector.Write(deviceAddress, offset, data);
                            // The I2C and PRIMARY_SMBUS writes pause 5 ms before returning, so
                            // writes made in a loop are spaced at least that far apart.
                            Thread.Sleep(5);
                            break;
                        }
                    // Reached only if AccessType is set to PRIMARY_SMBUS through the property; no
                    // constructor selects it.
                    case AT24C02_AcessType.PRIMARY_SMBUS:
                        {
                            smbInterface.ByteDataW(deviceAddress, offset, data);
                            Thread.Sleep(5);
                            break;
                        }
                    case AT24C02_AcessType.SMBUS_SEC_MCUCARD:
                        {
                            byte[] return_array;

                            //Retry if fail
                            for (int retry = 0; retry < retriesNo; retry++)
                            {
                                try
                                {
                                    return_array = smbInterface.BlockProcess(mcuAddress, 0x0C,
                                            new byte[] 
                                            {   
                                                secondaryBridgeAddress,
                                                deviceAddress,
                                                3,
                                                offset, 
                                                data,
                                                0
                                            });

                                    return_array = smbInterface.BlockProcess(mcuAddress, 0x0B, new byte[] { return_array[2] });

                                    if (return_array[1] != 0) throw new Exception("Can not write to EEprom AT24C02 method: SMBUS_SEC_MCUCARD_PROXY");

                                    break;
                                }
                                catch (Exception err)
                                {
                                    Thread.Sleep(5);
                                    if (retry == retriesNo - 1)
                                        throw err;
                                }
                            }

                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Writes size bytes from the start of bytes at offset; size must not exceed bytes.Length,
        /// or the copy or the indexing throws.
        /// </summary>
        public void EepromWriteByOffset(byte[] bytes, byte offset, int size)
        {
            // Leaves one slot in front of the data for the offset: for size 4 the block is offset,
            // b0, b1, b2, b3.
            byte[] tran_arr = new byte[size + 1];
            try
            {
                switch (AccessType)
                {
                    case AT24C02_AcessType.EDOM_HERMON_SMBUS:        //This is for Alpine Ridge Board
                        {
                            try
                            {
                                tran_arr[0] = offset;
                                System.Buffer.BlockCopy(bytes, 0, tran_arr, 1, size);
                                smbInterface.BlockWrite(0xF0, deviceAddress, tran_arr);
                            }
                            catch (Exception ex)
                            {
                                throw ex;
                            }
                            break;
                        }
                    case AT24C02_AcessType.I2C:
                        {
                            // Hands the whole run to the connector in one call with the start
                            // offset.
                            connector.Write(deviceAddress, offset, bytes, size);
                            break;
                        }
                    case AT24C02_AcessType.PRIMARY_SMBUS:
                        {
                            // Makes one SMBus write per byte at the next offset. Because offset is
                            // a byte, a run past 0xFF continues at 0x00.
                            for (int i = 0; i < size; i++)
                            {
                                smbInterface.ByteDataW(deviceAddress, offset++, bytes[i]);
                                Thread.Sleep(5);
                            }

                            break;
                        }
                    case AT24C02_AcessType.SMBUS_SEC_MCUCARD:
                        {
                            // Each byte goes through EepromWriteByte with its own ten retries,
                            // followed by an extra 5 ms pause.
                            for (int i = 0; i < size; i++)
                            {
                                EepromWriteByte(bytes[i], offset++);
                                Thread.Sleep(5);
                            }

                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns one byte; every path first sends the offset and then reads, so the result comes
        /// from that offset.
        /// </summary>
        public byte EepromReadByte(byte offset)
        {
            byte[] dataBytesR = new byte[1];
            byte[] Data;
            byte ReturnValue = 0;
            try
            {
                switch (AccessType)
                {
                    case AT24C02_AcessType.EDOM_HERMON_SMBUS:        //This is for Alpine Ridge Board
                        {
                            try
                            {
                                dataBytesR[0] = offset++;
                                // The first byte of the reply is a count and must be 1; the data
                                // byte follows at index 1.
                                Data = smbInterface.BlockProcess(0xF0, (byte)(this.deviceAddress | 1), dataBytesR);

                                if (Data[0] != 1)
                                {
                                    throw new Exception("Wrong byte count return from AT24C02 device! it should be 1!");
                                }

                                ReturnValue = Data[1];
                            }
                            catch (Exception ex)
                            {
                                throw ex;
                            }
                            break;
                        }
                    case AT24C02_AcessType.I2C:
                        {
                            // The one-byte write sets the device's offset, and the read that
                            // follows returns the byte stored there.
                            connector.WriteByte(deviceAddress, offset);
                            ReturnValue = connector.ReadByte(deviceAddress);
                            break;
                        }
                    case AT24C02_AcessType.PRIMARY_SMBUS:
                        {
                            smbInterface.ByteW(deviceAddress, offset);
                            ReturnValue = smbInterface.ByteR(deviceAddress);
                            break;
                        }
                    case AT24C02_AcessType.SMBUS_SEC_MCUCARD:
                        {
                            Data = smbInterface.Process(secondaryBridgeAddress, deviceAddress, 1, offset);
                            ReturnValue = Data[0];
                            break;
                        }
                }

                return ReturnValue;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Returns size bytes starting at offset, read in the way the current AccessType selects.
        /// </summary>
        public byte[] EepromReadByOffset(byte offset, int size)
        {
            byte[] ReturnValue = new byte[size];
            byte[] dataBytesR = new byte[1];
            try
            {
                byte[] Data;

                switch (AccessType)
                {
                    case AT24C02_AcessType.EDOM_HERMON_SMBUS:        //This is for Alpine Ridge Board
                        {
                            // Makes one round trip per byte, each checked for a count of 1 as in
                            // EepromReadByte.
                            for (int i = 0; i < size; i++)
                            {
                                dataBytesR[0] = offset++;
                                Data = smbInterface.BlockProcess(0xF0, (byte)(this.deviceAddress | 1), dataBytesR);

                                if (Data[0] != 1)
                                {
                                    throw new Exception("Wrong byte count return from AT24C02 device! it should be 1!");
                                }

                                ReturnValue[i] = Data[1];
                            }

                            break;
                        }
                    case AT24C02_AcessType.I2C:
                        {
                            // The offset is sent only once, and the loop then issues size
                            // single-byte reads. Consecutive results come from consecutive
                            // addresses only if the device moves to the next address after each
                            // read.
                            connector.WriteByte(deviceAddress, offset);

                            for (int i = 0; i < size; i++)
                            {
                                ReturnValue[i] = connector.ReadByte(deviceAddress);
                            }
                            break;
                        }
                    case AT24C02_AcessType.PRIMARY_SMBUS:
                        {
                            smbInterface.ByteW(deviceAddress, offset);
                            // Waits 5 ms between setting the offset and the first read.
                            Thread.Sleep(5);

                            for (int i = 0; i < size; i++)
                            {
                                ReturnValue[i] = smbInterface.ByteR(deviceAddress);
                            }
                            break;
                        }
                    case AT24C02_AcessType.SMBUS_SEC_MCUCARD:
                        {
                            // For size 2 the result is whatever array a single Process call
                            // returns, and its length is set by that call rather than by size.
                            // Other sizes are read byte by byte through EepromReadByte.
                            if (size == 2)
                            {
                                ReturnValue = smbInterface.Process(secondaryBridgeAddress, deviceAddress, 1, offset);
                            }
                            else
                            {
                                for (int i = 0; i < size; i++)
                                {
                                    ReturnValue[i] = EepromReadByte(offset++);
                                }
                            }
                            break;
                        }
                }

                return ReturnValue;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Loads the whole file into memory and closes it. It then writes byte i at offset (byte)i
        /// with a 5 ms pause after each write, and finally reads every offset back, throwing on the
        /// first mismatch with the address, expected value and read value in hex. Offsets wrap, so
        /// in a file longer than 256 bytes, byte 256 is written to offset 0.
        /// </summary>
        public override void BurnEEprom(String path)
        {
            FileStream fstream = new FileStream(path, FileMode.Open, FileAccess.Read);
            // Latin1 maps every byte to exactly one char, so PeekChar returns -1 only at end of
            // file and never stops early on a byte sequence it cannot decode.
            BinaryReader breader = new BinaryReader(fstream, System.Text.Encoding.Latin1);
            ArrayList arrList = new ArrayList();
            // Progress is counted in units of 10 bytes. A 256-byte file sets a maximum of 25,
            // reports 0 to 25 at bytes 0, 10 … 250, and reports 25 again when the pass ends.
            int divider = 10;               //For update progress bar


            try
            {
                while (breader.PeekChar() != -1)
                {
                    arrList.Add(breader.ReadByte());

                }

                // The file is closed as soon as it has been read, before the slow write pass; the
                // finally block closes it again on the error path.
                if (fstream != null) fstream.Close();
                if (breader != null) breader.Close();

                if (e_SendMessage != null) e_SendMessage("Starting program EEPROM AT24C02");
                if (e_SetProgressMax != null) e_SetProgressMax(arrList.Count / divider);
                for (int i = 0; i < arrList.Count; i++)
                {
                    if (i % divider == 0 && e_UpdateProgressVal != null)
                        e_UpdateProgressVal(i / divider);


                    EepromWriteByte((byte)((byte)arrList[i] & 0xff), (byte)i);

                    Thread.Sleep(5);

                }
                if (e_UpdateProgressVal != null) e_UpdateProgressVal(arrList.Count / divider);
                if (e_SendMessage != null) e_SendMessage("Verification");
                // The verification pass restarts the progress bar with the same maximum.
                if (e_SetProgressMax != null) e_SetProgressMax(arrList.Count / divider);
                byte readValue = 0;

                for (int i = 0; i < arrList.Count; i++)
                {
                    if (i % divider == 0 && e_UpdateProgressVal != null)
                        e_UpdateProgressVal(i / divider);

                    readValue = EepromReadByte((byte)i);

                    if ((readValue & 0xff) != ((byte)arrList[i] & 0xff))
                    {
                        throw new Exception(string.Format("Verification failed: Address: {0:x8} ,Expected data: {1:x8} ,Read data {2:x8} "
                            , i, arrList[i], readValue));
                    }
                }

                if (e_SendMessage != null) e_SendMessage("Verification PASSED!");
                if (e_UpdateProgressVal != null) e_UpdateProgressVal(arrList.Count / divider);

            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                //Make the file not lock
                if (fstream != null) fstream.Close();
                if (breader != null) breader.Close();
            }
        }

        #region Irepository
        /// <summary>
        /// Wraps the bytes from ReadBuffer in a BitsData.
        /// </summary>
        public BitsData Read(uint offset, int size)
        {
            try
            {
                byte[] bytes = ReadBuffer(offset, size);

                return new BitsData(bytes);
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Writes all of data.Data starting at offset.
        /// </summary>
        public void Write(uint offset, BitsData data)
        {
            try
            {
                WriteBuffer(offset, data.Data, 0, data.Data.Length);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion Irepository

        /// <summary>
        /// The address is cast to byte, so address 0x105 reads from 0x05.
        /// </summary>
        public byte[] ReadBuffer(uint address, int size)
        {
            try
            {
                return EepromReadByOffset((byte)address, size);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// size counts uint values, so 4 bytes are read for each: size 2 reads 8 bytes.
        /// </summary>
        public uint[] ReadUintBuffer(uint offset, int size)
        {
            try
            {
                byte[] bytes = EepromReadByOffset((byte)offset, size * 4);
                return Converter.ByteArrayToUin32Array(bytes);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public uint ReadUint(uint offset)
        {
            try
            {
                byte[] bytes = EepromReadByOffset((byte)offset, 4);
                // BitConverter uses the platform's byte order, the same order WriteUint gets from
                // GetBytes, so a value written and then read at one offset comes back unchanged.
                return BitConverter.ToUInt32(bytes, 0);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public ulong ReadUlong(uint offset)
        {
            try
            {
                // On the SMBUS_SEC_MCUCARD path these 8 bytes are read one at a time, because size
                // is not 2.
                byte[] bytes = EepromReadByOffset((byte)offset, 8);
                return BitConverter.ToUInt64(bytes, 0);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void WriteUint(uint offset, uint data)
        {
            try
            {
                byte[] bytes = BitConverter.GetBytes(data);
                EepromWriteByOffset(bytes, (byte)offset, 4);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void WriteBuffer(uint offset, byte[] buffer, int startIndex, int size)
        {
            try
            {
                // The copy ensures only the slice from startIndex to startIndex + size is written.
                byte[] dataWrite = new byte[size];
                Buffer.BlockCopy(buffer, startIndex, dataWrite, 0, size);

                EepromWriteByOffset(dataWrite, (byte)offset, dataWrite.Length);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        
        public byte ReadByte(uint offset)
        {
            return EepromReadByte((byte)offset);
        }

        public void WriteByte(uint offset, byte data)
        {
            EepromWriteByte(data, (byte)offset);
        }

        /// <summary>
        /// Does no setup and returns true; the SMBus interface, where one is used, is opened in the
        /// constructor instead.
        /// </summary>
        public bool Init()
        {
            return true;
        }

        public void UnInit()
        {
            // Closes the SMBus interface; on the I2C path the connector is left as it is.
            SmbUnInit();
        }

        #region smbus

        public void SmbInit()
        {
            // Called by the IHostInterface constructors; a later call replaces smbInterface with a
            // newly opened interface.
            smbInterface = SmbusInterfaceFactory.OpenInterface(hif);
        }

        public void SmbUnInit()
        {
            SmbusInterfaceFactory.CloseInterface(smbInterface);
        }
        #endregion
    }
}
