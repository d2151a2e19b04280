/*
 * Drives a serial EEPROM through one control register at baseAddress + offset: the host writes one
 * command or address byte at a time and reads one byte back from bits 15..8.
 * Plx8111_EepromDataWrite and Plx8111_EepromDataRead each wait for the register's bit 0x80000 to
 * clear before and after their access, and Plx8111_EepromWaitUntilReady polls the device status
 * byte before each 16-bit read or write. A 16-bit read or write sends a command byte, then one to
 * three address bytes chosen by an address-width field in the register, then two data bytes low
 * byte first, and clears the register to end the transaction. The wider public reads and writes
 * are built from these 16-bit operations at 2-byte steps. BurnEEprom writes a file of 16-bit words
 * and then reads them all back to verify them.
 */
using System;
using System.Collections;
using System.Text;
using System.IO;
using Intel.GALDETRO.Common.Data;
  using Intel.GALDETRO.Services.HostInterface;

namespace Intel.GALDETRO.Hardware.EEproms
{
  /// <summary>
  /// The register offset and the empty flag are state shared by every read and write. Only
  /// BurnEEprom ever sets empty, and once set it changes the address bytes of every later access on
  /// this instance.
  /// </summary>
  public class PexEEprom8311PciEx : BaseEEprom, IEEpromInterface
  {
    /// <summary>
    /// Raised by BurnEEprom with the number of words divided by 10, before the write pass and again
    /// before verification.
    /// </summary>
    public event SetProgressBar e_SetProgressMax;
    public event UpdateProgressBar e_UpdateProgressVal;
    public event SendMessage e_SendMessage;

    /// <summary>
    /// Write-only; replaces the offset added to baseAddress for every register access.
    /// </summary>
    public uint Offset
    {
      set { this.offset = value; }
    }
    /// <summary>
    /// Requires exactly one value, the control register offset; any other count throws.
    /// </summary>
    public void SetParameters(params uint[] _params)
    {
      if (_params.Length != 1)
      {
        throw new Exception("Number of parameters for this EEprom should be 1!");
      }
      this.offset = _params[0];
    }

    public void SetParameters(params byte[] _params)
    {

    }

    /// <summary>
    /// Default control register offset; all traffic goes through this one register.
    /// </summary>
    private UInt32 offset = 0x1004;
    /// <summary>
    /// The command bytes below are sent by Plx8111_EepromDataWrite as the first byte of a
    /// transaction.
    /// </summary>
    private UInt32 PLX8111_EE_CMD_READ = 0x03;
    private UInt32 PLX8111_EE_CMD_READ_STATUS = 0x05;
    private UInt32 PLX8111_EE_CMD_WRITE_ENABLE = 0x06;
    private UInt32 PLX8111_EE_CMD_WRITE = 0x02;
    private UInt32 PLX8111_EE_CMD_WRITE_STATUS = 0x01;

    private UInt64 baseAddress;
    private IHostInterface hfi;
    /// <summary>
    /// Set by BurnEEprom when the presence check returns false; while it is set, reads and writes
    /// send address bits 15..8 in an added byte just before the low address byte.
    /// </summary>
    private bool empty;

    public PexEEprom8311PciEx(UInt64 baseAddress, IHostInterface opendInterface)
    {
      this.baseAddress = baseAddress;
      hfi = opendInterface;
      empty = false;
    }

    /// <summary>
    /// Check whether EEPROM present.
    /// </summary>
    /// <returns></returns>
    private bool Plx8111_EepromPresent()
    {
      // Throws when bit 0x200000 is clear, otherwise returns whether bit 0x100000 is set; for
      // example a register value of 0x00300000 gives true and 0x00200000 gives false.
      try
      {
        UInt32 value = hfi.HTreadUint(baseAddress + offset);
        if ((value & 0x200000) != 0)
        {
          // Return 0 if the EEPROM is 8 bit wide, 0x4XX is the register in byte (4*4=16)
          if ((value & 0x100000) != 0)
            return true;
          else
            return false;
        }
        else
        {
          throw new Exception(String.Format("EEprom does not present. control reg = {0:x8}, address {1:x16}", value, baseAddress + offset));
        }
      }
      catch (Exception ee)
      {
        throw ee;
      }
    }

