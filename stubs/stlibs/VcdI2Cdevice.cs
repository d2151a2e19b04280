// Replacement of stlibs VcdI2Cdevice: an I2C device reached through the FPGA I2C controller registers of a host.
using System;
using Intel.GALDETRO.Services.HostInterface;

namespace stlibs
{
    public class VcdI2Cdevice
    {
        private readonly IHostInterface hif;

        public VcdI2Cdevice(IHostInterface hif)
        {
            this.hif = hif;
        }

        public ulong _BaseAddress { get; set; }
        public uint _I2C_Cmd { get; set; }
        public uint _I2C_Data_Write { get; set; }
        public uint _I2C_Status { get; set; }
        public uint _I2C_Data_Read { get; set; }
        public uint _I2C_Ready { get; set; }
        public uint _I2C_baseAddreess { get; set; }

        public void WriteDeviceByOffset(byte[] data, byte offset, byte size)
        {
            throw new NotImplementedException();
        }

        public uint[] ReadDeviceByOffset(byte offset, byte size)
        {
            throw new NotImplementedException();
        }
    }
}
