using System;
using Intel.GALDETRO.Common.Data;
using Intel.GALDETRO.Formats.IntelHex;
using Intel.GALDETRO.Services.I2C;
using System.Linq;
using System.Collections.Generic;

namespace Intel.GALDETRO.Hardware.EEproms
{
    /// <summary>
    /// this class handlers PSSM EEPROM
    /// </summary>
    public class PssmEEprom : BaseEEprom, IEEpromInterface, IDisposable
    {
        #region Constants

        /// <summary>
        /// Every transfer goes to the bridge at 0xFE. Byte 0 names the EEPROM device and byte 1 is
        /// left 0. Bytes 2-3 carry either an address (high, low) that sets the position, or an
        /// opcode and its argument for the next operation.
        /// </summary>
        private const byte BRIDGE_ADDRESS = 0xFE;

        private const byte CODE_ERASE = 0xFE;
        private const byte CODE_BLOCK_READ = 0xFD;
        private const byte CODE_BLOCK_WRITE = 0xFC;

        private const byte SECTRL_REG_ADDR = 0x93;
        private const byte SE_STOP_BITS = 0x01;
        private const byte SE_START_BITS = 0x00;

        private const byte UPDCFG_REG_ADDR = 0x90;
        private const byte ENABLE_ERASE_BITS = 0x05;
        private const byte DISABLE_ERASE_BITS = 0x01;

        /// <summary>
        /// 32 pages of 32 bytes cover 0xF800-0xFBFF, 1024 bytes in all. Pages 0xF8A0, 0xF8C0 and
        /// 0xF8E0 lie in the reserved range, and BurnEEprom neither erases nor writes them.
        /// </summary>
        private const byte EEPROM_PAGE_SIZE = 0x20;
        private const byte EEPROM_PAGE_COUNT = 0x20;

        private const ushort EEPROM_BASE_ADDRESS = 0xF800;

        private const ushort EEPROM_RESERVED_ADDRESS_START = 0xF8A0;
        private const ushort EEPROM_RESERVED_ADDRESS_END = 0xF8FF;
        #endregion

        #region Memebers

        private byte deviceAddress;
        private I2CInterface i2cInterface;

        #endregion

        /// <summary>
        /// Leaves the device address at 0 and the I2C interface null. Every transfer needs the
        /// other constructor.
        /// </summary>
        public PssmEEprom()
        {
                
        }

        /// <summary>
        /// basic constructor
        /// </summary>
        /// <param name="address">device address (AA or AC, as determined by hardware)</param>
        /// <param name="i2cIF">i2c interface to which this eeprom is connected</param>
        public PssmEEprom(byte address, I2CInterface i2cIF)
        {
            i2cInterface = i2cIF;
            deviceAddress = address;
        }
        #region IEEpromInterface Members
        /// <summary>
        /// Init i2cInterface of the EEPROM
        /// </summary>
        /// <returns>returns 'true' if successfull, 'false' if failed</returns>
        public bool Init()
        {
            return true;
        }

        /// <summary>
        /// Uninit i2cInterface of the EEPROM
        /// </summary>
        public void UnInit()
        {
        }

