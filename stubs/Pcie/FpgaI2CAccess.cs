// Stand-in for an FPGA whose registers are reached over I2C (IFpgaI2CInterfaceAccess): its register file is a host's register space.
using Intel.GALDETRO.Services.HostInterface;

namespace Intel.GALDETRO.Services.I2C
{
    public class FpgaI2CAccess : IFpgaI2CInterfaceAccess
    {
        private readonly IHostInterface registers;

        public FpgaI2CAccess(IHostInterface registers)
        {
            this.registers = registers;
        }

        public uint ReadFPGAReg(uint offset)
        {
            return registers.HTreadUint(offset);
        }

        public void WriteFPGAReg(uint offset, uint data)
        {
            registers.HTwriteUint(offset, data);
        }
    }
}
