// Stand-in for a 16-bit flash with the command set the BPI v7 and Becsyii burners drive (BPI v7's flash, the flash behind the FCU2 controller).
using System;
using System.Collections.Generic;

namespace Intel.GALDETRO.Services.HostInterface
{
    /// <summary>
    /// Word-addressed; mapped on a host it takes byte addresses from baseAddress. Blocks start locked, holding zeros.
    /// 0x60/0xD0 unlocks the block, 0x20/0xD0 erases it to 0xFFFF, programCommand, count - 1, the words, 0xD0 programs
    /// them (bits only go from 1 to 0), 0x70 reads the status, 0x50 clears it, 0x90 reads the block's lock bit,
    /// 0xFF reads the array. After any other command, reads answer it (status, or lock bit after 0x90) until 0xFF is written.
    /// A locked block answers erase and program with error bits; ready status is 0x80.
    /// </summary>
    public class CommandFlash : IRegisterDevice
    {
        /// <summary>
        /// Status never goes busy here: erase and program end within the confirming write, while a
        /// real flash clears bit 7 until they finish.
        /// </summary>
        private const ushort READY = 0x80;
        private readonly ulong baseAddress;
        private readonly ushort programCommand;
        private readonly int[] blockStarts;
        private readonly bool[] locked;
        private readonly List<Tuple<uint, ushort>> loaded = new List<Tuple<uint, ushort>>();
        private ushort status = READY;
        private ushort pending;
        private int remaining;
        private ushort readCommand = 0xFF;

        public CommandFlash(ulong baseAddress, int[] blockWords, ushort programCommand)
        {
            this.baseAddress = baseAddress;
            this.programCommand = programCommand;
            blockStarts = new int[blockWords.Length + 1];
            for (int i = 0; i < blockWords.Length; i++)
            {
                blockStarts[i + 1] = blockStarts[i] + blockWords[i];
            }
            Words = new ushort[blockStarts[blockWords.Length]];
            locked = new bool[blockWords.Length];
            Reset();
        }

        public ushort[] Words { get; private set; }

        /// <summary>The reset pin: read array, every block locked, status ready.</summary>
        public void Reset()
        {
            Array.Fill(locked, true);
            status = READY;
            pending = 0;
            remaining = 0;
            readCommand = 0xFF;
            loaded.Clear();
        }

        public ushort ReadWord(uint address)
        {
            if (readCommand == 0x70)
            {
                return status;
            }
            if (readCommand == 0x90)
            {
                return (ushort)(locked[BlockOf(address)] ? 1 : 0);
            }
            return Words[address];
        }

        public void WriteWord(uint address, ushort data)
        {
            if (remaining > 0)
            {
                loaded.Add(Tuple.Create(address, data));
                remaining--;
                return;
            }
            ushort command = pending;
            pending = 0;
            readCommand = 0x70;
            if (command == programCommand)
            {
                remaining = data + 1;
                pending = 0xD0;
            }
            else if (command != 0 && data == 0xD0)
            {
                Confirm(command, address);
            }
            else if (data == 0x50)
            {
                status = READY;
            }
            else if (data == 0x90 || data == 0xFF)
            {
                readCommand = data;
            }
            else if (data == 0x60 || data == 0x20 || data == programCommand)
            {
                pending = data;
            }
        }

        private void Confirm(ushort command, uint address)
        {
            int block = BlockOf(address);
            if (command == 0x60)
            {
                locked[block] = false;
            }
            else if (command == 0x20 && locked[block])
            {
                status |= 0x22;
            }
            else if (command == 0x20)
            {
                Array.Fill(Words, (ushort)0xFFFF, blockStarts[block], blockStarts[block + 1] - blockStarts[block]);
            }
            foreach (Tuple<uint, ushort> word in loaded)
            {
                if (locked[BlockOf(word.Item1)])
                {
                    status |= 0x12;
                }
                else
                {
                    Words[word.Item1] &= word.Item2;
                }
            }
            loaded.Clear();
        }

        private int BlockOf(uint address)
        {
            int block = 0;
            while (address >= blockStarts[block + 1])
            {
                block++;
            }
            return block;
        }

        public uint Read(ulong address, int size)
        {
            return ReadWord((uint)((address - baseAddress) / 2));
        }

        public void Write(ulong address, uint value, int size)
        {
            WriteWord((uint)((address - baseAddress) / 2), (ushort)value);
        }
    }
}