    /// <summary>
    /// Wait until EEPROM is idle
    /// </summary>
    /// <returns></returns>
    private bool Plx8111_EepromWaitIdle()
    {
      try
      {
        // Re-reads the register until bit 0x80000 clears, up to 10000 times; an all-ones read
        // returns false at once, and running out of attempts also returns false.
        uint timeOut = 10000;
        uint value;
        do
        {
          value = hfi.HTreadUint(baseAddress + offset);
          if (value == 0xFFFFFFFF)
            return false;
          timeOut--;
        }
        while (timeOut != 0 && ((value & 0x80000) != 0));
        if (timeOut == 0)
          return false;
        return true;
      }
      catch (Exception ee)
      {
        throw ee;
      }
    }

    /// <summary>
    /// Write one byte to EEPROM I/O port.
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    private bool Plx8111_EepromDataWrite(UInt32 data)
    {
      try
      {
        // Waits for idle both before and after the write, so the byte has gone out when this
        // returns; a timeout in either wait throws, so the method never returns false.
        if (!Plx8111_EepromWaitIdle())
          throw new Exception("Timeout. The eeprom is not ready");
        /* 5 << 16 = 0x50000; EEDO|EECS- out enable and chip select, 6<<16=0x60000*/
        UInt32 value = 5 << 16 | (data & 0xff);

        // The value written is 0x50000 with the byte in bits 7..0, so command 0x03 becomes
        // 0x00050003; bits of data above bit 7 are dropped.
        hfi.HTwriteUint(baseAddress + offset, value);
        if (!Plx8111_EepromWaitIdle())
          throw new Exception("Timeout. The eeprom is not ready");
        return true;
      }
      catch (Exception ee)
      {
        throw ee;
      }
    }

    /// <summary>
    /// Read one byte from EEPROM I/O port.
    /// </summary>
    /// <returns></returns>
    private byte Plx8111_EepromDataRead()
    {
      // Writes 0x60000 to clock a byte in, waits for idle, then returns bits 15..8 of the
      // register, so 0x0000AB00 gives 0xAB; a timeout in either wait throws.
      try
      {
        byte value = 0;
        if (!Plx8111_EepromWaitIdle())
          throw new Exception("Timeout. The eeprom is not ready");
        UInt32 temp = 0x60000; /* 6 << 16 = 0x60000; EEDO|EECS- out enable and chip select */
        hfi.HTwriteUint(baseAddress + offset, temp);
        bool res = Plx8111_EepromWaitIdle();
        if (res)
        {
          temp = hfi.HTreadUint(baseAddress + offset);
          value = (byte)(temp >> 8);
        }
        else
          throw new Exception("Timeout. The eeprom is not ready");
        return value;
      }
      catch (Exception ee)
      {
        throw ee;
      }
    }

    /// <summary>
    /// Wait until the EEPROM is ready to execute new command.\
    /// </summary>
    /// <returns></returns>
    private bool Plx8111_EepromWaitUntilReady()
    {
      // Runs up to 200 read-status rounds. Each sends the command byte, reads one status byte and
      // clears the register, and the method returns true as soon as status bit 0 is 0 or false
      // after 200 busy replies. DataWrite and DataRead throw on their own timeouts, which ends the
      // loop early.
      try
      {
        byte status;
        int i = 200;
        do
        {
          /***** Read Status Command *****/
          Plx8111_EepromDataWrite(PLX8111_EE_CMD_READ_STATUS); // Send EEPROM Read Status command 
          status = Plx8111_EepromDataRead(); // Send 0's, retrieve the status 
          // clear out the Chip Select register in preparation for our
          // next command. (Chip Select needs to get reset after each command)
          hfi.HTwriteUint(baseAddress + offset, 0x0);

          // Write Busy flag is when bit 0 is a 1
          if ((status & 0x01) == 0)
          {
            return true;
          }
          i--;

          /**********************************/
        }
        while (i != 0);
        return false;
      }
      catch (Exception ee)
      {
        throw ee;
      }
    }

