// Stand-in for a Primarion VRM 12.5 controller: an 8-bit register file, written only after the unlock codes in 0xFE, with an NVM stored and restored (and locked again) through 0xFE.
using System;

namespace Intel.GALDETRO.Services.I2C
{
    public class PrimarionController : IWireDevice
    {
        private const byte WINDOW_REGISTER = 0x00;
        private const byte COMMAND_REGISTER = 0xFE;

        private int pointer;
        private int unlockStep;

        public byte[] Registers { get; } = new byte[256];

        public byte[] Nvm { get; } = new byte[256];

        /// <summary>A register whose writes fail with a bus error (-1: none).</summary>
        public int FailingRegister { get; set; } = -1;

        /// <summary>
        /// [reg, bytes] writes from reg on (while locked only the window register 0x00 takes a write); [0xFE, 3 bytes] is a
        /// command: D1 7C B3 then CF B2 8A unlock, D0 D7 EF stores the registers into NVM, D0 00 00 restores them from it
        /// and locks the controller again.
        /// </summary>
        public void Write(byte[] bytes)
        {
            if (bytes[0] == FailingRegister)
            {
                throw new Exception(String.Format("Primarion: bus error writing register 0x{0:X2}", bytes[0]));
            }
            pointer = bytes[0];
            if (bytes[0] == COMMAND_REGISTER && bytes.Length == 4)
            {
                Command(bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
                return;
            }
            if (bytes[0] != WINDOW_REGISTER && unlockStep != 2)
            {
                return;
            }
            for (int i = 1; i < bytes.Length; i++)
            {
                Registers[(pointer + i - 1) & 0xFF] = bytes[i];
            }
        }

        /// <summary>The registers from the last one addressed on.</summary>
        public byte[] Read(int count)
        {
            byte[] bytes = new byte[count];
            for (int i = 0; i < count; i++)
            {
                bytes[i] = Registers[(pointer + i) & 0xFF];
            }
            return bytes;
        }

        private void Command(int code)
        {
            switch (code)
            {
                case 0xD17CB3:
                    unlockStep = 1;
                    break;
                case 0xCFB28A:
                    unlockStep = unlockStep == 1 ? 2 : 0;
                    break;
                case 0xD0D7EF:
                    if (unlockStep == 2)
                    {
                        Array.Copy(Registers, Nvm, Nvm.Length);
                    }
                    break;
                case 0xD00000:
                    Array.Copy(Nvm, Registers, Registers.Length);
                    unlockStep = 0;
                    break;
            }
        }
    }
}
