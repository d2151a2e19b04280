/*
 * Reads and programs a serial EEPROM through two memory-mapped registers reached by an
 * IHostInterface. The control register, at baseAddress plus ControllReg, carries a command code, a
 * word address and status bits. The data register, at baseAddress plus DataReg, holds the 32-bit
 * word being moved. Each word access first polls for idle with a read-status command, then sends
 * its command and polls until a busy bit clears, so SetParameters must set both register offsets
 * before any access. BurnEEprom writes a binary image word by word and verifies each word by
 * reading it back, while the interface members turn byte addresses into word offsets by dividing
 * by four.
 */
using System;
using System.Collections.Generic;
using Intel.GALDETRO.Services.HostInterface;
using tutilities;
using System.IO;



namespace Intel.GALDETRO.Hardware.EEproms
{
	public class PexEEprom85xx: BaseEEprom, IEEpromInterface
	{
		/// <summary>
		/// When this is BIG_ENDIAN, BurnEEprom byte-swaps every converted word before writing it.
		/// WriteBuffer and WriteUint ignore this setting.
		/// </summary>
		private EncodingMode enMode = EncodingMode.BIG_ENDIAN;
		private const int MAX_RETRY = 20;  

		public event SetProgressBar e_SetProgressMax;
		public event UpdateProgressBar e_UpdateProgressVal;
		public event SendMessage e_SendMessage;

		public EncodingMode EncMode
		{ 
			get{ return enMode; }
			set{ enMode = value; }
		}

        /// <summary>
        /// Added to the DataReg and ControllReg offsets on every host read and write.
        /// </summary>
        private ulong baseAddress;

        private uint dataReg;

        public uint DataReg
        {
            get { return dataReg; }
            set { dataReg = value; }
        }
        private uint controllReg;

        public uint ControllReg
        {
            get { return controllReg; }
            set { controllReg = value; }
        }

        /// <summary>
        /// Needs exactly two values, the data register offset first and the control register offset
        /// second; any other count throws. Until this is called, both offsets are zero, so both
        /// registers resolve to baseAddress.
        /// </summary>
        public void SetParameters(params uint[] _params)
        {
            if (_params.Length != 2)
            {
                throw new Exception("Number of parameters for this EEprom should be 2!");
            }

            dataReg = _params[0];
            controllReg = _params[1];

        }

        public void SetParameters(params byte[] _params)
        {

        }
        /// <summary>
        /// Each command code is placed in control bits 13–15 by shifting it left 13. For example,
        /// READ gives 0x6000, WRITE gives 0x4000 and READ_STATUS gives 0xA000.
        /// </summary>
        private uint PLX8000_EE_CMD_READ = 0x03;
        private uint PLX8000_EE_CMD_READ_STATUS = 0x05;
        private uint PLX8000_EE_CMD_WRITE_ENABLE = 0x06;
        private uint PLX8000_EE_CMD_WRITE_DISABLE = 0x04;
        private uint PLX8000_EE_CMD_WRITE = 0x02;
        private uint PLX8000_EE_CMD_WRITE_STATUS = 0x01;
        private IHostInterface hfi;
        public PexEEprom85xx(ulong baseAddress, IHostInterface opendInterface)
		{
			this.baseAddress = baseAddress;
			hfi = opendInterface;
		}

		/// <summary>
		/// Masks the control register with READ shifted left 16, which is 0x30000, and shifts the
		/// result back, so the value is 0 to 3. A value of 0 throws "not present", 1 returns
		/// normally, and 2 or 3 throws. The result is reported only through exceptions.
		/// </summary>
		public void IsEEpromPresent()
		{
			int shift_bit = 16;

			uint eeprom_bitmask = PLX8000_EE_CMD_READ << shift_bit;
			uint status = hfi.HTreadUint(baseAddress + this.controllReg);
			uint temp = status;
			temp &= eeprom_bitmask;
			temp = temp >> shift_bit;
			switch (temp)
			{
				case 0:
					throw new System.Exception("EEPROM not present!");
					
				case 1:
					break;
				default:
					throw new System.Exception("IsEEpromPresent() Unknown error!");
			}
		}