    /// <summary>
    /// Read 2 bytes from EEPROM by offset.
    /// </summary>
    /// <param name="address"></param>
    /// <returns></returns>
    public uint Plx8111_EepromReadByOffset_16(uint address)
    {
      try
      {
        // Reads a 16-bit value at a byte address: it waits for ready, sends the read command, then
        // the address bytes, then reads two data bytes.
        uint tempReg;
        uint data = 0;
        if (!Plx8111_EepromWaitUntilReady())
        {
          throw new Exception("Timeout... The EEprom is not ready");
        }
        Plx8111_EepromDataWrite(PLX8111_EE_CMD_READ); // Send EEPROM Read data command */
        tempReg = hfi.HTreadUint(baseAddress + offset);
        // Bits 24..23 of the register pick the address width: 3 sends a zero byte followed by the
        // high and low bytes, 2 sends high and low, and 0 or 1 sends only the low byte. For
        // example address 0x0104 with width 2 sends 0x01 and then 0x04.
        tempReg = tempReg >> 23 & 3;
        if (tempReg == 3)
        {
          Plx8111_EepromDataWrite(0);
        }
        if ((tempReg == 2) || (tempReg == 3))
        {
          Plx8111_EepromDataWrite(address >> 8 & 0xff); // Send EEPROM Address high (3 bytes) 
        }
        // Adds address bits 15..8 once more when BurnEEprom has set empty, independent of the
        // width field above.
        if (empty)
        {
          Plx8111_EepromDataWrite(address >> 8 & 0xff);
        }
        Plx8111_EepromDataWrite(address & 0xff); // Send EEPROM Address low 
        // Retrieve the data.
        for (int i = 0; i < 2; i++)
        {
          // The first byte read becomes bits 7..0 and the second becomes bits 15..8, matching the
          // low-byte-first order of the write method.
          byte temp8 = Plx8111_EepromDataRead();
          if (i == 0) // in order to preserve 16 bit data
            data |= temp8;
          else
            data |= ((uint)temp8 << 8);
        }

        hfi.HTwriteUint(baseAddress + offset, 0x0); // Clear Chip Select 
        return data;
      }
      catch (Exception ee)
      {
        throw ee;
      }
    }

    /// <summary>
    /// Write 2 bytes to EEPROM by offset.
    /// </summary>
    /// <param name="data"></param>
    /// <param name="address"></param>
    /// <returns></returns>
    public bool Plx8111_EepromWriteByOffset_16(UInt32 data, UInt32 address)
    {
      // Write enable is its own transaction, ended by clearing the register, before the write
      // command starts a second one. The address bytes follow the same width rules as the read
      // method. The method returns true whenever it completes, and failures arrive as exceptions.
      try
      {
        if (!Plx8111_EepromWaitUntilReady())
        {
          throw new Exception("Timeout... The EEprom is not ready");
        }
        Plx8111_EepromDataWrite(PLX8111_EE_CMD_WRITE_ENABLE); // Send EEPROM Write Enable/Disable */
        hfi.HTwriteUint(baseAddress + offset, 0x0); // Clear Chip Select */
        Plx8111_EepromDataWrite(PLX8111_EE_CMD_WRITE); // Send EEPROM write data command */
        UInt32 value = hfi.HTreadUint(baseAddress + offset);
        value = value >> 23 & 3;
        if (value == 3)
        {
          Plx8111_EepromDataWrite(0);
        }
        if ((value == 2) || (value == 3))
        {
          Plx8111_EepromDataWrite(address >> 8 & 0xff); // Send EEPROM Address high (3 bytes) 
        }
        if (empty)
        {
          Plx8111_EepromDataWrite(address >> 8 & 0xff);
        }
        Plx8111_EepromDataWrite(address & 0xff); // Send EEPROM Address low 
        // Write the data
        for (int i = 0; i < 2; i++)
        {
          // Sends the low byte first, so 0xBEEF goes out as 0xEF and then 0xBE; only bits 15..0 of
          // data are sent.
          Plx8111_EepromDataWrite(data & 0xff);
          data >>= 8;
        }
        hfi.HTwriteUint(baseAddress + offset, 0x0); // Clear Chip Select 

        return true;
      }
      catch (Exception ee)
      {
        throw ee;
      }
    }

