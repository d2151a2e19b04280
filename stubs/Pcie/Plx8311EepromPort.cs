// Stand-in for the PLX 8311 EEPROM port register (PCIe side) with a byte-wide SPI EEPROM behind it.
using System;

namespace Intel.GALDETRO.Services.HostInterface
{
    public class Plx8311EepromPort : IRegisterDevice
    {
        private const uint PRESENT = 0x200000;
        private const uint WIDE = 0x100000;
        private const uint ADDRESS_BYTES = 2;
        private const uint CHIP_SELECT = 0x40000;
        private const uint BYTE_OUT = 0x10000;
        private const uint BYTE_IN = 0x20000;
        private const byte CMD_WRITE = 0x02;
        private const byte CMD_READ = 0x03;
        private const byte CMD_READ_STATUS = 0x05;
        private const byte CMD_WRITE_ENABLE = 0x06;

        private byte inByte;
        private int bytesSent;
        private byte command;
        private int pointer;
        private bool writeEnabled;

        public Plx8311EepromPort(int size)
        {
            Memory = new byte[size];
            Array.Fill(Memory, (byte)0xFF);
        }

        /// <summary>The SPI EEPROM's bytes.</summary>
        public byte[] Memory { get; private set; }

        /// <summary>Present, 16-bit wide, never busy, the address width field (bits 23-24), the last byte in (bits 8-15).</summary>
        public uint Read(ulong address, int size)
        {
            return PRESENT | WIDE | ADDRESS_BYTES << 23 | (uint)inByte << 8;
        }

        public void Write(ulong address, uint value, int size)
        {
            if ((value & CHIP_SELECT) == 0)
            {
                if (command == CMD_WRITE)
                {
                    writeEnabled = false;
                }
                bytesSent = 0;
                command = 0;
                return;
            }
            if ((value & BYTE_OUT) != 0)
            {
                TakeByte((byte)value);
            }
            else if ((value & BYTE_IN) != 0)
            {
                inByte = command == CMD_READ_STATUS ? (byte)(writeEnabled ? 0x02 : 0x00) : Memory[pointer++ % Memory.Length];
            }
        }

        /// <summary>The command byte, then for READ/WRITE the address (high byte first), then WRITE's data.</summary>
        private void TakeByte(byte b)
        {
            bytesSent++;
            if (bytesSent == 1)
            {
                command = b;
                pointer = 0;
                if (command == CMD_WRITE_ENABLE)
                {
                    writeEnabled = true;
                }
            }
            else if (bytesSent <= 1 + ADDRESS_BYTES)
            {
                pointer = pointer << 8 | b;
            }
            else if (command == CMD_WRITE && writeEnabled)
            {
                Memory[pointer++ % Memory.Length] = b;
            }
        }
    }
}