		/// <summary>
		/// Starts from the current control value and clears bits 13–15 (0xE000), bit 24 (0x1000000)
		/// and bits 28–30 (0x70000000), then sets the read-status code.
		/// </summary>
		public bool Plx8000_EepromWaitIdle()
		{
			int timeout = 10000;
			uint data;

			uint ee_cntr_reg = hfi.HTreadUint(baseAddress + this.controllReg);
			ee_cntr_reg = ee_cntr_reg & (0xFFFFFFFF - 0xE000);
			ee_cntr_reg = ee_cntr_reg & (0xFFFFFFFF - 0x1000000);
			ee_cntr_reg = ee_cntr_reg & (0xFFFFFFFF - 0x70000000);
			// The shift binds tighter than the OR, so this ORs in 0x05 << 13 = 0xA000.
			ee_cntr_reg = ee_cntr_reg | PLX8000_EE_CMD_READ_STATUS << 13;

			do
			{
				// The send result is not checked here; the next read of the control register
				// decides whether to stop or retry.
				this.Plx8000_EepromSendCommand(ee_cntr_reg);
				data = hfi.HTreadUint(baseAddress + this.controllReg);
				if (data == 0xFFFFFFFF)
				{
					return false; 
				}
				// Idle means bit 24 and bits 28–30 both read back as zero. A read of all ones, or
				// 10000 tries without reaching idle, returns false.
				if (((data & 0x1000000) == 0) && ((data & 0x70000000) == 0)) break;
				if (--timeout == 0) return false;
			} while (true);

			return true;
		}

		/// <summary>
		/// Writes the command, then re-reads the control register until bit 18 (0x40000) clears. It
		/// gives up after 100000 reads or on an all-ones read and returns false, which every caller
		/// in this class turns into a timeout exception.
		/// </summary>
		public bool Plx8000_EepromSendCommand(uint command)
		{
			hfi.HTwriteUint(baseAddress + this.controllReg, command);
			int timeout = 100000;
            do
            {
            	uint data = hfi.HTreadUint(baseAddress + this.controllReg);
            	if (data == 0xFFFFFFFF)
            	{
            		return false;
            	}
                if ((data & 0x40000) == 0)
                    break;

                if (--timeout == 0)
                    return false;
            } while (true);

            return true;
		}

