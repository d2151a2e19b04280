// Stand-in for a PSSM behind the I2C bridge at 0xFE: registers 0x90/0x93 and the 1 KB EEPROM at 0xF800, erased by pages.
using System;

namespace Intel.GALDETRO.Services.I2C
{
    public class PssmDevice : IWireDevice
    {
        private const byte CODE_ERASE = 0xFE;
        private const byte CODE_BLOCK_READ = 0xFD;
        private const byte CODE_BLOCK_WRITE = 0xFC;
        private const byte SECTRL_REG_ADDR = 0x93;
        private const byte UPDCFG_REG_ADDR = 0x90;
        private const byte ERASE_ENABLE_BIT = 0x04;
        private const int PAGE_SIZE = 0x20;

        private readonly byte device;
        private int pointer;
        private byte[] answer = new byte[0];
        private int answerIndex;

        /// <summary>A PSSM that the bridge reaches at device (the first byte of each bridge transfer).</summary>
        public PssmDevice(byte device)
        {
            this.device = device;
            Memory = new byte[0x10000];
            Array.Fill(Memory, (byte)0xFF);
        }

        /// <summary>The PSSM's address space: an erased byte reads 0xFF, a write only clears bits.</summary>
        public byte[] Memory { get; private set; }

        public byte[] Registers { get; } = new byte[256];

        /// <summary>
        /// [dev] selects a byte read; [dev, 0, hi, lo] sets the address, [dev, 0, reg, value] writes register 0x90/0x93;
        /// [dev, 0, hi, lo, data] writes a byte; [dev, 0, 0xFC, n, n bytes] writes from the address;
        /// [dev, 0, 0xFE] erases the address's page (erase enabled in 0x90); [dev, 0, 0xFD] selects a page read.
        /// </summary>
        public void Write(byte[] bytes)
        {
            if (bytes[0] != device)
            {
                throw new Exception(String.Format("No PSSM at 0x{0:X2} behind the bridge", bytes[0]));
            }
            answerIndex = 0;
            if (bytes.Length == 1)
            {
                answer = new byte[] { Memory[pointer] };
            }
            else if (bytes.Length == 3 && bytes[2] == CODE_ERASE)
            {
                if ((Registers[UPDCFG_REG_ADDR] & ERASE_ENABLE_BIT) != 0)
                {
                    Array.Fill(Memory, (byte)0xFF, pointer - pointer % PAGE_SIZE, PAGE_SIZE);
                }
            }
            else if (bytes.Length == 3 && bytes[2] == CODE_BLOCK_READ)
            {
                answer = new byte[PAGE_SIZE + 1];
                answer[0] = PAGE_SIZE;
                Array.Copy(Memory, pointer, answer, 1, PAGE_SIZE);
            }
            else if (bytes.Length > 4 && bytes[2] == CODE_BLOCK_WRITE && bytes.Length == bytes[3] + 4)
            {
                Program(pointer, bytes, 4);
            }
            else if (bytes.Length == 4 && (bytes[2] == SECTRL_REG_ADDR || bytes[2] == UPDCFG_REG_ADDR))
            {
                Registers[bytes[2]] = bytes[3];
            }
            else if (bytes.Length == 4 || bytes.Length == 5)
            {
                pointer = bytes[2] << 8 | bytes[3];
                Program(pointer, bytes, 4);
            }
            else
            {
                throw new Exception("PSSM: unknown bridge transfer");
            }
        }

        public byte[] Read(int count)
        {
            byte[] bytes = new byte[count];
            Array.Copy(answer, answerIndex, bytes, 0, Math.Min(count, answer.Length - answerIndex));
            answerIndex += count;
            return bytes;
        }

        private void Program(int address, byte[] bytes, int start)
        {
            for (int i = start; i < bytes.Length; i++)
            {
                Memory[(address + i - start) & 0xFFFF] &= bytes[i];
            }
        }
    }
}
