// Stand-in for a host FPGA's I2C controller registers (command, data write, status, data read, ready) in front of an I2C bus.
using System;
using System.Collections.Generic;
using Intel.GALDETRO.Services.I2C;

namespace Intel.GALDETRO.Services.HostInterface
{
    public class FpgaI2CController : IRegisterDevice
    {
        /// <summary>The status bit of a transfer that no device acknowledged.</summary>
        public const uint NACK = 0x800;

        private readonly ulong baseAddress;
        private readonly uint command;
        private readonly uint dataWrite;
        private readonly uint status;
        private readonly uint dataRead;
        private readonly uint ready;
        private readonly WireBus bus;
        private readonly List<byte> writeFifo = new List<byte>();
        private readonly List<byte> readFifo = new List<byte>();
        private uint statusValue;

        /// <summary>The registers are at baseAddress plus the given offsets; transfers go to the devices on bus.</summary>
        public FpgaI2CController(ulong baseAddress, uint command, uint dataWrite, uint status, uint dataRead, uint ready, WireBus bus)
        {
            this.baseAddress = baseAddress;
            this.command = command;
            this.dataWrite = dataWrite;
            this.status = status;
            this.dataRead = dataRead;
            this.ready = ready;
            this.bus = bus;
        }

        /// <summary>Maps each of the controller's registers on host.</summary>
        public void MapOn(MemoryHost host)
        {
            foreach (uint offset in new uint[] { command, dataWrite, status, dataRead, ready })
            {
                host.Map(baseAddress + offset, 4, this);
            }
        }

        /// <summary>Ready is 1 (transfers end at once); status holds the error bits of the last transfer;
        /// data read pops the next 4 bytes read.</summary>
        public uint Read(ulong address, int size)
        {
            ulong register = address - baseAddress;
            if (register == ready)
            {
                return 1;
            }
            if (register == status)
            {
                return statusValue;
            }
            if (register == dataRead)
            {
                byte[] word = new byte[4];
                int count = Math.Min(4, readFifo.Count);
                readFifo.CopyTo(0, word, 0, count);
                readFifo.RemoveRange(0, count);
                return BitConverter.ToUInt32(word, 0);
            }
            return 0;
        }

        /// <summary>A data-write dword queues its 4 bytes; a command (I2C address in bits 24-31, byte count in the low
        /// byte) sends up to count queued bytes, or reads count bytes when the address has its read bit.</summary>
        public void Write(ulong address, uint value, int size)
        {
            ulong register = address - baseAddress;
            if (register == dataWrite)
            {
                writeFifo.AddRange(BitConverter.GetBytes(value));
            }
            else if (register == command)
            {
                byte device = (byte)(value >> 24);
                int count = (int)(value & 0xFF);
                statusValue = 0;
                try
                {
                    if ((device & 1) == 0)
                    {
                        bus.Write(device, writeFifo.GetRange(0, Math.Min(count, writeFifo.Count)).ToArray());
                    }
                    else
                    {
                        readFifo.Clear();
                        readFifo.AddRange(bus.Read(device, count));
                    }
                }
                catch (Exception)
                {
                    statusValue = NACK;
                }
                writeFifo.Clear();
            }
        }
    }
}
