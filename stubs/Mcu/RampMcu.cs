// Stand-in for an MCU with a RAMP boot mode: started by 0x4F47 in its register 0xF0 or held in it by a boot strap register, then erase/line/finish/status commands on its RAMP port.
using System;
using Intel.GALDETRO.Services.HostInterface;

namespace Intel.GALDETRO.Services.I2C
{
    /// <summary>
    /// The RAMP port (IWireDevice, 0xF2): [0xAB, 4, sector] erases a sector, [0xAA, 19, 3-byte address, 16 bytes] writes
    /// the next line of the 256-byte block at that address, [0xAC, 4, 0] finishes; [0xF4] reads "RAMP", [0xF8] the status
    /// (low word erase error, high word write error), each as count byte 4 and a dword. Out of RAMP mode it reads 0 and
    /// ignores commands. StartPort is the MCU's own address (0x72); the IRegisterDevice is a boot strap register (1: RAMP mode).
    /// </summary>
    public class RampMcu : IWireDevice, IRegisterDevice
    {
        private const uint START_RAMP_MODE_DATA = 0x4F47;
        private const uint RAMP = 0x504D4152;
        private const uint ERASE_ERROR = 0x0001;
        private const uint WRITE_ERROR = 0x10000;
        private const int LINE = 16;
        private static readonly int[] SectorStarts = { 0, 0x1000, 0x2000, 0x3000, 0x4000, 0x5000, 0x6000, 0x7000, 0x8000, 0x10000, 0x18000, 0x20000, 0x28000, 0x30000, 0x38000 };

        private readonly bool[] erased = new bool[SectorStarts.Length - 1];
        private uint status;
        private int lineAddress = -1;
        private int lineIndex;
        private uint strap;
        private byte[] answer = new byte[0];
        private int answerIndex;

        public RampMcu()
        {
            Flash = new byte[0x38000];
            Array.Fill(Flash, (byte)0xFF);
            StartPort = new Start(this);
        }

        public byte[] Flash { get; private set; }

        public bool RampMode { get; private set; }

        /// <summary>True once the finish command (0xAC) ended RAMP mode.</summary>
        public bool Finished { get; private set; }

        public IWireDevice StartPort { get; private set; }

        public void Write(byte[] bytes)
        {
            answerIndex = 0;
            if (bytes.Length == 1)
            {
                uint value = bytes[0] == 0xF4 ? RAMP : bytes[0] == 0xF8 ? status : 0;
                answer = new byte[5];
                answer[0] = 4;
                Array.Copy(BitConverter.GetBytes(RampMode ? value : 0), 0, answer, 1, 4);
                return;
            }
            if (!RampMode)
            {
                return;
            }
            if (bytes.Length < 2 || bytes.Length != bytes[1] + 2)
            {
                throw new Exception("RAMP mode: the byte count does not match");
            }
            switch (bytes[0])
            {
                case 0xAB:
                    Erase(BitConverter.ToUInt32(bytes, 2));
                    break;
                case 0xAA:
                    WriteLine(bytes[2] | bytes[3] << 8 | bytes[4] << 16, bytes);
                    break;
                case 0xAC:
                    Finished = true;
                    RampMode = false;
                    break;
                default:
                    throw new Exception(String.Format("RAMP mode: unknown command 0x{0:X2}", bytes[0]));
            }
        }

        public byte[] Read(int count)
        {
            byte[] bytes = new byte[count];
            Array.Copy(answer, answerIndex, bytes, 0, Math.Max(0, Math.Min(count, answer.Length - answerIndex)));
            answerIndex += count;
            return bytes;
        }

        public uint Read(ulong address, int size)
        {
            return strap;
        }

        public void Write(ulong address, uint value, int size)
        {
            strap = value;
            RampMode = (value & 1) != 0;
        }

        private void Erase(uint sector)
        {
            if (sector >= erased.Length)
            {
                status |= ERASE_ERROR;
                return;
            }
            status &= ~ERASE_ERROR;
            int start = SectorStarts[sector];
            Array.Fill(Flash, (byte)0xFF, start, SectorStarts[sector + 1] - start);
            erased[sector] = true;
        }

        private void WriteLine(int address, byte[] bytes)
        {
            lineIndex = address == lineAddress ? lineIndex + 1 : 0;
            lineAddress = address;
            int target = address + lineIndex * LINE;
            int sector = Array.FindLastIndex(SectorStarts, delegate(int start) { return start <= target; });
            if (bytes.Length != LINE + 5 || sector >= erased.Length || !erased[sector] || lineIndex * LINE >= 256)
            {
                status |= WRITE_ERROR;
                return;
            }
            Array.Copy(bytes, 5, Flash, target, LINE);
        }

        /// <summary>The MCU's own address: register 0xF0 written with 0x4F47 starts RAMP mode.</summary>
        private class Start : IWireDevice
        {
            private readonly RampMcu mcu;

            public Start(RampMcu mcu)
            {
                this.mcu = mcu;
            }

            public void Write(byte[] bytes)
            {
                if (bytes.Length != 5 || bytes[0] != 0xF0)
                {
                    throw new Exception("MCU: unknown register write");
                }
                if (BitConverter.ToUInt32(bytes, 1) == START_RAMP_MODE_DATA)
                {
                    mcu.RampMode = true;
                    mcu.Finished = false;
                }
            }

            public byte[] Read(int count)
            {
                throw new Exception("MCU: no read at its own address");
            }
        }
    }
}
