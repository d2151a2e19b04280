// Replacement of stlibs VcdI2Cdevice: an I2C device reached through the FPGA I2C controller registers of a host.
using System;
using System.Threading;
using Intel.GALDETRO.Services.HostInterface;

namespace stlibs
{
    /// <summary>
    /// Each transfer: wait for _I2C_Ready to read 1, write the bytes as little-endian dwords to _I2C_Data_Write, write
    /// _I2C_Cmd = 8-bit address (read bit for a read) << 24 | byte count, wait for ready, check _I2C_Status; a read's
    /// bytes then come as dwords from _I2C_Data_Read. Registers are at _BaseAddress + offset; the device at _I2C_baseAddreess.
    /// </summary>
    public class VcdI2Cdevice
    {
        private const uint STATUS_ERRORS = 0x40001800;
        private const int READY_TRIES = 5;

        private readonly IHostInterface hif;

        public VcdI2Cdevice(IHostInterface hif)
        {
            this.hif = hif;
        }

        public ulong _BaseAddress { get; set; }
        public uint _I2C_Cmd { get; set; }
        public uint _I2C_Data_Write { get; set; }
        public uint _I2C_Status { get; set; }
        public uint _I2C_Data_Read { get; set; }
        public uint _I2C_Ready { get; set; }
        public uint _I2C_baseAddreess { get; set; }

        /// <summary>Writes offset, then size bytes of data, in one transfer.</summary>
        public void WriteDeviceByOffset(byte[] data, byte offset, byte size)
        {
            byte[] bytes = new byte[size + 1];
            bytes[0] = offset;
            Array.Copy(data, 0, bytes, 1, size);
            Transfer((byte)(_I2C_baseAddreess & 0xFE), bytes, bytes.Length);
        }

        /// <summary>Writes offset, then reads size bytes, packed little-endian into dwords.</summary>
        public uint[] ReadDeviceByOffset(byte offset, byte size)
        {
            Transfer((byte)(_I2C_baseAddreess & 0xFE), new byte[] { offset }, 1);
            Transfer((byte)(_I2C_baseAddreess | 1), new byte[0], size);
            uint[] words = new uint[(size + 3) / 4];
            for (int i = 0; i < words.Length; i++)
            {
                words[i] = hif.HTreadUint(_BaseAddress + _I2C_Data_Read);
            }
            return words;
        }

        private void Transfer(byte address, byte[] bytes, int count)
        {
            WaitForReady();
            for (int i = 0; i < bytes.Length; i += 4)
            {
                byte[] word = new byte[4];
                Array.Copy(bytes, i, word, 0, Math.Min(4, bytes.Length - i));
                hif.HTwriteUint(_BaseAddress + _I2C_Data_Write, BitConverter.ToUInt32(word, 0));
            }
            hif.HTwriteUint(_BaseAddress + _I2C_Cmd, (uint)address << 24 | (uint)count);
            WaitForReady();
            uint status = hif.HTreadUint(_BaseAddress + _I2C_Status);
            if ((status & STATUS_ERRORS) != 0)
            {
                throw new Exception(String.Format("I2C transaction error at 0x{0:X2}! status {1:X8}", address, status));
            }
        }

        private void WaitForReady()
        {
            for (int i = 0; hif.HTreadUint(_BaseAddress + _I2C_Ready) != 1; i++)
            {
                if (i == READY_TRIES)
                {
                    throw new Exception("I2C controller not ready!");
                }
                Thread.Sleep(50);
            }
        }
    }
}