    /// <summary>
    /// Loads the file as little-endian 16-bit words until PeekChar reports the end of the stream,
    /// so the file must be non-empty and of even length. Word i is written to byte address i*2, and
    /// then every word is read back and compared on its low 16 bits.
    /// </summary>
    public override void BurnEEprom(string path)
    {
      FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read);
      BinaryReader br = new BinaryReader(fs, Encoding.Latin1);
      UInt16 b;
      ArrayList data16 = new ArrayList();
      // One progress unit covers ten words; for example 25 words give a maximum of 2, with updates
      // at 0, 1 and 2 and then 2 again after the loop.
      int modifier = 10;
      try
      {

        // A false result marks the device as empty for the rest of this instance's life, which
        // changes the address bytes of every later access; an absent device throws here before the
        // file is read.
        if (!Plx8111_EepromPresent())
        {
          empty = true;
        }
        do
        {
          b = br.ReadUInt16();
          data16.Add((uint)b);
        } while (br.PeekChar() != -1);
        if (fs != null)
          fs.Close();
        if (br != null)
          br.Close();

        if (this.e_SendMessage != null)
          this.e_SendMessage("Starting burn EEPROM PCIe (8111)");
        if (this.e_SetProgressMax != null)
          this.e_SetProgressMax(data16.Count / modifier); // 1 progress unit = 10 writed items

        // Write the whole file to EEprom
        for (int i = 0; i < data16.Count; i++)
        {
          // Update progress bar
          if (i % modifier == 0 && this.e_UpdateProgressVal != null)
            this.e_UpdateProgressVal(i / modifier);

          // Word i goes to byte address i*2 because each transaction stores two bytes.
          Plx8111_EepromWriteByOffset_16((uint)(data16[i]) & 0xffff, (uint)(i * 2));
        }
        if (this.e_UpdateProgressVal != null)
          this.e_UpdateProgressVal(data16.Count / modifier); // 100% of progress

        // Set Progress bar parameenters
        if (this.e_SendMessage != null)
          this.e_SendMessage("Verification");
        if (this.e_SetProgressMax != null)
          this.e_SetProgressMax(data16.Count / modifier); // 1 progress unit = 10 readed items

        UInt32 data32 = 0;
        // Verification process (read back)
        for (int i = 0; i < data16.Count; i++)
        {
          // Update progress bar
          if (i % modifier == 0 && this.e_UpdateProgressVal != null)
            this.e_UpdateProgressVal(i / modifier);

          data32 = Plx8111_EepromReadByOffset_16((uint)(i * 2));
          // Only the low 16 bits are compared; the read method builds its result from two bytes,
          // so higher bits are always zero.
          if ((data32 & 0xffff) != ((uint)(data16[i]) & 0xffff))
          {
            throw new Exception(String.Format("Verification failed: Address: {0:x8} ,Expected data: {1:x8} ,Read data {2:x8} ", i * 2, data16[i], data32));
          }
        }
        if (this.e_SendMessage != null)
          this.e_SendMessage("Verification PASSED!");
        if (this.e_UpdateProgressVal != null)
          this.e_UpdateProgressVal(data16.Count / modifier); // 100% of progress
      }
      catch (Exception ee)
      {
        throw ee;
      }
      finally
      {
        if (fs != null)
          fs.Close();
        if (br != null)
          br.Close();
      }
    }

    #region IEEpromInterface Members

    public BitsData Read(uint offset, int size)
    {
      try
      {
        byte[] buffer = ReadBuffer(offset, size);
        return new BitsData(buffer);
      }
      catch (Exception ee)
      {
        throw ee;
      }
    }

    public void Write(uint offset, BitsData data)
    {
      try
      {
        WriteBuffer(offset, data.Data, 0, data.Data.Length);
      }
      catch (Exception ee)
      {
        throw ee;
      }
    }

    /// <summary>
    /// Reads ceil(size/2) words at 2-byte steps and stores each low byte first; for an odd size the
    /// last word contributes only its low byte, so size 5 reads three words and keeps five bytes.
    /// </summary>
    public byte[] ReadBuffer(uint address, int size)
    {
      try
      {
        uint data32;
        int len16 = (size % 2 == 0 ? size / 2 : size / 2 + 1);
        byte[] data8 = new byte[size];
        for (int i = 0; i < len16; i++)
        {
          data32 = Plx8111_EepromReadByOffset_16((uint)(address + 2 * i)); //we need in increment in 2 because it is 16bit offset space
          data8[2 * i] = (byte)(data32 & 0x00FF);
          if (2 * i + 1 == size) // for odd values, in order to avoid catching data index exception
            break;
          data8[2 * i + 1] = (byte)((data32 & 0xFF00)>>8);
        }
        return data8;
      }
      catch (Exception ee)
      {
        throw ee;
      }
    }

