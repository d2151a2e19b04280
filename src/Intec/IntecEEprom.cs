/*
 * Reads and writes an EEPROM reached through an IIntecDevice by packing a device index, a
 * big-endian 16-bit offset and a length into a command sent to an address built from the device
 * index. ReadBuffer and WriteBuffer carry every supported transfer, and the byte, integer and
 * BitsData methods wrap them. BurnEEprom loads a file, writes it one byte at a time, then reads
 * each byte back with retries and throws on the first mismatch, raising progress and message
 * events as it goes. Transfers need the two-argument constructor, since the parameterless one
 * leaves no interface set.
 */
namespace Intel.GALDETRO.Hardware.EEproms.Intec
{
    using Intel.GALDETRO.Common.Data;
    using Intel.GALDETRO.Hardware.Intec;
    using System;
    using System.Collections;
    using System.IO;
    using System.Threading;

    public class IntecEEprom : IEEpromInterface
    {
        /// <summary>
        /// Device index.
        /// </summary>
        private int deviceIndex = -1;

        private IIntecDevice intecInterface;

        public event SetProgressBar e_SetProgressMax;

        public event UpdateProgressBar e_UpdateProgressVal;

        public event SendMessage e_SendMessage;

        public IntecEEprom()
        {
        }

        public IntecEEprom(IIntecDevice intecInterface, int deviceIndex)
            : this()
        {
            this.intecInterface = intecInterface;
            this.deviceIndex = deviceIndex;
        }

        public bool Init()
        {
            return true;
        }

        public void UnInit()
        {
        }

