// Stand-in for the FPGA I2C controller registers (command, data write, status, data read, ready) in front of an I2C bus.
using System;
using Intel.GALDETRO.Services.I2C;

namespace Intel.GALDETRO.Services.HostInterface
{
    public class FpgaI2CController : IRegisterDevice
    {
        private const uint NO_ACKNOWLEDGE = 0x800;

        private readonly ulong baseAddress;
        private readonly uint command;
        private readonly uint dataWrite;
        private readonly uint status;
        private readonly uint dataRead;
        private readonly uint ready;
        private readonly WireBus bus;
        private uint dataWriteValue;
        private uint dataReadValue;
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

        /// <summary>Ready is 1 (transfers end at once); status holds the error bits of the last transfer.</summary>
        public uint Read(ulong address, int size)
        {
            uint offset = (uint)(address - baseAddress);
            if (offset == ready)
            {
                return 1;
            }
            if (offset == status)
            {
                return statusValue;
            }
            if (offset == dataRead)
            {
                return dataReadValue;
            }
            return offset == dataWrite ? dataWriteValue : 0;
        }

        /// <summary>A command (I2C address in bits 24-31, byte count in bits 0-3) writes the count low bytes of
        /// data write, or reads count bytes into data read when the address has its read bit.</summary>
        public void Write(ulong address, uint value, int size)
        {
            uint offset = (uint)(address - baseAddress);
            if (offset == dataWrite)
            {
                dataWriteValue = value;
            }
            if (offset != command)
            {
                return;
            }
            byte i2cAddress = (byte)(value >> 24);
            int count = (int)(value & 0x0F);
            statusValue = 0;
            try
            {
                if ((i2cAddress & 1) == 0)
                {
                    byte[] bytes = new byte[Math.Min(count, 4)];
                    Array.Copy(BitConverter.GetBytes(dataWriteValue), bytes, bytes.Length);
                    bus.Write(i2cAddress, bytes);
                }
                else
                {
                    byte[] bytes = new byte[4];
                    Array.Copy(bus.Read(i2cAddress, count), bytes, Math.Min(count, 4));
                    dataReadValue = BitConverter.ToUInt32(bytes, 0);
                }
            }
            catch (Exception)
            {
                statusValue = NO_ACKNOWLEDGE;
            }
        }
    }
}
