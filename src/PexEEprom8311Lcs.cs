/*
 * Drives a serial EEPROM by toggling single bits of one control register at baseAddress +
 * LCS_CNTRL through the host interface: bit 0x04000000 carries outgoing data, 0x01000000 is pulsed
 * as the clock, 0x02000000 enables data out and 0x08000000 is sampled as incoming data.
 * EepromSendCommand shifts an 11-bit frame out MSB first, made of an opcode and a word address,
 * and clocks each bit with EepromClock. EepromReadByOffset then clocks 32 bits back, while
 * EepromWriteByOffset sends two 16-bit halves, each preceded by a write-enable frame and a write
 * frame. The public reads and writes all pass a byte offset that is halved into a word address, so
 * callers step by 4 for each 32-bit value. BurnEEprom writes a whole binary file this way with the
 * halves of each word swapped, then reads everything back and compares it, reporting progress
 * through the three events.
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
  /// Each operation is a long run of read-modify-write steps on one shared register, so two
  /// operations running at once on the same register would mix their bits.
  /// </summary>
  public class PexEEprom8311Lcs : BaseEEprom, IEEpromInterface
  {

    /// <summary>
    /// Raised by BurnEEprom with the number of file words divided by 2, once before the write pass
    /// and once before verification.
    /// </summary>
    public event SetProgressBar e_SetProgressMax;
    public event UpdateProgressBar e_UpdateProgressVal;
    public event SendMessage e_SendMessage;

    /// <summary>
    /// Write-only; replaces the register offset that every access adds to baseAddress, the same as
    /// SetParameters(uint).
    /// </summary>
    public uint ControlReg
    {
      set { this.LCS_CNTRL = value; }
    }
    /// <summary>
    /// Requires exactly one value, which becomes the control register offset; any other count
    /// throws before anything changes.
    /// </summary>
    public void SetParameters(params uint[] _params)
    {
      if (_params.Length != 1)
      {
        throw new Exception("Number of parameters for this EEprom should be 1!");
      }
      LCS_CNTRL = _params[0];
    }
    public void SetParameters(params byte[] _params)
    {

    }
    /// <summary>
    /// Offset of the control register from baseAddress; every bit-level step reads and rewrites
    /// this one register.
    /// </summary>
    private UInt32 LCS_CNTRL = 0x6c;
    /// <summary>
    /// The command constants are shifted left by CommandShift and ORed with a word address to form
    /// the frame; for example read 0x180 &lt;&lt; 2 = 0x600, and byte offset 8 gives word 4, so
    /// 0x604 is sent.
    /// </summary>
    private Int32 PLX9000_EE_CMD_READ = 0x180; /* 110b */
    private Int32 PLX9000_EE_CMD_WRITE = 0x140; /* 101b */
    private Int32 PLX9000_EE_CMD_WRITE_ENABLE = 0x130; /* 100 11 b */
    private Int32 PLX9000_EE_CMD_WRITE_DISABLE = 0x100; /* 100 00 b */
    private const int delay = 400;
    private const int CommandShift = 0x02;
    /// <summary>
    /// Number of frame bits EepromSendCommand shifts out, from bit 10 down to bit 0.
    /// </summary>
    private const int CommandLength = 0x0B;
    private UInt64 baseAddress;
    private IHostInterface hfi;

    public PexEEprom8311Lcs(UInt64 baseAddress, IHostInterface opendInterface)
    {
      try
      {
        this.baseAddress = baseAddress;
        hfi = opendInterface;
      }
      catch (Exception ee)
      {
        throw new Exception(ee.Message);
      }
    }
    /*LCS EEPROM*/
    public UInt32 EepromReadByOffset(UInt32 offset)
    {
      // Returns 32 bits clocked in MSB first after a read frame for word offset/2; odd offsets
      // round down, so offsets 4 and 5 both address word 2.
      UInt32 Data32 = 0;

      try
      {
        /* Send the Read command (Command + EEPROM Offset(shifted over) */
        EepromSendCommand(PLX9000_EE_CMD_READ << CommandShift | (int)offset / 2, CommandLength);

        /* Set actual address to read from */
        UInt32 value = hfi.HTreadUint(this.baseAddress + LCS_CNTRL);
        /* Set actual address to read from */
        value = (uint)(value | 0xFFFFFFFF80000000);
        // The cast drops the upper 32 bits of the mask, so only bit 31 is added; this write also
        // raises the data-out bit before clocking begins.
        hfi.HTwriteUint(this.baseAddress + LCS_CNTRL, (value| 0x4000000)); /* Dummy write (clear port) */

        /*Now Lets read 32 bit data*/

        for (int i = 0; i < 32; i++)
        {
          // Each clock pulse is followed by ten register reads that serve as a settle delay; only
          // the last read is sampled.
          EepromClock();

          /*Read 16 bit data */
          for (int j = 0; j < 10; j++)
            value = hfi.HTreadUint(this.baseAddress + LCS_CNTRL);

          // Shifting left before ORing makes the first bit clocked in the most significant; for
          // example bits 1, 0, 1 followed by zeros give 0xA0000000.
          if ((value & 0x8000000) != 0)
            Data32 = (Data32 << 1) | 1;
          else
            Data32 = (Data32 << 1);
        }
        /* Clear EEPROM data in */
        value = value & 0x7fffffff;
        // Clears bit 31 and the four bits in 0x0F000000 (clock, data-out enable, data out and data
        // in), leaving the port idle for the next command.
        hfi.HTwriteUint(this.baseAddress + LCS_CNTRL, (UInt32)(value & 0xFFFFFFFFF0FFFFFF));
        return Data32;
      }
      catch (Exception ee)
      {
        throw ee;
      }
    }

    /// <summary>
    /// Writes a 32-bit value as two 16-bit words: the high half goes to word offset/2 and the low
    /// half to the next word. For example 0x12345678 at offset 4 puts 0x1234 in word 2 and 0x5678
    /// in word 3. The offset parameter is a value copy, so the caller's variable is unchanged.
    /// </summary>
    public void EepromWriteByOffset(UInt32 offset, UInt32 value)
    {
      UInt32 tempReg = 0;

      try
      {
        for (int w = 0; w < 2; w++)
        {
          /* According Plx specifications, the 8311 is 16 bit EEprom.
          But in fact we have 32 bit space (and also in readByOffset).
          So, we need a special treatment with the write process - first high (16 bit)
          and then low (16 bit) */
          UInt32 value16;
          if (w == 0)
            value16 = value >> 16;
          else
          {
            // The loop below sends only bits 15..0, so the upper half still left in value16 is
            // ignored.
            value16 = value;
            offset += 2; /* Increment only by one in order to proprely calculate the command shift*/
          }
          /* Write Enable command */
          EepromSendCommand(PLX9000_EE_CMD_WRITE_ENABLE << CommandShift, CommandLength);

          /* Write command with offset */
          EepromSendCommand(PLX9000_EE_CMD_WRITE << CommandShift | (int)offset / 2, CommandLength);

          /* Get EEPROM control shadow */
          tempReg = hfi.HTreadUint(this.baseAddress + LCS_CNTRL);
          // These three masks leave a base word with clock, data and read status cleared and only
          // data-out enable set; each data bit below ORs 0x4000000 onto it.
          tempReg = (uint)(tempReg & 0xFFFFFFFFF0FFFFFF); /* Mask off data */
          tempReg = tempReg & 0x7fffffff; /* Mask off read status */
          tempReg = tempReg | 0x2000000; /* Set data out enable */

          /* Send data */
          for (int i = 15; i >= 0; i--)
          {
            // Bits go out MSB first, the same order EepromSendCommand uses for command frames.
            if ((value16 & (1 << i)) != 0)
              hfi.HTwriteUint(this.baseAddress + LCS_CNTRL, tempReg | 0x4000000);
            else
              hfi.HTwriteUint(this.baseAddress + LCS_CNTRL, tempReg);

            EepromClock();
          }
          // Delay for 5 mseconds
          System.Threading.Thread.Sleep(5);
        }

        /* Clear EEPROM data out enable */
        hfi.HTwriteUint(this.baseAddress + LCS_CNTRL, (UInt32)(tempReg & 0xFFFFFFFFFDFFFFFF));

        /* Set EETI_nEN out (disable EEPROM write) */
        hfi.HTwriteUint(this.baseAddress + LCS_CNTRL, tempReg | 0x2000000);

        /* We exit active wait when the EEVld is asserted */
        int j = 0;
        // Polls at most five times for bit 0x8000000 and then carries on either way.
        do
        {
          tempReg = hfi.HTreadUint(this.baseAddress + LCS_CNTRL);
          j++;
        } while ((tempReg & 0x8000000) == 0 && j < 5);

        /* Write disable command */
        EepromSendCommand(PLX9000_EE_CMD_WRITE_DISABLE << CommandShift, CommandLength);

        /* Finish */
        hfi.HTwriteUint(this.baseAddress + LCS_CNTRL, (UInt32)(tempReg & 0xFFFFFFFFF0FFFFFF));
      }
      catch (Exception ee)
      {
        throw ee;
      }
    }

    /// <summary>
    /// Throws when bit 0x10000000 of the control register is clear and returns normally otherwise.
    /// </summary>
    public void EepromPresent()
    {
      try
      {
        UInt32 value = hfi.HTreadUint(this.baseAddress + LCS_CNTRL);
        if ((value & 0x10000000) == 0)
        {
          throw new Exception("EEprom LCS not present");
        }
      }
      catch (Exception ee)
      {
        throw ee;
      }
    }

    /// <summary>
    /// Shifts the low DataLengthInBits bits of EepromCommand out MSB first with one clock per bit,
    /// then waits 5 ms; higher bits are never sent, so the frame 0x604 with length 11 goes out as
    /// 11000000100.
    /// </summary>
    private void EepromSendCommand(int EepromCommand, int DataLengthInBits)
    {
      try
      {
        // Get EEPROM control shadow 
        UInt32 value = hfi.HTreadUint(this.baseAddress + LCS_CNTRL);
        value = (uint)(value & 0xFFFFFFFFF0FFFFFF); // Clear EEPROM data in/out

        // Set EEPROM data out enable 
        hfi.HTwriteUint(this.baseAddress + LCS_CNTRL, value);
        // The register is written twice, first with the data bits cleared and then with data-out
        // enable added; each frame bit below is ORed onto this enabled value.
        value = value | 0x2000000;
        hfi.HTwriteUint(this.baseAddress + LCS_CNTRL, value);

        // Send command 
        for (int i = DataLengthInBits - 1; i >= 0; i--)
        {

          if ((EepromCommand & (1 << i)) != 0)
            hfi.HTwriteUint(this.baseAddress + LCS_CNTRL, value | 0x4000000);
          else
            hfi.HTwriteUint(this.baseAddress + LCS_CNTRL, value);

          EepromClock();
        }
        // Delay for 5 mseconds 
        System.Threading.Thread.Sleep(5);
      }
      catch (Exception ee)
      {
        throw ee;
      }
    }

    /// <summary>
    /// Produces one clock pulse: it raises bit 0x01000000, spends five register reads as the high
    /// time, then lowers the bit using the last value read, which keeps any bit the hardware
    /// changed in the meantime.
    /// </summary>
    private void EepromClock()
    {
      try
      {
        /* Get EEPROM control shadow */
        UInt32 value = hfi.HTreadUint(this.baseAddress + LCS_CNTRL);

        /* Set EESK out */
        hfi.HTwriteUint(this.baseAddress + LCS_CNTRL, value | 0x01000000);
        for (int i = 0; i < 5; i++)
          value = hfi.HTreadUint(this.baseAddress + LCS_CNTRL);

        /* Clear EESK */
        hfi.HTwriteUint(this.baseAddress + LCS_CNTRL, (UInt32)(value & 0xFFFFFFFFFEFFFFFF));
      }
      catch (Exception ee)
      {
        throw ee;
      }
    }

    /// <summary>
    /// Exchanges the 16-bit halves, so 0x12345678 becomes 0x56781234; applying it twice restores
    /// the input, which lets BurnEEprom compare read-back data with the file words.
    /// </summary>
    private UInt32 SwapData(UInt32 data)
    {
      try
      {
        return ((data & (0x0000FFFF)) << 16) | ((data & 0xFFFF0000) >> 16);
      }
      catch (Exception ee)
      {
        throw ee;
      }
    }

    /// <summary>
    /// Needs a non-empty file whose length is a multiple of 4 bytes. Words are read little-endian
    /// until PeekChar reports the end of the stream, and a short tail or an empty file makes
    /// ReadUInt32 throw. The stream is opened before the try block, so a missing file throws
    /// directly instead of being rewrapped.
    /// </summary>
    public override void BurnEEprom(string path)
    {
      UInt32 address = 0;
      // Progress counts pairs of words; for example 9 words give a maximum of 4 and updates at
      // words 0, 2, 4, 6 and 8.
      int modifier = 2;

      FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read);
      BinaryReader br = new BinaryReader(fs, Encoding.Latin1);
      UInt32 b;
      ArrayList data32 = new ArrayList();
      try
      {
        // Fails before the file is read if the presence bit is clear.
        EepromPresent();

        /* Read whole data until the end of file */
        do
        {
          b = br.ReadUInt32();
          data32.Add(b);
        } while (br.PeekChar() != -1);
        // The file is closed as soon as it is loaded, and the finally block closes it again, which
        // streams allow.
        if (fs != null)
          fs.Close();
        if (br != null)
          br.Close();

        // Set Progress bar parameenters
        if (this.e_SendMessage != null)
          this.e_SendMessage("Starting burn PLX EEPROM LB (82A2)");
        if (this.e_SetProgressMax != null)
          this.e_SetProgressMax(data32.Count / modifier); // 1 progress unit = 2 writed items

        // Write the whole file to EEprom
        for (int i = 0; i < data32.Count; i++)
        {
          /* Update progress bar */
          if (i % modifier == 0 && this.e_UpdateProgressVal != null)
            this.e_UpdateProgressVal(i / modifier);

          // Each file word is stored with its halves swapped, so the file's low 16 bits land in
          // word offset/2 and its high 16 bits in the next word.
          EepromWriteByOffset(address, SwapData((uint)data32[i]));
          address += 4; // We need increment by 4, because we writ 32 bit data
        }
        if (this.e_UpdateProgressVal != null)
          this.e_UpdateProgressVal(data32.Count / modifier); //% of progress

        /* Verification process */
        // Set Progress bar parameenters
        if (this.e_SendMessage != null)
          this.e_SendMessage("Verification");
        if (this.e_SetProgressMax != null)
          this.e_SetProgressMax(data32.Count / modifier);

        // Verification restarts at address 0 and uses the same 4-byte stride as the write loop.
        address = 0;
        for (int i = 0; i < data32.Count; i++)
        {
          /* Update progress bar */
          if (i % modifier == 0 && this.e_UpdateProgressVal != null)
            this.e_UpdateProgressVal(i / modifier);

          UInt32 temp32 = EepromReadByOffset(address);
          // Swapping the read value back restores the file's word order, so a mismatch is reported
          // with the file value and the failing byte address.
          if (SwapData(temp32) != (uint)data32[i])
          {
            throw new Exception(String.Format("Verification failed: Address: {0:x8} , Expected data {1:x8} , Read data {2:x8}",
              address, data32[i], SwapData(temp32)));
          }

          address += 4;
        }
        if (this.e_UpdateProgressVal != null)
          this.e_UpdateProgressVal(data32.Count / modifier); //% of progress
        if (this.e_SendMessage != null)
          this.e_SendMessage("Verification PASSED!");
      }
      catch (Exception ee)
      {
        // Rewrapping keeps only the message; the original exception type and stack are not passed
        // on.
        throw new Exception(ee.Message);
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
    /// Reads ceil(size/4) 32-bit values at 4-byte steps, copies each one in machine byte order and
    /// trims the last; for example size 6 reads address and address+4 and keeps 4 bytes and then 2.
    /// </summary>
    public byte[] ReadBuffer(uint address, int size)
    {
      try
      {
        int len32 = (size % 4 == 0 ? size / 4 : size / 4 + 1);
        uint[] temp32 = new uint[len32];
        byte[] temp8 = new byte[size];
        for (int i = 0; i < len32; i++)
        {
          temp32[i] = EepromReadByOffset((uint)(address + i * 4)); //we need in increment in 4 because it is a 32 bit offset space

          Buffer.BlockCopy(BitConverter.GetBytes(temp32[i]), 0, temp8, i * 4, Math.Min(4, size - i * 4));
        }
        return temp8;
      }
      catch (Exception ee)
      {
        throw ee;
      }
    }

    /// <summary>
    /// Here size counts 32-bit values, not bytes.
    /// </summary>
    public uint[] ReadUintBuffer(uint address, int size)
    {
      try
      {
        uint[] data32 = new uint[size];

        for (int i = 0; i < size; i++)
        {
          data32[i] = EepromReadByOffset((uint)(address + i * 4)); //we need in increment in 4 because it is a 32 bit offset space
        }
        return data32;
      }
      catch (Exception ee)
      {
        throw ee;
      }
    }

    public uint ReadUint(uint address)
    {
      try
      {
        return EepromReadByOffset(address);
      }
      catch (Exception ee)
      {
        throw ee;
      }
    }

    /// <summary>
    /// Combines two 32-bit reads, using the value at address as the low half and the value at
    /// address+4 as the high half.
    /// </summary>
    public ulong ReadUlong(uint address)
    {
      try
      {
        uint low = EepromReadByOffset(address);
        uint high = EepromReadByOffset(address + 4);

        return ((ulong)high << 32) | low;
      }
      catch (Exception ee)
      {
        throw ee;
      }
    }

    public void WriteUint(uint address, uint data)
    {
      try
      {
        EepromWriteByOffset(address, data);
      }
      catch (Exception ee)
      {
        throw ee;
      }
    }

    /// <summary>
    /// Copies size bytes from startIndex, converts them to 32-bit values with the shared converter,
    /// and writes value i at address + 4*i through the two-halves write path.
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
          EepromWriteByOffset((UInt32)(address + (i * 4)), uint32Arr[i]);
        }
      }
      catch (Exception ee)
      {
        throw ee;
      }
    }

    /// <summary>
    /// Returns bits 7..0 of the 32-bit value read at offset.
    /// </summary>
    public byte ReadByte(uint offset)
    {
      try
      {
        return ((byte)(EepromReadByOffset(offset) & 0xff));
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
    /// Needs no setup beyond the constructor and always reports success.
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
