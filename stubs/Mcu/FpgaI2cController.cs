// Stand-in for a host FPGA's I2C controller as stlibs VcdI2Cdevice drives it: data-write FIFO, command (address << 24 | byte count), ready, status, data-read FIFO.
using System;
using System.Collections.Generic;
using Intel.GALDETRO.Services.I2C;

namespace Intel.GALDETRO.Services.HostInterface
{
    public class FpgaI2cController : IRegisterDevice
    {
        /// <summary>The status bit of a transfer that no device acknowledged.</summary>
        public const uint NACK = 0x800;

        private readonly ulong baseAddress;
        private readonly uint command;
        private readonly uint dataWrite;
        private readonly uint status;
        private readonly uint dataRead;
        private readonly uint ready;
        private readonly List<byte> writeFifo = new List<byte>();
        private readonly List<byte> readFifo = new List<byte>();
        private uint statusValue;

        /// <summary>A controller whose registers are at baseAddress plus these offsets; map it on the host from baseAddress.</summary>
        public FpgaI2cController(ulong baseAddress, uint command, uint dataWrite, uint status, uint dataRead, uint ready)
        {
            this.baseAddress = baseAddress;
            this.command = command;
            this.dataWrite = dataWrite;
            this.status = status;
            this.dataRead = dataRead;
            this.ready = ready;
        }

        /// <summary>The I2C bus the controller drives.</summary>
        public WireBus Bus { get; } = new WireBus();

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

        /// <summary>A data-write dword queues 4 bytes; a command sends its count of queued bytes (or reads count bytes) at its address.</summary>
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
                        Bus.Write(device, writeFifo.GetRange(0, count).ToArray());
                    }
                    else
                    {
                        readFifo.Clear();
                        readFifo.AddRange(Bus.Read(device, count));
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
