using Intel.GALDETRO.Hardware.EEproms;
using Intel.GALDETRO.Hardware.Intec;
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace Intel.GALDETRO.Hardware.EEproms.Intec
{
    /// <summary>
    /// IEEprom interface implementation
    /// </summary>
    public class IntecThEEprom : BaseEEprom, IEEpromInterface
    {
        #region fields
		/// <summary>
		/// Register addresses below combine the bit (16 + deviceIndex) with a register number.
		/// </summary>
		IIntecDevice intecInterface;
        int deviceIndex = -1;
        #endregion

        #region c_tor
        /// <summary>
        /// This constructor leaves deviceIndex at -1 and sets no interface. Use the two-argument
        /// constructor before any access.
        /// </summary>
        public IntecThEEprom()
        { }

        /// <summary>
        /// Initializing a new instance of IntecThEEprom class
        /// </summary>
        /// <param name="intecInterface">Interface that adapts to Intec device communication method</param>
        /// <param name="deviceIndex">The dice index that sits on the same i2c bus</param>
        public IntecThEEprom(IIntecDevice intecInterface, int deviceIndex)
            : this()
        {
            this.intecInterface = intecInterface;
            this.deviceIndex = deviceIndex;
        }
        #endregion

        /// <summary>
        /// Init must be called before any work with EEprom
        /// </summary>
        /// <returns>true if operation finished ok</returns>
        public bool Init()
        {
            return true;
        }

        public void UnInit()
        {
        }

        /// <summary>
        /// contain information about current eeprom state
        /// must be called before each access to eeprom
        /// </summary>
        /// <param name="maxRetries"></param>
        void CheckBusy(int maxRetries)
        {
            byte[] readBuffer;
            int index = 0;
            do
            {

                // The shift uses 1 << (deviceIndex + 16), because + binds tighter than <<. For
                // example, index 2 gives 0x40000 | 0x608 = 0x40608.
                readBuffer = intecInterface.ReadDeviceByAddress((uint)(1 << deviceIndex + 16) | 0x608, 4);

                // Bit 0x40 of the first status byte set means busy. When it clears on the last
                // allowed poll, the call still succeeds.
                if ((readBuffer[0] & 0x40) == 0)
                    break;

                
                Thread.Sleep(10);

                index++;
            } while (index != maxRetries);

            // This expects maxRetries of at least 1. With 8 retries the wait is about 80 ms before
            // the timeout.
            if (index == maxRetries)
                throw new Exception("TH EEprom timeout...");
        }

        /// <summary>
        /// Reads buffer from eeprom
        /// </summary>
        /// <param name="offset">The offset to the first byte that will be readed, last valid offset on the eeprom is 0x1FF</param>
        /// <param name="size">Amount of bytes to read, can be any amount less then 256</param>
        /// <returns></returns>
        public byte[] ReadBuffer(uint offset, int size)
        {
            CheckBusy(8);

            byte[] readBuffer;

            // The request is offset low, offset high, 1, size. WriteBuffer leaves byte 2 at 0, so
            // this byte tells a read from a write. size must fit in one byte.
            byte[] addrBuffer = new byte[] { (byte)(offset & 0xff), (byte)((offset & 0xff00) >> 8), 1, (byte)size };

            intecInterface.WriteDeviceByAddress((uint)(1 << deviceIndex + 16) | 0x60A, addrBuffer);
            // The device is given time to fetch the data before the busy poll and the read.
            System.Threading.Thread.Sleep(30);
            CheckBusy(8);

            readBuffer = intecInterface.ReadDeviceByAddress((uint)(1 << deviceIndex + 16) | 0x60B, size);

            // The first 4 reply bytes are dropped. The result holds the reply length minus 4.
            byte[] buffer = new byte[readBuffer.Length - 4];

            Buffer.BlockCopy(readBuffer, 4, buffer, 0, buffer.Length);
            return buffer;
        }

        //not supported on TH eeprom
        public uint[] ReadUintBuffer(uint offset, int size)
        {
            throw new System.NotSupportedException();
        }

        //not supported on TH eeprom
        public uint ReadUint(uint offset)
        {
            throw new System.NotSupportedException();
        }

        //not supported on TH eeprom
        public UInt64 ReadUlong(uint offset)
        {
            throw new System.NotSupportedException();
        }

        //not supported on TH eeprom
        public byte ReadByte(uint offset)
        {
            throw new System.NotSupportedException();
        }

        //not supported on TH eeprom
        public Intel.GALDETRO.Common.Data.BitsData Read(uint offset, int size)
        {
            throw new System.NotSupportedException();
        }

        //not supported on TH eeprom
        public void WriteByte(uint offset, byte data)
        {
            throw new System.NotSupportedException();
        }

        //not supported on TH eeprom
        public void WriteUint(uint offset, uint data)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Writes buffer to eeprom
        /// </summary>
        /// <param name="offset">The offset to the first byte that will be written, last valid offset on the eeprom is 0x1FF</param>
        /// <param name="buffer">A buffer wich contains the data</param>
        /// <param name="startIndex">Zero-based byte offset in buffer at which to begin transfer.</param>
        /// <param name="size">Amount of bytes to write, can be any amount less then 256</param>
        public void WriteBuffer(uint offset, byte[] buffer, int startIndex, int size)
        {
            // The header has the same layout as in ReadBuffer, but byte 2 stays 0. size must fit
            // in one byte.
            byte[] writeBuffer = new byte[4 + size];
            writeBuffer[1] = (byte)((offset & 0xff00) >> 8);
            writeBuffer[0] = (byte)(offset & 0xff);
            writeBuffer[3] = (byte)size;

            Buffer.BlockCopy(buffer, startIndex, writeBuffer, 4, size);
            // The busy poll runs only before the write. Callers must wait before reading back, as
            // BurnEEprom does.
            CheckBusy(8);

            intecInterface.WriteDeviceByAddress((uint)(1 << deviceIndex + 16) | 0x60A, writeBuffer);
        }

        //not supported on TH eeprom
        public void Write(uint offset, Intel.GALDETRO.Common.Data.BitsData data)
        {
            throw new System.NotSupportedException();
        }

        public void SetParameters(params uint[] _params)
        {         
            throw new System.NotSupportedException();
        }

        public void SetParameters(params byte[] _params)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// This writes the file from offset 0 in 32-byte chunks and verifies each chunk by reading
        /// it back.
        /// </summary>
        public override void BurnEEprom(string path)
        {
            FileStream fileStream = new FileStream(path, FileMode.Open, FileAccess.Read);

            int maxDataSize = 32;
            byte[] fileBuffer = null;

            try
            {
                fileBuffer = new byte[fileStream.Length];
                fileStream.Read(fileBuffer, 0, (int)fileStream.Length);
                // The file is closed early so it is not held during the device writes. The finally
                // block covers failures before this point.
                if (fileStream != null)
                {
                    fileStream.Close();
                }

                SendMessage("Programming TH EEprom");
                SetProgressBarMax(fileBuffer.Length);

                byte[] readBuffer;
                for (int index = 0; index < fileBuffer.Length; index += maxDataSize)
                {
                    int size = maxDataSize;
                    // The last chunk is shorter. For example, a 100-byte file is written at 0, 32
                    // and 64 with 32 bytes each, then at 96 with 4 bytes.
                    if (fileBuffer.Length < index + maxDataSize)//the end of the file
                        size = fileBuffer.Length - index;

                    WriteBuffer((UInt32)index, fileBuffer, index, size);
                    int attempt = 0; string errorString = String.Empty;
                    // The read-back runs three times (attempt 0, 1, 2) whatever the outcome. Only
                    // the last comparison decides whether to throw.
                    do
                    {
                        System.Threading.Thread.Sleep(30);
                        readBuffer = ReadBuffer((UInt32)index, size);
                        UpdateProgressBar(index);
                        errorString = String.Empty;
                        for (int i = 0; i < readBuffer.Length; i++)
                        {
                            if (readBuffer[i] != fileBuffer[index + i])
                            {
                                errorString = String.Format("Verification failed: Address: {0:x8} ,Expected data: {1:x8} ,Read data {2:x8} ", index + i, fileBuffer[index + i], readBuffer[i]);
                                break;
                            }
                        }
                    } while (attempt++ < 2);
                    if (errorString != String.Empty)
                        throw new Exception(errorString);
                }
                // Setting the maximum back to 0 clears the progress bar.
                SetProgressBarMax(0);
                SendMessage("Verification PASSED!");
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }
        }
    }
}
