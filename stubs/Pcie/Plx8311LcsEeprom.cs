// Stand-in for the PLX 8311 LCS EEPROM control register bit-banging a Microwire EEPROM of 256 16-bit words.
using System;

namespace Intel.GALDETRO.Services.HostInterface
{
    public class Plx8311LcsEeprom : IRegisterDevice
    {
        private const uint CLOCK = 0x1000000;
        private const uint SELECT = 0x2000000;
        private const uint DATA_IN = 0x4000000;
        private const uint DATA_OUT = 0x8000000;
        private const uint PRESENT = 0x10000000;

        private enum Phase
        {
            Idle,
            Command,
            Writing,
            Reading,
            Done
        }

        private uint control;
        private Phase phase;
        private int bits;
        private int shift;
        private int wordAddress;
        private bool dataOut;
        private bool writeEnabled;

        public Plx8311LcsEeprom()
        {
            Words = new ushort[256];
            Array.Fill(Words, (ushort)0xFFFF);
            Present = true;
        }

        /// <summary>The EEPROM's 16-bit words, by word address.</summary>
        public ushort[] Words { get; private set; }

        public bool Present { get; set; }

        /// <summary>The last value written, the present bit and the EEPROM's data out (ready when it is not reading).</summary>
        public uint Read(ulong address, int size)
        {
            // Outside a read this stub reports data out high at once, so a write never looks busy;
            // a real Microwire EEPROM holds it low while programming.
            bool output = phase == Phase.Reading ? dataOut : true;
            return control | (Present ? PRESENT : 0) | (output ? DATA_OUT : 0);
        }

        public void Write(ulong address, uint value, int size)
        {
            bool rising = (value & CLOCK) != 0 && (control & CLOCK) == 0;
            control = value & ~(DATA_OUT | PRESENT);
            if ((value & SELECT) == 0)
            {
                phase = Phase.Idle;
            }
            else if (rising)
            {
                Clock((value & DATA_IN) != 0);
            }
        }

        /// <summary>A start bit, 2 opcode bits and 8 address bits; then 16 data bits in (WRITE) or out (READ, after a dummy 0).</summary>
        private void Clock(bool dataIn)
        {
            switch (phase)
            {
                case Phase.Idle:
                    if (dataIn)
                    {
                        phase = Phase.Command;
                        bits = 0;
                        shift = 0;
                    }
                    break;
                case Phase.Command:
                    shift = shift << 1 | (dataIn ? 1 : 0);
                    if (++bits == 10)
                    {
                        Execute(shift >> 8, shift & 0xFF);
                    }
                    break;
                case Phase.Writing:
                    shift = shift << 1 | (dataIn ? 1 : 0);
                    if (++bits == 16)
                    {
                        if (writeEnabled)
                        {
                            Words[wordAddress] = (ushort)shift;
                        }
                        phase = Phase.Done;
                    }
                    break;
                case Phase.Reading:
                    dataOut = (Words[wordAddress] & (1 << (15 - bits))) != 0;
                    if (++bits == 16)
                    {
                        bits = 0;
                        wordAddress = (wordAddress + 1) % Words.Length;
                    }
                    break;
            }
        }

        private void Execute(int opcode, int address)
        {
            bits = 0;
            shift = 0;
            wordAddress = address;
            phase = Phase.Done;
            // Only READ, WRITE, EWEN and EWDS act here; ERASE, ERAL and WRAL change no word,
            // whereas a real Microwire EEPROM erases to 0xFFFF or writes all words.
            if (opcode == 2)
            {
                phase = Phase.Reading;
                dataOut = false;
            }
            else if (opcode == 1)
            {
                phase = Phase.Writing;
            }
            else if (opcode == 0 && address >> 6 == 3)
            {
                writeEnabled = true;
            }
            else if (opcode == 0 && address >> 6 == 0)
            {
                writeEnabled = false;
            }
        }
    }
}