    /// <summary>
    /// Here size counts 32-bit values; each one takes two 16-bit reads, at address+4i for the low
    /// half and at address+4i+2 for the high half.
    /// </summary>
    public uint[] ReadUintBuffer(uint address, int size)
    {
      try
      {
        uint[] data32 = new uint[size];
        uint low, high;
        for (int i = 0; i < size; i++)
        {
          low = Plx8111_EepromReadByOffset_16((uint)(address + i * 4));
          high = Plx8111_EepromReadByOffset_16((uint)(address + i * 4 + 2));

          data32[i] = ((high & 0x0000FFFF) << 16) | ((low & 0x0000FFFF));

        }
        return data32;
      }
      catch (Exception ee)
      {
        throw ee;
      }
    }

    /// <summary>
    /// The 16-bit word at address is the low half and the word at address+2 is the high half, so
    /// 0x5678 followed by 0x1234 gives 0x12345678.
    /// </summary>
    public uint ReadUint(uint address)
    {
      try
      {
        UInt32 low = Plx8111_EepromReadByOffset_16(address);
        UInt32 high = Plx8111_EepromReadByOffset_16(address + 2);

        return ((high & 0x0000FFFF) << 16) | (low & 0x0000FFFF);
      }
      catch (Exception ee)
      {
        throw ee;
      }
    }

    /// <summary>
    /// Makes four 16-bit reads in all: bytes address to address+3 give the low 32 bits and
    /// address+4 to address+7 give the high 32 bits.
    /// </summary>
    public ulong ReadUlong(uint address)
    {
      try
      {
        uint low = ReadUint(address);
        uint high = ReadUint(address + 4);

        return ((ulong)high << 32) | low;
      }
      catch (Exception ee)
      {
        throw ee;
      }
    }

    /// <summary>
    /// Mirrors ReadUint: the low half goes to address and the high half, data / 0x10000, to
    /// address+2, so 0x12345678 stores 0x5678 and then 0x1234.
    /// </summary>
    public void WriteUint(uint address, uint data)
    {
      try
      {
        Plx8111_EepromWriteByOffset_16(data & 0xFFFF, address);
        Plx8111_EepromWriteByOffset_16(data / 0x10000, address + 2);
      }
      catch (Exception ee)
      {
        throw ee;
      }
    }

    /// <summary>
    /// Copies size bytes from startIndex, converts them with the shared converter, and writes value
    /// i through WriteUint at address + 4*i, so each value costs two 16-bit write transactions.
    /// </summary>
    public void WriteBuffer(uint address, byte[] buffer, int startIndex, int size)
    {
      byte[] byte32Arr = new byte[size];

      try
      {
        Buffer.BlockCopy(buffer, startIndex, byte32Arr, 0, byte32Arr.Length);
        uint[] uint32Arr = tutilities.Converter.ByteArrayToUin32Array(byte32Arr);
        for (int i = 0; i < uint32Arr.Length; i++)
        {
          WriteUint((UInt32)(address + (i * 4)), uint32Arr[i]);
        }
      }
      catch (Exception ee)
      {
        throw ee;
      }
    }

    /// <summary>
    /// Returns the first of the two bytes read at offset.
    /// </summary>
    public byte ReadByte(uint offset)
    {
      try
      {
        UInt32 temp = Plx8111_EepromReadByOffset_16(offset);
        return ((byte)(temp & 0xff));
      }
      catch (Exception ee)
      {
        throw ee;
      }
    }

    public void WriteByte(uint offset, byte data)
    {
      throw new Exception("The method or operation is not implemented.");
    }

    #endregion

    /// <summary>
    /// Always reports success; the device is first touched by a read, a write or a burn.
    /// </summary>
    public bool Init()
    {
      return true;
    }

    public void UnInit()
    {

    }
  }


}