        public byte[] ReadBuffer(uint offset, int size)
        {
            try
            {
                byte[] data;
                // Byte 0 is the device index, bytes 1 and 2 are the offset high then low, and byte
                // 3 is the size with bit 7 set to mark a read. For example, index 1, offset 0x1234
                // and size 4 give {0x01, 0x12, 0x34, 0x84}. Offset bits above 16 are dropped, and
                // the size has only the low seven bits beside the flag.
                byte[] wrData = new byte[]
                {
                    (byte)deviceIndex, 
                    (byte)((offset & 0xFF00) >> 8), 
                    (byte)(offset & 0xFF), 
                    (byte)(1 << 7 | (byte)size)
                }; //1 ofssset 2 size
                // The address sets bit (deviceIndex + 16) and ORs in 0xF00, so index 1 gives
                // 0x20F00. The command is written here and the reply is read back from the same
                // address after a 20 ms pause.
                this.intecInterface.WriteDeviceByAddress((uint)(1 << (deviceIndex + 16) | 0xF00), wrData);
                System.Threading.Thread.Sleep(20);
                data = this.intecInterface.ReadDeviceByAddress((uint)(1 << (deviceIndex + 16) | 0xF00), size);
                System.Threading.Thread.Sleep(20);
                return data;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public uint[] ReadUintBuffer(uint offset, int size)
        {
            throw new System.NotSupportedException();
        }

        public uint ReadUint(uint offset)
        {
            try
            {
                // BitConverter reads the four bytes in the host's byte order. ReadUlong does the
                // same with eight bytes.
                return System.BitConverter.ToUInt32(ReadBuffer(offset, 4), 0);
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
                return System.BitConverter.ToUInt64(ReadBuffer(offset, 8), 0);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public byte ReadByte(uint offset)
        {
            byte[] data = null;
            try
            {
                data = ReadBuffer(offset, 1);
                // A null or empty reply becomes an exception instead of a default byte.
                if ((data != null) && (data.Length > 0))
                {
                    return data[0];
                }
                else
                {
                    throw new Exception("Cannot read Intec EEprom");
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public BitsData Read(uint offset, int size)
        {
            try
            {
                return new BitsData(ReadBuffer(offset, size));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void WriteByte(uint offset, byte data)
        {
            try
            {
                WriteBuffer(offset, new byte[] { data }, 0, 1);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public void WriteUint(uint offset, uint data)
        {
            throw new System.NotSupportedException();
        }

        public void WriteBuffer(uint offset, byte[] buffer, int startIndex, int size)
        {
            // Same header as ReadBuffer, but byte 3 holds the plain size without bit 7, and the
            // payload follows from index 4. For example, two bytes at offset 0x0010 for index 0
            // give {0x00, 0x00, 0x10, 0x02, b0, b1}.
            byte[] wrBuffer = new byte[4 + size];

            try
            {

                wrBuffer[0] = (byte)deviceIndex;
                wrBuffer[1] = (byte)((offset & 0xFF00) >> 8);
                wrBuffer[2] = (byte)(offset & 0xFF);
                wrBuffer[3] = (byte)size;
                Buffer.BlockCopy(buffer, startIndex, wrBuffer, 4, size);
                this.intecInterface.WriteDeviceByAddress((uint)(1 << (deviceIndex + 16) | 0xF00), wrBuffer);
                // Every write waits 40 ms, so burning N bytes spends at least 40·N ms in this
                // pause alone.
                Thread.Sleep(40);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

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

        public void SetParameters(params uint[] _params)
        {
            throw new System.NotSupportedException();
        }

        public void SetParameters(params byte[] _params)
        {
            throw new System.NotSupportedException();
        }

        public void BurnEEprom(string path)
        {
            FileStream fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            // Latin1 maps each byte to exactly one character, so PeekChar returns -1 only at the
            // end of the stream.
            BinaryReader binReader = new System.IO.BinaryReader(fs, System.Text.Encoding.Latin1);
            ArrayList fileData = new ArrayList();
            int progressStep = 10;
            int max_retry_cnt = 10;

            try
            {
                while (binReader.PeekChar() != -1)
                {
                    // Bytes are boxed in the ArrayList, which is why later reads cast each element
                    // back to byte.
                    fileData.Add(binReader.ReadByte());
                }

                // The stream is closed as soon as the file is read; the finally block closes it
                // again on the error path, and Close may be called more than once.
                if (fs != null)
                {
                    fs.Close();
                }

                if (binReader != null)
                {
                    binReader.Close();
                }


                if (this.e_SendMessage != null)
                {
                    this.e_SendMessage("Programming Intec EEprom");
                }

                if (this.e_SetProgressMax != null)
                {
                    // The progress maximum is the byte count divided by 10, and an update fires
                    // every 10 bytes. For example, 1000 bytes give a maximum of 100.
                    this.e_SetProgressMax(fileData.Count / progressStep);
                }

                for (int offset = 0; offset < fileData.Count; offset++)
                {
                    if ((offset % progressStep == 0) && (this.e_UpdateProgressVal != null))
                    {
                        this.e_UpdateProgressVal(offset / progressStep);
                    }

                    // Each file byte is written on its own through WriteByte, so every byte incurs
                    // its own 40 ms pause.
                    WriteByte((uint)offset, (byte)((byte)fileData[offset] & 0xFF));
                }

                if (this.e_UpdateProgressVal != null)
                {
                    this.e_UpdateProgressVal(fileData.Count / progressStep);
                }

                if (this.e_SendMessage != null)
                {
                    this.e_SendMessage("Verification");
                }

                if (this.e_SetProgressMax != null)
                {
                    this.e_SetProgressMax(fileData.Count / progressStep);
                }

                byte data = 0;
                int retries_cnt = 0;

                for (int offset = 0; offset < fileData.Count; offset++)
                {
                    if ((offset % progressStep == 0) && (this.e_UpdateProgressVal != null))
                    {
                        this.e_UpdateProgressVal(offset / progressStep);
                    }

                    // The counter restarts for each byte. The post-increment check allows up to 11
                    // reads, the first plus 10 retries, and the loop stops early on the first
                    // match.
                    retries_cnt = 0;
                    do
                    {
                        data = this.ReadByte((uint)offset);
                        if ((data & 0xFF) == ((byte)fileData[offset] & 0xFF))
                        {
                            break;
                        }
                    }
                    while (retries_cnt++ < max_retry_cnt);

                    // After the loop, data holds the last value read, so the exception reports
                    // that value next to the expected one and the offset.
                    if ((data & 0xFF) != ((byte)fileData[offset] & 0xFF))
                    {
                        throw new System.Exception(string.Format("Verification failed: Address: {0:x8} ,Expected data: {1:x8} ,Read data {2:x8} ", offset, fileData[offset], data));
                    }
                }

                if (this.e_SendMessage != null)
                {
                    this.e_SendMessage("Verification PASSED!");
                }

                if (this.e_UpdateProgressVal != null)
                {
                    this.e_UpdateProgressVal((fileData.Count / progressStep));
                }
            }
            catch (System.Exception ex)
            {
                throw ex;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
                if (binReader != null)
                {
                    binReader.Close();
                }
            }
        }
    }
}