        /// <summary>
        /// Reads buffer from EEPROM's offset and inserts to a byte[]
        /// </summary>
        /// <param name="offset">offset from which data should be read</param>
        /// <param name="size">number of bytes to read</param>
        /// <returns>returns the data as byte[]</returns>
        public byte[] ReadBuffer(uint offset, int size)
        {
            try
            {
                byte[] data = new byte[size];
                for (uint i = 0; i < data.Length; i++)
                {
                    data[i] = ReadByte(offset + i);
                }
                return data;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Read a buffer of uints from PSSM EEPROM's offset
        /// </summary>
        /// <param name="offset">offset from which data should be read</param>
        /// <param name="size">number of bytes to read</param>
        /// <returns>returns the data as uint[]</returns>
        public uint[] ReadUintBuffer(uint offset, int size)
        {
            try
            {
                uint[] data = new uint[size];
                for (uint i = 0; i < data.Length; i++)
                {
                    data[i] = ReadUint(offset + i * 4);
                }
                return data;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// reads uint from pssm EEPROM's offset
        /// </summary>
        /// <param name="offset">offset from which data should be read</param>
        /// <returns>return read data as uint</returns>
        public uint ReadUint(uint offset)
        {
            try
            {
                uint uintData = 0;
                for (uint i = 0; i < 4; i++)
                {
                    // Little-endian, built from four single-byte reads: the byte at offset is the
                    // least significant.
                    uintData |= (uint)(ReadByte(offset + i) << (int)(i * 8));
                }
                return uintData;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Read ulong from pssm's EEPROM
        /// </summary>
        /// <param name="offset">offset offset from which data should be read</param>
        public ulong ReadUlong(uint offset)
        {
            try
            {
                ulong ulongData = 0;
                for (uint i = 0; i < 8; i++)
                {
                    ulongData |= (ulong)ReadByte(offset + i) << (int)(i * 8);
                }
                return ulongData;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Reads a byte from a specified address
        /// </summary>
        /// <param name="offset">offset from which data should be read</param>
        /// <returns>return byte from the specified offset</returns>
        public byte ReadByte(uint offset)
        {
            try
            {
                // Only bits 0-15 of offset are sent; higher bits are dropped.
                byte addressHi = (byte)((offset & 0xff00) >> 8);
                byte addressLo = (byte)(offset & 0xff);

                byte[] tempArray = new byte[4];
                tempArray[0] = deviceAddress;
                tempArray[2] = addressHi;
                tempArray[3] = addressLo;
                // Sets the position to offset; the one-byte read that follows returns the byte
                // there.
                i2cInterface.Write(BRIDGE_ADDRESS, tempArray);

                tempArray = new byte[1];
                tempArray[0] = this.deviceAddress;
                byte[] eepromData = this.i2cInterface.ReadBuffer(BRIDGE_ADDRESS, 1, tempArray);

                return eepromData[0];
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Read a bits data from specified offset
        /// </summary>
        /// <param name="offset">offset from which data should be read</param>
        /// <param name="size">number of bytes to read</param>
        /// <returns>returns the read data as Common.Data.BitsData</returns>
        public BitsData Read(uint offset, int size)
        {
            try
            {
                return new BitsData(this.ReadBuffer(offset, size));
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Write a single byte (in a single operation) to the EEPROM at given offset
        /// </summary>
        /// <param name="offset">address in byte offset, must be even 0x00 - 0xFFFF</param>
        /// <param name="data">data to be written as a byte array</param>
        /// <example>WriteByte(0x20 , 0xAB)</example>
        public void WriteByte(uint offset, byte data)
        {
            try
            {
                byte addressHi = (byte)((offset & 0xff00) >> 8);
                byte addressLo = (byte)(offset & 0xff);

                // Address and data travel in one 5-byte message with no opcode.
                byte[] tempArray = new byte[5];
                tempArray[0] = deviceAddress;
                tempArray[2] = addressHi;
                tempArray[3] = addressLo;
                tempArray[4] = data;

                i2cInterface.Write(BRIDGE_ADDRESS, tempArray);
            }
            catch (Exception e)
            {
                throw e;
            }

        }

        /// <summary>
        /// write a uint data to a specified offset
        /// </summary>
        /// <param name="offset">offset from which to start write</param>
        /// <param name="data">uint data to write</param>
        public void WriteUint(uint offset, uint data)
        {
            try
            {
                byte addressHi = (byte)((offset & 0xff00) >> 8);
                byte addressLo = (byte)(offset & 0xff);

                byte[] tempArray = new byte[4];
                tempArray[0] = deviceAddress;
                tempArray[2] = addressHi;
                tempArray[3] = addressLo;

                i2cInterface.Write(BRIDGE_ADDRESS, tempArray);

                // Block write of 4 bytes at the position set above, least significant byte first:
                // 0x11223344 goes out as 44 33 22 11.
                tempArray = new byte[8];
                tempArray[0] = deviceAddress;
                tempArray[2] = CODE_BLOCK_WRITE;
                tempArray[3] = 0x04;

                tempArray[4] = (byte)data;
                tempArray[5] = (byte)(data >> 8);
                tempArray[6] = (byte)(data >> 16);
                tempArray[7] = (byte)(data >> 24);

                i2cInterface.Write(BRIDGE_ADDRESS, tempArray);
            }
            catch (Exception e)
            {
                throw e;
            }
        }


        /// <summary>
        /// write buffer to a specified offset
        /// </summary>
        /// <param name="offset">offset from which write should start</param>
        /// <param name="buffer">data buffer to write to EEPROM</param>
        /// <param name="startIndex">start index in buffer to start writing</param>
        /// <param name="size">length of data to write from buffer</param>
        public void WriteBuffer(uint offset, byte[] buffer, int startIndex, int size)
        {
            try
            {
                // Skip and Take clip silently, so a size past the end of the buffer writes fewer
                // bytes.
                byte[] dataBuffer = buffer.Skip(startIndex).Take(size).ToArray();

                // Splits the data into 32-byte chunks counted from offset, not from page
                // boundaries. For example, 70 bytes go as full chunks at +0 and +32 through
                // WritePage, then a 6-byte block write at +64.
                for (ushort i = 0; i < dataBuffer.Length; i += EEPROM_PAGE_SIZE)
                {
                    if (dataBuffer.Length - i < EEPROM_PAGE_SIZE)
                    {
                        byte addressHi = (byte)(((offset + i) & 0xff00) >> 8);
                        byte addressLo = (byte)((offset + i) & 0xff);

                        byte[] tempArray = new byte[4];
                        tempArray[0] = deviceAddress;
                        tempArray[2] = addressHi;
                        tempArray[3] = addressLo;

                        i2cInterface.Write(BRIDGE_ADDRESS, tempArray);

                        tempArray = new byte[dataBuffer.Length - i + 4];
                        tempArray[0] = deviceAddress;
                        tempArray[2] = CODE_BLOCK_WRITE;
                        tempArray[3] = (byte)(dataBuffer.Length - i);
                        for (int j = 0; j < dataBuffer.Length - i; j++)
                        {
                            tempArray[j + 4] = dataBuffer[i + j];
                        }

                        i2cInterface.Write(BRIDGE_ADDRESS, tempArray);
                    }
                    else
                    {
                        WritePage(dataBuffer.Skip(i).Take(EEPROM_PAGE_SIZE).ToArray(), (ushort)(offset + i));
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// write bits data to a specified data
        /// </summary>
        /// <param name="offset">offset to write</param>
        /// <param name="data">bits data length</param>
        public void Write(uint offset, BitsData data)
        {
            byte[] buffer = data.Data;
            try
            {
                this.WriteBuffer(offset, buffer, 0, buffer.Length);
            } catch(Exception e)
            {
                throw e;
            }
        }

        #endregion

        public void SetParameters(params uint[] _params)
        {
            throw new NotImplementedException();
        }

        public void SetParameters(params byte[] _params)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Burn EEPROM from a given HEX image
        /// </summary>
        /// <param name="path">The absolute path to the HEX image</param>
        public override void BurnEEprom(string path)
        {
            try
            {
                byte[] buffer = GetByteArrayFromHex(path);

                // Bytes 2-3 select SECTRL and the stop value. The same array is reused later with
                // only byte 3 changed to restart, so erasing and writing both happen while
                // stopped.
                byte[] tempArray = new byte[4];
                tempArray[0] = this.deviceAddress;
                tempArray[2] = SECTRL_REG_ADDR;
                tempArray[3] = SE_STOP_BITS;
                this.i2cInterface.Write(BRIDGE_ADDRESS, tempArray);

                this.EraseAllPages();

                this.SetProgressBarMax(buffer.Length);
                base.UpdateProgressBar(0);

                // Buffer index i maps to 0xF800 + i. For example, i = 0xA0 gives 0xF8A0 and is
                // skipped; i = 0x100 gives 0xF900 and is written. Progress counts bytes.
                for (ushort i = 0; i < buffer.Length; i += EEPROM_PAGE_SIZE)
                {
                    // Skipping reserved EEPROM addresses area
                    if ((ushort)(i + EEPROM_BASE_ADDRESS) < EEPROM_RESERVED_ADDRESS_START || (ushort)(i + EEPROM_BASE_ADDRESS) > EEPROM_RESERVED_ADDRESS_END)
                    {
                        this.WritePage(buffer.Skip(i).Take(EEPROM_PAGE_SIZE).ToArray(), (ushort)(i + EEPROM_BASE_ADDRESS));
                    }
                    base.UpdateProgressBar(i);
                }
                base.UpdateProgressBar(buffer.Length);

                tempArray[3] = SE_START_BITS;
                this.i2cInterface.Write(BRIDGE_ADDRESS, tempArray);

                // ReadEEprom returns 1024 bytes, so only the first 1024 image bytes can be
                // compared.
                byte[] eepromBuffer = this.ReadEEprom();

                for (int i = 0; i < Math.Min(buffer.Length, eepromBuffer.Length); i++)
                {
                    if (buffer[i] != eepromBuffer[i])
                    {
                        // Mismatches at buffer offsets 0xA0-0xFF, the reserved range, are ignored.
                        if (i < EEPROM_RESERVED_ADDRESS_START - EEPROM_BASE_ADDRESS || i > EEPROM_RESERVED_ADDRESS_END - EEPROM_BASE_ADDRESS)
                        {
                            throw new Exception("Failed verifying burned image. Buffers mismatch.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Erase a specific page from the EEPROM
        /// </summary>
        /// <param name="address">5-bit page address must be one of the following Hex numbers: f800, f820, f840, f860, f880, f8a0, f8c0, f8e0, f900, f920, f940, f960, f980, f9a0, f9c0, f9e0, fa00, fa20, fa40, fa60, fa80, faa0, fac0, fae0, fb00, fb20, fb40, fb60, fb80, fba0, fbc0, fbe0</param>
        private void ErasePage(ushort address)
        {
            try
            {
                // Sets the position to the page address, then sends the erase opcode with no
                // argument.
                byte addressHi = (byte)((address & 0xff00) >> 8);
                byte addressLo = (byte)(address & 0xff);

                byte[] tempArray = new byte[4];
                tempArray[0] = this.deviceAddress;
                tempArray[2] = addressHi;
                tempArray[3] = addressLo;
                this.i2cInterface.Write(BRIDGE_ADDRESS, tempArray);

                tempArray = new byte[3];
                tempArray[0] = this.deviceAddress;
                tempArray[2] = CODE_ERASE;
                this.i2cInterface.Write(BRIDGE_ADDRESS, tempArray);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Erase all pages from PSSM's EEPROM
        /// </summary>
        private void EraseAllPages()
        {
            try
            {
                // Erase is enabled through UPDCFG before the page loop and disabled after it. The
                // array is reused with only byte 3 changed.
                byte[] tempArray;
                tempArray = new byte[4];
                tempArray[0] = this.deviceAddress;
                tempArray[2] = UPDCFG_REG_ADDR;
                tempArray[3] = ENABLE_ERASE_BITS;
                this.i2cInterface.Write(BRIDGE_ADDRESS, tempArray);

                for (ushort i = 0; i < EEPROM_PAGE_COUNT; i++)
                {
                    // Skipping reserved EEPROM addresses area
                    if ((ushort)(i * EEPROM_PAGE_SIZE + EEPROM_BASE_ADDRESS) < EEPROM_RESERVED_ADDRESS_START || (ushort)(i * EEPROM_PAGE_SIZE + EEPROM_BASE_ADDRESS) > EEPROM_RESERVED_ADDRESS_END)
                    {
                        this.ErasePage((ushort)(i * EEPROM_PAGE_SIZE + EEPROM_BASE_ADDRESS));
                    }
                    // The 100 ms pause also runs for skipped pages, so the loop takes at least 3.2
                    // seconds.
                    System.Threading.Thread.Sleep(100);
                }

                tempArray[3] = DISABLE_ERASE_BITS;
                this.i2cInterface.Write(BRIDGE_ADDRESS, tempArray);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Reads data from a specific page in EEPROM
        /// </summary>
        /// <param name="address">EEPROM page start address</param>
        /// <returns></returns>
        private byte[] ReadPage(ushort address)
        {
            byte[] pageBuffer;
            try
            {
                byte addressHi = (byte)((address & 0xff00) >> 8);
                byte addressLo = (byte)(address & 0xff);

                byte[] tempArray = new byte[4];
                tempArray[0] = this.deviceAddress;
                tempArray[2] = addressHi;
                tempArray[3] = addressLo;
                this.i2cInterface.Write(BRIDGE_ADDRESS, tempArray);

                tempArray = new byte[3];
                tempArray[0] = this.deviceAddress;
                tempArray[2] = CODE_BLOCK_READ;
                // Called after the address is set and before the block read.
                this.i2cInterface.SendStop(false);

                // Requests 33 bytes; the first is discarded and the remaining 32 form the page.
                byte[] i2cData = this.i2cInterface.ReadBuffer(BRIDGE_ADDRESS, EEPROM_PAGE_SIZE + 1, tempArray);

                pageBuffer = i2cData.Skip(1).ToArray();
            }
            catch (Exception e)
            {
                throw e;
            }
            return pageBuffer;

        }

        /// <summary>
        /// Read the PSSM EEPROM content to a byte array
        /// </summary>
        /// <returns>returns the EEPROM content as byte[]</returns>
        private byte[] ReadEEprom()
        {
            byte[] data;
            try
            {
                // Reads 1024 bytes page by page from 0xF800. SECTRL is set to stop for the read
                // and back to start afterwards.
                data = new byte[EEPROM_PAGE_COUNT*EEPROM_PAGE_SIZE];

                byte[] tempArray = new byte[4];
                tempArray[0] = this.deviceAddress;
                tempArray[2] = SECTRL_REG_ADDR;
                tempArray[3] = SE_STOP_BITS;
                this.i2cInterface.Write(BRIDGE_ADDRESS, tempArray);

                for (ushort i = 0; i < EEPROM_PAGE_COUNT; i++)
                {
                    Array.Copy(this.ReadPage((ushort)(EEPROM_BASE_ADDRESS + i * EEPROM_PAGE_SIZE)), 0, data, i * EEPROM_PAGE_SIZE, EEPROM_PAGE_SIZE);
                }

                tempArray[3] = SE_START_BITS;
                this.i2cInterface.Write(BRIDGE_ADDRESS, tempArray);
            }
            catch (Exception e)
            {
                throw e;
            }
            return data;
        }

        /// <summary>
        /// Write a single page to PSSM's EEPROM
        /// </summary>
        /// <param name="buffer">data to write</param>
        /// <param name="address">EEPROM start page address</param>
        private void WritePage(byte[] buffer, ushort address)
        {
            try
            {
                byte addressHi = (byte)((address & 0xff00) >> 8);
                byte addressLo = (byte)(address & 0xff);

                byte[] tempArray = new byte[4];
                tempArray[0] = this.deviceAddress;
                tempArray[2] = addressHi;
                tempArray[3] = addressLo;

                this.i2cInterface.Write(BRIDGE_ADDRESS, tempArray);

                // buffer.Length is sent in one byte as the block length. The callers here pass at
                // most 32.
                tempArray = new byte[buffer.Length + 4];
                tempArray[0] = this.deviceAddress;
                tempArray[2] = CODE_BLOCK_WRITE;
                tempArray[3] = (byte)buffer.Length;

                for (int i = 0; i < buffer.Length; i++)
                {
                    tempArray[i + 4] = buffer[i];
                }

                this.i2cInterface.Write(BRIDGE_ADDRESS, tempArray);
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Read HEX file and convert it's content the a byte array.
        /// </summary>
        /// <param name="path">The absolute path to the HEX file</param>
        /// <returns></returns>
        private byte[] GetByteArrayFromHex(string path)
        {
            byte[] buffer;
            try
            {
                IntelHex intelHex = new IntelHex(path);
                List<IntelHexLine> list = intelHex.ReadFile(true, 0);

                // First, trim the list of lines that contain no data
                list = list.FindAll(delegate(IntelHexLine hexLine) { return hexLine.Data != null; });

                // Each data line is taken as exactly 16 bytes, and lines are packed in file order;
                // their own addresses are not used. For example, 64 data lines make 1024 bytes. A
                // line shorter than 16 bytes makes Buffer.BlockCopy throw, and bytes past 16 are
                // dropped.
                buffer = new byte[list.Count * 16];

                // Fill the buffer with the data from the HEX image
                int bufferIndex = 0;
                foreach (IntelHexLine line in list)
                {
                    Buffer.BlockCopy(line.Data.Data, 0, buffer, 16 * bufferIndex, 16);
                    bufferIndex++;
                }
            }
            catch (Exception e)
            {
                throw e;
            }

            return buffer;
        }

        /// <summary>
        /// Realease unused resources.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
