// Stand-in for a serial EEPROM on the wire: a memory with a 1- or 2-byte offset that auto-increments (within a page on a write, when it has pages).
using System;

namespace Intel.GALDETRO.Services.I2C
{
    public class MemoryEeprom : IWireDevice
    {
        private readonly int offsetBytes;
        private readonly int pageSize;
        private int pointer;

        /// <summary>A memory of size bytes; pageSize, when not 0, is the page a write wraps within.</summary>
        public MemoryEeprom(int size, int offsetBytes, int pageSize = 0)
        {
            this.offsetBytes = offsetBytes;
            this.pageSize = pageSize == 0 ? size : pageSize;
            Memory = new byte[size];
            Array.Fill(Memory, (byte)0xFF);
        }

        public byte[] Memory { get; private set; }

        /// <summary>The first offsetBytes bytes set the offset (high byte first); the rest are stored from there, wrapping within the page.</summary>
        public void Write(byte[] bytes)
        {
            if (bytes.Length < offsetBytes)
            {
                return;
            }
            pointer = 0;
            for (int i = 0; i < offsetBytes; i++)
            {
                pointer = pointer << 8 | bytes[i];
            }
            pointer %= Memory.Length;
            for (int i = offsetBytes; i < bytes.Length; i++)
            {
                Memory[pointer] = bytes[i];
                pointer = pointer - pointer % pageSize + (pointer + 1) % pageSize;
            }
        }

        public byte[] Read(int count)
        {
            byte[] bytes = new byte[count];
            for (int i = 0; i < count; i++)
            {
                bytes[i] = Memory[pointer];
                pointer = (pointer + 1) % Memory.Length;
            }
            return bytes;
        }
    }
}
