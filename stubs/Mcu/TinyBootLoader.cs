// Stand-in for an ATtiny boot loader: register 0x10 mode (1 verify, 2 program, 0xB0A2 leave), 0x03 word count, 0x04 data word, status (0x0D) after a count byte.
using System;

namespace Intel.GALDETRO.Services.I2C
{
    public class TinyBootLoader : IWireDevice
    {
        private const uint MODE_VERIFY = 1;
        private const uint MODE_PROGRAM = 2;
        private const uint MODE_LEAVE = 0xB0A2;
        private const uint STATUS_MISMATCH = 0x1;
        private const uint STATUS_OVERRUN = 0x2;
        private const uint STATUS_MISSING_WORDS = 0x4;

        private uint mode;
        private int wordCount;
        private int index;
        private uint status;
        private int answerIndex;
        private bool statusSelected;
        private uint lastValue;

        public TinyBootLoader()
        {
            Flash = new byte[0xD00];
            Array.Fill(Flash, (byte)0xFF);
        }

        public byte[] Flash { get; private set; }

        /// <summary>True once the boot loader was told to leave (mode 0xB0A2).</summary>
        public bool Left { get; private set; }

        /// <summary>[reg, 4, dword] writes a register; [0x0D] selects the status read.</summary>
        public void Write(byte[] bytes)
        {
            answerIndex = 0;
            statusSelected = bytes.Length == 1 && bytes[0] == 0x0D;
            if (statusSelected)
            {
                return;
            }
            if (bytes.Length != 6 || bytes[1] != 4)
            {
                throw new Exception("ATtiny boot loader: unknown command");
            }
            uint value = BitConverter.ToUInt32(bytes, 2);
            lastValue = value;
            switch (bytes[0])
            {
                case 0x10:
                    mode = value;
                    Left = value == MODE_LEAVE;
                    index = 0;
                    status = 0;
                    break;
                case 0x03:
                    wordCount = (int)value;
                    index = 0;
                    break;
                case 0x04:
                    if (index >= wordCount || (index + 1) * 4 > Flash.Length || (mode != MODE_VERIFY && mode != MODE_PROGRAM))
                    {
                        status |= STATUS_OVERRUN;
                    }
                    else if (mode == MODE_PROGRAM)
                    {
                        Array.Copy(bytes, 2, Flash, index * 4, 4);
                    }
                    else if (BitConverter.ToUInt32(Flash, index * 4) != value)
                    {
                        status |= STATUS_MISMATCH;
                    }
                    index++;
                    break;
                default:
                    throw new Exception(String.Format("ATtiny boot loader: unknown register 0x{0:X2}", bytes[0]));
            }
        }

        /// <summary>
        /// Once 0x0D was selected, the status block: count byte 4, then the status dword (0 when every counted word was
        /// taken and matched); else count byte 4, then the dword last written.
        /// </summary>
        public byte[] Read(int count)
        {
            byte[] block = new byte[5];
            block[0] = 4;
            Array.Copy(BitConverter.GetBytes(statusSelected ? status | (index != wordCount ? STATUS_MISSING_WORDS : 0) : lastValue), 0, block, 1, 4);
            byte[] bytes = new byte[count];
            Array.Copy(block, answerIndex, bytes, 0, Math.Max(0, Math.Min(count, block.Length - answerIndex)));
            answerIndex += count;
            return bytes;
        }
    }
}
