// Stand-in for the PLX 8000 (85xx) EEPROM controller: its control and data registers in front of a dword EEPROM.
using System;

namespace Intel.GALDETRO.Services.HostInterface
{
    public class Plx8000EepromController : IRegisterDevice
    {
        private const uint CMD_WRITE = 2;
        private const uint CMD_READ = 3;
        private const uint CMD_WRITE_ENABLE = 6;
        // Bits the controller owns: present field 16-17, busy 18, EEPROM status byte 24-31.
        private const uint CONTROLLER_BITS = 0xFF070000;

        private readonly ulong controlAddress;
        private readonly ulong dataAddress;
        private uint control;
        private uint data;
        private bool writeEnabled;

        /// <summary>The controller's registers are at controlAddress and dataAddress of the host.</summary>
        public Plx8000EepromController(ulong controlAddress, ulong dataAddress)
        {
            this.controlAddress = controlAddress;
            this.dataAddress = dataAddress;
            Memory = new uint[0x4000];
            Array.Fill(Memory, 0xFFFFFFFF);
            Present = true;
        }

        /// <summary>The EEPROM's dwords, by dword address.</summary>
        public uint[] Memory { get; private set; }

        public bool Present { get; set; }

        public uint Read(ulong address, int size)
        {
            if (address != controlAddress)
            {
                return data;
            }
            // Never busy, status byte 0 (ready, not protected); present field 1 when an EEPROM is there.
            return (control & ~CONTROLLER_BITS) | (Present ? 1u << 16 : 0);
        }

        public void Write(ulong address, uint value, int size)
        {
            if (address != controlAddress)
            {
                data = value;
                return;
            }
            control = value;
            uint dwordAddress = (value & 0x1FFF) | ((value >> 20) & 1) << 13;
            switch ((value >> 13) & 7)
            {
                case CMD_READ:
                    data = Memory[dwordAddress];
                    break;
                case CMD_WRITE_ENABLE:
                    writeEnabled = true;
                    break;
                case CMD_WRITE:
                    if (writeEnabled)
                    {
                        Memory[dwordAddress] = data;
                    }
                    writeEnabled = false;
                    break;
            }
        }
    }
}