		/// <summary>
		/// Reverses byte order. Each pass takes the lowest remaining byte and places it at bit (3 −
		/// i) × 8, so 0x11223344 becomes 0x44332211.
		/// </summary>
		public static uint SwapBytes(uint data)
		{
			uint temp = data;
			uint result = 0;
			int bytesCount = 4;
			try
			{
				for (int i = 0; i < bytesCount; i++)
				{
					result |= (temp & 0x000000ff) << (bytesCount - 1 - i) * 8;
					temp >>= 8;
				}
                return result;
			}
			catch (Exception e)
			{
				throw e;
			}
		}
        /// <summary>
        /// The address is a word offset from 0 to 0x3FFF. Its low 13 bits go to control bits 0–12
        /// and its bit 13 goes to control bit 20. For example, 0x2005 encodes as 0x0005 | 0x100000.
        /// </summary>
        public void Plx8000_EepromWriteByOffset(uint address, uint data)
        {
            try
            {
                if (address >= 0x4000)
                {
                    throw new Exception("Invalid offset");
                }

                if (!Plx8000_EepromWaitIdle())
                {
                    throw new Exception("Timeout. The EEprom is not ready");
                }
                   
                uint ee_cntr_reg = hfi.HTreadUint(baseAddress + this.controllReg);
                ee_cntr_reg &= 0xFFFFFFFF - 0xE000;
                // Subtracting 0x1FFF and 0x100000 clears the old address bits 0–12 and bit 20, so
                // a previous command's address cannot leak into the new one.
                ee_cntr_reg &= 0xFFFFFFFF - 0x1FFF - 0x100000;


                // The steps must run in this order: wait for idle, send write-enable with the
                // address cleared, load the data register, then send the write command with the
                // address.
                if (!Plx8000_EepromSendCommand(ee_cntr_reg | (PLX8000_EE_CMD_WRITE_ENABLE << 13)))
                {
                    throw new Exception("Timeout. The EEprom is not ready");
                }
                FillWriteBuffer(data);

                ee_cntr_reg |= (address & 0x1fff) | (((address >> 13) & 0x1) << 20) | (PLX8000_EE_CMD_WRITE << 13);

                if (!Plx8000_EepromSendCommand(ee_cntr_reg))
                {
                    throw new Exception("Timeout. The EEprom is not ready");
                }
                
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Uses the same address encoding and idle wait as the write path, with the READ code. Once
        /// the command completes, the word is taken from the data register.
        /// </summary>
        public uint Plx8000_EepromReadByOffset(uint address)
        {
            try
            {
                uint ee_cntr_reg;

                if (address >= 0x4000)
                {
                    throw new Exception("Invalid offset");
                }

                if (!Plx8000_EepromWaitIdle())
                {
                    throw new Exception("Timeout. The EEprom is not ready");
                }
                ee_cntr_reg = hfi.HTreadUint(baseAddress + this.controllReg);
                // Clear Address,Command
                ee_cntr_reg &= 0xFFFFFFFF - 0xE000;
                ee_cntr_reg &= 0xFFFFFFFF - 0x1FFF - 0x100000;

                ee_cntr_reg |= ((address & 0x1fff) & 0xffffffff) | ((((address >> 13) & 0x1) << 20) & 0xffffffff) | (PLX8000_EE_CMD_READ << 13);
                if (!Plx8000_EepromSendCommand(ee_cntr_reg))
                {
                    throw new Exception("Timeout. The EEprom is not ready");
                }
                return ReadFromBuffer();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        private void FillWriteBuffer(uint data)
        {
            try
            {
                hfi.HTwriteUint(baseAddress + this.dataReg, data);
            }
            catch(Exception e)
            {
                throw e;
            }
        }

        private uint ReadFromBuffer()
        {
            try
            {
                return hfi.HTreadUint(baseAddress + this.dataReg);
            }
            catch(Exception e)
            {
                throw e;
            }
        }

		/// <summary>
		/// The word index in the image is the EEPROM word offset, starting at 0. An image longer
		/// than 0x4000 words throws "Invalid offset" partway through. Progress is counted in units
		/// of ten words, so 1000 words gives a maximum of 100.
		/// </summary>
		public override void BurnEEprom(string pathToBin)
		{
            
			FileStream fs= new FileStream(pathToBin, FileMode.Open, FileAccess.Read);
			try
			{
				byte[] data = new byte[fs.Length];
				fs.Read(data, 0, (int)fs.Length);
				if (fs != null)
				{
					fs.Close();
				}
				
				uint[] convertedUint = Converter.ByteArrayToUin32Array(data);
				//Loop endianness
				if (enMode == EncodingMode.BIG_ENDIAN)
				{
					for(int i=0; i< convertedUint.Length; i++)
					{
						convertedUint[i] = SwapBytes(convertedUint[i]);
					}
				}
				if (e_SendMessage != null)
				{
				    e_SendMessage("Start burning PLX EEPROM PCIe (8518)");
				}
                int skipFactor = 10;
				if (e_SetProgressMax != null)
				{
					e_SetProgressMax(convertedUint.Length/skipFactor);
				}
				
				for (int i = 0; i < convertedUint.Length; i++)
				{
				    if (i%skipFactor==0)
				    {
				        if (e_UpdateProgressVal!=null)
				        {
				                e_UpdateProgressVal(i/skipFactor);
				        }
				    }
					// Each word is read back right after it is written. The first mismatch throws,
					// reporting the word index as the address.
					Plx8000_EepromWriteByOffset((uint) i, convertedUint[i]);

                    uint verify = Plx8000_EepromReadByOffset((uint) i);
					if (verify != convertedUint[i])
					{
						throw new Exception(string.Format("Verification failed: Address: {0:x8} ," +
							"Expected data: {1:x8} , Read data: {2:x8}", i, convertedUint[i], verify));
					}
				}
				if (e_UpdateProgressVal!=null)
				{
					e_UpdateProgressVal(convertedUint.Length/skipFactor);
				}
				if (e_SendMessage!=null)
				{
				    e_SendMessage("Programming and Verification PASSED!");
				}
				if (e_UpdateProgressVal != null)
				{
					e_UpdateProgressVal(convertedUint.Length/skipFactor);
				}
			}
			catch (Exception e)
			{
				throw e;
			}
			finally
			{
				if (fs != null)
				{
					fs.Close();
				}
			}
		}
		#region IEEpromInterface Members

		

		/// <summary>
		/// Wraps the bytes from ReadBuffer in a BitsData.
		/// </summary>
		public Intel.GALDETRO.Common.Data.BitsData Read(uint offset, int size)
		{
			try
			{
				byte[] tempB = ReadBuffer(offset, size);
				return new Intel.GALDETRO.Common.Data.BitsData(tempB);
			}
			catch (Exception e)
			{
				throw e;
			}
		}

		public void Write(uint offset, Intel.GALDETRO.Common.Data.BitsData data)
		{
			try
			{
				
			
			WriteBuffer(offset, data.Data, 0, data.Data.Length);
			}
			catch (Exception e)
			{
				throw e;
			}
		}

		/// <summary>
		/// The address is in bytes. Each word is read at (address + i × 4) / 4, which rounds an
		/// unaligned address down. The word count rounds size up: a size of 6 reads 2 words and
		/// copies 4 bytes, then 2 bytes, in BitConverter's host byte order.
		/// </summary>
		public byte[] ReadBuffer(uint address, int size)
		{
			try
			{
                int roundSize = size % 4 == 0 ? size / 4 : size / 4 + 1; 
				uint[] tempUintArr = new uint[roundSize];
				byte[] tempBytes = new byte[size];
				for (int i = 0; i < roundSize; i++)
				{
					tempUintArr[i] = Plx8000_EepromReadByOffset((uint) (address+(i*4))/4);
					Buffer.BlockCopy(BitConverter.GetBytes(tempUintArr[i]), 0, tempBytes, i*4, 
						Math.Min(sizeof(uint), size - i*4));
				}

				return tempBytes;
			}
			catch (Exception e)
			{
				throw e;
			}
		}

		/// <summary>
		/// Here size counts words, not bytes, and the result has that many entries.
		/// </summary>
		public uint[] ReadUintBuffer(uint address, int size)
		{
			try
			{
				uint[] uintBuffer = new uint[size];
				for (int i = 0; i < size; i++)
				{
					uintBuffer[i] = Plx8000_EepromReadByOffset((uint)(address + i*4)/4);
				}
				return uintBuffer;
			}
			catch (Exception e)
			{
				throw e;
			}
		}

		public uint ReadUint(uint address)
		{
			return Plx8000_EepromReadByOffset(address/4);
		}

		/// <summary>
		/// The low half comes from the word at address and the high half from the next word.
		/// </summary>
		public ulong ReadUlong(uint address)
		{
            try
            {
                uint low = Plx8000_EepromReadByOffset(address / 4);
                uint high = Plx8000_EepromReadByOffset((address + 4) / 4);
                return ((ulong)high << 32) | low;
            }
            catch (Exception e)
            {
                throw e;
            }
		}

		public void WriteUint(uint address, uint data)
		{
			try
			{
				Plx8000_EepromWriteByOffset(address/4, data);
			}
			catch (Exception e)
			{
				throw e;
			}
		}

		/// <summary>
		/// Copies size bytes starting at startIndex, converts them to words, and writes each word
		/// at (address + i × 4) / 4. SwapBytes is not applied on this path.
		/// </summary>
		public void WriteBuffer(uint address, byte[] buffer, int startIndex, int size)
		{
			byte[] temp = new byte[size];
			try
			{
				Buffer.BlockCopy(buffer, startIndex, temp, 0, temp.Length);

				uint[] convB = Converter.ByteArrayToUin32Array(temp);
				for (int i = 0; i < convB.Length; i++)
				{
					Plx8000_EepromWriteByOffset((uint) (address+(i*4))/4, convB[i]);
				}
			}
			catch (Exception e)
			{
				throw e;
			}
		}

		public byte ReadByte(uint offset)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public void WriteByte(uint offset, byte data)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public bool Init()
		{
			return true;
		}

		public void UnInit()
		{
		}

		#endregion
	}
}
