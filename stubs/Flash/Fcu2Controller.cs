// Stand-in for the Becsyii FCU2 flash controller (address, write data, read data, control, FLASH_CONTROL) in front of its 16-bit flash.
using System;

namespace Intel.GALDETRO.Services.HostInterface
{
    /// <summary>
    /// Control 1 runs a write cycle of the write data at the (word) address, 3 a read cycle into the read data.
    /// FLASH_CONTROL bit 0 is the flash's reset pin. The timing registers are plain host memory.
    /// </summary>
    public class Fcu2Controller : IRegisterDevice
    {
        private const ulong FCU2_ADDR = 0x80A010;
        private const ulong FCU2_CONTROL = 0x80A01C;
        private const ulong FLASH_CONTROL = 0x80A100;
        private readonly ulong baseAddress;
        /// <summary>FCU2 address, write data, read data, control.</summary>
        private readonly uint[] registers = new uint[4];
        private uint flashControl;

        /// <summary>The flash: 4 blocks of 16K words, then 72 of 64K words, programmed with 0xE8.</summary>
        public Fcu2Controller(MemoryHost host, ulong baseAddress)
        {
            this.baseAddress = baseAddress;
            int[] blockWords = new int[76];
            Array.Fill(blockWords, 0x10000);
            Array.Fill(blockWords, 0x4000, 0, 4);
            Flash = new CommandFlash(0, blockWords, 0xE8);
            host.Map(baseAddress + FCU2_ADDR, 16, this);
            host.Map(baseAddress + FLASH_CONTROL, 4, this);
        }

        public CommandFlash Flash { get; private set; }

        public uint Read(ulong address, int size)
        {
            if (address == baseAddress + FLASH_CONTROL)
            {
                return flashControl;
            }
            return registers[(address - baseAddress - FCU2_ADDR) / 4];
        }

        public void Write(ulong address, uint value, int size)
        {
            if (address == baseAddress + FLASH_CONTROL)
            {
                flashControl = value;
                if ((value & 0x1) != 0)
                {
                    Flash.Reset();
                }
                return;
            }
            registers[(address - baseAddress - FCU2_ADDR) / 4] = value;
            if (address == baseAddress + FCU2_CONTROL && value == 0x1)
            {
                Flash.WriteWord(registers[0], (ushort)registers[1]);
            }
            else if (address == baseAddress + FCU2_CONTROL && value == 0x3)
            {
                registers[2] = Flash.ReadWord(registers[0]);
            }
        }
    }
}
