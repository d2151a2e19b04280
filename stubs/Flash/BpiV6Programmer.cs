// Stand-in for the BPI v6 flash programmer: program buffer, control, address and status registers in front of a byte-wide flash.
using System;

namespace Intel.GALDETRO.Services.HostInterface
{
    /// <summary>
    /// Control: start bit 0, command in bits 1-3, its value (length - 2, config word or flash command) in bits 16 and up.
    /// Status: ready bit 0, the answer in bits 16-31. The flash starts with its blocks locked, holding zeros; a write
    /// only clears bits, erase sets a block to 0xFF, and a locked block answers with error bits instead.
    /// </summary>
    public class BpiV6Programmer : IRegisterDevice
    {
        private const int BUFFER_SIZE = 4096;
        private const uint READY = 0x1;
        private const uint FLASH_READY = 0x80;
        private readonly byte[] buffer = new byte[BUFFER_SIZE];
        private readonly bool[] locked;
        private readonly uint blockSize;
        private readonly ulong bufferAddress;
        private readonly ulong controlAddress;
        private readonly ulong addressAddress;
        private readonly ulong statusAddress;
        private uint control;
        private uint flashAddress;
        private uint status = READY;
        private uint flashStatus = FLASH_READY;

        public BpiV6Programmer(MemoryHost host, ulong baseAddress, uint bufBase, uint ctrl, uint addr, uint stat,
            uint blockSize, int numberOfBlocks)
        {
            this.blockSize = blockSize;
            Flash = new byte[blockSize * numberOfBlocks];
            locked = new bool[numberOfBlocks];
            Array.Fill(locked, true);
            bufferAddress = baseAddress + bufBase;
            controlAddress = baseAddress + ctrl;
            addressAddress = baseAddress + addr;
            statusAddress = baseAddress + stat;
            host.Map(bufferAddress, BUFFER_SIZE, this);
            host.Map(controlAddress, 4, this);
            host.Map(addressAddress, 4, this);
            host.Map(statusAddress, 4, this);
        }

        public byte[] Flash { get; private set; }

        public uint Read(ulong address, int size)
        {
            if (address == statusAddress)
            {
                return status;
            }
            if (address == controlAddress)
            {
                return control;
            }
            if (address == addressAddress)
            {
                return flashAddress;
            }
            uint value = 0;
            for (int i = size - 1; i >= 0; i--)
            {
                value = value << 8 | buffer[(int)(address - bufferAddress) + i];
            }
            return value;
        }

        public void Write(ulong address, uint value, int size)
        {
            if (address == controlAddress)
            {
                control = value;
                if ((value & 0x1) != 0)
                {
                    Run((value >> 1) & 0x7, value >> 16);
                }
            }
            else if (address == addressAddress)
            {
                flashAddress = value;
            }
            else if (address != statusAddress)
            {
                for (int i = 0; i < size; i++)
                {
                    buffer[(int)(address - bufferAddress) + i] = (byte)(value >> (8 * i));
                }
            }
        }

        /// <summary>READ 0, WRITE 1, ERASE 2, SET_CONFIG 3, BLOC_UNLOCK 4, 5 sends a flash command, 6 reads the flash status.</summary>
        private void Run(uint command, uint argument)
        {
            int block = (int)(flashAddress / blockSize);
            switch (command)
            {
                case 0:
                    Array.Copy(Flash, flashAddress, buffer, 0, argument + 2);
                    break;
                case 1:
                    if (locked[block])
                    {
                        flashStatus |= 0x12;
                        break;
                    }
                    for (int i = 0; i < argument + 2; i++)
                    {
                        Flash[flashAddress + i] &= buffer[i];
                    }
                    break;
                case 2:
                    if (locked[block])
                    {
                        flashStatus |= 0x22;
                        break;
                    }
                    Array.Fill(Flash, (byte)0xFF, (int)(block * blockSize), (int)blockSize);
                    break;
                case 3:
                    status = argument << 16 | READY;
                    return;
                case 4:
                    locked[block] = false;
                    status = READY;
                    return;
                case 5:
                    if ((argument & 0xFF) == 0x50)
                    {
                        flashStatus = FLASH_READY;
                    }
                    return;
            }
            status = flashStatus << 16 | READY;
        }
    }
}
