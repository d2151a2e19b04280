// Stand-in for a JTAG adapter (FTDI or FPGA) on a plain chain of devices: TDO is TDI delayed by one bit a device.
using System;
using System.Collections.Generic;
using System.Text;

namespace Intel.GALDETRO.Services.Jtag
{
    public class JtagChain : IJtagInterface
    {
        private const uint TEST_LOGIC_RESET = 1;

        private readonly JtagInterfaceType type;
        private readonly uint[] deviceIds;
        private readonly Queue<bool> fpgaPipe = new Queue<bool>();
        private bool idcodeSelected = true;
        private TDO_SHIFT_MODE shiftMode = TDO_SHIFT_MODE.NONE;
        private uint shiftBits;
        private byte[] lastTdo = new byte[0];

        /// <summary>A chain of deviceIds.Length devices, listed from the TDO end; after a reset their DR is the 32-bit ID.</summary>
        public JtagChain(JtagInterfaceType type, params uint[] deviceIds)
        {
            this.type = type;
            this.deviceIds = deviceIds;
            for (int i = 0; i < deviceIds.Length; i++)
            {
                fpgaPipe.Enqueue(false);
            }
            Calls = new List<string>();
        }

        /// <summary>No device drives TDO (the chain is absent or open): every TDO bit reads 0.</summary>
        public bool TdoPulledLow { get; set; }

        /// <summary>Each call as the chain saw it: "IR|DR bits TDI-hex endState", "RUNTEST pulses", "BLOCK offset size".</summary>
        public List<string> Calls { get; private set; }

        public JtagInterfaceType GetInterfaceType()
        {
            return type;
        }

        public void GetShiftDetails(out TDO_SHIFT_MODE shiftMode, out uint shiftBits)
        {
            shiftMode = this.shiftMode;
            shiftBits = this.shiftBits;
        }

        public void TdoShift(TDO_SHIFT_MODE shiftMode, uint shiftBits)
        {
            this.shiftMode = shiftMode;
            this.shiftBits = shiftBits;
        }

        public void JtagWrite(bool isIR, byte[] tdi, int sizeInBits, uint endState)
        {
            Scan(isIR, tdi, sizeInBits, endState);
        }

        public byte[] JtagWriteRead(bool isIR, byte[] tdi, int sizeInBits, ref uint bytesRead, uint endState)
        {
            byte[] tdo = Scan(isIR, tdi, sizeInBits, endState);
            bytesRead = (uint)tdo.Length;
            return tdo;
        }

        public void JtagRunTest(int numberOfPulses)
        {
            Calls.Add("RUNTEST " + numberOfPulses);
        }

        /// <summary>Clocks size bytes of TDI through the chain as one stream (the TMS bits move the TAPs, not the data).</summary>
        public void JtagWrite(byte[] tdi, byte[] tms, int tdiOffset, int tmsOffset, int size, int blockSize)
        {
            Calls.Add(String.Format("BLOCK {0} {1}", tdiOffset, size));
            lastTdo = new byte[size];
            for (int i = 0; i < size * 8; i++)
            {
                fpgaPipe.Enqueue(Bit(tdi, tdiOffset * 8 + i));
                if (fpgaPipe.Dequeue() && !TdoPulledLow)
                {
                    lastTdo[i / 8] |= (byte)(1 << (i % 8));
                }
            }
        }

        public byte[] JtagRead(int size)
        {
            byte[] tdo = new byte[size];
            Array.Copy(lastTdo, tdo, Math.Min(size, lastTdo.Length));
            return tdo;
        }

        /// <summary>One scan: the path captures the IDs (DR after a reset) or a 0 a device, then TDI follows it out.</summary>
        private byte[] Scan(bool isIR, byte[] tdi, int sizeInBits, uint endState)
        {
            bool ids = !isIR && idcodeSelected;
            int pathBits = deviceIds.Length * (ids ? 32 : 1);
            int skip = shiftMode == TDO_SHIFT_MODE.SHIFT ? (int)shiftBits : 0;
            byte[] tdo = new byte[(sizeInBits + 7) / 8];
            for (int i = skip; i < sizeInBits; i++)
            {
                bool bit = i >= pathBits ? Bit(tdi, i - pathBits) : ids && (deviceIds[i / 32] >> (i % 32) & 1) != 0;
                if (bit && !TdoPulledLow)
                {
                    tdo[(i - skip) / 8] |= (byte)(1 << ((i - skip) % 8));
                }
            }
            Calls.Add(String.Format("{0} {1} {2} {3}", isIR ? "IR" : "DR", sizeInBits, Hex(tdi, sizeInBits), endState));
            if (isIR)
            {
                idcodeSelected = false;
            }
            if (endState == TEST_LOGIC_RESET)
            {
                idcodeSelected = true;
            }
            return tdo;
        }

        private static bool Bit(byte[] bytes, int position)
        {
            return (bytes[position / 8] >> (position % 8) & 1) != 0;
        }

        /// <summary>The bits as SVF writes them: hex, the first bit shifted is the lowest.</summary>
        private static string Hex(byte[] bytes, int sizeInBits)
        {
            StringBuilder hex = new StringBuilder();
            for (int digit = (sizeInBits + 3) / 4 - 1; digit >= 0; digit--)
            {
                int nibble = 0;
                for (int b = 3; b >= 0; b--)
                {
                    int position = digit * 4 + b;
                    nibble = nibble << 1 | (position < sizeInBits && Bit(bytes, position) ? 1 : 0);
                }
                hex.Append(nibble.ToString("X"));
            }
            return hex.ToString();
        }
    }
}
